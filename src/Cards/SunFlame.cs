/*
 * Animates one short-lived flame sprite. Init must run first, since it stores the base size, a
 * random sideways sway and the sprite renderer. Each frame the flame then rises, narrows, shifts
 * from the sun's light colour to red and fades, and it destroys itself once its 0.4 second life is
 * spent.
 */
using UnityEngine;

namespace LanroRex.Cards
{
    // One short flame rising off a burning enemy.
    public class SunFlame : MonoBehaviour
    {
        private static readonly Color Red = new(1f, 0.3f, 0.1f);
        private const float Life = 0.4f;
        private SpriteRenderer _sprite;
        private float _size;
        private float _age;
        private float _sway;

        public void Init(float size)
        {
            _size = size;
            _sway = Random.Range(-1f, 1f);
            _sprite = GetComponent<SpriteRenderer>();
            transform.localScale = Vector3.one * size;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float life = _age / Life;
            if (life >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            transform.position += new Vector3(_sway * 0.6f, 3f, 0f) * Time.deltaTime;
            // At life 0.5 the width is 1 - 0.3 = 0.7 of size and the height is 1.3 - 0.25 = 1.05,
            // so the flame thins faster than it shortens.
            transform.localScale = new Vector3(_size * (1f - 0.6f * life), _size * (1.3f - 0.5f * life), 1f);
            Color color = Color.Lerp(Sun.Light, Red, life);
            color.a = (1f - life) * 0.9f;
            _sprite.color = color;
        }
    }
}
