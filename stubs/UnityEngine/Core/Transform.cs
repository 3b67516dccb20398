// Stand-in for UnityEngine.Transform and RectTransform (Unity engine), written from the game's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Headless;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentRef;
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;
        private Vector3? localEuler;

        internal Transform() { }

        // ---- hierarchy ----

        public Transform parent
        {
            get { return parentRef; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!ReferenceEquals(t.parentRef, null)) t = t.parentRef;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentRef)) return;
            for (Transform t = p; !ReferenceEquals(t, null); t = t.parentRef)
            {
                if (ReferenceEquals(t, this)) return;
            }
            GameObject go = gameObject;
            bool wasLive = go.IsLive;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            int oldScene = root.gameObject.sceneHandle;
            if (!ReferenceEquals(parentRef, null)) parentRef.children.Remove(this);
            parentRef = p;
            if (!ReferenceEquals(p, null))
            {
                p.children.Add(this);
                if (p.gameObject.isAsset != go.isAsset) ObjectTools.SetAsset(go, p.gameObject.isAsset);
            }
            else
            {
                go.sceneHandle = oldScene;
            }
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                Vector3 parentScale = ReferenceEquals(p, null) ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
            }
            bool nowLive = go.IsLive;
            if (wasLive != nowLive) Engine.ActivationChanged(go, nowLive);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; !ReferenceEquals(t, null); t = t.parentRef)
            {
                if (ReferenceEquals(t, other)) return true;
            }
            return false;
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (!child.destroyed && child.name == part) { next = child; break; }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// A transform with no parent gives 0 here, whereas Unity gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => ReferenceEquals(parentRef, null) ? 0 : parentRef.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here, whereas Unity reorders it among the scene's
            // root objects.
            if (ReferenceEquals(parentRef, null)) return;
            List<Transform> list = parentRef.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // ---- local values ----

        public Vector3 localPosition
        {
            get { return localPos; }
            set { localPos = value; }
        }

        public Quaternion localRotation
        {
            get { return localRot; }
            set { localRot = value; localEuler = null; }
        }

        public Vector3 localScale
        {
            get { return localScl; }
            set { localScl = value; }
        }

        public Vector3 localEulerAngles
        {
            get { return localEuler ?? ToEuler(localRot); }
            set { localRot = Quaternion.Euler(value); localEuler = value; }
        }

        // ---- world values ----

        public Vector3 position
        {
            get { return ReferenceEquals(parentRef, null) ? localPos : parentRef.TransformPoint(localPos); }
            set { localPos = ReferenceEquals(parentRef, null) ? value : parentRef.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return ReferenceEquals(parentRef, null) ? localRot : parentRef.rotation * localRot; }
            set { localRotation = ReferenceEquals(parentRef, null) ? value : Inverse(parentRef.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return ToEuler(rotation); }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            // The scales are multiplied axis by axis and parent rotations are ignored. Unity's
            // lossyScale takes rotated parents into account, so under a rotated parent with uneven
            // scale the two give different results.
            get { return ReferenceEquals(parentRef, null) ? localScl : Mul(parentRef.lossyScale, localScl); }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPos, localRot, localScl);
                return ReferenceEquals(parentRef, null) ? local : parentRef.localToWorldMatrix * local;
            }
        }

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public void Rotate(Vector3 eulers) => localRotation = localRot * Quaternion.Euler(eulers);

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle));

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPos + localRot * Mul(localScl, p);
            return ReferenceEquals(parentRef, null) ? local : parentRef.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = ReferenceEquals(parentRef, null) ? p : parentRef.InverseTransformPoint(p);
            return DivScale(Inverse(localRot) * (inParent - localPos), localScl);
        }

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 local = localRot * Mul(localScl, v);
            return ReferenceEquals(parentRef, null) ? local : parentRef.TransformVector(local);
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 inParent = ReferenceEquals(parentRef, null) ? v : parentRef.InverseTransformVector(v);
            return DivScale(Inverse(localRot) * inParent, localScl);
        }

        internal void CopyLocalValues(Transform from)
        {
            localPos = from.localPos;
            localRot = from.localRot;
            localScl = from.localScl;
            localEuler = from.localEuler;
        }

        private static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        private static Vector3 DivScale(Vector3 v, Vector3 s) => new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));

        private static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (n == 0f) return Quaternion.identity;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        /// <summary>Euler angles (degrees, 0..360) for Unity's z-then-x-then-y rotation order.</summary>
        private static Vector3 ToEuler(Quaternion q)
        {
            double m12 = 2.0 * (q.y * q.z - q.w * q.x);
            double x, y, z;
            if (Math.Abs(m12) < 0.999999)
            {
                x = Math.Asin(-m12);
                y = Math.Atan2(2.0 * (q.x * q.z + q.w * q.y), 1.0 - 2.0 * (q.x * q.x + q.y * q.y));
                z = Math.Atan2(2.0 * (q.x * q.y + q.w * q.z), 1.0 - 2.0 * (q.x * q.x + q.z * q.z));
            }
            else
            {
                x = m12 < 0 ? Math.PI / 2 : -Math.PI / 2;
                y = Math.Atan2(-2.0 * (q.x * q.z - q.w * q.y), 1.0 - 2.0 * (q.y * q.y + q.z * q.z));
                z = 0;
            }
            return new Vector3(Degrees(x), Degrees(y), Degrees(z));
        }

        private static float Degrees(double radians)
        {
            double d = radians * 180.0 / Math.PI % 360.0;
            if (d < 0) d += 360.0;
            if (d >= 359.9999) d = 0;
            return (float)d;
        }
    }

    /// <summary>
    /// Every GameObject here carries a RectTransform. anchoredPosition is the local position's x/y
    /// (anchors are taken as one point); the rect size is sizeDelta plus the anchors' share of the
    /// parent's rect.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);
        private Vector2 sizeDeltaValue = new Vector2(100f, 100f);

        public Vector2 anchorMin { get { return anchorMinValue; } set { anchorMinValue = value; } }
        public Vector2 anchorMax { get { return anchorMaxValue; } set { anchorMaxValue = value; } }
        public Vector2 pivot { get { return pivotValue; } set { pivotValue = value; } }
        public Vector2 sizeDelta { get { return sizeDeltaValue; } set { sizeDeltaValue = value; } }

        public Vector2 anchoredPosition
        {
            get { Vector3 p = localPosition; return new Vector2(p.x, p.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        public Vector3 anchoredPosition3D
        {
            get { return localPosition; }
            set { localPosition = value; }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = RectSize;
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        private Vector2 ParentSize
        {
            get
            {
                var parentRect = parent as RectTransform;
                return ReferenceEquals(parentRect, null) ? Vector2.zero : parentRect.RectSize;
            }
        }

        private Vector2 RectSize => sizeDeltaValue + Vector2.Scale(anchorMaxValue - anchorMinValue, ParentSize);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDeltaValue, pivotValue); }
            set
            {
                Vector2 change = value - offsetMin;
                sizeDeltaValue -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivotValue);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDeltaValue, Vector2.one - pivotValue); }
            set
            {
                Vector2 change = value - offsetMax;
                sizeDeltaValue += change;
                anchoredPosition += Vector2.Scale(change, pivotValue);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize;
            if (axis == Axis.Horizontal)
                sizeDeltaValue.x = size - (anchorMaxValue.x - anchorMinValue.x) * parentSize.x;
            else
                sizeDeltaValue.y = size - (anchorMaxValue.y - anchorMinValue.y) * parentSize.y;
        }

        /// <summary>
        /// The array must hold at least four elements, or the writes below throw, whereas Unity
        /// logs an error and returns for a null or short array.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal void CopyRectValues(RectTransform from)
        {
            anchorMinValue = from.anchorMinValue;
            anchorMaxValue = from.anchorMaxValue;
            pivotValue = from.pivotValue;
            sizeDeltaValue = from.sizeDeltaValue;
        }
    }
}
