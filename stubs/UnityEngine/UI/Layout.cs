// Stand-in for the engine's API: the UI auto layout. LayoutElement, the horizontal / vertical / grid layout
// groups (sizes from the children's min / preferred / flexible sizes, then placement of the children),
// ContentSizeFitter, AspectRatioFitter, LayoutUtility and LayoutRebuilder. Sizes are computed when read; a
// rebuild places the children at once (ForceRebuildLayoutImmediate) or at the end of the frame (marked dirty).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        [SerializeField] int m_Left, m_Right, m_Top, m_Bottom;

        public RectOffset() { }

        public int left { get => m_Left; set => m_Left = value; }
        public int right { get => m_Right; set => m_Right = value; }
        public int top { get => m_Top; set => m_Top = value; }
        public int bottom { get => m_Bottom; set => m_Bottom = value; }
        public int horizontal => m_Left + m_Right;
        public int vertical => m_Top + m_Bottom;

        public override string ToString() => "RectOffset (l:" + m_Left + " r:" + m_Right + " t:" + m_Top + " b:" + m_Bottom + ")";
    }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1f, m_MinHeight = -1f, m_PreferredWidth = -1f, m_PreferredHeight = -1f, m_FlexibleWidth = -1f, m_FlexibleHeight = -1f;
        [SerializeField] int m_LayoutPriority = 1;

        public virtual bool ignoreLayout { get => m_IgnoreLayout; set { m_IgnoreLayout = value; SetDirty(); } }
        public virtual float minWidth { get => m_MinWidth; set { m_MinWidth = value; SetDirty(); } }
        public virtual float minHeight { get => m_MinHeight; set { m_MinHeight = value; SetDirty(); } }
        public virtual float preferredWidth { get => m_PreferredWidth; set { m_PreferredWidth = value; SetDirty(); } }
        public virtual float preferredHeight { get => m_PreferredHeight; set { m_PreferredHeight = value; SetDirty(); } }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set { m_FlexibleWidth = value; SetDirty(); } }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set { m_FlexibleHeight = value; SetDirty(); } }
        public virtual int layoutPriority { get => m_LayoutPriority; set { m_LayoutPriority = value; SetDirty(); } }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }

        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnDisable() { SetDirty(); base.OnDisable(); }

        protected void SetDirty()
        {
            if (IsActive() && transform is RectTransform rt) LayoutRebuilder.MarkLayoutForRebuild(rt);
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        [NonSerialized] Vector2 m_TotalMinSize, m_TotalPreferredSize, m_TotalFlexibleSize;
        [NonSerialized] readonly List<RectTransform> m_RectChildren = new List<RectTransform>();

        public RectOffset padding { get => m_Padding; set { m_Padding = value; SetDirty(); } }

        protected RectTransform rectTransform => transform as RectTransform;

        /// <summary>The active child rectangles that take part in the layout.</summary>
        protected List<RectTransform> rectChildren
        {
            get
            {
                m_RectChildren.Clear();
                for (int i = 0; i < transform.childCount; i++)
                {
                    if (!(transform.GetChild(i) is RectTransform rt) || !rt.gameObject.activeInHierarchy) continue;
                    bool ignore = false;
                    foreach (Component c in rt.GetComponents<Component>())
                        if (c is ILayoutIgnorer ig && (!(c is Behaviour b) || b.isActiveAndEnabled) && ig.ignoreLayout) { ignore = true; break; }
                    if (!ignore) m_RectChildren.Add(rt);
                }
                return m_RectChildren;
            }
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        /// <summary>
        /// Each getter here recomputes the totals before returning them; in Unity they return the
        /// totals stored by the last calculate pass of a layout rebuild, so values read between
        /// rebuilds can be stale there.
        /// </summary>
        public virtual float minWidth { get { CalculateLayoutInputHorizontal(); return GetTotalMinSize(0); } }
        public virtual float preferredWidth { get { CalculateLayoutInputHorizontal(); return GetTotalPreferredSize(0); } }
        public virtual float flexibleWidth { get { CalculateLayoutInputHorizontal(); return GetTotalFlexibleSize(0); } }
        public virtual float minHeight { get { CalculateLayoutInputVertical(); return GetTotalMinSize(1); } }
        public virtual float preferredHeight { get { CalculateLayoutInputVertical(); return GetTotalPreferredSize(1); } }
        public virtual float flexibleHeight { get { CalculateLayoutInputVertical(); return GetTotalFlexibleSize(1); } }
        public virtual int layoutPriority => 0;

        protected float GetTotalMinSize(int axis) => m_TotalMinSize[axis];
        protected float GetTotalPreferredSize(int axis) => m_TotalPreferredSize[axis];
        protected float GetTotalFlexibleSize(int axis) => m_TotalFlexibleSize[axis];

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            m_TotalMinSize[axis] = totalMin;
            m_TotalPreferredSize[axis] = totalPreferred;
            m_TotalFlexibleSize[axis] = totalFlexible;
        }

        /// <summary>0, 0.5 or 1: where the children sit on the axis (x left to right, y top to bottom).</summary>
        protected float GetAlignmentOnAxis(int axis) => axis == 0 ? ((int)m_ChildAlignment % 3) * 0.5f : ((int)m_ChildAlignment / 3) * 0.5f;

        protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
            float surplus = rectTransform.rect.size[axis] - required;
            return (axis == 0 ? m_Padding.left : m_Padding.top) + surplus * GetAlignmentOnAxis(axis);
        }

        /// <summary>Anchors the child to the top-left corner and places it at pos (from the top-left inner edge) with the size.</summary>
        protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float size, float scaleFactor)
        {
            if (rect == null) return;
            // Unity also registers the driven anchors, position and size with a
            // DrivenRectTransformTracker, which locks them in the Inspector; the stub drives them
            // without tracking.
            Vector2 anchor = new Vector2(0f, 1f);
            if (rect.anchorMin != anchor) rect.anchorMin = anchor;
            if (rect.anchorMax != anchor) rect.anchorMax = anchor;
            Vector2 sizeDelta = rect.sizeDelta;
            sizeDelta[axis] = size;
            rect.sizeDelta = sizeDelta;
            Vector2 position = rect.anchoredPosition;
            position[axis] = axis == 0 ? pos + size * rect.pivot[axis] * scaleFactor : -pos - size * (1f - rect.pivot[axis]) * scaleFactor;
            rect.anchoredPosition = position;
        }

        protected void SetChildAlongAxisWithScale(RectTransform rect, int axis, float pos, float scaleFactor) =>
            SetChildAlongAxisWithScale(rect, axis, pos, rect.sizeDelta[axis], scaleFactor);

        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size) => SetChildAlongAxisWithScale(rect, axis, pos, size, 1f);

        /// <summary>
        /// Unity also marks a group dirty when its children change and, for a root group, when its
        /// rectangle is resized; here only enabling, disabling and the property setters do.
        /// </summary>
        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnDisable() { SetDirty(); base.OnDisable(); }

        protected void SetDirty()
        {
            if (IsActive() && rectTransform) LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
        }

        protected void SetProperty<T>(ref T currentValue, T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(currentValue, newValue)) return;
            currentValue = newValue;
            SetDirty();
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true;
        [SerializeField] protected bool m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true;
        [SerializeField] protected bool m_ChildControlHeight = true;
        [SerializeField] protected bool m_ChildScaleWidth;
        [SerializeField] protected bool m_ChildScaleHeight;
        [SerializeField] protected bool m_ReverseArrangement;

        public float spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public bool childControlWidth { get => m_ChildControlWidth; set => SetProperty(ref m_ChildControlWidth, value); }
        public bool childControlHeight { get => m_ChildControlHeight; set => SetProperty(ref m_ChildControlHeight, value); }

        void GetChildSizes(RectTransform child, int axis, bool controlSize, bool forceExpand, out float min, out float preferred, out float flexible)
        {
            if (!controlSize)
            {
                min = child.sizeDelta[axis];
                preferred = min;
                flexible = 0f;
            }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (forceExpand) flexible = Mathf.Max(flexible, 1f);
        }

        /// <summary>The group's sizes on an axis: summed along the group's direction, the largest child across it.</summary>
        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float combinedPadding = axis == 0 ? m_Padding.horizontal : m_Padding.vertical;
            bool controlSize = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool useScale = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
            bool forceExpand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            float totalMin = combinedPadding, totalPreferred = combinedPadding, totalFlexible = 0f;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            List<RectTransform> children = rectChildren;
            foreach (RectTransform child in children)
            {
                GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                if (useScale)
                {
                    float scale = child.localScale[axis];
                    min *= scale; preferred *= scale; flexible *= scale;
                }
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + combinedPadding, totalMin);
                    totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + m_Spacing;
                    totalPreferred += preferred + m_Spacing;
                    totalFlexible += flexible;
                }
            }
            if (!alongOtherAxis && children.Count > 0)
            {
                totalMin -= m_Spacing;
                totalPreferred -= m_Spacing;
            }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
            SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
        }

        /// <summary>Sizes and places the children on an axis within the group's rectangle.</summary>
        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = rectTransform.rect.size[axis];
            bool controlSize = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool useScale = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
            bool forceExpand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            float alignment = GetAlignmentOnAxis(axis);
            bool alongOtherAxis = isVertical ^ (axis == 1);
            var children = new List<RectTransform>(rectChildren);
            if (m_ReverseArrangement) children.Reverse();
            // Needed because the rebuild in this stub runs no calculate pass: the main-axis branch
            // below reads the stored totals, which would otherwise be stale or zero. Unity's
            // rebuild fills them beforehand, so its placement does not recompute.
            CalcAlongAxis(axis, isVertical);
            if (alongOtherAxis)
            {
                float innerSize = size - (axis == 0 ? m_Padding.horizontal : m_Padding.vertical);
                foreach (RectTransform child in children)
                {
                    GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                    float scale = useScale ? child.localScale[axis] : 1f;
                    float required = Mathf.Clamp(innerSize, min, flexible > 0f ? size : preferred);
                    float start = GetStartOffset(axis, required * scale);
                    if (controlSize) SetChildAlongAxisWithScale(child, axis, start, required, scale);
                    else SetChildAlongAxisWithScale(child, axis, start + (required - child.sizeDelta[axis]) * alignment, scale);
                }
                return;
            }
            float pos = axis == 0 ? m_Padding.left : m_Padding.top;
            float multiplier = 0f;
            float surplus = size - GetTotalPreferredSize(axis);
            if (surplus > 0f)
            {
                if (GetTotalFlexibleSize(axis) == 0f) pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? m_Padding.horizontal : m_Padding.vertical));
                else multiplier = surplus / GetTotalFlexibleSize(axis);
            }
            float lerp = 0f;
            if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
                lerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
            foreach (RectTransform child in children)
            {
                GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                float scale = useScale ? child.localScale[axis] : 1f;
                float childSize = Mathf.Lerp(min, preferred, lerp) + flexible * multiplier;
                if (controlSize) SetChildAlongAxisWithScale(child, axis, pos, childSize, scale);
                else SetChildAlongAxisWithScale(child, axis, pos + (childSize - child.sizeDelta[axis]) * alignment, scale);
                pos += childSize * scale + m_Spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() => CalcAlongAxis(0, false);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, false);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() => CalcAlongAxis(0, true);
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        [SerializeField] protected Corner m_StartCorner = Corner.UpperLeft;
        [SerializeField] protected Axis m_StartAxis = Axis.Horizontal;
        [SerializeField] protected Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] protected Vector2 m_Spacing = Vector2.zero;
        [SerializeField] protected Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] protected int m_ConstraintCount = 2;

        public Vector2 cellSize { get => m_CellSize; set => SetProperty(ref m_CellSize, value); }
        public Vector2 spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public Constraint constraint { get => m_Constraint; set => SetProperty(ref m_Constraint, value); }
        public int constraintCount { get => m_ConstraintCount; set => SetProperty(ref m_ConstraintCount, Mathf.Max(1, value)); }

        public override void CalculateLayoutInputHorizontal()
        {
            int count = rectChildren.Count;
            int minColumns, preferredColumns;
            if (m_Constraint == Constraint.FixedColumnCount) minColumns = preferredColumns = m_ConstraintCount;
            else if (m_Constraint == Constraint.FixedRowCount) minColumns = preferredColumns = Mathf.CeilToInt(count / (float)m_ConstraintCount - 0.001f);
            else { minColumns = 1; preferredColumns = Mathf.CeilToInt(Mathf.Sqrt(count)); }
            SetLayoutInputForAxis(
                m_Padding.horizontal + (m_CellSize.x + m_Spacing.x) * minColumns - m_Spacing.x,
                m_Padding.horizontal + (m_CellSize.x + m_Spacing.x) * preferredColumns - m_Spacing.x, -1f, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int count = rectChildren.Count;
            int rows;
            if (m_Constraint == Constraint.FixedColumnCount) rows = Mathf.CeilToInt(count / (float)m_ConstraintCount - 0.001f);
            else if (m_Constraint == Constraint.FixedRowCount) rows = m_ConstraintCount;
            else
            {
                float width = rectTransform.rect.width;
                int cellsX = Mathf.Max(1, Mathf.FloorToInt((width - m_Padding.horizontal + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
                rows = Mathf.CeilToInt(count / (float)cellsX);
            }
            float height = m_Padding.vertical + (m_CellSize.y + m_Spacing.y) * rows - m_Spacing.y;
            SetLayoutInputForAxis(height, height, -1f, 1);
        }

        public override void SetLayoutHorizontal() => SetCellsAlongAxis(0);
        public override void SetLayoutVertical() => SetCellsAlongAxis(1);

        void SetCellsAlongAxis(int axis)
        {
            List<RectTransform> children = rectChildren;
            int count = children.Count;
            if (axis == 0)
            {
                foreach (RectTransform child in children)
                {
                    Vector2 anchor = new Vector2(0f, 1f);
                    child.anchorMin = anchor;
                    child.anchorMax = anchor;
                    child.sizeDelta = m_CellSize;
                }
                return;
            }
            Vector2 size = rectTransform.rect.size;
            int cellsX, cellsY;
            if (m_Constraint == Constraint.FixedColumnCount)
            {
                cellsX = m_ConstraintCount;
                cellsY = count > cellsX ? count / cellsX + (count % cellsX > 0 ? 1 : 0) : 1;
            }
            else if (m_Constraint == Constraint.FixedRowCount)
            {
                cellsY = m_ConstraintCount;
                cellsX = count > cellsY ? count / cellsY + (count % cellsY > 0 ? 1 : 0) : 1;
            }
            else
            {
                cellsX = m_CellSize.x + m_Spacing.x <= 0f ? int.MaxValue : Mathf.Max(1, Mathf.FloorToInt((size.x - m_Padding.horizontal + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
                cellsY = m_CellSize.y + m_Spacing.y <= 0f ? int.MaxValue : Mathf.Max(1, Mathf.FloorToInt((size.y - m_Padding.vertical + m_Spacing.y + 0.001f) / (m_CellSize.y + m_Spacing.y)));
            }
            int cornerX = (int)m_StartCorner % 2, cornerY = (int)m_StartCorner / 2;
            int cellsPerMainAxis, actualCellsX, actualCellsY;
            if (m_StartAxis == Axis.Horizontal)
            {
                cellsPerMainAxis = cellsX;
                actualCellsX = Mathf.Clamp(cellsX, 1, Mathf.Max(1, count));
                actualCellsY = Mathf.Clamp(cellsY, 1, Mathf.CeilToInt(count / (float)cellsPerMainAxis));
            }
            else
            {
                cellsPerMainAxis = cellsY;
                actualCellsY = Mathf.Clamp(cellsY, 1, Mathf.Max(1, count));
                actualCellsX = Mathf.Clamp(cellsX, 1, Mathf.CeilToInt(count / (float)cellsPerMainAxis));
            }
            var required = new Vector2(actualCellsX * m_CellSize.x + (actualCellsX - 1) * m_Spacing.x, actualCellsY * m_CellSize.y + (actualCellsY - 1) * m_Spacing.y);
            var start = new Vector2(GetStartOffset(0, required.x), GetStartOffset(1, required.y));
            for (int i = 0; i < count; i++)
            {
                int x, y;
                if (m_StartAxis == Axis.Horizontal) { x = i % cellsPerMainAxis; y = i / cellsPerMainAxis; }
                else { x = i / cellsPerMainAxis; y = i % cellsPerMainAxis; }
                if (cornerX == 1) x = actualCellsX - 1 - x;
                if (cornerY == 1) y = actualCellsY - 1 - y;
                SetChildAlongAxis(children[i], 0, start.x + (m_CellSize.x + m_Spacing.x) * x, m_CellSize.x);
                SetChildAlongAxis(children[i], 1, start.y + (m_CellSize.y + m_Spacing.y) * y, m_CellSize.y);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        [SerializeField] protected FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] protected FitMode m_VerticalFit = FitMode.Unconstrained;

        public virtual void SetLayoutHorizontal() => Fit(0, m_HorizontalFit);
        public virtual void SetLayoutVertical() => Fit(1, m_VerticalFit);

        void Fit(int axis, FitMode mode)
        {
            if (mode == FitMode.Unconstrained || !(transform is RectTransform rt)) return;
            float size = mode == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }

        /// <summary>
        /// The stub has no OnDisable override, so disabling a fitter marks nothing; Unity marks the
        /// layout for rebuild on disable and also when the rectangle is resized.
        /// </summary>
        protected override void OnEnable() { base.OnEnable(); SetDirty(); }

        protected void SetDirty()
        {
            if (IsActive() && transform is RectTransform rt) LayoutRebuilder.MarkLayoutForRebuild(rt);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class AspectRatioFitter : UIBehaviour, ILayoutSelfController
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        [SerializeField] AspectMode m_AspectMode = AspectMode.None;
        [SerializeField] float m_AspectRatio = 1f;

        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }

        /// <summary>
        /// Only enabling applies the ratio in this stub; Unity also reapplies it when the rectangle
        /// is resized or the mode or ratio is set, and tracks the driven size.
        /// </summary>
        protected override void OnEnable() { base.OnEnable(); Apply(); }

        /// <summary>Keeps width / height at the aspect ratio, from the width, the height or the parent's rectangle.</summary>
        void Apply()
        {
            if (!IsActive() || !(transform is RectTransform rt) || m_AspectRatio <= 0f) return;
            switch (m_AspectMode)
            {
                case AspectMode.WidthControlsHeight:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / m_AspectRatio);
                    break;
                case AspectMode.HeightControlsWidth:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * m_AspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    if (!(rt.parent is RectTransform parent)) break;
                    Vector2 p = parent.rect.size;
                    bool fitHeight = (p.y * m_AspectRatio < p.x) ^ (m_AspectMode == AspectMode.FitInParent);
                    Vector2 size = fitHeight ? new Vector2(p.x, p.x / m_AspectRatio) : new Vector2(p.y * m_AspectRatio, p.y);
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = size - p;
                    break;
            }
        }
    }

    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);

        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
        public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0f), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0f);
        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
        public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0f);

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue) =>
            GetLayoutProperty(rect, property, defaultValue, out _);

        /// <summary>The value of the enabled layout elements on the object: highest priority wins, then the largest; negatives are unset.</summary>
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            // An inactive object still reports its elements' values here; Unity returns 0 when the
            // object is not active in the hierarchy.
            if (rect == null) return 0f;
            float value = defaultValue;
            int maxPriority = int.MinValue;
            foreach (Component c in rect.GetComponents<Component>())
            {
                if (!(c is ILayoutElement element)) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                int priority = element.layoutPriority;
                if (priority < maxPriority) continue;
                float prop = property(element);
                if (prop < 0f) continue;
                if (priority > maxPriority)
                {
                    value = prop;
                    maxPriority = priority;
                    source = element;
                }
                else if (prop > value)
                {
                    value = prop;
                    source = element;
                }
            }
            return value;
        }
    }

    public class LayoutRebuilder
    {
        [NonSerialized] static readonly List<RectTransform> pending = new List<RectTransform>();

        LayoutRebuilder() { }

        /// <summary>Places the children of every layout group and fitter under the root, width first, then height.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            // Unity runs a calculate pass before each of these, calling
            // CalculateLayoutInputHorizontal or Vertical on every layout element from the leaves
            // up; the stub skips it and relies on sizes computed when read.
            SetLayout(layoutRoot, 0);
            SetLayout(layoutRoot, 1);
        }

        static void SetLayout(RectTransform rect, int axis)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            var controllers = new List<ILayoutController>();
            foreach (Component c in rect.GetComponents<Component>())
                if (c is ILayoutController lc && (!(c is Behaviour b) || b.isActiveAndEnabled)) controllers.Add(lc);
            foreach (ILayoutController lc in controllers)
                if (lc is ILayoutSelfController) { if (axis == 0) lc.SetLayoutHorizontal(); else lc.SetLayoutVertical(); }
            foreach (ILayoutController lc in controllers)
                if (!(lc is ILayoutSelfController)) { if (axis == 0) lc.SetLayoutHorizontal(); else lc.SetLayoutVertical(); }
            // The stub descends into every child; Unity descends only from a rectangle that has at
            // least one enabled controller, skipping the whole subtree under a rectangle without
            // one.
            for (int i = 0; i < rect.childCount; i++)
                if (rect.GetChild(i) is RectTransform child) SetLayout(child, axis);
        }

        /// <summary>Marks the outermost layout group above the rectangle (or its own controller) for a rebuild at the end of the frame.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null) return;
            RectTransform root = HasController(rect) ? rect : null;
            for (Transform t = rect.parent; t is RectTransform parent; t = t.parent)
            {
                bool group = false;
                foreach (Component c in parent.GetComponents<Component>())
                    if (c is ILayoutGroup && c is Behaviour b && b.isActiveAndEnabled) { group = true; break; }
                if (!group) break;
                root = parent;
            }
            if (root != null && !pending.Contains(root)) pending.Add(root);
        }

        static bool HasController(RectTransform rect)
        {
            foreach (Component c in rect.GetComponents<Component>())
                if (c is ILayoutController && (!(c is Behaviour b) || b.isActiveAndEnabled)) return true;
            return false;
        }

        /// <summary>Rebuilds the layouts marked since the last rebuild (the canvas update at the end of a frame).</summary>
        internal static void RebuildPending()
        {
            // Marked roots are rebuilt only when this is called; Unity performs the rebuilds
            // itself in the canvas update before rendering.
            while (pending.Count > 0)
            {
                var batch = pending.ToArray();
                pending.Clear();
                foreach (RectTransform root in batch)
                    if (root) ForceRebuildLayoutImmediate(root);
                if (pending.Count > 0 && pending.TrueForAll(r => Array.IndexOf(batch, r) >= 0)) { pending.Clear(); break; }
            }
        }

        internal static void Clear() => pending.Clear();
    }
}
