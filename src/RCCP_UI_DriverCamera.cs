/*
 * Renders a small view of the driver seated in the player's vehicle into a render texture shown on
 * a RawImage panel. Open binds a visible seated driver, frames it in seat space, and creates the
 * texture and a disabled camera. Close destroys both and hides the panel. While closed, LateUpdate
 * polls availability to set the toggle button. While open, it revalidates the vehicle, driver and
 * UI every frame and captures at a capped rate. Vehicle events rebind or close the view.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace QualeVo
{

    /// <summary>
    /// Displays a low-cost preview of the seated driver.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/UI/Driver Camera")]
    [DefaultExecutionOrder(120)]
    [DisallowMultipleComponent]
    public sealed class RCCP_UI_DriverCamera : MonoBehaviour
    {

        [SerializeField, Tooltip("Child panel that contains the driver image. Keep this child inactive in the prefab.")] private GameObject panelRoot;
        [SerializeField, Tooltip("Image that displays the driver camera texture.")] private RawImage previewImage;
        [SerializeField, Tooltip("Optional button that calls Toggle. The button is disabled when no active driver is available.")] private Button toggleButton;
        [SerializeField, Range(128, 1024), Tooltip("Texture width in pixels. Height follows a 16:9 aspect ratio. The default is 512 pixels.")] private int textureWidth = 512;
        /// <summary>
        /// LateUpdate clamps this to 5–30 before use, so 40 still gives at most 30 captures per
        /// second.
        /// </summary>
        [SerializeField, Range(20, 120), Tooltip("Maximum camera captures per second. The default is 30. Lower values reduce rendering work.")] private int refreshRate = 40;
        /// <summary>
        /// Open and FrameDriver both clamp this to 30–70 degrees, so one value drives both the lens
        /// and the distance fit.
        /// </summary>
        [SerializeField, Range(15f, 70f), Tooltip("Vertical field of view of the driver camera, in degrees.")] private float fieldOfView = 30f;
        [SerializeField, Range(0.5f, 1.5f), Tooltip("Space around the head and hands. Higher values show more of the cabin.")] private float framingPadding = 1.15f;
        [SerializeField, Tooltip("Extra camera offset in the seat's local space, in meters. Positive X moves toward the passenger side.")] private Vector3 cameraOffset = new Vector3(0.18f, 0.04f, 0f);

        private readonly List<RCCP_SeatedDriver> candidates = new List<RCCP_SeatedDriver>(2);
        private readonly List<Renderer> renderers = new List<Renderer>(8);
        private readonly RenderPipeline.StandardRequest renderRequest = new RenderPipeline.StandardRequest();

        private RCCP_SceneManager sceneManager;
        private RCCP_CarController vehicle;
        private RCCP_SeatedDriver driver;
        private Transform seatFrame;
        private Camera previewCamera;
        private RenderTexture previewTexture;
        /// <summary>
        /// The pipeline asset the camera was last set up for. Together with pipelineConfigured it
        /// lets ConfigurePipeline skip work until the asset changes or a new camera is made.
        /// </summary>
        private RenderPipelineAsset configuredPipeline;
        private bool pipelineConfigured;
        /// <summary>
        /// Framing results from FrameDriver, in seat-local meters. They are recomputed only when a
        /// driver is bound, not on each capture.
        /// </summary>
        private Vector3 focusLocal;
        private float cameraDistance;
        private float cameraNearClip;
        /// <summary>
        /// These deadlines use unscaled time, so captures and polling continue while Time.timeScale
        /// is 0.
        /// </summary>
        private double nextCapture;
        private double nextAvailabilityCheck;
        private int captureCount;

        public bool IsOpen { get; private set; }

        public RenderTexture Texture
        {

            get
            {

                return previewTexture;

            }

        }

        /// <summary>
        /// Calling Close first resets any state left from an earlier enable. In edit mode nothing
        /// is subscribed or bound.
        /// </summary>
        private void OnEnable()
        {

            if (!Application.isPlaying)
                return;

            Close();

            RCCP_Events.OnVehicleChangedToVehicle += OnVehicleChanged;
            RCCP_Events.OnRCCPSpawned += OnVehicleSpawned;
            RCCP_Events.OnRCCPDestroyed += OnVehicleRemoved;
            RCCP_Events.OnRCCPAIDestroyed += OnVehicleRemoved;

            FindManager();
            RefreshAvailability();

        }

        private void OnDisable()
        {

            RCCP_Events.OnVehicleChangedToVehicle -= OnVehicleChanged;
            RCCP_Events.OnRCCPSpawned -= OnVehicleSpawned;
            RCCP_Events.OnRCCPDestroyed -= OnVehicleRemoved;
            RCCP_Events.OnRCCPAIDestroyed -= OnVehicleRemoved;

            Close();

        }

        private void LateUpdate()
        {

            double now = Time.unscaledTimeAsDouble;

            // While closed, the only work is an availability poll at most every 0.5 s, which keeps
            // the toggle button's interactable state current.
            if (!IsOpen)
            {

                if (now >= nextAvailabilityCheck)
                {

                    nextAvailabilityCheck = now + 0.5;
                    RefreshAvailability();

                }

                return;

            }

            if (!sceneManager || !sceneManager.isActiveAndEnabled || !ValidVehicle(sceneManager.activePlayerVehicle))
            {

                Close();
                return;

            }

            // A different player vehicle needs a fresh bind and new framing. If that fails, the
            // view closes.
            if (sceneManager.activePlayerVehicle != vehicle && !BindCurrentDriver())
            {

                Close();
                return;

            }

            if (!ValidDriver() || !panelRoot || !panelRoot.activeInHierarchy || !previewImage || !previewImage.isActiveAndEnabled)
            {

                Close();
                return;

            }

            if (now >= nextCapture)
            {

                // Example: refreshRate 40 clamps to 30, so the next capture is due about 0.033 s
                // later.
                nextCapture = now + 1.0 / Mathf.Clamp(refreshRate, 5, 30);
                Capture();

            }

        }

        /// <summary>
        /// Returns true if already open. The panel must be a separate object, because Close
        /// deactivates it and deactivating this GameObject would disable this component.
        /// </summary>
        public bool Open()
        {

            if (!Application.isPlaying || !isActiveAndEnabled || !panelRoot || panelRoot == gameObject || !previewImage)
                return false;

            if (IsOpen)
                return true;

            FindManager();

            if (!BindCurrentDriver())
                return false;

            // Height keeps 16:9: a width of 512 gives 288, and a width of 128 gives 72.
            int width = Mathf.Clamp(textureWidth, 128, 1024);
            int height = Mathf.Max(1, Mathf.RoundToInt(width * 9.0f / 16.0f));

            previewTexture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32)
            {

                name = "RCCP Driver Preview",
                hideFlags = HideFlags.DontSave,
                antiAliasing = 1,
                useMipMap = false,
                autoGenerateMips = false

            };
            previewTexture.filterMode = FilterMode.Bilinear;
            previewTexture.wrapMode = TextureWrapMode.Clamp;

            // On failure, Close releases and destroys the texture that was just made.
            if (!previewTexture.Create())
            {

                Close();
                return false;

            }

            GameObject cameraObject = new GameObject("RCCP Driver Preview Camera")
            {

                hideFlags = HideFlags.HideAndDontSave

            };

            previewCamera = cameraObject.AddComponent<Camera>();
            previewCamera.enabled = false;
            previewCamera.targetTexture = previewTexture;
            previewCamera.allowHDR = false;
            previewCamera.allowMSAA = false;
            previewCamera.allowDynamicResolution = false;
            previewCamera.useOcclusionCulling = false;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            previewCamera.backgroundColor = new Color(0.035f, 0.045f, 0.06f, 1f);
            previewCamera.nearClipPlane = 0.03f;
            previewCamera.farClipPlane = 8f;
            previewCamera.fieldOfView = Mathf.Clamp(fieldOfView, 30f, 70f);
            // Excludes the UI layer. GetMask returns 0 if no layer is named UI, and the mask then
            // covers every layer.
            previewCamera.cullingMask = ~LayerMask.GetMask("UI");
            previewCamera.depthTextureMode = DepthTextureMode.None;

            previewImage.texture = previewTexture;
            renderRequest.destination = previewTexture;
            // The new camera isn't set up for the pipeline yet. A nextCapture of 0 makes the next
            // LateUpdate capture at once.
            pipelineConfigured = false;

            IsOpen = true;
            panelRoot.SetActive(true);
            nextCapture = 0.0;

            return true;

        }

        /// <summary>
        /// Can run when nothing is open. Each resource is checked before it is detached and
        /// destroyed, and all resource fields end null.
        /// </summary>
        public void Close()
        {

            IsOpen = false;

            if (panelRoot && panelRoot != gameObject && Application.isPlaying)
                panelRoot.SetActive(false);

            if (previewImage)
                previewImage.texture = null;

            renderRequest.destination = null;

            if (previewCamera)
            {

                previewCamera.targetTexture = null;
                DestroyResource(previewCamera.gameObject);

            }

            previewCamera = null;

            if (previewTexture)
            {

                previewTexture.Release();
                DestroyResource(previewTexture);

            }

            previewTexture = null;
            pipelineConfigured = false;

        }

        public void Toggle()
        {

            if (IsOpen)
                Close();
            else
                Open();

        }

        private void FindManager()
        {

            if (!sceneManager)
                sceneManager = FindAnyObjectByType<RCCP_SceneManager>();

        }

        private static bool ValidVehicle(RCCP_CarController candidate)
        {

            return candidate && candidate.isActiveAndEnabled;

        }

        /// <summary>
        /// A driver counts as present only while its component and seat are active and at least one
        /// of its renderers is enabled on an active object, so a fully hidden driver fails.
        /// </summary>
        private bool ValidDriver()
        {

            if (!driver || !driver.isActiveAndEnabled || !seatFrame || !seatFrame.gameObject.activeInHierarchy)
                return false;

            for (int i = 0; i < renderers.Count; i++)
            {

                if (renderers[i] && renderers[i].enabled && renderers[i].gameObject.activeInHierarchy)
                    return true;

            }

            return false;

        }

        /// <summary>
        /// Keeps the current binding if the vehicle is unchanged and the driver is still valid.
        /// Otherwise it searches all children, including inactive ones, and binds and frames the
        /// first active candidate that passes ValidDriver. If none passes, the driver, seat and
        /// renderers are cleared.
        /// </summary>
        private bool BindCurrentDriver()
        {

            RCCP_CarController activeVehicle = sceneManager && sceneManager.isActiveAndEnabled ? sceneManager.activePlayerVehicle : null;

            if (!ValidVehicle(activeVehicle))
                return false;

            if (activeVehicle == vehicle && ValidDriver())
                return true;

            vehicle = activeVehicle;
            driver = null;
            candidates.Clear();
            activeVehicle.GetComponentsInChildren(true, candidates);

            for (int i = 0; i < candidates.Count; i++)
            {

                RCCP_SeatedDriver candidate = candidates[i];

                if (!candidate.isActiveAndEnabled)
                    continue;

                renderers.Clear();
                candidate.GetComponentsInChildren(true, renderers);
                driver = candidate;
                seatFrame = candidate.SeatMount ? candidate.SeatMount : candidate.transform;

                if (ValidDriver())
                {

                    FrameDriver();
                    return true;

                }

            }

            driver = null;
            seatFrame = null;
            renderers.Clear();
            return false;

        }

        /// <summary>
        /// Fits a box around the chest, head and hands in seat space. Example: chest at y 0.5 and
        /// head at y 0.8, with no hands, give min 0.38, max 0.98 and focus 0.68. With a height of
        /// 0.6, FOV 30 and padding 1.15, the distance is 0.3 / tan 15° × 1.15, about 1.29 m.
        /// </summary>
        private void FrameDriver()
        {

            // A missing chest falls back to the seat origin, and a missing head to 0.3 m above the
            // chest. The box pads 0.12 m below the chest and 0.18 m above the head.
            Vector3 chest = driver.UpperChest ? seatFrame.InverseTransformPoint(driver.UpperChest.position) : Vector3.zero;
            Vector3 head = driver.Head ? seatFrame.InverseTransformPoint(driver.Head.position) : chest + Vector3.up * 0.3f;
            Vector3 min = Vector3.Min(chest - Vector3.up * 0.12f, head);
            Vector3 max = Vector3.Max(chest, head + Vector3.up * 0.18f);

            if (driver.LeftHand)
            {

                Vector3 local = seatFrame.InverseTransformPoint(driver.LeftHand.position);
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);

            }

            if (driver.RightHand)
            {

                Vector3 local = seatFrame.InverseTransformPoint(driver.RightHand.position);
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);

            }

            focusLocal = (min + max) * 0.5f;

            float halfFov = Mathf.Clamp(fieldOfView, 30f, 70f) * 0.5f * Mathf.Deg2Rad;
            float verticalFactor = Mathf.Tan(halfFov);
            float verticalSize = Mathf.Max(0.6f, max.y - min.y);
            float horizontalSize = Mathf.Max(0.5f, max.x - min.x);

            // Takes the larger of the height and the width scaled to 16:9, halves it, divides by
            // the tangent of the half angle, then applies padding.
            cameraDistance = Mathf.Max(verticalSize, horizontalSize * 9.0f / 16.0f) * 0.5f / verticalFactor * Mathf.Clamp(framingPadding, 1f, 1.5f);

            // The camera sits ahead of the focus along the seat's local Z, shifted by
            // cameraOffset, and looks back at the focus.
            Vector3 cameraPosition = seatFrame.TransformPoint(focusLocal + cameraOffset + Vector3.forward * cameraDistance);
            Vector3 forward = (seatFrame.TransformPoint(focusLocal) - cameraPosition).normalized;
            float subjectDepth = Mathf.Min(SubjectDepth(driver.Head, cameraPosition, forward),
                                           SubjectDepth(driver.UpperChest, cameraPosition, forward),
                                           SubjectDepth(driver.LeftHand, cameraPosition, forward),
                                           SubjectDepth(driver.RightHand, cameraPosition, forward));

            // The near plane sits 0.12 m short of the nearest tracked bone along the view, never
            // under 0.03 m. With no bones found, it stays at 0.03 m.
            cameraNearClip = float.IsPositiveInfinity(subjectDepth) ? 0.03f : Mathf.Max(0.03f, subjectDepth - 0.12f);

        }

        private static float SubjectDepth(Transform subject, Vector3 position, Vector3 direction)
        {

            // A missing transform yields infinity, so it never wins the Min in FrameDriver.
            return subject ? Vector3.Dot(subject.position - position, direction) : float.PositiveInfinity;

        }

        private void RefreshAvailability()
        {

            // Binding doubles as the check, so an available driver is already framed when Open
            // runs.
            bool available = BindCurrentDriver();

            if (toggleButton)
                toggleButton.interactable = available;

        }

        private void OnVehicleChanged(RCCP_CarController activeVehicle)
        {

            FindManager();

            if (IsOpen && !BindCurrentDriver())
                Close();

            RefreshAvailability();

        }

        private void OnVehicleSpawned(RCCP_CarController spawnedVehicle)
        {

            FindManager();
            RefreshAvailability();

        }

        private void OnVehicleRemoved(RCCP_CarController removed)
        {

            // Only removal of the bound vehicle closes the view. The button state is updated by
            // the next availability poll.
            if (removed == vehicle)
                Close();

        }

        private void Capture()
        {

            if (!previewCamera || !previewTexture || !ConfigurePipeline())
            {

                Close();
                return;

            }

            // The pose is rebuilt from the seat on each capture so the view follows the moving
            // vehicle, using the seat's up as the camera's up.
            Vector3 target = seatFrame.TransformPoint(focusLocal);
            previewCamera.nearClipPlane = cameraNearClip;
            previewCamera.transform.SetPositionAndRotation(
                seatFrame.TransformPoint(focusLocal + cameraOffset + Vector3.forward * cameraDistance),
                Quaternion.LookRotation(target - seatFrame.TransformPoint(focusLocal + cameraOffset + Vector3.forward * cameraDistance), seatFrame.up));

            // A scriptable pipeline renders through the standard render request. The built-in
            // pipeline renders the camera directly into its target texture.
            if (GraphicsSettings.currentRenderPipeline)
                RenderPipeline.SubmitRenderRequest(previewCamera, renderRequest);
            else
                previewCamera.Render();

            captureCount++;

        }

        /// <summary>
        /// Sets the camera up once per pipeline asset. Built-in gets forward rendering and no
        /// stereo eye, and URP gets its camera data set by reflection. Returning false makes
        /// Capture close the view.
        /// </summary>
        private bool ConfigurePipeline()
        {

            RenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline;

            if (pipelineConfigured && configuredPipeline == pipeline)
                return true;

            configuredPipeline = pipeline;
            previewCamera.renderingPath = pipeline ? RenderingPath.UsePlayerSettings : RenderingPath.Forward;

            if (!pipeline)
                previewCamera.stereoTargetEye = StereoTargetEyeMask.None;

            if (pipeline)
            {

                // The type is resolved by name, so this compiles without the URP assembly. It is
                // null when that assembly isn't loaded.
                System.Type data = System.Type.GetType("UnityEngine.Rendering.Universal.UniversalAdditionalCameraData, Unity.RenderPipelines.Universal.Runtime");

                if (data != null && pipeline.GetType().Name == "UniversalRenderPipelineAsset")
                {

                    Component component = previewCamera.GetComponent(data);

                    if (!component)
                        component = previewCamera.gameObject.AddComponent(data);

                    SetCameraOption(component, "renderType", "Base");
                    SetCameraOption(component, "renderShadows", false);
                    SetCameraOption(component, "renderPostProcessing", false);
                    // True only on Direct3D 11 when the pipeline has an enableRenderGraph bool set
                    // to false. A missing property, or any other device, gives false.
                    bool requiresDepthTexture = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Direct3D11 && pipeline.GetType().GetProperty("enableRenderGraph")?.GetValue(pipeline) is bool renderGraphEnabled ? !renderGraphEnabled : false;
                    SetCameraOption(component, "requiresDepthTexture", requiresDepthTexture);
                    SetCameraOption(component, "requiresColorTexture", false);
                    SetCameraOption(component, "allowXRRendering", false);
                    SetCameraOption(component, "antialiasing", "None");
                    SetCameraOption(component, "volumeLayerMask", (LayerMask)0);

                }

                if (!RenderPipeline.SupportsRenderRequest(previewCamera, renderRequest))
                {

                    Debug.LogWarning("The current render pipeline does not support the driver camera preview.", this);
                    return false;

                }

            }

            pipelineConfigured = true;
            return true;

        }

        /// <summary>
        /// Skips properties that are missing or read-only. A string becomes the enum member of that
        /// name, so "Base" sets renderType, and Enum.Parse throws if the name isn't a member.
        /// </summary>
        private static void SetCameraOption(Component target, string name, object value)
        {

            System.Reflection.PropertyInfo property = target.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            if (property == null || !property.CanWrite)
                return;

            if (value is string enumName)
                value = System.Enum.Parse(property.PropertyType, enumName);

            property.SetValue(target, value);

        }

        private static void DestroyResource(Object resource)
        {

            // In play mode Destroy is deferred to the end of the frame. Outside play mode
            // DestroyImmediate is used, because Destroy isn't allowed there.
            if (Application.isPlaying)
                Destroy(resource);
            else
                DestroyImmediate(resource);

        }

    }

}
