// Stand-in for the engine's Transform and RectTransform: the scene hierarchy with local and world
// position, rotation and scale. In the stand-in every canvas is a screen overlay, so a
// RectTransform's world position is its screen position in pixels.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
    public class Transform : Component, IEnumerable {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        private readonly List<Transform> _children = new();

        /// <summary>
        /// Set on every change of this transform or one above it; the stand-in never clears it.
        /// </summary>
        public bool hasChanged { get; set; } = true;

        private void Changed() {
            hasChanged = true;
            foreach (var child in _children)
                child.Changed();
        }

        internal virtual void CopyFrom(Transform other) {
            _localPosition = other._localPosition;
            _localRotation = other._localRotation;
            _localScale = other._localScale;
        }

        public Vector3 localPosition {
            get => _localPosition;
            set { _localPosition = value; Changed(); }
        }

        public Quaternion localRotation {
            get => _localRotation;
            set { _localRotation = value; Changed(); }
        }

        public Vector3 localScale {
            get => _localScale;
            set { _localScale = value; Changed(); }
        }

        public Vector3 localEulerAngles {
            get => _localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 position {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix {
            get {
                var local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Vector3 TransformPoint(Vector3 point) {
            var p = _localRotation * Vector3.Scale(point, _localScale) + _localPosition;
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point) {
            var p = _parent == null ? point : _parent.InverseTransformPoint(point);
            p = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(p.x / _localScale.x, p.y / _localScale.y, p.z / _localScale.z);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Transform parent {
            get => _parent;
            set => SetParent(value);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform newParent, bool worldPositionStays = true) {
            if (newParent == _parent) return;
            var wasActive = gameObject.activeInHierarchy;
            var worldPos = position;
            var worldRot = rotation;
            _parent?._children.Remove(this);
            _parent = newParent;
            _parent?._children.Add(this);
            // Only position and rotation are kept; Unity also changes localScale so the world
            // scale stays the same.
            if (worldPositionStays) {
                position = worldPos;
                rotation = worldRot;
            }
            Changed();
            if (wasActive != gameObject.activeInHierarchy)
                EngineHost.HierarchyActiveChanged(gameObject, gameObject.activeInHierarchy);
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        /// <summary>
        /// A root always reports 0 here; Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetAsLastSibling() {
            // A root is left where it is; Unity moves it to the end of the scene's root objects.
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        /// <summary>
        /// Finds a descendant by name or by a path "a/b/c", inactive ones included.
        /// </summary>
        public Transform Find(string path) {
            var t = this;
            foreach (var part in path.Split('/')) {
                t = t._children.Find(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform ancestor) {
            for (var t = this; t != null; t = t._parent)
                if (t == ancestor) return true;
            return false;
        }

        internal void DetachChild(Transform child) => _children.Remove(child);

        /// <summary>
        /// Iterates a copy of the child list, so reparenting during the loop still visits each
        /// child once; Unity's enumerator reads the live list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => new List<Transform>(_children).GetEnumerator();
    }

    public sealed class RectTransform : Transform {
        public enum Axis { Horizontal, Vertical }

        public Vector2 sizeDelta;
        public Vector2 pivot = new(0.5f, 0.5f);
        public Vector2 anchorMin = new(0.5f, 0.5f);
        public Vector2 anchorMax = new(0.5f, 0.5f);

        internal override void CopyFrom(Transform other) {
            base.CopyFrom(other);
            if (other is not RectTransform r) return;
            sizeDelta = r.sizeDelta;
            pivot = r.pivot;
            anchorMin = r.anchorMin;
            anchorMax = r.anchorMax;
        }

        /// <summary>
        /// The offset of the pivot from the parent's pivot.
        /// </summary>
        public Vector2 anchoredPosition {
            // Anchors are not used: this is just the local position, while in Unity it is measured
            // from the reference point the anchors set.
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>
        /// The size is always sizeDelta; in Unity, anchors set apart add the matching share of the
        /// parent's size.
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size) {
            if (axis == Axis.Horizontal) sizeDelta.x = size;
            else sizeDelta.y = size;
        }

        public void GetWorldCorners(Vector3[] fourCorners) {
            var r = rect;
            fourCorners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            fourCorners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCorners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCorners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }
}
