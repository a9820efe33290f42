using System.Collections.Generic;
using UnityEngine;

namespace LanroRex.Cards
{
    // A black ring around the viewer whose inner edge is Heart of Darkness's sight distance,
    // re-plotted every frame from raycasts so walls cut sightlines. Other players' name tags
    // are hidden while they are out of that sight.
    public class Darkness : MonoBehaviour
    {
        /// <summary>
        /// Sizes the vertex and triangle arrays. With 240 rays they sit 1.5 degrees apart.
        /// </summary>
        private const int Rays = 240;
        // How far the black outer ring extends.
        private const float Far = 400f;
        /// <summary>
        /// Over the last 0.5s the alpha falls from 1 to 0. For example, 0.25s left gives alpha 0.5.
        /// </summary>
        private const float FadeOut = 0.5f;
        private const float SeeInto = 4f;   // how far past a wall's face the sight may reach
        private const float Step = 0.25f;   // for finding how deep past the hit a wall really goes
        private static readonly Color Black = new Color(0.01f, 0.005f, 0.02f);

        private static Darkness _current;
        private static Material _material;

        private Player _viewer;
        private float _until;
        private Mesh _mesh;
        private readonly HashSet<Canvas> _hidden = new HashSet<Canvas>();

        public static void Begin(Player viewer, float seconds)
        {
            // Stops any running instance first, so at most one Darkness exists at a time.
            Stop();
            var go = new GameObject("Heart of Darkness");
            _current = go.AddComponent<Darkness>();
            _current._viewer = viewer;
            _current._until = Time.time + seconds;
            LanroRex.Log.LogInfo($"Heart of Darkness: player {viewer.playerID}'s screen goes dark for {seconds}s");
        }

        public static void Stop()
        {
            if (_current != null)
            {
                Destroy(_current.gameObject);
                _current = null;
            }
        }

        private void Awake()
        {
            _mesh = new Mesh();
            var filter = gameObject.AddComponent<MeshFilter>();
            filter.mesh = _mesh;

            var renderer = gameObject.AddComponent<MeshRenderer>();
            // A self-lit shader, kept on the topmost sorting layer; brightness comes entirely
            // from its vertex colors.
            renderer.material = _material ??= new Material(Shader.Find("Sprites/Default"));
            // The last sorting layer and order 32767, the largest short, keep the ring above other
            // sprites.
            var layers = SortingLayer.layers;
            renderer.sortingLayerID = layers[layers.Length - 1].id;
            renderer.sortingOrder = 32767;

            // Four triangles per ray: a fade band from the ray's fade start to its sight point,
            // then solid black out to `Far`. The last ray wraps to the first so the ring is closed.
            var triangles = new int[Rays * 12];
            for (int r = 0; r < Rays; r++)
            {
                // Each ray has three vertices: r*3 is the fade start, +1 the sight point and +2
                // the far point.
                int a = r * 3;
                int b = ((r + 1) % Rays) * 3;
                int q = r * 12;
                triangles[q++] = a;     triangles[q++] = a + 1; triangles[q++] = b + 1; // fade band
                triangles[q++] = a;     triangles[q++] = b + 1; triangles[q++] = b;
                triangles[q++] = a + 1; triangles[q++] = a + 2; triangles[q++] = b + 2; // inner to outer
                triangles[q++] = a + 1; triangles[q++] = b + 2; triangles[q++] = b + 1;
            }

            _mesh.vertices = new Vector3[Rays * 3];
            _mesh.colors = new Color[Rays * 3];
            _mesh.triangles = triangles;
        }

