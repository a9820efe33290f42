using UnityEngine;

namespace LanroRex.Cards
{
    // The sun's twinkle - spins as it shines, grows, shrinks to nothing and is gone.
    public class SunTwinkle : MonoBehaviour
    {
        /// <summary>
        /// This shadows UnityEngine.Time, so the frame delta below needs the full name.
        /// </summary>
        private const float Time = 0.4f;
        private Transform _sun;
        private Vector2 _offset;
        private float _size;
        private float _age;
        private SpriteRenderer _sprite;

        public void Init(Transform sun, Vector2 offset, float size)
        {
            _sun = sun;
            _offset = offset;
            _size = size;
            _sprite = GetComponent<SpriteRenderer>();
        }

        private void Update()
        {
            _age += UnityEngine.Time.deltaTime;
            float life = _age / Time;
            // Goes with the sun as well as at the end of its life.
            if (life >= 1f || _sun == null)
            {
                Destroy(gameObject);
                return;
            }
            transform.position = (Vector2)_sun.position + _offset;
            // This makes it roughly `_size` whatever the art's size is.
            float fit = _sprite.sprite != null ? _size / _sprite.sprite.bounds.size.x : _size;
            // Sine of life·π, so zero at first, full size at 0.2 s and zero again at the end.
            transform.localScale = Vector3.one * fit * Mathf.Sin(life * Mathf.PI);
            transform.rotation = Quaternion.Euler(0f, 0f, life * 90f);
        }
    }
}
