// Stand-in for the Unity engine (UnityEngine.CoreModule): Transform, local position/rotation/scale in a parent-child hierarchy, world values computed through the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each transform stores only its local position, rotation and scale, plus links to its parent
    /// and children. World values and matrices are recomputed through the parent chain on every
    /// read. World setters convert back to local values through the parent's inverse. Changing a
    /// local value marks the transform and all its descendants as changed, and SetParent keeps
    /// world values unless told otherwise.
    /// </summary>
    public enum Space
    {
        World = 0,
        Self = 1,
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        public Transform()
        {
        }

        /// <summary>Takes the place of another Transform of the same GameObject (a RectTransform replacing it).</summary>
        internal void TakeHierarchyFrom(Transform old)
        {
            localPositionValue = old.localPositionValue;
            localRotationValue = old.localRotationValue;
            localScaleValue = old.localScaleValue;
            hasChanged = true;
            parentTransform = old.parentTransform;
            if ((object)parentTransform != null)
            {
                var index = parentTransform.children.IndexOf(old);
                parentTransform.children[index] = this;
            }
            children = old.children;
            foreach (var child in children)
            {
                child.parentTransform = this;
            }
            old.children = new List<Transform>();
            old.parentTransform = null;
        }

        public bool hasChanged { get; set; } = true;

        // ---- hierarchy ----

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p != null && p.isDestroyed)
            {
                p = null;
            }
            if (ReferenceEquals(p, parentTransform))
            {
                return;
            }
            if ((object)p != null && (ReferenceEquals(p, this) || p.IsChildOf(this)))
            {
                Debug.LogError("Cannot make '" + name + "' a child of '" + p.name + "': that would make a loop.");
                return;
            }
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            DetachFromParent();
            parentTransform = p;
            if ((object)p != null)
            {
                p.children.Add(this);
            }
            if (worldPositionStays)
            {
                localPositionValue = (object)p == null ? worldPosition : p.InverseTransformPoint(worldPosition);
                localRotationValue = (object)p == null ? worldRotation : Quaternion.Inverse(p.rotation) * worldRotation;
                localScaleValue = (object)p == null ? worldScale : Divide(worldScale, p.lossyScale);
            }
            MarkChanged();
            if ((object)owner != null && !owner.isDestroyed)
            {
                owner.RefreshActive();
            }
        }

        /// <summary>Leaves the parent's child list without touching the local values.</summary>
        internal void DetachFromParent()
        {
            if ((object)parentTransform != null)
            {
                parentTransform.children.Remove(this);
                parentTransform = null;
            }
        }

        public Transform root
        {
            get
            {
                var t = this;
                while ((object)t.parentTransform != null)
                {
                    t = t.parentTransform;
                }
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public bool IsChildOf(Transform parent)
        {
            if ((object)parent == null)
            {
                return false;
            }
            for (var t = this; (object)t != null; t = t.parentTransform)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        public Transform Find(string n)
        {
            if (n == null)
            {
                return null;
            }
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                Transform next = null;
                if (part == "..")
                {
                    next = t.parentTransform;
                }
                else
                {
                    foreach (var child in t.children)
                    {
                        if (child.name == part)
                        {
                            next = child;
                            break;
                        }
                    }
                }
                if ((object)next == null)
                {
                    return null;
                }
                t = next;
            }
            return t;
        }

        /// <summary>
        /// Root transforms always report index 0 and ignore SetSiblingIndex in this stub, unlike
        /// Unity, which orders the root objects of a scene and gives each one its own index.
        /// </summary>
        public int GetSiblingIndex() => (object)parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if ((object)parentTransform == null)
            {
                return;
            }
            var siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // ---- local values ----

        public Vector3 localPosition
        {
            get => localPositionValue;
            set
            {
                localPositionValue = value;
                MarkChanged();
            }
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set
            {
                localRotationValue = Quaternion.Normalize(value);
                MarkChanged();
            }
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set
            {
                localScaleValue = value;
                MarkChanged();
            }
        }

        public Vector3 localEulerAngles
        {
            get => localRotationValue.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            localPositionValue = localPosition;
            localRotationValue = Quaternion.Normalize(localRotation);
            MarkChanged();
        }

        private void MarkChanged()
        {
            hasChanged = true;
            foreach (var child in children)
            {
                child.MarkChanged();
            }
        }

        // ---- world values ----

        public Vector3 position
        {
            get => (object)parentTransform == null ? localPositionValue : parentTransform.TransformPoint(localPositionValue);
            set
            {
                localPositionValue = (object)parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
                MarkChanged();
            }
        }

        public Quaternion rotation
        {
            get => (object)parentTransform == null ? localRotationValue : parentTransform.rotation * localRotationValue;
            set
            {
                var q = Quaternion.Normalize(value);
                localRotationValue = (object)parentTransform == null ? q : Quaternion.Normalize(Quaternion.Inverse(parentTransform.rotation) * q);
                MarkChanged();
            }
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>
        /// Parent and local scales are multiplied component by component, with rotation ignored.
        /// Unity derives lossyScale from the full world matrix, so the two can differ under a
        /// rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale =>
            (object)parentTransform == null ? localScaleValue : Vector3.Scale(parentTransform.lossyScale, localScaleValue);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return (object)parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        // ---- conversions ----

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = localPositionValue + localRotationValue * Vector3.Scale(localScaleValue, position);
            return (object)parentTransform == null ? p : parentTransform.TransformPoint(p);
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = (object)parentTransform == null ? position : parentTransform.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(localRotationValue) * (p - localPositionValue), localScaleValue);
        }

        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));

        public Vector3 TransformVector(Vector3 vector)
        {
            var v = localRotationValue * Vector3.Scale(localScaleValue, vector);
            return (object)parentTransform == null ? v : parentTransform.TransformVector(v);
        }

        public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            var v = (object)parentTransform == null ? vector : parentTransform.InverseTransformVector(vector);
            return Divide(Quaternion.Inverse(localRotationValue) * v, localScaleValue);
        }

        public Vector3 InverseTransformVector(float x, float y, float z) => InverseTransformVector(new Vector3(x, y, z));

        private static Vector3 Divide(Vector3 v, Vector3 scale) =>
            new Vector3(scale.x == 0f ? 0f : v.x / scale.x, scale.y == 0f ? 0f : v.y / scale.y, scale.z == 0f ? 0f : v.z / scale.z);

        // ---- movement ----

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            var turn = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
            {
                localRotation = localRotationValue * turn;
            }
            else
            {
                rotation = turn * rotation;
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) =>
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            var turn = Quaternion.AngleAxis(angle, relativeTo == Space.Self ? TransformDirection(axis) : axis);
            rotation = turn * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var direction = worldPosition - position;
            if (direction.sqrMagnitude < 1e-10f)
            {
                return;
            }
            rotation = Quaternion.LookRotation(direction, worldUp);
        }
    }
}
