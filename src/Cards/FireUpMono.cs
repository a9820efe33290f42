/*
 * Shows a floating stack counter above a Fire Up! player. It is created in Start and destroyed
 * with the component. LateUpdate refreshes its text, visibility, size and position every frame,
 * and Pop starts a short swell.
 */
using UnityEngine;

namespace LanroRex.Cards
{
    // Floating "x3" above a Fire Up! player's head.
    public class FireUpMono : MonoBehaviour
    {
        private const float Height = 2.3f;
        private const float Size = 0.07f;
        private static readonly Color Flame = new Color(1f, 0.55f, 0.1f);

        private Player _player;
        private TextMesh _label;
        /// <summary>
        /// Starting far in the past means no swell plays before the first kill.
        /// </summary>
        private float _pop = -10f;

        private void Start()
        {
            _player = GetComponent<Player>();
            _label = WorldText.Create("Fire Up! count", "", transform.position, Flame, Size, 101, TextAnchor.MiddleCenter);
        }

        private void OnDestroy()
        {
            if (_label != null)
            {
                Destroy(_label.gameObject);
            }
        }

        public void Pop()
        {
            _pop = Time.time;
        }

        private void LateUpdate()
        {
            if (_label == null || _player == null)
            {
                return;
            }
            int stacks = FireUp.StacksOf(_player);
            // The label is hidden at 0 stacks, on death and while the player object is inactive.
            bool visible = stacks > 0 && !_player.data.dead && _player.gameObject.activeInHierarchy;
            _label.gameObject.SetActive(visible);
            if (!visible)
            {
                return;
            }
            _label.text = $"x{stacks}";
            // Gets big when you kill someone, shrinks back.
            float t = Time.time - _pop;
            // The size starts at 1.8 times at the moment of a kill, is 1.4 times after 0.2 s and
            // is back to 1 after 0.4 s.
            float grow = t < 0.4f ? 1f + 0.8f * (1f - t / 0.4f) : 1f;
            _label.characterSize = Size * grow;
            _label.transform.position = _player.transform.position + Vector3.up * Height;
        }
    }
}
