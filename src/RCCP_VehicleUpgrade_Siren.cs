/*
 * Declares an empty RCCP_Component subclass for the component menu, limited to one per GameObject.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/Customization/RCCP Vehicle Upgrade Siren")]
    [DisallowMultipleComponent]
    [MovedFrom(true, "", null, null)]
    public class RCCP_VehicleUpgrade_Siren : RCCP_Component
    {
    }
}
