// Stand-in for UnityEngine.Transform and RectTransform: parent/child hierarchy with local and world poses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform ParentRef;
        internal readonly List<Transform> Children = new();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform() { }
        public Transform(IntPtr pointer) { }

        public Transform parent { get => ParentRef; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.ParentRef != null) t = t.ParentRef; return t; } }
        public int childCount => Children.Count;
        public bool hasChanged { get; set; }

        public Vector3 localPosition { get => _localPosition; set { _localPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => _localRotation; set { _localRotation = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get => _localScale; set { _localScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => ParentRef == null ? _localPosition : ParentRef.TransformPoint(_localPosition);
            set => localPosition = ParentRef == null ? value : ParentRef.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => ParentRef == null ? _localRotation : ParentRef.rotation * _localRotation;
            set => localRotation = ParentRef == null ? value : Quaternion.Inverse(ParentRef.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// A plain product of local scales that ignores rotation; Unity's lossyScale allows for
        /// rotated parents with non-uniform scale, so the two differ there.
        /// </summary>
        public Vector3 lossyScale => ParentRef == null ? _localScale : Vector3.Scale(ParentRef.lossyScale, _localScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }

        /// <summary>
        /// Built on lossyScale, so it shares that difference from Unity's full matrix transform.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? local.x / s.x : 0, s.y != 0 ? local.y / s.y : 0, s.z != 0 ? local.z / s.z : 0);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => rotation * new Vector3(x, y, z);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public Vector3 InverseTransformVector(Vector3 v) { var s = lossyScale; var l = Quaternion.Inverse(rotation) * v; return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z); }

        public void Translate(Vector3 t) => Translate(t, Space.Self);
        public void Translate(Vector3 t, Space space) => position += space == Space.World ? t : TransformDirection(t);
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space space)
        {
            var q = Quaternion.Euler(eulers);
            if (space == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space space)
        {
            if (space == Space.Self) localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp); }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == ParentRef) return;
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            ParentRef?.Children.Remove(this);
            ParentRef = p;
            p?.Children.Add(this);
            if (p != null) gameObject.SceneName = p.root.gameObject.SceneName;
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                if (p != null) { var ps = p.lossyScale; localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z); }
                else localScale = ws;
            }
            bool nowActive = gameObject != null && gameObject.activeInHierarchy;
            if (wasActive != nowActive) StandInEngine.ActiveChanged(gameObject, nowActive);
        }

        public Transform GetChild(int index) => index >= 0 && index < Children.Count ? Children[index] : throw new UnityException("Transform child out of bounds");
        /// <summary>
        /// Root transforms always report 0 here, and SetSiblingIndex leaves them alone, while Unity
        /// keeps an order among a scene's roots.
        /// </summary>
        public int GetSiblingIndex() => ParentRef == null ? 0 : ParentRef.Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (ParentRef == null) return;
            var list = ParentRef.Children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (var c in Children.ToArray()) c.SetParent(null); }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.ParentRef) if (t == p) return true; return false; }

        /// <summary>Finds a child by name or by a "a/b/c" path below this transform (inactive children too).</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.Children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public Transform FindChild(string path) => Find(path);

        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
    }

    public partial class RectTransform : Transform
    {
        public RectTransform() { }
        public RectTransform(IntPtr pointer) { }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        /// <summary>
        /// Here simply the x and y of localPosition, whereas Unity measures it from the point the
        /// anchors mark in the parent rectangle, so they match only when that point coincides with
        /// the parent's pivot.
        /// </summary>
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        /// <summary>The rectangle in local space: the parent's size through the anchors plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = ParentRef is RectTransform prt ? prt.rect.size : Vector2.zero;
                var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }

        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = ParentRef is RectTransform prt ? prt.rect.size : Vector2.zero;
            var sd = sizeDelta;
            int i = (int)axis;
            sd[i] = size - parentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            var a = anchorMin; a[axis] = end ? 1 : 0; anchorMin = a;
            a = anchorMax; a[axis] = end ? 1 : 0; anchorMax = a;
            var sd = sizeDelta; sd[axis] = size; sizeDelta = sd;
            var ap = anchoredPosition; ap[axis] = end ? -inset - size * (1 - pivot[axis]) : inset + size * pivot[axis]; anchoredPosition = ap;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
        /// <summary>
        /// Empty here, unlike Unity, which recomputes the rectangle data at once; this stub's rect
        /// is worked out on each read.
        /// </summary>
        public void ForceUpdateRectTransforms() { }

        /// <summary>Swaps a GameObject's plain Transform for a RectTransform, keeping pose, parent and children.</summary>
        internal static RectTransform Replace(GameObject go)
        {
            var old = go.transform;
            var rt = new RectTransform { GameObjectRef = go };
            rt.ParentRef = old.ParentRef;
            if (old.ParentRef != null) { var idx = old.ParentRef.Children.IndexOf(old); old.ParentRef.Children[idx] = rt; }
            rt.Children.AddRange(old.Children);
            foreach (var c in rt.Children) c.ParentRef = rt;
            rt.localPosition = old.localPosition; rt.localRotation = old.localRotation; rt.localScale = old.localScale;
            go.Components[0] = rt;
            return rt;
        }
    }

    public partial class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
