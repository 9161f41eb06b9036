/*
 * Each frame, reads a challenge's state and countdown and swaps lamp materials on one staging
 * tree. A tree follows the challenge only when its lane is the active lane; otherwise it is
 * treated as Staging, which leaves every lamp off. During the countdown the amber lamps light one
 * after another, green stays lit from green through the run, and red marks a false start or
 * leaving the lane.
 */
using UnityEngine;

namespace QualeVo.DrivingSandbox.DragRacing
{
    /// <summary>Drives a three-amber staging tree from a lane's state.</summary>
    [DisallowMultipleComponent, AddComponentMenu("ValvoLor Games/Driving Sandbox/Drag Racing/Drag Race Lights")]
    public sealed class DragRaceLights : MonoBehaviour
    {
        [Header("Race"), SerializeField, Tooltip("Drag race that drives this light tree.")]
        private DragRaceChallenge challenge;
        [SerializeField, Range(0, 1), Tooltip("Lane shown by this tree. 0 is lane A and 1 is lane B.")]
        private int laneIndex;
        [Header("Lamps"), SerializeField, Tooltip("Amber lamps in the order they light during the countdown.")]
        private Renderer[] amberLights;
        [SerializeField, Tooltip("Lamp that lights at green and stays lit during the run.")]
        private Renderer greenLight;
        [SerializeField, Tooltip("Lamp that lights after a false start or when the vehicle leaves the lane.")]
        private Renderer redLight;
        [Header("Lamp Materials"), SerializeField, Tooltip("Material for a lamp that is off.")]
        private Material off;
        [SerializeField, Tooltip("Material for a lit amber lamp.")]
        private Material amber;
        [SerializeField, Tooltip("Material for the lit green lamp.")]
        private Material green;
        [SerializeField, Tooltip("Material for the lit red lamp.")]
        private Material red;

        private void Start()
        {
            // Returning here means the material warning is only reported once a challenge is
            // assigned.
            if (!challenge) { Debug.LogWarning($"Drag Race Lights on '{name}': Challenge is not assigned. Drag the Drag Race from the Hierarchy.", this); return; }
            if (!off || !amber || !green || !red) Debug.LogWarning($"Drag Race Lights on '{name}': assign the Off, Amber, Green and Red materials.", this);
        }

        private void Update()
        {
            if (!challenge) return;
            DragRaceState state = challenge.ActiveLane == laneIndex ? challenge.State : DragRaceState.Staging;
            if (amberLights != null)
            {
                // Fraction of the countdown already spent: 0 at staging, 1 at green.
                float elapsed = 1f - challenge.CountdownRemaining / Mathf.Max(.1f, challenge.CountdownSeconds);
                // Lamp i is lit once i <= fraction × lamp count. With three lamps and a 3 s
                // countdown, lamp 0 lights at once, and at 2 s remaining (fraction 1/3) lamps 0
                // and 1 are lit.
                for (int i = 0; i < amberLights.Length; i++) Apply(amberLights[i], state == DragRaceState.Countdown && i <= elapsed * amberLights.Length ? amber : off);
            }
            Apply(greenLight, state == DragRaceState.Green || state == DragRaceState.Racing ? green : off);
            // In Finished neither condition holds and the ambers are off, so the whole tree goes
            // dark.
            Apply(redLight, state == DragRaceState.FalseStart || state == DragRaceState.OutOfLane ? red : off);
        }

        private static void Apply(Renderer light, Material material)
        {
            // Skips a missing renderer or material and writes only on change; assigning
            // sharedMaterial avoids creating a per-renderer material copy.
            if (light && material && light.sharedMaterial != material) light.sharedMaterial = material;
        }
    }
}
