// Stand-in for the Unity engine (UnityEngine.CoreModule): RectTransform, a Transform whose rect comes from its anchors and size in the parent's rect.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// The rect is computed from the anchors, sizeDelta and pivot inside the parent's rect; the pivot
    /// sits at the anchor reference point plus anchoredPosition, kept in the Transform's localPosition.
    /// When a rect changes, the children are moved so that their anchoredPosition stays (as in Unity);
    /// a child moved under a new parent is realigned the next time it is read.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1,
        }

        private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
        private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
        private Vector2 sizeDeltaValue = new Vector2(100f, 100f);
        private Vector2 pivotValue = new Vector2(0.5f, 0.5f);

        // What the localPosition was last aligned against: the parent, its rect and the position itself.
        private Transform alignedParent;
        private Rect alignedParentRect;
        private Vector3 alignedLocal;

        public RectTransform()
        {
        }

        // ---- the rect ----

        public Rect rect
        {
            get
            {
                var size = SizeIn(ParentRect());
                return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
            }
        }

        public Vector2 anchorMin
        {
            get => anchorMinValue;
            set => Change(() => anchorMinValue = value);
        }

        public Vector2 anchorMax
        {
            get => anchorMaxValue;
            set => Change(() => anchorMaxValue = value);
        }

        public Vector2 sizeDelta
        {
            get => sizeDeltaValue;
            set => Change(() => sizeDeltaValue = value);
        }

        public Vector2 pivot
        {
            get => pivotValue;
            set => Change(() => pivotValue = value);
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Refresh();
                var local = localPosition;
                return new Vector2(local.x, local.y) - ReferenceIn(ParentRect());
            }
            set
            {
                Refresh();
                var reference = ReferenceIn(ParentRect());
                SetAligned(new Vector3(reference.x + value.x, reference.y + value.y, localPosition.z));
            }
        }

        /// <summary>The lower left corner relative to the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDeltaValue, pivotValue);
            set
            {
                var offset = value - offsetMin;
                Change(() =>
                {
                    sizeDeltaValue -= offset;
                    anchoredPositionDuringChange += Vector2.Scale(offset, Vector2.one - pivotValue);
                });
            }
        }

        /// <summary>The upper right corner relative to the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDeltaValue, Vector2.one - pivotValue);
            set
            {
                var offset = value - offsetMax;
                Change(() =>
                {
                    sizeDeltaValue += offset;
                    anchoredPositionDuringChange += Vector2.Scale(offset, pivotValue);
                });
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var i = (int)axis;
            var parentSize = ParentRect().size;
            var delta = sizeDeltaValue;
            delta[i] = size - parentSize[i] * (anchorMaxValue[i] - anchorMinValue[i]);
            sizeDelta = delta;
        }

        private void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            RefreshChain();
            GetLocalCorners(fourCornersArray);
            for (var i = 0; i < 4; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }

        // ---- the math ----

        private Rect ParentRect() => parent is RectTransform p ? p.rect : default;

        private Vector2 SizeIn(Rect parentRect) =>
            Vector2.Scale(parentRect.size, anchorMaxValue - anchorMinValue) + sizeDeltaValue;

        /// <summary>Where the pivot sits, in the parent's space, when anchoredPosition is zero.</summary>
        private Vector2 ReferenceIn(Rect parentRect)
        {
            var low = parentRect.min + Vector2.Scale(parentRect.size, anchorMinValue);
            var high = parentRect.min + Vector2.Scale(parentRect.size, anchorMaxValue);
            return low + Vector2.Scale(high - low, pivotValue);
        }

        // anchoredPosition while a Change runs; the change may edit it (offsets, edges).
        private Vector2 anchoredPositionDuringChange;

        /// <summary>Edits the anchors, size or pivot keeping anchoredPosition, then realigns the children.</summary>
        private void Change(System.Action edit)
        {
            Refresh();
            var before = rect;
            anchoredPositionDuringChange = anchoredPosition;
            edit();
            var reference = ReferenceIn(ParentRect());
            SetAligned(new Vector3(reference.x + anchoredPositionDuringChange.x, reference.y + anchoredPositionDuringChange.y, localPosition.z));
            if (rect != before)
            {
                RefreshChildren();
            }
        }

        private void SetAligned(Vector3 local)
        {
            localPosition = local;
            alignedLocal = local;
            alignedParent = parent;
            alignedParentRect = ParentRect();
        }

        /// <summary>
        /// Brings localPosition in line with the parent's current rect. Under the same parent (or a new
        /// parent that kept the local values) anchoredPosition stays; after a reparent that kept the world
        /// position the new localPosition stays.
        /// </summary>
        internal void Refresh()
        {
            var parentNow = parent;
            var parentRect = ParentRect();
            if (ReferenceEquals(parentNow, alignedParent) && parentRect == alignedParentRect)
            {
                alignedLocal = localPosition;
                return;
            }
            var local = localPosition;
            var before = new Rect(Vector2.zero, SizeIn(alignedParentRect));
            if (ReferenceEquals(parentNow, alignedParent) || local == alignedLocal)
            {
                var anchored = new Vector2(local.x, local.y) - ReferenceIn(alignedParentRect);
                var reference = ReferenceIn(parentRect);
                local = new Vector3(reference.x + anchored.x, reference.y + anchored.y, local.z);
            }
            SetAligned(local);
            if (SizeIn(parentRect) != before.size)
            {
                RefreshChildren();
            }
        }

        private void RefreshChildren()
        {
            foreach (var child in children)
            {
                if (child is RectTransform rt)
                {
                    rt.Refresh();
                }
            }
        }

        /// <summary>Refreshes the ancestors from the top down, then this one.</summary>
        internal void RefreshChain()
        {
            if (parent is RectTransform p)
            {
                p.RefreshChain();
            }
            Refresh();
        }

        /// <summary>Refreshes this rect and every rect below it (the canvases do it once a frame).</summary>
        internal void RefreshTree()
        {
            Refresh();
            foreach (var child in children)
            {
                if (child is RectTransform rt)
                {
                    rt.RefreshTree();
                }
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>The bounds of child and its active RectTransforms below it, in root's local space.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            if ((object)child == null || (object)root == null)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }
            var rects = new List<RectTransform>();
            if (child is RectTransform own)
            {
                rects.Add(own);
            }
            foreach (var rt in child.GetComponentsInChildren<RectTransform>(false))
            {
                if (!ReferenceEquals(rt, child))
                {
                    rects.Add(rt);
                }
            }
            if (rects.Count == 0)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            var corners = new Vector3[4];
            foreach (var rt in rects)
            {
                rt.GetWorldCorners(corners);
                foreach (var corner in corners)
                {
                    var local = root.InverseTransformPoint(corner);
                    min = Vector3.Min(min, local);
                    max = Vector3.Max(max, local);
                }
            }
            var bounds = new Bounds(min, Vector3.zero);
            bounds.Encapsulate(max);
            return bounds;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if ((object)cam == null || !cam)
            {
                return new Vector2(worldPoint.x, worldPoint.y);
            }
            var screen = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }

        /// <summary>Where the screen point's ray meets the rect's plane, in world space (no camera: straight along z).</summary>
        private static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if ((object)rect == null)
            {
                return false;
            }
            rect.RefreshChain();
            var ray = (object)cam == null || !cam
                ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100000f), Vector3.forward)
                : cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f));
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out var distance))
            {
                return false;
            }
            worldPoint = ray.GetPoint(distance);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world))
            {
                return false;
            }
            var local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out var local) && rect.rect.Contains(local);
    }
}
