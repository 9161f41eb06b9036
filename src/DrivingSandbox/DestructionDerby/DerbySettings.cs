/*
 * Asset that holds the round timing and impact tuning read by DerbyMatch. The Min and Range
 * attributes limit inspector input only, and DerbyMatch clamps each value again where it uses it.
 */
using UnityEngine;

namespace QualeVo.DrivingSandbox.DestructionDerby
{
    [CreateAssetMenu(menuName = "ValvoLor Games/Driving Sandbox/Derby Settings", fileName = "Derby Settings")]
    public sealed class DerbySettings : ScriptableObject
    {
        [Header("Round")]
        [Min(0f), Tooltip("Seconds between placing the cars on the grid and enabling their controls.")] public float countdownSeconds = 3f;
        [Min(1f), Tooltip("Time limit in seconds. Surviving drivers rank by points, then remaining integrity.")] public float roundSeconds = 90f;

        [Header("Damage")]
        [Min(1f), Tooltip("Minimum vehicle-to-vehicle collision impulse in newton-seconds.")] public float minimumImpulse = 1400f;
        /// <summary>
        /// Impulses between minimumImpulse and this value scale damage linearly between 0.05 and
        /// maximumDamage.
        /// </summary>
        [Min(2f), Tooltip("Collision impulse in newton-seconds that produces the maximum damage for a single impact.")] public float fullDamageImpulse = 10500f;
        [Range(0.05f, 1f), Tooltip("Maximum share of a car's integrity that one impact can remove.")] public float maximumDamage = 0.65f;
        /// <summary>
        /// DerbyMatch also raises this to at least one fixed time step.
        /// </summary>
        [Min(0.02f), Tooltip("Minimum seconds between scored impacts for the same pair of cars.")] public float samePairInterval = 0.28f;
    }
}
