// Stand-in for the hazards plug-in (com.teltelin.rounds.hazards: TeltelinHazards and JeusticeHazards): powder kegs and their explosion.
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using MapsExt;
using Photon.Pun;
using UnityEngine;

namespace TeltelinHazards
{
    /// <summary>The hazards plug-in: registers the powder keg map object as a network prefab.</summary>
    [BepInPlugin("com.teltelin.rounds.hazards", "Hazards", "1.0.0")]
    [BepInDependency("io.olavim.rounds.mapsextended")]
    public class Hazards : BaseUnityPlugin
    {
        public void Awake()
        {
            GameObject keg = MapsExtended.RegisterMapObject("JeusticeHazards.MapObjects.PowderKegData", JeusticeHazards.MapObjects.PowderKegMono.KegColor);
            if (keg.GetComponent<JeusticeHazards.MapObjects.PowderKegMono>() != null) return;
            keg.AddComponent<DamagableEvent>();
            keg.AddComponent<JeusticeHazards.MapObjects.PowderKegMono>();
        }
    }
}

namespace TeltelinHazards.MapObjects
{
    /// <summary>
    /// A powder keg on the map: detonated once (by code, or by damage to its DamagableEvent on the host), it
    /// explodes (PowderKegExplosion) and is removed.
    /// </summary>
    public class PowderKegMono : MonoBehaviour
    {
        /// <summary>The blast's damage when the keg is set off by being hit.</summary>
        public float explosionDamage = 55f;

        public bool Exploded { get; private set; }

        public void Start()
        {
            DamagableEvent damagable = GetComponent<DamagableEvent>();
            if (damagable != null) damagable.damageEvent += (damage, by) =>
            {
                if (PhotonNetwork.IsMasterClient) Detonate(explosionDamage, by != null ? by.playerID : -1);
            };
        }

        /// <summary>Explodes the keg with that damage for that owner (-1: nobody); a keg explodes once.</summary>
        public void Detonate(float damage, int ownerPlayerID)
        {
            if (Exploded) return;
            Exploded = true;
            PhotonView view = GetComponent<PhotonView>();
            JeusticeHazards.MapObjects.PowderKegExplosion.Call(transform.position, damage, view != null ? -view.ViewID : 0, ownerPlayerID, ownerPlayerID);
            gameObject.SetActive(false);
            PhotonNetwork.Destroy(gameObject);
        }
    }
}

namespace JeusticeHazards.MapObjects
{
    /// <summary>The keg component the keg prefab carries; the same component as TeltelinHazards' keg.</summary>
    public class PowderKegMono : TeltelinHazards.MapObjects.PowderKegMono
    {
        public static readonly Color KegColor = new Color(0.55f, 0.32f, 0.14f);
        public static readonly Color HoopColor = new Color(0.3f, 0.3f, 0.33f);
    }

    /// <summary>A keg's blast: damage and push, falling off with distance, to every player within Radius; kegs in it go off too.</summary>
    public static class PowderKegExplosion
    {
        public const float Radius = 5f;
        public const float Force = 3000f;

        public static void Call(Vector2 position, float damage, int explosionId, int ownerPlayerID, int sourcePlayerID)
        {
            DamageLocalPlayers(position, damage, sourcePlayerID);
            foreach (Collider2D hit in Physics2D.OverlapCircleAll(position, Radius))
            {
                var keg = hit != null ? hit.GetComponentInParent<TeltelinHazards.MapObjects.PowderKegMono>() : null;
                if (keg != null && !keg.Exploded) keg.Detonate(damage, ownerPlayerID);
            }
        }

        /// <summary>Damages and pushes the players this client owns that are within Radius.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DamageLocalPlayers(Vector2 position, float damage, int sourcePlayerID)
        {
            if (PlayerManager.instance == null) return;
            Player source = PlayerManager.instance.players.Find(p => p != null && p.playerID == sourcePlayerID);
            foreach (Player player in PlayerManager.instance.players.ToList())
            {
                if (player == null || player.data.dead || !player.data.view.IsMine) continue;
                Vector2 away = (Vector2)player.transform.position - position;
                float distance = away.magnitude;
                if (distance > Radius) continue;
                Vector2 direction = distance > 0.001f ? away / distance : Vector2.up;
                float falloff = 1f - 0.5f * distance / Radius;
                player.data.healthHandler.CallTakeDamage(direction * damage * falloff, position, null, source, true);
                player.data.healthHandler.CallTakeForce(direction * Force * falloff, ForceMode2D.Impulse, false, false, 0f);
            }
        }
    }
}

namespace TeltelinHazards.Cards
{
    /// <summary>The hazards plug-in's card namespace; the plug-in imports it but calls nothing in it.</summary>
    public static class CardsInfo
    {
    }
}

namespace TeltelinHazards.Buildup
{
    /// <summary>The hazards plug-in's build-up namespace; imported, nothing called.</summary>
    public static class BuildupInfo
    {
    }
}

namespace TeltelinHazards.Content
{
    /// <summary>The hazards plug-in's content namespace; imported, nothing called.</summary>
    public static class ContentInfo
    {
    }
}

namespace JeusticeHazards.Art
{
    /// <summary>The hazards plug-in's art namespace; imported, nothing called.</summary>
    public static class ArtInfo
    {
    }
}

namespace JeusticeHazards.NPower
{
    /// <summary>The hazards plug-in's NPower namespace; imported, nothing called.</summary>
    public static class NPowerInfo
    {
    }
}
