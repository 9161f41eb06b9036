// Stand-in for the engine's API: Canvas, CanvasGroup and CanvasRenderer. A root screen-space canvas places its
// RectTransform over the screen (centre at half the screen size, size = screen / scale factor, scaled by the
// scale factor), so world coordinates of its UI elements are screen pixels.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        [NonSerialized] internal static readonly List<Canvas> active = new List<Canvas>();

        [SerializeField] RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] Camera m_Camera;
        [SerializeField] bool m_OverrideSorting;
        [SerializeField] int m_SortingOrder;
        [SerializeField] int m_TargetDisplay;
        [SerializeField] int m_SortingLayerID;
        [SerializeField] float m_ScaleFactor = 1f;
        [SerializeField] float m_ReferencePixelsPerUnit = 100f;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; PlaceOverScreen(); } }
        public Camera worldCamera { get => m_Camera; set => m_Camera = value; }
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public int targetDisplay { get => m_TargetDisplay; set => m_TargetDisplay = value; }
        public int sortingLayerID { get => m_SortingLayerID; set => m_SortingLayerID = value; }
        public float referencePixelsPerUnit { get => m_ReferencePixelsPerUnit; set => m_ReferencePixelsPerUnit = value; }

        /// <summary>The root canvas's scale factor (computed by its enabled CanvasScaler); nested canvases share it.</summary>
        public float scaleFactor
        {
            get
            {
                Canvas root = rootCanvas;
                if (root != this) return root.scaleFactor;
                CanvasScaler scaler = GetComponent<CanvasScaler>();
                if (scaler && scaler.enabled) scaler.Handle();
                return m_ScaleFactor;
            }
            set
            {
                if (value <= 0f || m_ScaleFactor == value) return;
                m_ScaleFactor = value;
                PlaceOverScreen();
            }
        }

        /// <summary>The outermost canvas among this one and its parents.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c) root = c;
                return root;
            }
        }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>()) return false;
                return true;
            }
        }

        void OnEnable()
        {
            if (!active.Contains(this)) active.Add(this);
            Refresh();
        }

        void OnDisable() => active.Remove(this);

        internal static void RefreshAll()
        {
            // A copy, reused each frame: a refresh may add or remove canvases.
            refreshing.Clear();
            refreshing.AddRange(active);
            foreach (Canvas c in refreshing)
                if (c && c.isActiveAndEnabled) c.Refresh();
            refreshing.Clear();
        }

        static readonly List<Canvas> refreshing = new List<Canvas>();

        /// <summary>Runs the scaler of a root canvas and places it over the screen.</summary>
        internal void Refresh()
        {
            if (!isRootCanvas) return;
            CanvasScaler scaler = GetComponent<CanvasScaler>();
            if (scaler && scaler.enabled) scaler.Handle();
            PlaceOverScreen();
        }

        void PlaceOverScreen()
        {
            if (m_RenderMode == RenderMode.WorldSpace || !(transform is RectTransform rt) || !isRootCanvas) return;
            float s = m_ScaleFactor > 0f ? m_ScaleFactor : 1f;
            var size = new Vector2(Screen.width / s, Screen.height / s);
            var centre = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
            if (rt.anchorMax != Vector2.zero) rt.anchorMax = Vector2.zero;
            if (rt.pivot != new Vector2(0.5f, 0.5f)) rt.pivot = new Vector2(0.5f, 0.5f);
            if (rt.localScale != new Vector3(s, s, s)) rt.localScale = new Vector3(s, s, s);
            if (rt.rotation != Quaternion.identity) rt.rotation = Quaternion.identity;
            if (rt.position != centre) rt.position = centre;
            if (rt.sizeDelta != size) rt.sizeDelta = size;
        }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;
        [SerializeField] bool m_IgnoreParentGroups;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }

        /// <summary>Whether the enabled groups on the object and up its parents allow interaction (stopping at ignoreParentGroups).</summary>
        internal static bool AllowsInteraction(Transform from)
        {
            for (Transform t = from; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.m_Interactable) return false;
                    if (g.m_IgnoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            return true;
        }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        [NonSerialized] Color m_Color = Color.white;

        /// <summary>The tint the selectable transitions and cross fades set; the graphic's own colour stays apart.</summary>
        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
    }
}
