using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {
	/// <summary>
	/// Synchronizes police lightbar bulbs, reflectors and optional lights with the siren state.
	/// Assigned reflectors rotate and keep the bulbs steadily illuminated.
	/// Without reflectors the red and blue groups alternate in a classic two-lamp double flash.
	/// Emission is modified through property blocks, so enabling it does not affect any other
	/// vehicle sharing the material.
	/// </summary>
	[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/Misc/RCCP Police Lights")]
	[MovedFrom(true, "", null, null)]
	[DisallowMultipleComponent]
	public class RCCP_PoliceLights : RCCP_Component {

		/// <summary>
		/// Siren state. On enables the police lights; Off keeps them dark.
		/// </summary>
		public enum SirenMode { Off, On }

		[Tooltip("Enables the police lights. Assigned reflectors rotate with steady bulbs; otherwise red and blue groups give alternating double flashes. Off stops rotation and extinguishes all groups.")]
		public SirenMode sirenMode;

		[Tooltip("Red Light components. These stay on with rotating reflectors, or flash with Blue Lights when no reflectors are assigned. Off keeps them dark.")]
		public Light[] redLights;

		[Tooltip("Blue Light components. These stay on with rotating reflectors, or flash with Red Lights when no reflectors are assigned. Off keeps them dark.")]
		public Light[] blueLights;

		[Tooltip("The red bulb renderers. Enable emission on their materials. The component changes emission through property blocks without changing shared materials.")]
		public Renderer[] redBulbs;

		[Tooltip("The blue bulb renderers. Enable emission on their materials. The component changes emission through property blocks without changing shared materials.")]
		public Renderer[] blueBulbs;

		[Min(0f), Tooltip("HDR emission strength while a bulb group is on. Rotating reflectors use steady white bulbs behind colored covers.")]
		public float emissionIntensity = 8f;

		[Min(0f), Tooltip("Reflector rotation speed in degrees per second. 360 gives one revolution per second.")]
		public float rotationSpeed = 360f;

		[Tooltip("Reflectors with pivots on the bulb axis. These rotate around local Y while the bulbs stay on. Leave empty for electronic double flashes.")]
		public Transform[] rotatingReflectors;

		[Tooltip("Optional white lights. These stay on with rotating reflectors and switch off with the siren.")]
		public Light[] whiteLights;

		[Tooltip("Optional white bulb renderers with emission-enabled materials. These stay on with rotating reflectors and switch off with the siren.")]
		public Renderer[] whiteBulbs;

		static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

		MaterialPropertyBlock emissionBlock;
		float startedAt;
		bool redActive;
		bool blueActive;

		bool HasRotators { get { return rotatingReflectors != null && rotatingReflectors.Length > 0; } }

		public override void OnEnable() {

			base.OnEnable();
			emissionBlock = new MaterialPropertyBlock();
			startedAt = Time.time;
			// Starting dark makes the cached flags match the bulbs, so the first change in Update
			// is detected.
			ApplyState(false, false);

		}

		void Update() {

			if (HasRotators) {

				bool on = sirenMode == SirenMode.On;
				// State is reapplied only when it changes, so property blocks are not rewritten
				// every frame.
				if (redActive != on || blueActive != on)
					ApplyState(on, on);

				if (on) {
					// Negative speeds are treated as zero. Scaling by deltaTime keeps the rotation
					// rate independent of frame rate.
					float angle = Mathf.Max(0f, rotationSpeed) * Time.deltaTime;
					for (int r = 0; r < rotatingReflectors.Length; r++)
						if (rotatingReflectors[r] != null)
							rotatingReflectors[r].Rotate(0f, angle, 0f, Space.Self);
				}

				return;

			}

			// Position within the one-second cycle. Red owns the first half and blue the second.
			// For example, at 1.2 s the position is 0.2, which falls in red's second flash.
			float period = Mathf.Repeat(Time.time - startedAt, 1f);
			// Position within the current half. The flash windows are 0 to 0.1 and 0.17 to 0.27,
			// and the group stays dark from 0.27 to 0.5.
			float flash = Mathf.Repeat(period, .5f);
			// Two bright flashes are followed by a short dark interval, then repeated once a second.
			bool flashing = sirenMode == SirenMode.On && (flash < .1f || (flash >= .17f && flash < .27f));
			bool red = flashing && period < .5f;
			bool blue = flashing && period >= .5f;

			if (red != redActive || blue != blueActive)
				ApplyState(red, blue);

		}

		void ApplyState(bool red, bool blue) {

			redActive = red;
			blueActive = blue;
			// With reflectors the bulbs glow white because the colored covers supply the tint.
			// Without reflectors they emit pure red or blue.
			ApplyGroup(redLights, redBulbs, HasRotators ? Color.white : Color.red, red);
			ApplyGroup(blueLights, blueBulbs, HasRotators ? Color.white : Color.blue, blue);
			// White lights and bulbs are used only with reflectors, and they follow the siren
			// state.
			ApplyGroup(whiteLights, whiteBulbs, Color.white, HasRotators && (red || blue));

		}

		void ApplyGroup(Light[] lights, Renderer[] bulbs, Color color, bool on) {

			if (lights != null)
				for (int l = 0; l < lights.Length; l++)
					if (lights[l] != null)
						lights[l].intensity = on ? 1f : 0f;

			// The block exists only after OnEnable. Before that, light intensities still change
			// but bulbs are skipped.
			if (bulbs == null || emissionBlock == null)
				return;

			for (int b = 0; b < bulbs.Length; b++) {

				if (bulbs[b] == null)
					continue;

				// Reading the existing block first keeps any other per-renderer overrides.
				bulbs[b].GetPropertyBlock(emissionBlock);
				emissionBlock.SetColor(EmissionColorId, on ? color * Mathf.Max(0f, emissionIntensity) : Color.black);
				bulbs[b].SetPropertyBlock(emissionBlock);

			}

		}

		public override void OnDisable() {

			// Groups are extinguished before base teardown, so a disabled component never leaves
			// bulbs lit.
			ApplyState(false, false);
			base.OnDisable();

		}

		/// <summary>
		/// Public siren switch. Enabling from Off restarts the flash phase.
		/// </summary>
		/// <param name="state">True to enable the police lights, false to turn all groups off.</param>
		public void SetSiren(bool state) {

			// The phase restarts only on a switch from Off to On, so repeated calls with true do
			// not reset the pattern.
			if (state && sirenMode != SirenMode.On)
				startedAt = Time.time;

			sirenMode = state ? SirenMode.On : SirenMode.Off;
			// Turning on takes effect in the next Update, while turning off applies immediately.
			if (!state)
				ApplyState(false, false);

		}

	}

}
