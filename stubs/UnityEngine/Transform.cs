// Stand-in for the host (Unity): the transform hierarchy and RectTransform layout, plain 2D with no
// renderer (no rotation; scale and positions only).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        protected Vector3 storedLocalPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public virtual Vector3 localPosition
        {
            get => storedLocalPosition;
            set => storedLocalPosition = value;
        }

        /// <summary>
        /// In this stub, position can only be read and leaves rotation out; in Unity it can also be
        /// set, and it includes rotation.
        /// </summary>
        public Vector3 position => parentTransform != null ? parentTransform.TransformPoint(localPosition) : localPosition;

        /// <summary>
        /// Only localPosition and localScale are applied; localRotation is stored but ignored,
        /// while Unity's TransformPoint also applies rotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + Vector3.Scale(point, localScale);
            return parentTransform != null ? parentTransform.TransformPoint(inParent) : inParent;
        }

        public Vector3 InverseTransformPoint(Vector3 worldPoint)
        {
            Vector3 inParent = parentTransform != null ? parentTransform.InverseTransformPoint(worldPoint) : worldPoint;
            Vector3 d = inParent - localPosition;
            return new Vector3(d.x / localScale.x, d.y / localScale.y, localScale.z != 0f ? d.z / localScale.z : 0f);
        }

        /// <summary>
        /// When worldPositionStays is true, this stub keeps only the world position. Unity also
        /// adjusts local rotation and scale to keep the world pose. No check stops a transform from
        /// becoming the child of its own descendant, which Unity refuses.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (newParent == parentTransform) return;
            GameObject go = gameObject;
            bool wasActive = go.activeInHierarchy;
            Vector3 world = position;
            DetachFromParent();
            if (newParent != null)
            {
                parentTransform = newParent;
                newParent.children.Add(this);
            }
            if (worldPositionStays)
            {
                localPosition = newParent != null ? newParent.InverseTransformPoint(world) : world;
            }
            Lifecycle.HierarchyActivityChanged(go, wasActive);
        }

        internal void DetachFromParent()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        /// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.gameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// A transform without a parent reports 0 here, whereas Unity gives its index among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            // Root transforms are left in place here, while Unity reorders them among the scene's
            // root objects.
            if (parentTransform == null) return;
            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (t == ancestor) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Unity's layout model: the rect comes from the parent's rect, the anchors and sizeDelta; the
    /// pivot sits at anchoredPosition from the anchor reference point.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition = Vector2.zero;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 parentSize = parentTransform is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorReference()
        {
            if (!(parentTransform is RectTransform p)) return Vector2.zero;
            Rect pr = p.rect;
            return new Vector2(
                pr.xMin + pr.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x),
                pr.yMin + pr.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 reference = AnchorReference();
                return new Vector3(reference.x + anchoredPosition.x, reference.y + anchoredPosition.y, storedLocalPosition.z);
            }
            set
            {
                anchoredPosition = (Vector2)value - AnchorReference();
                storedLocalPosition = new Vector3(0f, 0f, value.z);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>The topmost canvas above this one (itself when none).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        /// <summary>Layout is computed on demand from the rect transforms, so there is nothing to flush.</summary>
        public static void ForceUpdateCanvases()
        {
        }
    }
}
