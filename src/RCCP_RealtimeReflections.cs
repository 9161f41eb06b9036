/*
 * Moves one realtime reflection probe to the scene manager's active player vehicle and re-renders
 * it from LateUpdate. Each frame it checks the settings toggle, the quality configuration and the
 * player, and releases the probe whenever a check fails. Otherwise the probe is created lazily and
 * repositioned. A new capture starts only after the previous render finishes and, for the same
 * player, once the update interval has passed; a change of player skips the interval. The probe
 * lives on a child object that ReleaseProbe destroys, including on disable.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {
    /// <summary>
    /// Keeps one shared RCCP probe following the current active player vehicle.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    [MovedFrom(true, "", null, null)]
    public class RCCP_RealtimeReflections : MonoBehaviour {
        RCCP_SceneManager sceneManager;
        ReflectionProbe probe;
        RCCP_CarController lastPlayer;
        /// <summary>
        /// -1 means no render is pending; otherwise it holds the handle from RenderProbe, polled
        /// with IsFinishedRendering.
        /// </summary>
        int renderId = -1;
        float nextCapture;
        /// <summary>
        /// Limits the configuration warning to one log until the setting is fixed or the feature is
        /// switched off.
        /// </summary>
        bool warned;
        /// <summary>
        /// Built once in Awake; these layers are removed from every capture's culling mask.
        /// </summary>
        int excludedLayers;

        public static string ConfigurationWarning {
            get {
                // A null result means realtime reflections can run.
                if (QualitySettings.realtimeReflectionProbes)
                    return null;

                // The message depends on whether a scriptable render pipeline is assigned.
                if (GraphicsSettings.currentRenderPipeline == null)
                    return "RCCP realtime reflections require Realtime Reflection Probes. Enable the option in Project Settings > Quality for the active quality level.";

                return "RCCP realtime reflections are enabled, but Unity's Realtime Reflection Probes setting is disabled. Check the active pipeline asset and quality level. URP 17 has no separate realtime switch in the asset. Enable realtimeReflectionProbes for the active quality level.";
            }
        }

        void Awake() {
            sceneManager = GetComponent<RCCP_SceneManager>();
            RCCP_Settings s = RCCP_RuntimeSettings.RCCPSettingsInstance;
            excludedLayers = LayerMask.GetMask(
                s.RCCPLayer,
                s.RCCPWheelColliderLayer,
                s.RCCPDetachablePartLayer,
                "UI",
                "Ignore Raycast");
        }

        void LateUpdate() {
            RCCP_Settings s = RCCP_RuntimeSettings.RCCPSettingsInstance;

            if (!sceneManager || !sceneManager.isActiveAndEnabled || !s.realtimeReflections) {
                ReleaseProbe();
                warned = false;
                return;
            }

            string warning = ConfigurationWarning;

            if (warning != null) {
                ReleaseProbe();

                if (!warned) {
                    Debug.LogWarning(warning, this);
                    warned = true;
                }

                return;
            }

            warned = false;
            RCCP_CarController player = sceneManager.activePlayerVehicle;

            if (!player || !player.isActiveAndEnabled) {
                ReleaseProbe();
                return;
            }

            if (!probe)
                CreateProbe();

            // Waits for a time-sliced render to complete so captures never overlap.
            if (renderId >= 0 && !probe.IsFinishedRendering(renderId))
                return;

            if (player == lastPlayer && Time.unscaledTime < nextCapture)
                return;

            lastPlayer = player;

            // The anchor rides the vehicle, while the capture stays isotropic.
            probe.transform.position = player.transform.position + Vector3.up;
            probe.transform.rotation = Quaternion.identity;
            // For example, 300 becomes 256, 1024 is clamped to 512, and 40 becomes 32 and is then
            // raised to 64.
            probe.resolution = Mathf.Clamp(Mathf.ClosestPowerOfTwo(s.reflectionResolution), 64, 512);
            probe.cullingMask = s.reflectionCullingMask.value & ~excludedLayers;
            probe.farClipPlane = Mathf.Max(10f, s.reflectionRenderDistance);
            probe.timeSlicingMode = s.reflectionTimeSlicing;
            renderId = probe.RenderProbe();
            // Unscaled time keeps refreshes going when timeScale is zero. The 0.05 s floor allows
            // at most 20 captures per second.
            nextCapture = Time.unscaledTime + Mathf.Max(0.05f, s.reflectionUpdateInterval);
        }

        void CreateProbe() {
            GameObject anchor = new GameObject("RCCP Player Reflection Probe");
            // The object stays inactive until the probe is fully configured.
            anchor.SetActive(false);
            anchor.transform.SetParent(transform, false);
            probe = anchor.AddComponent<ReflectionProbe>();
            probe.mode = ReflectionProbeMode.Realtime;
            probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            probe.size = Vector3.one * 30f;
            probe.blendDistance = 2f;
            probe.importance = 100;
            probe.nearClipPlane = 0.3f;
            probe.shadowDistance = 0f;
            probe.hdr = true;
            probe.boxProjection = false;
            anchor.SetActive(true);
            // A fresh probe has no pending render and captures on its first frame.
            renderId = -1;
            nextCapture = 0f;
        }

        void ReleaseProbe() {
            if (probe) {
                // Destroy only takes effect at the end of the frame, so deactivation stops the
                // probe from affecting rendering right away.
                probe.gameObject.SetActive(false);
                Destroy(probe.gameObject);
                probe = null;
            }

            lastPlayer = null;
            renderId = -1;
        }

        void OnDisable() {
            ReleaseProbe();
        }

    }
}
