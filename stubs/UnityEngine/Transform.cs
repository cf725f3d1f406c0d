// Stand-in for UnityEngine's Transform and RectTransform (parenting, local and world space), written from the plug-in's calls.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new();
        Vector3 localPos, localScl = Vector3.one;
        Quaternion localRot = Quaternion.identity;
        // World cache (matrix columns, rotation, scale); dirty marks itself and every descendant.
        bool dirty = true;
        Vector3 ax, ay, az, ap, worldScl;
        Quaternion worldRot;

        public Vector3 localPosition { get => localPos; set { localPos = value; Dirty(); } }
        public Quaternion localRotation { get => localRot; set { localRot = value; Dirty(); } }
        public Vector3 localScale { get => localScl; set { localScl = value; Dirty(); } }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get { Clean(); return ap; }
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get { Clean(); return worldRot; }
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale { get { Clean(); return worldScl; } }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        void Dirty()
        {
            if (dirty) return;
            dirty = true;
            foreach (var child in children) child.Dirty();
        }

        void Clean()
        {
            if (!dirty) return;
            Vector3 x = localRot * new Vector3(localScl.x, 0, 0), y = localRot * new Vector3(0, localScl.y, 0), z = localRot * new Vector3(0, 0, localScl.z);
            if (parentT == null) { ax = x; ay = y; az = z; ap = localPos; worldRot = localRot; worldScl = localScl; }
            else
            {
                var p = parentT;
                p.Clean();
                ax = p.Linear(x); ay = p.Linear(y); az = p.Linear(z); ap = p.TransformPoint(localPos);
                worldRot = p.worldRot * localRot;
                worldScl = Vector3.Scale(p.worldScl, localScl);
            }
            dirty = false;
        }

        Vector3 Linear(Vector3 v) => ax * v.x + ay * v.y + az * v.z;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Clean();
            return ap + Linear(position);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Clean();
            var d = position - ap;
            Vector3 yz = Vector3.Cross(ay, az), zx = Vector3.Cross(az, ax), xy = Vector3.Cross(ax, ay);
            float det = Vector3.Dot(ax, yz);
            return det == 0 ? Vector3.zero : new Vector3(Vector3.Dot(yz, d), Vector3.Dot(zx, d), Vector3.Dot(xy, d)) / det;
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        static Vector3 Divide(Vector3 v, Vector3 s) => new(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public Transform parent => parentT;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!parent) parent = null;
            if (parent == parentT || (parent != null && parent.IsChildOf(this))) return;
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            Dirty();
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = parent == null ? scale : Divide(scale, parent.lossyScale);
            }
            StandIn.Version++;
            StandIn.Refresh(gameObject);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentT) if (t == parent) return true;
            return false;
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root transform always reports 0 here, while Unity gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
        internal Transform Root() => parentT == null ? this : parentT.Root();

        internal void CopyLocal(Transform to)
        {
            to.localPosition = localPos;
            to.localRotation = localRot;
            to.localScale = localScl;
        }

        // AddComponent<RectTransform>() swaps the plain Transform for the new one, as in Unity.
        internal void ReplaceWith(Transform t)
        {
            var g = gameObject;
            t.go = g;
            CopyLocal(t);
            t.parentT = parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(this)] = t;
            foreach (var child in children) { child.parentT = t; t.children.Add(child); child.Dirty(); }
            children.Clear();
            g.comps[0] = t;
            StandIn.Components[StandIn.Components.IndexOf(this)] = t;
            destroyed = true;
            StandIn.Version++;
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// A plain field: setting it does not move the transform, unlike Unity, where
        /// anchoredPosition drives the RectTransform's position.
        /// </summary>
        public Vector2 anchoredPosition;
    }
}
