using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The wheel camera mount of a vehicle: a close view along the side of a wheel. The player camera takes this
    /// object's pose in WHEEL mode.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_WheelCamera : MonoBehaviour
    {
    }
}
