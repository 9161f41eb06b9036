/*
 * Groups features into ten categories, from driving assists through engine, wheels and camera to
 * audio and visual effects.
 */
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    [MovedFrom(true, "", null, null)]
    public enum RCCP_FeatureLabCategory
    {
        Assists,
        Engine,
        Drivetrain,
        PhysicsAero,
        Wheels,
        Camera,
        Lights,
        AudioVfx,
        Damage,
        Systems
    }
}
