/*
 * Adds 70% HP, takes away 15% move speed, and cuts damage taken while the player stands still.
 * OnAddCard attaches TortoiseShellMono and calls Combos.MergeSoon. The component counts the player
 * as still after 0.25 s within 0.15 units of an anchor, and draws a fading shell sprite above the
 * body. A high-priority Harmony prefix on HealthHandler.DoDamage scales damage while Still, and
 * Holds exposes the same state to other code. The component is shared with AncientTurtle and
 * counts copies of both cards.
 */
using HarmonyLib;
using UnboundLib;
using UnityEngine;

namespace LanroRex.Cards
{
    /// <summary>
    /// Tortoise Shell: while you stand still you take less damage.
    /// </summary>
    public class TortoiseShell : ChaosCard
    {
        public static CardInfo Card;
        public const float DamageTaken = 0.5f;
        public const float StillTime = 0.25f;
        public const float StillDistance = 0.15f;

        protected override string GetTitle() => "Tortoise Shell";

        protected override string GetDescription() => "While you stand still, you take 50% less damage and can't be knocked back.\n<color=#FFD24A>Combo with Troll Regeneration</color>";

        protected override GameObject GetCardArt() => CardArt.Template<Art.TortoiseShellArt>("Tortoise Shell art");

        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;

        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.NatureBrown;

        protected override CardInfoStat[] CardStats() => new[]
        {
            Stat("Standing still", $"-{(int)(DamageTaken * 100f)}% dmg taken", true),
            Stat("Standing still", "No knockback", true),
            Stat("HP", "+70%", true),
            Stat("Move speed", "-15%", false)
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            statModifiers.health = 1.7f;
            statModifiers.movementSpeed = 0.85f;
        }

        /// <summary>
        /// Holds returns false for a null component or one without the shell component.
        /// </summary>
        internal static bool Holds(Component c)
        {
            var mono = c != null ? c.GetComponent<TortoiseShellMono>() : null;
            return mono != null && mono.Still;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            Combos.MergeSoon(player);
            player.gameObject.GetOrAddComponent<TortoiseShellMono>();
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Copies of both cards are counted because they share one component; it goes only when
            // at most one copy remains in total.
            if (Count(player, Card) + Count(player, AncientTurtle.Card) <= 1)
            {
                Object.Destroy(player.GetComponent<TortoiseShellMono>());
            }
        }
    }

    /// <summary>
    /// Tracks whether the player is standing still and shows the shell while so.
    /// </summary>
    public class TortoiseShellMono : MonoBehaviour
    {
        private const float Width = 1.75f;
        private const float Lift = 0.3f;

        private Player _player;
        private Vector2 _anchor;
        private float _stillSince;
        private float _spriteWidth = 1f;
        [HideWhenVanished] private SpriteRenderer _shell;
        private float _shown; // fade in and out

        /// <summary>
        /// Still becomes true once StillTime has passed; with _stillSince = 10, it is true from
        /// 10.25 on.
        /// </summary>
        public bool Still { get { return Time.time - _stillSince >= TortoiseShell.StillTime; } }

        private void Start()
        {
            _player = GetComponent<Player>();
            // Starting as if the player had just moved keeps the shell hidden for the first 0.25
            // s.
            _anchor = transform.position;
            _stillSince = Time.time;
            _shell = Sprites.Create("Tortoise Shell", CardArt.Sprite("shell"), transform.position, 1f, Color.white, 10);
            if (_shell.sprite != null)
            {
                // Without a sprite the width stays 1, so the scale division in Update stays
                // defined.
                _spriteWidth = _shell.sprite.bounds.size.x;
            }
        }

        // Puts the shell just in front of the player's frontmost renderer,
        // compared by sorting layer value, then by sorting order.
        private void PutInFront()
        {
            int layer = _shell.sortingLayerID;
            // int.MinValue means no renderer was found; the shell's sorting is then left
            // unchanged.
            int order = int.MinValue;
            int rank = int.MinValue;
            foreach (Renderer other in GetComponentsInChildren<Renderer>())
            {
                int r = SortingLayer.GetLayerValueFromID(other.sortingLayerID);
                if (r > rank || (r == rank && other.sortingOrder > order))
                {
                    rank = r;
                    layer = other.sortingLayerID;
                    order = other.sortingOrder;
                }
            }
            if (order != int.MinValue)
            {
                _shell.sortingLayerID = layer;
                _shell.sortingOrder = order + 1;
            }
        }

        private void Update()
        {
            Vector2 pos = transform.position;
            // Movement is measured from the anchor rather than frame to frame, so slow drift past
            // 0.15 units in total resets the timer. Being dead also resets it.
            if (Vector2.Distance(pos, _anchor) > TortoiseShell.StillDistance || _player.data.dead)
            {
                _anchor = pos;
                _stillSince = Time.time;
            }
            // The fade moves 6 per second, so the shell fades fully in or out in about 0.17 s.
            _shown = Mathf.MoveTowards(_shown, Still && !_player.data.dead ? 1f : 0f, Time.deltaTime * 6f);
            // The body's world diameter, read every frame so size changes show.
            CircleCollider2D collider = GetComponent<CircleCollider2D>();
            // Diameter is collider radius × 2 × x scale; without a collider the x scale alone is
            // used.
            float body = collider != null ? collider.radius * 2f * transform.localScale.x : transform.localScale.x;
            PutInFront();
            // A shown shell sits 0.3 bodies up and a hidden one 0.7 bodies up, so it drops into
            // place as it fades in. With body = 2 that is 0.6 and 1.4.
            _shell.transform.position = transform.position + Vector3.up * body * (Lift + 0.4f * (1f - _shown));
            // Scales the sprite to 1.75 body widths.
            _shell.transform.localScale = Vector3.one * body * Width / _spriteWidth;
            _shell.color = new Color(1f, 1f, 1f, 0.9f * _shown);
        }

        private void OnDestroy()
        {
            // The shell is a separate object, so it is destroyed together with this component.
            if (_shell != null)
            {
                Object.Destroy(_shell.gameObject);
            }
        }
    }

    [HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.DoDamage))]
    [HarmonyPriority(Priority.High)]
    internal static class TortoiseShellDamagePatch
    {
        // Each Tortoise Shell halves the damage, each Ancient Turtle leaves 30% of it.
        private static void Prefix(ref Vector2 damage, CharacterData ___data)
        {
            Player player = ___data != null ? ___data.player : null;
            var mono = player != null ? player.GetComponent<TortoiseShellMono>() : null;
            if (mono != null && mono.Still)
            {
                float take = Mathf.Pow(TortoiseShell.DamageTaken, ChaosCard.Count(player, TortoiseShell.Card))
                    * Mathf.Pow(AncientTurtle.DamageTaken, ChaosCard.Count(player, AncientTurtle.Card));
                damage *= take;
            }
        }
    }
}
