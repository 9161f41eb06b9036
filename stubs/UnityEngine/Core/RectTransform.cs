// Stand-in for the engine's API: RectTransform, the UI layout rectangle. The rect follows from the parent's
// rect, the anchors, the size delta and the pivot; anchoredPosition and localPosition stay in step. A root
// rectangle has no parent rectangle (its size is its size delta); a root canvas sets it to span the screen.
using UnityEngine.Events;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchoredPosition;
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        internal RectTransform() { }

        internal void CopyFrom(Transform t)
        {
            localPositionValue = t.localPositionValue;
            localRotationValue = t.localRotationValue;
            localScaleValue = t.localScaleValue;
            parentValue = t.parentValue;
            children.AddRange(t.children);
            foreach (Transform c in children) c.parentValue = this;
            if (parentValue != null)
            {
                int i = parentValue.children.IndexOf(t);
                if (i >= 0) parentValue.children[i] = this;
            }
            LocalPositionSet();
        }

        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; Relayout(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; Relayout(); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; Relayout(); } }
        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Relayout(); } }

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set { m_AnchoredPosition = value; Relayout(); }
        }

        /// <summary>The parent's rectangle in its local space; empty for a root (a root canvas sizes itself to the screen).</summary>
        Rect ParentRect => parentValue is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Relayout();
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Relayout();
            }
        }

        /// <summary>The point of the parent's rectangle that the anchored position is measured from.</summary>
        Vector2 AnchorReference()
        {
            Rect p = ParentRect;
            return p.position + Vector2.Scale(p.size, m_AnchorMin) + Vector2.Scale(Vector2.Scale(p.size, m_AnchorMax - m_AnchorMin), m_Pivot);
        }

        /// <summary>localPosition as the layout last placed it; a parent change that moved it kept the world position.</summary>
        Vector3 placedLocalPosition;

        internal override void LocalPositionSet()
        {
            Vector2 anchorRef = AnchorReference();
            m_AnchoredPosition = new Vector2(localPositionValue.x - anchorRef.x, localPositionValue.y - anchorRef.y);
            placedLocalPosition = localPositionValue;
        }

        /// <summary>Places localPosition from the anchors and the anchored position, as the layout does.</summary>
        void Relayout()
        {
            Vector2 anchorRef = AnchorReference();
            localPositionValue = new Vector3(anchorRef.x + m_AnchoredPosition.x, anchorRef.y + m_AnchoredPosition.y, localPositionValue.z);
            placedLocalPosition = localPositionValue;
            Changed();
            RelayoutChildren();
        }

        void RelayoutChildren()
        {
            foreach (Transform c in children)
                if (c is RectTransform r) r.Relayout();
        }

        /// <summary>SetParent keeping the world position moved localPosition: the anchored position follows it;
        /// otherwise the anchored layout is kept and localPosition follows the new parent's rectangle.</summary>
        internal override void OnParentChanged()
        {
            if (localPositionValue != placedLocalPosition) { LocalPositionSet(); Changed(); RelayoutChildren(); }
            else Relayout();
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 d = m_SizeDelta;
            d[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = d;
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin);
            corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax);
            corners[3] = new Vector3(r.xMax, r.yMin);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint(corners[i]);
        }
    }
}
