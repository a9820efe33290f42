/*
 * Card that turns the gun into a five-pellet drilling shotgun: SetupCard writes the gun stats and
 * swaps the projectile spawn list for copies of the vanilla drill ammo's entries with their drill
 * depth raised to DrillDepth. OnAddCard and OnRemoveCard attach and remove the ShotgunLook sprite,
 * and Of finds that look from a gun, so other code can tell whether a gun's player holds the card.
 */
using System.Linq;
using HarmonyLib;
using LanroRex.Art;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    // Shotgun blast whose pellets are real drill rounds. The prefab we
    // arm is a private clone of the vanilla drill whose meters reach
    // the full DrillDepth.
    public class ActualShotgun : ChaosCard
    {
        /// <summary>
        /// Passed to ChaosCard.Count in OnRemoveCard to count the player's copies.
        /// </summary>
        public static CardInfo Card;

        /// <summary>
        /// Meters of drilling written into every RayHitDrill of each cloned add-on.
        /// </summary>
        public const float DrillDepth = 4f;

        // Inactive holder that keeps drill clones out of the scene until
        // they are armed.
        private static Transform _holder;

        protected override string GetTitle() => "Actual Shotgun";

        protected override string GetDescription()
            => "A real shotgun. Pellets drill through walls.";

        protected override GameObject GetCardArt() =>
            CardArt.Template<ActualShotgunArt>("Actual Shotgun art");

        protected override CardInfo.Rarity GetRarity() => ChaosCard.ModdedRarity("Epic", CardInfo.Rarity.Rare);

        protected override CardThemeColor.CardThemeColorType GetTheme()
            => CardThemeColor.CardThemeColorType.DestructiveRed;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Bullets", "+5"),
            Stat("Damage", "+35%"),
            Stat("Ammo", "+12"),
            Stat("walls", "Drills"),
            Stat("ATKSPD", "-150%", false),
            Stat("Reload time", "+100%", false)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun,
            ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.numberOfProjectiles = 5;
            gun.damage = 1.35f;
            gun.ammo = 12;
            gun.spread = 0.2f;
            gun.attackSpeed = 2.5f;
            gun.reloadTime = 2f;

            // Spawn entries come from the vanilla drill ammo card; if it cannot be loaded or has
            // none, the gun keeps its own entries and a warning is logged.
            var ammo = Resources.Load<GameObject>("0 cards/drillammo");
            var drill = ammo != null ? ammo.GetComponent<Gun>() : null;
            var spawns = drill != null ? drill.objectsToSpawn : null;
            if (spawns != null && spawns.Length > 0)
                gun.objectsToSpawn = spawns.Select(DeepDrill).ToArray();
            else
                LanroRex.Log.LogWarning("Actual Shotgun: vanilla Drill Ammo not found, " +
                                             "bullets won't drill");
        }

        // The same drill recipe at full depth: a clone of the vanilla
        // prefab with its RayHitDrills deepened.
        private static ObjectsToSpawn DeepDrill(ObjectsToSpawn original)
        {
            // MemberwiseClone is protected, so it is called by reflection to get a shallow copy;
            // the vanilla entry is never changed.
            var copy = (ObjectsToSpawn)AccessTools
                .Method(typeof(object), "MemberwiseClone")
                .Invoke(original, null);
            // An entry with no add-on, or an add-on without a RayHitDrill, is returned as a plain
            // copy still sharing the original add-on.
            if (original.AddToProjectile == null ||
                original.AddToProjectile.GetComponentInChildren<RayHitDrill>(true) == null)
                return copy;

            // The holder is created once, inactive and kept across scene loads, so clones parented
            // under it stay inactive.
            if (_holder == null)
            {
                var holder = new GameObject("Actual Shotgun drill (inactive)");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                _holder = holder.transform;
            }
            // Each drilling entry gets its own clone, so deepening its RayHitDrill components,
            // inactive ones included, leaves the vanilla prefab untouched.
            var clone = Object.Instantiate(original.AddToProjectile, _holder);
            clone.name = original.AddToProjectile.name + " Shotgun";
            foreach (var drill in clone.GetComponentsInChildren<RayHitDrill>(true))
                drill.metersOfDrilling = DrillDepth;
            copy.AddToProjectile = clone;
            return copy;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo,
            CharacterData data, HealthHandler health, Gravity gravity, Block block,
            CharacterStatModifiers characterStats)
        {
            // GetOrAdd keeps a second copy of the card from adding a second look.
            player.gameObject.GetOrAddComponent<ShotgunLook>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo,
            CharacterData data, HealthHandler health, Gravity gravity, Block block,
            CharacterStatModifiers characterStats)
        {
            // The look is destroyed only when Count reports at most one copy, so it stays while
            // more copies are held.
            if (ChaosCard.Count(player, Card) <= 1)
                Object.Destroy(player.GetComponent<ShotgunLook>());
        }

        /// <summary>
        /// Null for a null gun, a gun without a player, or a player without the look.
        /// </summary>
        internal static ShotgunLook Of(Gun gun) =>
            gun != null && gun.player != null ? gun.player.GetComponent<ShotgunLook>() : null;
    }

    // Shotgun sprite on the gun; yields to the boxer's pose and to an
    // active flamethrower look.
    public class ShotgunLook : GunSkin
    {
        protected override string SpriteName => "shotgun";
        protected override float Length => 2.4f;
        protected override float Forward => 0.25f;

        protected override bool Yields => GetComponent<BoxerLook>() != null ||
                                         FlamethrowerLook.Active(this);
    }
}
