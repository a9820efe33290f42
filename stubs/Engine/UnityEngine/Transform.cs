// Stand-in for UnityEngine: Transform and RectTransform (hierarchy, local/world maths, UI rects).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation, scale and the parent/children hierarchy.</summary>
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _lp;
        internal Quaternion _lr = Quaternion.identity;
        internal Vector3 _ls = Vector3.one;

        internal virtual Vector3 LP { get => _lp; set => _lp = value; }

        public Vector3 localPosition { get => LP; set => LP = value; }

        public Quaternion localRotation { get => _lr; set => _lr = value; }

        public Vector3 localScale { get => _ls; set => _ls = value; }

        public Vector3 localEulerAngles { get => _lr.eulerAngles; set => _lr = Quaternion.Euler(value); }

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public Vector3 position
        {
            get => _parent == null ? LP : _parent.TransformPoint(LP);
            set => LP = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);

        public Vector3 forward => rotation * Vector3.forward;

        public Transform root
        {
            get
            {
                var t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = LP + _lr * Vector3.Scale(_ls, position);
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(_lr) * ((_parent == null ? position : _parent.InverseTransformPoint(position)) - LP);
            return new Vector3(Div(p.x, _ls.x), Div(p.y, _ls.y), Div(p.z, _ls.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent) if (t == parent) return true;
            return false;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent && (object)parent == _parent) return;
            if (parent != null && parent.IsChildOf(this)) { EngineLoop.Log("Cannot set the parent of " + name + " to its own child."); return; }
            var go = _gameObject;
            bool was = go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = parent == null ? null : parent;
            _parent?._children.Add(this);
            if (worldPositionStays)
            {
                rotation = wr;
                position = wp;
                var ps = _parent == null ? Vector3.one : _parent.lossyScale;
                _ls = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            bool now = go.activeInHierarchy;
            if (was && !now) EngineLoop.Deactivate(go);
            else if (!was && now) EngineLoop.Activate(go);
        }

        internal void SetParentRaw(Transform p)
        {
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => _lr = _lr * Quaternion.Euler(xAngle, yAngle, zAngle);

        /// <summary>
        /// A root transform gives 0 in this stub, while Unity returns its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // On a root transform this stub does nothing, while Unity moves it among the scene's
            // root objects.
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Max(0, Math.Min(index, _parent._children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal Transform SwapToRect()
        {
            var go = _gameObject;
            var rt = (RectTransform)go.AddRaw(typeof(RectTransform));
            go._components.Remove(rt);
            go._components[go._components.IndexOf(this)] = rt;
            rt._lp = _lp; rt._lr = _lr; rt._ls = _ls;
            rt._parent = _parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = rt;
            foreach (var c in _children) { c._parent = rt; rt._children.Add(c); }
            rt._ap = new Vector2(_lp.x, _lp.y);
            _destroyed = true;
            return rt;
        }
    }

    /// <summary>UI transform: anchors, pivot, size and the rect derived from the parent rect.</summary>
    public sealed class RectTransform : Transform
    {
        internal Vector2 _aMin = new Vector2(0.5f, 0.5f), _aMax = new Vector2(0.5f, 0.5f), _ap, _sd = new Vector2(100f, 100f), _pv = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => _aMin; set => _aMin = value; }

        public Vector2 anchorMax { get => _aMax; set => _aMax = value; }

        public Vector2 anchoredPosition { get => _ap; set => _ap = value; }

        public Vector2 sizeDelta { get => _sd; set => _sd = value; }

        public Vector2 pivot { get => _pv; set => _pv = value; }

        public Vector2 offsetMin
        {
            get => _ap - Vector2.Scale(_sd, _pv);
            set { var d = value - offsetMin; _sd -= d; _ap += Vector2.Scale(d, Vector2.one - _pv); }
        }

        public Vector2 offsetMax
        {
            get => _ap + Vector2.Scale(_sd, Vector2.one - _pv);
            set { var d = value - offsetMax; _sd += d; _ap += Vector2.Scale(d, _pv); }
        }

        private Rect ParentRect
        {
            get
            {
                if (_parent is RectTransform p) return p.rect;
                var c = _gameObject?.GetComponent<Canvas>();
                if (c != null && c.renderMode != RenderMode.WorldSpace) return new Rect(0f, 0f, Screen.width, Screen.height);
                return new Rect(0f, 0f, 0f, 0f);
            }
        }

        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                var size = Vector2.Scale(pr.size, _aMax - _aMin) + _sd;
                if (!(_parent is RectTransform) && pr.width > 0f) size = pr.size;
                return new Rect(-_pv.x * size.x, -_pv.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorRef
        {
            get
            {
                if (!(_parent is RectTransform p)) return Vector2.zero;
                var pr = p.rect;
                var a = Vector2.Lerp(_aMin, _aMax, 0f) + Vector2.Scale(_aMax - _aMin, _pv);
                return pr.min + Vector2.Scale(pr.size, a);
            }
        }

        internal override Vector3 LP
        {
            get { var r = AnchorRef + _ap; return new Vector3(r.x, r.y, _lp.z); }
            set { _ap = (Vector2)value - AnchorRef; _lp.z = value.z; }
        }

        /// <summary>
        /// An array with fewer than four elements throws here when indexed. Unity instead logs an
        /// error and leaves the array unfilled.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
