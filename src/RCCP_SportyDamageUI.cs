using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace QualeVo
{

    /// <summary>
    /// Sporty racing car damage HUD: four zone glows around the center, deflated-tire warnings, engine-heat gauge, and engine-fire indicator.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/UI/RCCP Sporty Damage UI")]
    public class RCCP_SportyDamageUI : RCCP_UIComponent
    {

        /// <summary>
        /// Damage HUD visibility mode.
        /// </summary>
        public enum DisplayMode
        {

            /// <summary>
            /// The HUD is always visible.
            /// </summary>
            AlwaysOn,

            /// <summary>
            /// The HUD fades in after trigger events and fades out afterwards: a collision at or above Min Collision Force, a new damage, a deflated tire, and engine fire.
            /// </summary>
            ShowOnCollision

        }

        /// <summary>
        /// Selects when the damage HUD is visible. Always On: the HUD is visible all the time. Show On Collision: the HUD fades in after a collision at or above Min Collision Force, new damage, a deflated tire, or an engine fire, then fades out after Visibility Duration.
        /// </summary>
        [Tooltip("Selects when the damage HUD is visible. Always On: the HUD is always visible. Show On Collision: the HUD fades in after a collision at or above Min Collision Force, new damage, a deflated tire, or an engine fire. Then the HUD fades out after Visibility Duration.")]
        public DisplayMode displayMode = DisplayMode.ShowOnCollision;

        /// <summary>
        /// The CanvasGroup that shows and hides the damage HUD. The code changes the CanvasGroup alpha to fade the HUD. The code deactivates the CanvasGroup GameObject during photo mode, during a replay, and while no player vehicle with an enabled RCCP_Damage exists. Put the CanvasGroup on a child GameObject, not on this GameObject.
        /// </summary>
        [Tooltip("The CanvasGroup that shows and hides the damage HUD. The code changes the CanvasGroup alpha to fade the HUD. The code deactivates the CanvasGroup GameObject during photo mode, during a replay, and while no player vehicle with an enabled RCCP_Damage exists. Put the CanvasGroup on a child GameObject, not on this GameObject.")]
        public CanvasGroup canvasGroup;

        /// <summary>
        /// Sets how long, in seconds, the HUD stays visible after a trigger event. Trigger events are a collision at or above Min Collision Force, new damage, a new deflated tire, and a new engine fire. Used only in Show On Collision mode. The timer uses unscaled time.
        /// </summary>
        [Tooltip("Sets how long, in seconds, the HUD stays visible after a trigger event. Trigger events are a collision at or above Min Collision Force, new damage, a new deflated tire, and a new engine fire. Used only in Show On Collision mode. The timer uses unscaled time.")]
        public float visibilityDuration = 5f;

        /// <summary>
        /// Sets how fast the HUD fades in and out, in alpha units per second. At 3, a full fade takes about 0.33 seconds. The fade uses unscaled time.
        /// </summary>
        [Tooltip("Sets how fast the HUD fades in and out, in alpha units per second. At 3, a full fade takes about 0.33 seconds. The fade uses unscaled time.")]
        [Min(0f)]
        public float fadeSpeed = 3f;

        /// <summary>
        /// The Image that shows the health of the front damage zone. The code colors the Image with Health Gradient. More damage makes the Image more opaque. An intact zone uses Normal Color.
        /// </summary>
        [Tooltip("The Image that shows the health of the front damage zone. The code colors the Image with Health Gradient. More damage makes the Image more opaque. An intact zone uses Normal Color.")]
        public Image frontZoneGlow;

        /// <summary>
        /// The Image that shows the health of the rear damage zone. The code colors the Image with Health Gradient. More damage makes the Image more opaque. An intact zone uses Normal Color.
        /// </summary>
        [Tooltip("The Image that shows the health of the rear damage zone. The code colors the Image with Health Gradient. More damage makes the Image more opaque. An intact zone uses Normal Color.")]
        public Image rearZoneGlow;

        /// <summary>
        /// The Image that shows the health of the left damage zone. The code colors the Image with Health Gradient. More damage makes the Image more opaque. An intact zone uses Normal Color.
        /// </summary>
        [Tooltip("The Image that shows the health of the left damage zone. The code colors the Image with Health Gradient. More damage makes the Image more opaque. An intact zone uses Normal Color.")]
        public Image leftZoneGlow;

        /// <summary>
        /// The Image that shows the health of the right damage zone. The code colors the Image with Health Gradient. More damage makes the Image more opaque. An intact zone uses Normal Color.
        /// </summary>
        [Tooltip("The Image that shows the health of the right damage zone. The code colors the Image with Health Gradient. More damage makes the Image more opaque. An intact zone uses Normal Color.")]
        public Image rightZoneGlow;

        /// <summary>
        /// The warning icons for deflated tires, one Image for each wheel. The code shows an icon only while the wheel is deflated, and flashes the icon red and yellow. The index follows the wheel order in the vehicle hierarchy, usually Front-Left (0), Front-Right (1), Rear-Left (2), Rear-Right (3).
        /// </summary>
        [Tooltip("The warning icons for deflated tires, one Image for each wheel. The code shows an icon only while the wheel is deflated, and flashes the icon red and yellow. The index follows the wheel order in the vehicle hierarchy, usually Front-Left (0), Front-Right (1), Rear-Left (2), Rear-Right (3).")]
        public Image[] wheelFlatIcons;

        /// <summary>
        /// The Slider that shows the engine heat (0–1) from RCCP_DamageMechanics. Set the Slider range to 0–1. The code hides the Slider if the vehicle has no enabled RCCP_DamageMechanics.
        /// </summary>
        [Tooltip("The Slider that shows the engine heat (0–1) from RCCP_DamageMechanics. Set the Slider range to 0–1. The code hides the Slider if the vehicle has no enabled RCCP_DamageMechanics.")]
        public Slider tempSlider;

        /// <summary>
        /// The fill Image of Temp Slider. The code changes the Image color from yellow to red as the engine heat increases.
        /// </summary>
        [Tooltip("The fill Image of Temp Slider. The code changes the Image color from yellow to red as the engine heat increases.")]
        public Image tempGaugeFill;

        /// <summary>
        /// The warning object for an engine fire. The code activates this object only while the engine is on fire. If the object has an Image, the code flashes the Image alpha.
        /// </summary>
        [Tooltip("The warning object for an engine fire. The code activates this object only while the engine is on fire. If the object has an Image, the code flashes the Image alpha.")]
        public GameObject fireWarningBadge;

        /// <summary>
        /// The Slider that shows the progress of an engine fire (0–1). At 1, the fire stops the engine. The code shows the Slider only while the engine is on fire.
        /// </summary>
        [Tooltip("The Slider that shows the progress of an engine fire (0–1). At 1, the fire stops the engine. The code shows the Slider only while the engine is on fire.")]
        public Slider fireIntensitySlider;

        /// <summary>
        /// Sets the glow color of a damaged zone. The left end of the gradient is for a destroyed zone, the right end for an intact zone. The code ignores the gradient alpha. If the gradient has fewer than two color keys, the code uses red, yellow, and cyan.
        /// </summary>
        [Tooltip("Sets the glow color of a damaged zone. The left end of the gradient is for a destroyed zone, the right end for an intact zone. The code ignores the gradient alpha. If the gradient has fewer than two color keys, the code uses red, yellow, and cyan.")]
        public Gradient healthGradient;

        /// <summary>
        /// Sets the minimum impact speed of a collision (relative velocity, m/s) that shows the HUD. Only collisions of the player vehicle count. Used only in Show On Collision mode. Damage from a slower collision can also show the HUD.
        /// </summary>
        [Tooltip("Sets the minimum impact speed of a collision (relative velocity, m/s) that shows the HUD. Only collisions of the player vehicle count. Used only in Show On Collision mode. Damage from a slower collision can also show the HUD.")]
        public float minCollisionForce = 2.5f;

        /// <summary>
        /// If on, the HUD stays visible while the vehicle is in a critical state: engine fire, engine heat at or above Critical Heat Threshold, or a deflated tire. If off, the HUD fades out after Visibility Duration. Used only in Show On Collision mode.
        /// </summary>
        [Tooltip("If on, the HUD stays visible while the vehicle is in a critical state: engine fire, engine heat at or above Critical Heat Threshold, or a deflated tire. If off, the HUD fades out after Visibility Duration. Used only in Show On Collision mode.")]
        public bool holdWhileCritical = true;

        /// <summary>
        /// Sets the engine heat (0–1) at which the vehicle counts as critical. The engine heat comes from RCCP_DamageMechanics. A lower value keeps the HUD visible at a lower heat. Used only if Hold While Critical is on.
        /// </summary>
        [Tooltip("Sets the engine heat (0–1) at which the vehicle counts as critical. The engine heat comes from RCCP_DamageMechanics. A lower value keeps the HUD visible at a lower heat. Used only if Hold While Critical is on.")]
        [Range(0f, 1f)]
        public float criticalHeatThreshold = 0.5f;

        /// <summary>
        /// Sets the glow color of an intact zone (99% health or more). If the alpha of this color is 0, the code hides the glow of an intact zone.
        /// </summary>
        [Tooltip("Sets the glow color of an intact zone (99% health or more). If the alpha of this color is 0, the code hides the glow of an intact zone.")]
        public Color normalColor = Color.white;

        /// <summary>
        /// Seconds left before the HUD may fade out. Each trigger sets it back to Visibility
        /// Duration and does not add to it. It counts down in unscaled time. With Fade Speed 3, the
        /// fade-out from alpha 1 takes about 0.33 s after it reaches 0.
        /// </summary>
        private float visibilityTimer;

        /// <summary>
        /// Starts at 0. Damage already present when tracking begins shows the HUD on the first
        /// tracked frame. It is not reset when the active player vehicle changes.
        /// </summary>
        private float lastDamageRatio;
        private bool[] lastFlatStates;
        private bool lastOnFireState;

        /// <summary>
        /// Starts at 1 so that Always On needs no first frame to reach full visibility.
        /// </summary>
        private float targetAlpha = 1f;

        private void Start()
        {

            // A gradient with a single key would color every health level the same. The fallback
            // puts red at 0, yellow at 0.5 and cyan at 1. Its alpha does not matter, because
            // UpdateZoneGlow overwrites it.
            if (healthGradient == null || healthGradient.colorKeys.Length <= 1)
            {

                healthGradient = new Gradient();
                healthGradient.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(Color.red, 0f), new GradientColorKey(Color.yellow, 0.5f), new GradientColorKey(Color.cyan, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });

            }

            // In ShowOnCollision mode the HUD starts hidden.
            if (displayMode == DisplayMode.ShowOnCollision && canvasGroup != null)
                canvasGroup.alpha = 0f;

        }

        private void OnEnable()
        {

            // Subscribed only while enabled, so collisions during disabled periods are ignored.
            RCCP_Events.OnRCCPCollision += RCCP_Events_OnRCCPCollision;

        }

        private void OnDisable()
        {

            // This keeps the static event from calling this component after it is disabled or
            // destroyed.
            RCCP_Events.OnRCCPCollision -= RCCP_Events_OnRCCPCollision;

        }

        private void RCCP_Events_OnRCCPCollision(RCCP_CarController rccp, Collision collision)
        {

            // The collision trigger is used only in ShowOnCollision mode.
            if (displayMode != DisplayMode.ShowOnCollision)
                return;

            RCCP_CarController player = RCCPSceneManager != null ? RCCPSceneManager.activePlayerVehicle : null;

            // The null check covers the case where the scene manager has no player and the event
            // also carries null.
            if (rccp != player || player == null)
                return;

            // relativeVelocity is the impact speed in m/s. With the default of 2.5, a 2 m/s bump
            // does not trigger this event, though any damage it causes can.
            if (collision.relativeVelocity.magnitude >= minCollisionForce)
                visibilityTimer = visibilityDuration;

        }

        private void Update()
        {

            // Active player vehicle.
            RCCP_CarController player = RCCPSceneManager != null ? RCCPSceneManager.activePlayerVehicle : null;

            // Skip HUD updates while RCCP_UIManager menu is open.
            RCCP_UIManager uiManager = GetComponent<RCCP_UIManager>();
            // Unity's bool conversion treats a destroyed manager as absent. The lookup runs on
            // this GameObject only, every frame.
            bool pauseMenuOpen = uiManager && uiManager.IsMenuOpen;

            // Skip HUD updates during photo mode and replay; the canvas is also deactivated.
            bool overlayActive = pauseMenuOpen || RCCP_PhotoMode.IsActive || RCCP_ReplayDirector.IsActive;

            // Visibility rule follows RCCPSceneManager preset rules and car availability.
            bool noPlayerVehicle = RCCPSceneManager != null && RCCPSceneManager.disableUIWhenNoPlayerVehicle &&
                (player == null || !player.canControl || !player.enabled || !player.gameObject.activeInHierarchy);

            // Returning here skips the countdown, fade and change tracking below. The visibility
            // timer freezes while the HUD is hidden. Damage, flats or fire that begin during that
            // time are caught on the next visible frame.
            if (overlayActive || noPlayerVehicle || player == null || player.Damage == null || !player.Damage.enabled)
            {
                // If the CanvasGroup sat on this GameObject, deactivating it would also stop this
                // Update, and the branch below could never reactivate it.
                if (canvasGroup != null && canvasGroup.gameObject.activeSelf)
                    canvasGroup.gameObject.SetActive(false);

                return;
            }

            if (canvasGroup != null && !canvasGroup.gameObject.activeSelf)
                canvasGroup.gameObject.SetActive(true);

            // In ShowOnCollision mode the HUD reacts to new damage, deflated tires, and engine fire too.
            if (displayMode == DisplayMode.ShowOnCollision)
            {

                // New damage makes the HUD visible. Made to show damage from light collisions.
                float damageRatio = player.Damage.GetOverallDamageRatio();

                // The 0.005 margin ignores tiny changes in overall damage. For example, 0.200 to
                // 0.204 does not show the HUD, but 0.200 to 0.206 does. The ratio is compared
                // frame to frame, so a rise of less than 0.005 per frame never triggers.
                if (damageRatio > lastDamageRatio + 0.005f)
                    visibilityTimer = visibilityDuration;

                lastDamageRatio = damageRatio;

                // A deflated tire makes the HUD visible.
                RCCP_WheelCollider[] wheels = player.AllWheelColliders;

                if (wheels != null)
                {

                    // Rebuilt only on the first tracked frame or when the wheel count changes. It
                    // is seeded with the current states, so tires already flat at that moment do
                    // not restart the timer. Null wheels stay false.
                    if (lastFlatStates == null || lastFlatStates.Length != wheels.Length)
                    {

                        lastFlatStates = new bool[wheels.Length];

                        for (int i = 0; i < wheels.Length; i++)
                        {
                            if (wheels[i] != null)
                                lastFlatStates[i] = wheels[i].deflated;
                        }

                    }

                    bool newFlat = false;

                    for (int i = 0; i < wheels.Length; i++)
                    {

                        if (wheels[i] == null)
                            continue;

                        bool isFlat = wheels[i].deflated;

                        // Only a change from inflated to flat counts. A tire that stays flat does
                        // not keep restarting the timer.
                        if (isFlat && !lastFlatStates[i])
                            newFlat = true;

                        lastFlatStates[i] = isFlat;

                    }

                    if (newFlat)
                        visibilityTimer = visibilityDuration;

                }

                // Start of an engine fire makes the HUD visible.
                if (player.DamageMechanics != null)
                {

                    bool firing = player.DamageMechanics.IsOnFire;

                    // Only the start of a fire counts. A continuing fire keeps the HUD up only
                    // through Hold While Critical.
                    if (firing && !lastOnFireState)
                        visibilityTimer = visibilityDuration;

                    // Updated only while DamageMechanics exists, so the last fire state stays
                    // unchanged while it is absent.
                    lastOnFireState = firing;

                }

            }

            // Compute final visibility alpha.
            if (displayMode == DisplayMode.AlwaysOn)
            {

                // Always visible mode.
                targetAlpha = 1f;

            }
            else
            {

                // Hold while critical uses fire, hot engine heat, or deflated tire state.
                bool critical = holdWhileCritical && IsInCriticalState(player);

                // Countdown timer after events.
                if (visibilityTimer > 0f)
                    visibilityTimer -= Time.unscaledDeltaTime;

                // Keep visible while timer or critical state remains.
                targetAlpha = (critical || visibilityTimer > 0f) ? 1f : 0f;

            }

            // Fade canvas alpha toward target for smooth transitions.
            if (canvasGroup != null)
                canvasGroup.alpha = Mathf.MoveTowards(canvasGroup.alpha, targetAlpha, Time.unscaledDeltaTime * fadeSpeed);

            // Zone health glow.
            UpdateZoneGlow(frontZoneGlow, player.Damage.GetZoneHealth(RCCP_DamageZone.Front));
            UpdateZoneGlow(rearZoneGlow, player.Damage.GetZoneHealth(RCCP_DamageZone.Rear));
            UpdateZoneGlow(leftZoneGlow, player.Damage.GetZoneHealth(RCCP_DamageZone.Left));
            UpdateZoneGlow(rightZoneGlow, player.Damage.GetZoneHealth(RCCP_DamageZone.Right));

            // Deflated tire warning icons.
            RCCP_WheelCollider[] wheelColliders = player.AllWheelColliders;

            if (wheelColliders != null)
            {

                for (int i = 0; i < wheelColliders.Length; i++)
                {

                    // Icons are matched to wheels by index. Extra icons are never touched, and
                    // wheels beyond the icon count get no warning.
                    if (i >= wheelFlatIcons.Length || wheelFlatIcons[i] == null)
                        continue;

                    bool deflated = wheelColliders[i] != null && wheelColliders[i].deflated;

                    // The comparison avoids calling SetActive every frame.
                    if (wheelFlatIcons[i].gameObject.activeSelf != deflated)
                        wheelFlatIcons[i].gameObject.SetActive(deflated);

                    // Flash warning colors while deflated.
                    if (deflated)
                    {

                        // Unscaled time keeps the flash running while the game is paused by
                        // timeScale. One full red-yellow-red cycle takes 0.5 s.
                        float flash = Mathf.PingPong(Time.unscaledTime * 4f, 1f);
                        wheelFlatIcons[i].color = Color.Lerp(Color.red, Color.yellow, flash);

                    }

                }

            }

            // Engine heat gauge and fire warning widgets.
            RCCP_DamageMechanics engine = player.DamageMechanics;

            if (engine != null && engine.enabled)
            {

                if (tempSlider != null)
                {

                    if (!tempSlider.gameObject.activeSelf)
                        tempSlider.gameObject.SetActive(true);

                    // Engine heat normalized to 0–1 slider range.
                    tempSlider.value = engine.EngineHeat01;

                    // Color.Lerp clamps heat to 0–1. Heat 0 is yellow, 1 is red, and 0.5 is
                    // halfway between.
                    if (tempGaugeFill != null)
                        tempGaugeFill.color = Color.Lerp(Color.yellow, Color.red, engine.EngineHeat01);

                }

                bool firing = engine.IsOnFire;

                if (fireWarningBadge != null)
                {

                    if (fireWarningBadge.activeSelf != firing)
                        fireWarningBadge.SetActive(firing);

                    // Flash badge alpha while the engine is on fire.
                    if (firing)
                    {

                        // Alpha goes 0 to 1 to 0 every 0.67 s.
                        float flash = Mathf.PingPong(Time.unscaledTime * 3f, 1f);
                        Image badgeImage;

                        if (fireWarningBadge.TryGetComponent(out badgeImage))
                        {

                            // Only the alpha changes, so the badge keeps its authored RGB.
                            Color c = badgeImage.color;
                            c.a = flash;
                            badgeImage.color = c;

                        }

                    }

                }

                if (fireIntensitySlider != null)
                {

                    // The slider keeps its last value while hidden and is refreshed when the next
                    // fire starts.
                    if (fireIntensitySlider.gameObject.activeSelf != firing)
                        fireIntensitySlider.gameObject.SetActive(firing);

                    // Fire intensity normalized to 0–1 slider range.
                    if (firing)
                        fireIntensitySlider.value = engine.FireIntensity01;

                }

            }
            else
            {

                // No enabled engine damage: hide gauge and fire widgets.
                if (tempSlider != null && tempSlider.gameObject.activeSelf)
                    tempSlider.gameObject.SetActive(false);

                if (fireWarningBadge != null && fireWarningBadge.activeSelf)
                    fireWarningBadge.SetActive(false);

                if (fireIntensitySlider != null && fireIntensitySlider.gameObject.activeSelf)
                    fireIntensitySlider.gameObject.SetActive(false);

            }

        }

        /// <summary>
        /// Critical state when an engine fire is running, the engine heat is at or above the threshold, or a tire is deflated.
        /// </summary>
        private bool IsInCriticalState(RCCP_CarController car)
        {

            if (car == null)
                return false;

            RCCP_DamageMechanics engine = car.DamageMechanics;

            // A disabled RCCP_DamageMechanics counts as neither fire nor heat. Deflated tires
            // below are still checked.
            if (engine != null && engine.enabled)
            {

                // Engine fire is the most critical state.
                if (engine.IsOnFire)
                    return true;

                // Hot engine crossing threshold counts as critical.
                if (engine.EngineHeat01 >= criticalHeatThreshold)
                    return true;

            }

            // Deflated tires are critical for the vehicle.
            RCCP_WheelCollider[] wheels = car.AllWheelColliders;

            // Any flat tire is critical, including tires that were already flat when tracking
            // began.
            if (wheels != null)
            {

                for (int i = 0; i < wheels.Length; i++)
                {

                    if (wheels[i] != null && wheels[i].deflated)
                        return true;

                }

            }

            return false;

        }

        private void UpdateZoneGlow(Image zoneGlow, float health01)
        {

            if (zoneGlow == null)
                return;

            // Intact zones (99% health or more) use the normal color.
            if (health01 >= 0.99f)
            {

                // This is checked before the gradient, so health from 0.99 up never shows a
                // gradient color.
                zoneGlow.color = normalColor;

                // A normal color with zero alpha hides the glow.
                if (normalColor.a <= 0f)
                {

                    // A zero alpha Normal Color would be invisible anyway, so the object is
                    // deactivated instead.
                    if (zoneGlow.gameObject.activeSelf)
                        zoneGlow.gameObject.SetActive(false);

                }
                else if (!zoneGlow.gameObject.activeSelf)
                    zoneGlow.gameObject.SetActive(true);

                return;

            }

            // Damaged zone shows health-driven gradient colors.
            if (!zoneGlow.gameObject.activeSelf)
                zoneGlow.gameObject.SetActive(true);

            // Sample the health gradient.
            Color glowColor = healthGradient.Evaluate(health01);

            // Heavier damage is more opaque.
            glowColor.a = Mathf.Lerp(0.85f, 0.15f, health01);
            // Opacity falls as health rises. Health 0 gives 0.85, 0.5 gives 0.5, and 0.98 gives
            // about 0.16. At 0.99 the color switches to Normal Color instead.
            zoneGlow.color = glowColor;

        }

    }

}
