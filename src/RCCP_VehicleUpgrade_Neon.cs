using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {

    /// <summary>
    /// Vehicle neon decal.
    /// URP Decal Projector supports 2D textures, 4Layer textures and also 2D textures with additional albedo alpha.
    /// Emission property not supported, but it works for simple lights around the car.
    /// More info: https://docs.unity3d.com/Manual/urp/renderer-feature-decal.html
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/Customization/RCCP Vehicle Upgrade Neon")]
    [RequireComponent(typeof(DecalProjector))]
    [DisallowMultipleComponent]
    public class RCCP_VehicleUpgrade_Neon : RCCP_Component {

        DecalProjector neonRenderer;

        public void SetNeonMaterial(Material material) {

            // The projector is looked up once and then cached. The search includes this object and
            // its children.
            if (!neonRenderer)
                neonRenderer = GetComponentInChildren<DecalProjector>();

            if (!neonRenderer)
                return;

            neonRenderer.material = material;

        }

        public void OnValidate() {

            DecalProjector decalProjector;

            if (!TryGetComponent(out decalProjector))
                return;

            // These values are forced on every validation, so manual edits in the Inspector to
            // them do not persist.
            decalProjector.scaleMode = DecalScaleMode.InheritFromHierarchy;
            decalProjector.pivot = Vector3.zero;
            decalProjector.drawDistance = 500f;

            // Without settings, the current material is left unchanged.
            if (RCCP_Settings.Instance == null)
                return;

            if (decalProjector.material == null)
                decalProjector.material = RCCP_Settings.Instance.defaultNeonMaterial;

            // Any material whose name contains "Default", including a custom one, is replaced by
            // the default neon material.
            if (decalProjector.material != null && decalProjector.material.name.Contains("Default"))
                decalProjector.material = RCCP_Settings.Instance.defaultNeonMaterial;

        }

    }

}
