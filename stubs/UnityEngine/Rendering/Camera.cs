// Stand-in for the engine's API: Camera with the real projection maths (perspective and orthographic,
// world / screen / viewport conversions and rays, a left-handed camera looking along its transform's +z),
// Camera.main by tag, and its render settings stored. Render() draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredShading = 3 }

    [Flags]
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        float aspectValue;
        bool aspectSet;
        Matrix4x4 customProjection;
        bool customProjectionSet;
        Matrix4x4 customWorldToCamera;
        bool customWorldToCameraSet;
        Rect viewport = new Rect(0f, 0f, 1f, 1f);

        public Camera()
        {
            cameras.Add(this);
        }

        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                // The list in place (nothing here changes it), so the lookup scripts make every frame allocates nothing.
                cameras.RemoveAll(c => c.destroyed);
                foreach (Camera c in cameras)
                    if (Active(c) && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        static bool Active(Camera c) => c.gameObject != null && !c.gameObject.isAsset && c.enabled && c.gameObject.activeInHierarchy;

        internal static void ResetState() => cameras.Clear();

        // ---------------------------------------------------------------- settings

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;

        Vector2 TargetSize()
        {
            RenderTexture t = targetTexture;
            if (t != null) return new Vector2(t.width, t.height);
            return new Vector2(Screen.width, Screen.height);
        }

        public Rect pixelRect
        {
            get
            {
                Vector2 size = TargetSize();
                float xMin = Mathf.Clamp01(viewport.xMin), yMin = Mathf.Clamp01(viewport.yMin);
                float xMax = Mathf.Clamp01(viewport.xMax), yMax = Mathf.Clamp01(viewport.yMax);
                return Rect.MinMaxRect(xMin * size.x, yMin * size.y, xMax * size.x, yMax * size.y);
            }
            set
            {
                Vector2 size = TargetSize();
                viewport = new Rect(value.x / size.x, value.y / size.y, value.width / size.x, value.height / size.y);
            }
        }

        /// <summary>Width over height: the pixel rect's unless set.</summary>
        public float aspect
        {
            get
            {
                if (aspectSet) return aspectValue;
                Rect r = pixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
            // Nothing ever clears aspectSet, so once aspect is set it stays fixed for this camera.
            // Unity's ResetAspect goes back to the pixel rect's ratio, and this stub lacks it.
            set { aspectValue = value; aspectSet = true; }
        }

        // ---------------------------------------------------------------- matrices

        /// <summary>Camera space is right-handed, looking down -z (the transform's +z negated), as the engine's.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (customWorldToCameraSet) return customWorldToCamera;
                Transform t = transform;
                Matrix4x4 pose = t != null ? Matrix4x4.TRS(t.position, t.rotation, Vector3.one) : Matrix4x4.identity;
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * pose.inverse;
            }
            // Nothing ever clears customWorldToCameraSet, so the matrix stops following the
            // transform for good. Unity's ResetWorldToCameraMatrix brings that back, and this stub
            // lacks it.
            set { customWorldToCamera = value; customWorldToCameraSet = true; }
        }

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (customProjectionSet) return customProjection;
                float a = aspect;
                if (orthographic)
                {
                    float h = orthographicSize;
                    return Matrix4x4.Ortho(-h * a, h * a, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, a, nearClipPlane, farClipPlane);
            }
            // Nothing ever clears customProjectionSet, so after a set, fieldOfView, aspect, the
            // clip planes and the orthographic settings stop changing the matrix for good. Unity's
            // ResetProjectionMatrix undoes this, and this stub lacks it.
            set { customProjection = value; customProjectionSet = true; }
        }

        // ---------------------------------------------------------------- conversions

        /// <summary>Viewport (0..1 over the camera's rect) with z the distance along the camera's forward axis.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 c = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(c.x, c.y, c.z, 1f);
            float w = clip.w;
            if (w == 0f) w = 1e-7f;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -c.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Matrix4x4 proj = projectionMatrix;
            Vector4 near = proj.inverse * new Vector4(position.x * 2f - 1f, position.y * 2f - 1f, -1f, 1f);
            Vector3 p = near.w != 0f ? new Vector3(near.x / near.w, near.y / near.w, near.z / near.w) : new Vector3(near.x, near.y, near.z);
            Vector3 c;
            if (proj.m32 != 0f) c = p.z != 0f ? p * (position.z / -p.z) : Vector3.zero;
            else c = new Vector3(p.x, p.y, -position.z);
            return cameraToWorldMatrix.MultiplyPoint3x4(c);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.width != 0f ? (position.x - r.x) / r.width : 0f, r.height != 0f ? (position.y - r.y) / r.height : 0f, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        /// <summary>A ray from the near plane through the viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            float near = nearClipPlane;
            Vector3 a = ViewportToWorldPoint(new Vector3(position.x, position.y, near));
            Vector3 b = ViewportToWorldPoint(new Vector3(position.x, position.y, near + 1f));
            return new Ray(a, b - a);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        // ---------------------------------------------------------------- rendering

        public void Render() { }
    }
}
