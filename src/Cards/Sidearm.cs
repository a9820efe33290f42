/*
 * Gives a card holder a separate pistol that fires only while the main gun reloads. Sidearm adds a
 * SidearmMono to the player and removes it with the last copy. SidearmMono builds a child Gun with
 * its own plain stats and grants three pistol shots at the start of each main reload. On the
 * owner's client it spawns the main gun's projectile through that pistol at half the main damage.
 * During the reload it hides the main gun's renderers and draws a pistol sprite with a recoil
 * kick. OnPistolBullet tags a pistol bullet, spends a shot and plays the shot sound.
 */
using LanroRex.Art;
using Photon.Pun;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    public class Sidearm : ChaosCard
    {
        public static CardInfo Card;

        public const int Ammo = 3;
        public const float DamageShare = 0.5f;
        public const float Cooldown = 0.3f;

        protected override string GetTitle() => "Sidearm";

        protected override string GetDescription() =>
            "While you reload, you can fire a plain pistol: base gun stats, 50% of your damage.";

        protected override GameObject GetCardArt() => CardArt.Template<SidearmArt>("Sidearm art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Pistol ammo", "3", true), Stat("Damage", "+40%", true),
            Stat("Reload time", "+40%", false),
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.damage = 1.4f;
            gun.reloadTime = 1.4f;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            player.gameObject.GetOrAddComponent<SidearmMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Destroyed only when the count is 1 or less, so removing one of several copies keeps
            // the pistol.
            if (Count(player, Card) <= 1)
            {
                Destroy(player.GetComponent<SidearmMono>());
            }
        }
    }

    /// <summary>
    /// Empty component that tags the pistol's holder object.
    /// </summary>
    public class SidearmGun : MonoBehaviour
    {
    }

    /// <summary>
    /// Empty component that OnPistolBullet adds to tag pistol bullets.
    /// </summary>
    public class SidearmBullet : MonoBehaviour
    {
    }

    public class SidearmMono : MonoBehaviour
    {
        /// <summary>
        /// The pistol sprite is scaled to this width in world units; Forward and Kick set its
        /// offset along the aim as fractions of it.
        /// </summary>
        private const float Length = 1.2f;
        private const float Forward = 0.25f;
        private const float Kick = 0.15f;

        private Player _player;
        private GameObject _holder;
        private Gun _pistol;
        [HideWhenVanished]
        private SpriteRenderer _look;
        private readonly System.Collections.Generic.List<Renderer> _hidden = new System.Collections.Generic.List<Renderer>();

        private int _ammo;
        /// <summary>
        /// Holds the previous frame's reload state, so a new reload is caught on its first frame.
        /// </summary>
        private bool _wasReloading;
        private float _readyAt;
        private float _kick;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _holder = new GameObject("LanroRex Sidearm");
            _holder.transform.SetParent(transform, false);
            _holder.AddComponent<SidearmGun>();

            // A second Gun on a child object gives pistol shots their own stats, independent of
            // the main gun's upgrades.
            _pistol = _holder.AddComponent<Gun>();
            _pistol.player = _player;
            _pistol.damage = 1f;
            _pistol.attackSpeed = Sidearm.Cooldown;
            _pistol.numberOfProjectiles = 1;
            _pistol.objectsToSpawn = new ObjectsToSpawn[0];
            _pistol.projectileColor = Color.black;

            // The sprite starts hidden; LateUpdate shows it only while pistol shots remain.
            _look = Sprites.Create("Sidearm pistol", CardArt.Sprite("pistol"), transform.position, 1f, Color.white, 20);
            _look.enabled = false;
        }

        private void OnDestroy()
        {
            // Renderers hidden by HideGun are restored before the helper objects are destroyed.
            ShowGun();
            if (_holder != null)
            {
                Destroy(_holder);
            }

            if (_look != null)
            {
                Destroy(_look.gameObject);
            }
        }

        private void OnDisable()
        {
            if (_look != null)
            {
                _look.enabled = false;
            }

            ShowGun();
        }

        private Gun MainGun => _player.data.weaponHandler != null ? _player.data.weaponHandler.gun : null;

        private void Update()
        {
            CharacterData data = _player.data;
            Gun main = MainGun;
            if (main == null)
            {
                return;
            }

            bool reloading = main.isReloading;
            if (reloading && !_wasReloading)
            {
                // A fresh reload: one pistol magazine per main gun reload.
                _ammo = Sidearm.Ammo;
                // The first pistol shot waits one cooldown, 0.3 seconds, after the reload begins.
                _readyAt = Time.time + Sidearm.Cooldown;
            }
            else if (!reloading)
            {
                // Shots left over when the reload ends are lost.
                _ammo = 0;
            }
            _wasReloading = reloading;

            // The ammo bookkeeping above runs on every client, so the sprite can show everywhere.
            // Only the owner fires, and only with shots left, the cooldown passed and fire held,
            // while alive, playing, not silenced and not a chicken.
            if (!data.view.IsMine || !reloading || _ammo <= 0 || Time.time < _readyAt ||
                !data.input.shootIsPressed || data.dead || !data.isPlaying || data.isSilenced || Chicken.IsChicken(_player))
            {
                return;
            }

            try
            {
                Fire(main);
            }
            catch (System.Exception exception)
            {
                LanroRex.Log.LogError($"Sidearm: {exception}");
                // A failed shot empties the pistol, so the error is not retried every frame.
                _ammo = 0;
            }
        }

        private void Fire(Gun main)
        {
            _readyAt = Time.time + Sidearm.Cooldown;

            // Spawns the main gun's first projectile prefab at the player's position, facing the
            // shoot point's forward direction.
            string name = main.projectiles[0].objectToSpawn.gameObject.name;
            Vector3 forward = main.shootPosition != null ? main.shootPosition.forward : main.transform.forward;
            GameObject bullet = PhotonNetwork.Instantiate(name, _player.transform.position, Quaternion.LookRotation(forward), 0);

            // Half of the main gun's damage times its bullet damage multiplier: 1.4 and 1.0 give
            // 0.7.
            float damage = Sidearm.DamageShare * main.damage * main.bulletDamageMultiplier;
            float seed = Random.Range(0f, 1f);
            if (PhotonNetwork.OfflineMode)
            {
                _pistol.BulletInit(bullet, 1, damage, seed, true);
                return;
            }

            // The RPC names the pistol by its index among the player's child Gun components rather
            // than by reference.
            int index = System.Array.IndexOf(_player.GetComponentsInChildren<Gun>(), _pistol);
            bullet.GetComponent<PhotonView>().RPC("RPCA_Init_SeparateGun", RpcTarget.All,
                _player.playerID, index, 1, damage, seed);
        }

        private void LateUpdate()
        {
            Gun main = MainGun;
            // The sprite shows only during a reload with shots left and while alive; otherwise the
            // main gun's renderers are restored.
            bool show = main != null && _ammo > 0 && main.isReloading && !_player.data.dead;
            _look.enabled = show;
            if (!show)
            {
                ShowGun();
                return;
            }

            HideGun(main);

            // Kick falls from 1 to 0 at 6 per second, so a shot's recoil settles in about 0.17
            // seconds.
            _kick = Mathf.MoveTowards(_kick, 0f, Time.deltaTime * 6f);
            Vector2 aim = main.shootPosition != null ? (Vector2)main.shootPosition.forward : Vector2.right;
            // A zero-length aim falls back to pointing right.
            aim = aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector2.right;
            bool left = aim.x < 0f;

            // The offset along the aim is 1.2 × (0.25 − 0.15 × kick): 0.3 units at rest and 0.12
            // right after a shot.
            _look.transform.position = main.transform.position + (Vector3)(aim * (Length * (Forward - Kick * _kick)));
            // The tilt is up to 20 degrees scaled by kick, with its sign flipped when aiming left.
            Quaternion rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg + (left ? -1f : 1f) * 20f * _kick);
            // When aiming left, a 180-degree turn about x mirrors the sprite so it is not drawn
            // upside down.
            _look.transform.rotation = left ? rotation * Quaternion.Euler(180f, 0f, 0f) : rotation;

            Sprite sprite = _look.sprite;
            // Dividing Length by the sprite's own width makes the drawn pistol 1.2 units long
            // whatever its texture size.
            _look.transform.localScale = Vector3.one * Length / (sprite != null ? sprite.bounds.size.x : 1f);
        }

        private void HideGun(Gun main)
        {
            foreach (Renderer renderer in main.transform.root.GetComponentsInChildren<Renderer>())
            {
                // Skips the pistol sprite, renderers under this component's transform and
                // renderers already disabled. The last check stops the per-frame call from adding
                // the same renderer to _hidden twice.
                if (renderer == null || renderer == _look || renderer.transform.IsChildOf(transform) || !renderer.enabled)
                {
                    continue;
                }

                // The gun's sprites stack: rings and cores draw over the body. A single-sprite
                // cover always ends up behind at least one of them, so copy the order and put
                // the cover a layer above.
                if (renderer is SpriteRenderer sprite)
                {
                    _look.sortingLayerID = sprite.sortingLayerID;
                    // The order only ever rises, so across frames the sprite stays one above the
                    // highest sprite it has covered.
                    _look.sortingOrder = Mathf.Max(_look.sortingOrder, sprite.sortingOrder + 1);
                }

                renderer.enabled = false;
                _hidden.Add(renderer);
            }
        }

        private void ShowGun()
        {
            foreach (Renderer renderer in _hidden)
            {
                // Only renderers this component disabled are turned back on; any destroyed in the
                // meantime are skipped.
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }
            _hidden.Clear();
        }

        internal static void OnPistolBullet(Player player, GameObject bullet)
        {
            bullet.AddComponent<SidearmBullet>();

            SidearmMono mono = player.GetComponent<SidearmMono>();
            if (mono != null)
            {
                mono.Spend();
            }

            try
            {
                // Any exception from the sound call is caught and dropped.
                player.data.weaponHandler.gun.soundGun.PlayShot(1);
            }
            catch (System.Exception)
            {
            }
        }

        private void Spend()
        {
            // Clamped at zero; each spend also restarts the recoil kick at full strength.
            _ammo = Mathf.Max(0, _ammo - 1);
            _kick = 1f;
        }
    }
}
