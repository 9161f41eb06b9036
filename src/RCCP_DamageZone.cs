/*
 * Names the four sides of a vehicle body that a damage location can fall on.
 */
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    [MovedFrom(true, "", null, null)]
    public enum RCCP_DamageZone
    {
        Front,
        Rear,
        Left,
        Right
    }
}
