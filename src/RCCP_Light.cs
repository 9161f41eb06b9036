using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// One lamp of a vehicle, beside its Light. It lights by its role from the vehicle's RCCP_Lights: it writes the
    /// Light's intensity every frame (even while the Light is disabled, so the fake beams can read it), enables the
    /// Light while lit, and glows the lens through the emissive renderer.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [RequireComponent(typeof(Light))]
    public class RCCP_Light : MonoBehaviour
    {
        /// <summary>
        /// The lamp's role.
        /// </summary>
        public enum LightType { Headlight_LowBeam, Headlight_HighBeam, Brakelight, Taillight, Reverselight, IndicatorLeftLight, IndicatorRightLight }

        [Tooltip("The lamp's role: which switch of RCCP_Lights lights it.")]
        public LightType lightType = LightType.Headlight_LowBeam;

        [Tooltip("Sets the intensity of the lit lamp.")]
        [Min(0f)]
        public float intensity = 1f;

        [Tooltip("Sets the time, in seconds, the lamp takes to go fully on or off.")]
        [Min(0f)]
        public float fadeTime = 0.05f;

        [Tooltip("The renderer of the lamp's lens. Its emission follows the lamp's brightness.")]
        public Renderer emissiveRenderer;

        [Tooltip("The color of the lens at full brightness.")]
        public Color emissiveColor = Color.white;

        /// <summary>
        /// The brightest the lamp gets: the intensity of the lit lamp.
        /// </summary>
        public float MaxLightIntensity => intensity;

        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private Light lightSource;
        private RCCP_CarController carController;
        private MaterialPropertyBlock block;

        private void Awake()
        {
            lightSource = GetComponent<Light>();
            carController = GetComponentInParent<RCCP_CarController>(true);
            block = new MaterialPropertyBlock();
        }

        private void Update()
        {
            RCCP_Lights lights = carController ? carController.Lights : null;
            float target = lights && Lit(lights) ? intensity : 0f;
            float step = fadeTime > 0f ? intensity * Time.deltaTime / fadeTime : float.MaxValue;
            lightSource.intensity = Mathf.MoveTowards(lightSource.intensity, target, step);

            // A headlight whose real Light the fake beams trimmed stays disabled; the beams read the intensity.
            bool trimmed = IsHeadlight && lights && lights.LightCones && lights.LightCones.RealHeadlightsTrimmed;
            if (!trimmed)
                lightSource.enabled = lightSource.intensity > 0f;

            if (emissiveRenderer)
            {
                emissiveRenderer.GetPropertyBlock(block);
                block.SetColor(EmissionColorId, emissiveColor * (lightSource.intensity / Mathf.Max(0.001f, MaxLightIntensity)));
                emissiveRenderer.SetPropertyBlock(block);
            }
        }

        private bool IsHeadlight => lightType == LightType.Headlight_LowBeam || lightType == LightType.Headlight_HighBeam;

        private bool Lit(RCCP_Lights lights)
        {
            switch (lightType)
            {
                case LightType.Headlight_LowBeam: return lights.lowBeamHeadlights;
                case LightType.Headlight_HighBeam: return lights.highBeamHeadlights;
                case LightType.Brakelight: return lights.BrakeLightsOn;
                case LightType.Taillight: return lights.lowBeamHeadlights;
                case LightType.Reverselight: return lights.ReverseLightsOn;
                case LightType.IndicatorLeftLight: return lights.IndicatorsOn && (lights.indicatorsLeft || lights.indicatorsAll);
                default: return lights.IndicatorsOn && (lights.indicatorsRight || lights.indicatorsAll);
            }
        }
    }
}
