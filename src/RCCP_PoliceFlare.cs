/*
 * Holds inspector settings for a spotlight flare, naming the Light it follows and a peak
 * brightness kept at zero or above by the inspector.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {
	/// <summary>
	/// Flare settings for a police spotlight.
	/// </summary>
	[MovedFrom(true, "", null, null)]
	[DisallowMultipleComponent]
	public sealed class RCCP_PoliceFlare : MonoBehaviour {

		[Tooltip("Spotlight that controls the flare color, direction and enabled state.")]
		public Light source;

		[Min(0f), Tooltip("Maximum flare brightness when viewed along the spotlight axis. Side and rear views fade to zero.")]
		public float brightness = .7f;

	}

}
