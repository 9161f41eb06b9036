// Stand-in for the engine's API: CanvasScaler (the canvas scale factor from the screen size in the engine's
// three modes) and GraphicRaycaster (its event camera: the canvas's world camera, none for an overlay canvas).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }

        [SerializeField] ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] protected float m_ReferencePixelsPerUnit = 100f;
        [SerializeField] protected float m_ScaleFactor = 1f;
        [SerializeField] protected Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] protected ScreenMatchMode m_ScreenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        [SerializeField] protected float m_MatchWidthOrHeight;
        [SerializeField] protected Unit m_PhysicalUnit = Unit.Points;
        [SerializeField] protected float m_FallbackScreenDPI = 96f;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }

        protected override void OnEnable()
        {
            base.OnEnable();
            Canvas canvas = GetComponent<Canvas>();
            if (canvas) canvas.Refresh();
        }

        protected override void OnDisable()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas && canvas.isRootCanvas) canvas.scaleFactor = 1f;
            base.OnDisable();
        }

        protected virtual void Update() => Handle();

        /// <summary>Computes the scale factor for the current screen and gives it to the root canvas.</summary>
        internal protected virtual void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            // This stub skips a world-space canvas outright. Unity's scaler instead sets that
            // canvas's pixels-per-unit values from its world-canvas settings.
            if (!canvas || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return;
            // This stub passes the scaler's value on unchanged in every mode. In Unity, Constant
            // Physical Size multiplies it by the target DPI divided by the default sprite DPI.
            canvas.referencePixelsPerUnit = m_ReferencePixelsPerUnit;
            canvas.scaleFactor = ComputeScaleFactor();
        }

        internal float ComputeScaleFactor()
        {
            switch (m_UiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                {
                    float w = Screen.width, h = Screen.height;
                    if (m_ReferenceResolution.x <= 0f || m_ReferenceResolution.y <= 0f) return 1f;
                    switch (m_ScreenMatchMode)
                    {
                        case ScreenMatchMode.Expand: return Mathf.Min(w / m_ReferenceResolution.x, h / m_ReferenceResolution.y);
                        case ScreenMatchMode.Shrink: return Mathf.Max(w / m_ReferenceResolution.x, h / m_ReferenceResolution.y);
                        default:
                            float logWidth = Mathf.Log(w / m_ReferenceResolution.x, 2f);
                            float logHeight = Mathf.Log(h / m_ReferenceResolution.y, 2f);
                            return Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, m_MatchWidthOrHeight));
                    }
                }
                case ScaleMode.ConstantPhysicalSize:
                {
                    float dpi = Screen.dpi > 0f ? Screen.dpi : m_FallbackScreenDPI;
                    float perInch = m_PhysicalUnit == Unit.Centimeters ? 2.54f : m_PhysicalUnit == Unit.Millimeters ? 25.4f
                        : m_PhysicalUnit == Unit.Inches ? 1f : m_PhysicalUnit == Unit.Points ? 72f : 6f;
                    return dpi / perInch;
                }
                default:
                    return m_ScaleFactor;
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        [NonSerialized] Canvas m_Canvas;

        Canvas canvas => m_Canvas ? m_Canvas : m_Canvas = GetComponent<Canvas>();

        public override Camera eventCamera
        {
            get
            {
                Canvas c = canvas;
                if (!c || c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                // For a world-space canvas with no camera, this stub gives null. Unity falls back
                // to Camera.main; it gives null only for an overlay canvas or a camera-space
                // canvas without a camera.
                return c.worldCamera;
            }
        }
    }
}