        private void LateUpdate()
        {
            float left = _until - Time.time;
            // Destroys itself once the viewer is gone or dead, or the time is up.
            if (_viewer == null || _viewer.data.dead || left <= 0f)
            {
                Stop();
                return;
            }

            float alpha = Mathf.Clamp01(left / FadeOut);
            Vector2 center = _viewer.transform.position;
            // Vertices are relative to this transform, which follows the viewer.
            transform.position = new Vector3(center.x, center.y, 0f);
            float radius = HeartOfDarkness.SightRadius;
            // With the current constants this is 16 - 2 = 14.
            float fadeStart = radius - HeartOfDarkness.FadeWidth;

            var verts = new Vector3[Rays * 3];
            var colors = new Color[Rays * 3];
            var clear = new Color(Black.r, Black.g, Black.b, 0f);
            var dark = new Color(Black.r, Black.g, Black.b, alpha);

            for (int i = 0; i < Rays; i++)
            {
                Vector2 dir = RayDirection(i);
                float d = Sight(center, dir, radius);
                // If a wall cuts sight before the fade start, the fade vertex collapses onto the
                // sight point and is dark, giving a hard edge at the wall. Otherwise there is a
                // 2-unit gradient from clear to dark.
                bool open = d < fadeStart;
                verts[i * 3] = dir * Mathf.Min(d, fadeStart);
                verts[i * 3 + 1] = dir * d;
                verts[i * 3 + 2] = dir * Far;
                colors[i * 3] = open ? dark : clear;
                colors[i * 3 + 1] = dark;
                colors[i * 3 + 2] = dark;
            }
            _mesh.vertices = verts;
            _mesh.colors = colors;
            _mesh.RecalculateBounds();

            HideFarNames(center, radius);
        }

        // Disables every Canvas under players out of sight, and re-enables only those
        // disabled here once they are back in sight.
        private void HideFarNames(Vector2 center, float radius)
        {
            foreach (Player player in PlayerManager.instance.players)
            {
                if (player == null || player == _viewer) continue;
                Vector2 at = player.transform.position;
                // Tags hide 1 unit inside the sight radius, at 15 units, so a player in the fading
                // edge already loses the tag.
                bool near = Vector2.Distance(center, at) <= radius - 1f && !AchooMono.BehindWall(center, at, null);
                foreach (Canvas canvas in player.GetComponentsInChildren<Canvas>(true))
                {
                    // Only canvases disabled here are tracked, so a canvas that something else
                    // turned off stays off.
                    if (!near && canvas.enabled)
                    {
                        canvas.enabled = false;
                        _hidden.Add(canvas);
                    }
                    else if (near && _hidden.Remove(canvas))
                        canvas.enabled = true;
                }
            }
        }

        private void OnDestroy()
        {
            // Restores every tag this instance hid, whether it ended by timing out or through
            // Stop.
            foreach (Canvas canvas in _hidden)
                if (canvas != null) canvas.enabled = true;
            _hidden.Clear();

            if (_mesh != null) Destroy(_mesh);
            if (_current == this) _current = null;
        }

        private static Vector2 RayDirection(int i)
        {
            // Example: i = 60 gives pi/2, which points straight up.
            float angle = i * 2f * Mathf.PI / Rays;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        // Distance along `dir` from `from` to the nearest solid surface, or `max` if nothing
        // is in the way inside that distance. Triggers, the background layer, players, bullets
        // and dynamic bodies are ignored. `RaycastAll` does not sort its hits, so the nearest
        // one is kept, then pushed into the wall while the collider still covers the point.
        private static float Sight(Vector2 from, Vector2 dir, float max)
        {
            float best = max;
            Collider2D hit = null;
            int backgroundLayer = LayerMask.NameToLayer("BackgroundObject");
            foreach (RaycastHit2D h in Physics2D.RaycastAll(from, dir, max))
            {
                Collider2D collider = h.collider;
                if (collider == null || collider.isTrigger) continue;
                if (collider.gameObject.layer == backgroundLayer) continue; // the map's back wall panel
                if (collider.GetComponentInParent<Player>() != null) continue;
                if (collider.GetComponentInParent<ProjectileHit>() != null) continue;
                if (collider.attachedRigidbody != null && collider.attachedRigidbody.bodyType == RigidbodyType2D.Dynamic) continue;
                // RaycastAll is unsorted, so only the nearest qualifying hit is kept.
                if (h.distance >= best) continue;
                best = h.distance;
                hit = collider;
            }
            if (hit == null) return max;

            float stop = best;
            float slackEnd = Mathf.Min(max, best + SeeInto);
            // Walks inward in 0.25 steps while the collider still contains the point, at most
            // SeeInto past the face. The result always reaches one step past the last covered
            // point, capped at max, so a wall about 1 unit thick hit at 10 gives about 11.
            while (stop + Step <= slackEnd && hit.OverlapPoint(from + dir * (stop + Step)))
                stop += Step;
            return Mathf.Min(max, stop + Step);
        }
    }
}
