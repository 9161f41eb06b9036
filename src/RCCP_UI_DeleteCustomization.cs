using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Deletes any customization on your vehicle and resets to default.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/UI/Modification/RCCP UI Delete Customization Button")]
    [MovedFrom(true, "", null, null)]
    public class RCCP_UI_DeleteCustomization : RCCP_UIComponent
    {

        /// <summary>
        /// Executes the delete order of customization manager of current RCCP_CarController attached in player scene.
        /// </summary>
        public void OnClick()
        {

            // The vehicle is looked up on each click, so the reset always targets the vehicle that
            // is active at that moment.
            RCCP_CarController activeVehicle = RCCPSceneManager.activePlayerVehicle;

            if (!activeVehicle)
                return;

            if (!activeVehicle.Customizer)
                return;

            // Only the customizer is checked before this call; anything it depends on further down
            // is left to Delete itself.
            activeVehicle.Customizer.Delete();

        }

    }

}
