/*
 * Drives a dashboard HUD each frame from the active player vehicle that the scene manager reports.
 * LateUpdate reads speed, RPM, gear, stability, light, damage, fuel and NOS state from that
 * vehicle and writes it to whichever gauge-style widgets are assigned. ResolveGaugeScale turns the
 * vehicle's maximum RPM into a rounded full-scale value and label layout, and LateUpdate then uses
 * that value for every fill and needle. The chosen gauge style is kept in PlayerPrefs: OnEnable
 * reads it, and ApplyGaugeStyle activates the matching root, falling back when a root is absent.
 * Hiding the HUD for menus shares the hudHidden flag and cached active states with
 * ApplyGaugeStyle, and integer "shown" values keep readout strings from being rebuilt while a
 * value does not change.
 */
namespace QualeVo
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;
    using TMPro;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// Modern Dashboard UI for Realistic Car Controller Pro 2, built on RCCP_UIManager.
    /// Optional Gauge Styles section: a dropdown switches between Radial, Analog, Digital, Minimal and Telemetry gauges,
    /// with ABS / ESP / TCS intervention indicators.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/UI/RCCP UI Modern Dashboard")]
    public class RCCP_UI_ModernDashboard : RCCP_UIManager
    {

        #region Gauge

        [Header("Vehicle Actions")]
        [Tooltip("The Detach trailer button. The dashboard enables the button while the player vehicle has an attached trailer.")]
        public Button trailerDetachButton;

        [Tooltip("The Rig view button. The dashboard enables the button while the player vehicle has an active Body Shell Toggle component.")]
        public Button mechanicalRigButton;

        /// <summary>
        /// Vehicle for which actionBodyShell was looked up; RefreshVehicleActions repeats the child
        /// search only when the active vehicle changes, so a Body Shell Toggle added to the same
        /// vehicle later is not picked up.
        /// </summary>
        private RCCP_CarController actionVehicle;
        private RCCP_BodyShellToggle actionBodyShell;

        [Header("Gauge")]
        [Tooltip("The filled Image of the RPM arc. Set Fill Method to Radial 360, Fill Origin to Bottom, and enable Clockwise. The code sets the fill amount from the engine RPM every frame.")]
        public UnityEngine.UI.Image rpmFill;

        [Tooltip("The RectTransform that the code turns to keep the needle mark at the tip of the RPM arc. The code places the scale labels of the radial gauge on a circle around this pivot.")]
        public RectTransform needlePivot;

        [Tooltip("The scale labels of the radial gauge, in order from the start of the arc to the end. If empty, the code uses the direct children Tick_0, Tick_1 and so on of Gauge Style Roots element 0. The code clones or hides labels to match the RPM scale.")]
        public RectTransform[] radialTicks;

        [Tooltip("The scale labels of the analog gauge, in order from the start of the arc to the end. If empty, the code uses the direct children Tick_0, Tick_1 and so on of Gauge Style Roots element 1. The code clones or hides labels to match the RPM scale.")]
        public RectTransform[] analogTicks;

        [Header("Intervention Indicators")]
        [Tooltip("The Graphics (for example, a dot and a label) that show ABS (anti-lock brakes) activity. While ABS is active, the Graphics blink in Indicator Active Color. Otherwise, the Graphics use Indicator Idle Color.")]
        public UnityEngine.UI.Graphic[] absIndicator;

        [Tooltip("The Graphics (for example, a dot and a label) that show ESP (stability control) activity. While ESP is active, the Graphics blink in Indicator Active Color. Otherwise, the Graphics use Indicator Idle Color.")]
        public UnityEngine.UI.Graphic[] espIndicator;

        [Tooltip("The Graphics (for example, a dot and a label) that show TCS (traction control) activity. While TCS is active, the Graphics blink in Indicator Active Color. Otherwise, the Graphics use Indicator Idle Color.")]
        public UnityEngine.UI.Graphic[] tcsIndicator;

        [Header("Signals & Lights")]
        [Tooltip("The Image of the left turn signal icon. While the left turn signal of the player vehicle is on, the icon uses Icon On Color. Otherwise, the icon uses Icon Off Color. The hazard lights do not change this icon.")]
        public UnityEngine.UI.Image leftIndicatorImage;

        [Tooltip("The Image of the right turn signal icon. While the right turn signal of the player vehicle is on, the icon uses Icon On Color. Otherwise, the icon uses Icon Off Color. The hazard lights do not change this icon.")]
        public UnityEngine.UI.Image rightIndicatorImage;

        [Tooltip("The Image of the low beam headlight icon. While the low beam headlights of the player vehicle are on, the icon uses Icon On Color. Otherwise, the icon uses Icon Off Color.")]
        public UnityEngine.UI.Image headlightImage;

        [Header("Bars")]
        [Tooltip("The horizontal filled Image that shows the overall damage of the player vehicle. 0 = no damage, 1 = all four damage zones fully damaged. If the vehicle has no enabled RCCP_Damage, the fill is 0.")]
        public UnityEngine.UI.Image damageFill;

        [Tooltip("The horizontal filled Image that shows how full the fuel tank of the player vehicle is. If the vehicle has no fuel tank, the fill is 0.")]
        public UnityEngine.UI.Image fuelFill;

        [Header("Extras")]
        [Tooltip("The horizontal filled Image that shows the remaining NOS of the player vehicle. If the vehicle has no NOS component, the fill is 0.")]
        public UnityEngine.UI.Image nosFill;

        [Tooltip("The object that the code shows while the RCCP_Recorder of the player vehicle records. The code hides this object while a Replay Director replay plays.")]
        public GameObject recordingIndicator;

        [Tooltip("The object that the code shows while the RCCP_Recorder of the player vehicle replays a recording. During a Replay Director replay, the code shows this object only if the Replay Panel overlay is not shown.")]
        public GameObject replayingIndicator;

        [Tooltip("The button that shifts up one gear. The code shows this button only if the gearbox of the player vehicle uses the Manual transmission type. During a Replay Director replay, the code does not change this button.")]
        public GameObject gearUpButton;

        [Tooltip("The button that shifts down one gear. The code shows this button only if the gearbox of the player vehicle uses the Manual transmission type. During a Replay Director replay, the code does not change this button.")]
        public GameObject gearDownButton;

        [Tooltip("The automatic gear selector (D, N, R, P). The code shows this selector only if the gearbox of the player vehicle uses the Automatic DNRP transmission type.")]
        public GameObject dnrpSelector;

        [Header("Visibility")]
        [Tooltip("HUD readouts hidden while a menu is open. Without a usable player vehicle, Disable UI When No Player Vehicle also controls visibility. Never add a panel root (for example, SettingsPanel), because the settings panels must stay usable with no vehicle.")]
        public GameObject[] hudRoots;

        [Header("Compact Telemetry")]
        [Tooltip("The compact Telemetry gauge. If empty, selecting Telemetry falls back to an available older style.")]
        public GameObject telemetryRoot;

        [Tooltip("The original ClusterPanel. Hidden only while the compact Telemetry gauge is selected.")]
        public GameObject legacyClusterRoot;

        [Tooltip("The compact gauge speed text. Uses the same speed and unit setting as the original gauge.")]
        public TextMeshProUGUI telemetrySpeedText;

        [Tooltip("The compact gauge speed unit: KM/H or MPH.")]
        public TextMeshProUGUI telemetrySpeedUnitText;

        [Tooltip("The compact gauge gear text: D1, D2, N or R, matching the original readout.")]
        public TextMeshProUGUI telemetryGearText;

        [Tooltip("A horizontal filled Image. Its full width represents the same resolved RPM limit as the original gauges.")]
        public UnityEngine.UI.Image telemetryRpmFill;

        [Tooltip("Horizontal RPM labels. The code reuses or clones these when the vehicle RPM scale changes.")]
        public RectTransform[] telemetryTicks;

        [Tooltip("ABS graphics in order: label, filled dot, ring. They distinguish off, ready and active intervention.")]
        public UnityEngine.UI.Graphic[] telemetryAbsIndicator;

        [Tooltip("ESP graphics in order: label, filled dot, ring. Uses the dashboard-facing intervention signal.")]
        public UnityEngine.UI.Graphic[] telemetryEspIndicator;

        [Tooltip("TCS graphics in order: label, filled dot, ring.")]
        public UnityEngine.UI.Graphic[] telemetryTcsIndicator;

        [Tooltip("Fuel percentage text. An absent or disabled fuel tank displays an em dash instead of zero.")]
        public TextMeshProUGUI fuelPercentText;

        [Tooltip("Damage percentage text. An absent or disabled damage component displays an em dash.")]
        public TextMeshProUGUI damagePercentText;

        [Tooltip("The separate vehicle status panel. It follows the compact HUD or the legacy utility panel.")]
        public RectTransform vehicleStatusPanel;

        [Tooltip("The utility panel below which vehicle status appears when an older gauge style is selected.")]
        public RectTransform legacyUtilityPanel;

        /// <summary>
        /// Telemetry labels in use, seeded from telemetryTicks on the first layout and grown with
        /// clones; surplus entries are deactivated, not destroyed.
        /// </summary>
        private List<RectTransform> telemetryTickPool;

        #endregion

        #region Gauge Styles

        [Header("Gauge Styles")]
        [Tooltip("Sets the gauge style at start (Radial, Analog, Digital, Minimal or Telemetry). If PlayerPrefs has a saved style, the saved style replaces this value when the component is enabled. SetGaugeStyle() saves the style.")]
        public GaugeStyle gaugeStyle = GaugeStyle.Radial;

        [Tooltip("The root GameObjects of the gauge styles, in GaugeStyle order (0 Radial, 1 Analog, 2 Digital, 3 Minimal). The code activates the root of the selected style and deactivates the others. The code searches elements 0 and 1 for the scale labels.")]
        public GameObject[] gaugeStyleRoots;

        /// <summary>
        /// Member order matters: the integer value indexes gaugeStyleRoots, matches the dropdown
        /// option index and is the value saved in PlayerPrefs, so reordering members changes what
        /// saved choices mean. Telemetry has no entry in gaugeStyleRoots and is shown through
        /// telemetryRoot instead.
        /// </summary>
        public enum GaugeStyle
        {
            /// <summary>
            /// Radial: circular RPM arc with a rotating needle.
            /// </summary>
            Radial,

            /// <summary>
            /// Analog: a separate needle gauge with its own scale labels.
            /// </summary>
            Analog,

            /// <summary>
            /// Digital: RPM digits and a horizontal RPM bar.
            /// </summary>
            Digital,

            Minimal,

            /// <summary>
            /// Telemetry: the compact horizontal instrument strip and its utility panel.
            /// </summary>
            Telemetry
        };

        [Tooltip("The RectTransform that the code turns to point the needle of the analog gauge at the current RPM. The code places the scale labels of the analog gauge on a circle around this pivot.")]
        public RectTransform analogNeedlePivot;

        [Tooltip("The horizontal filled Image of the digital gauge style. The fill amount is the engine RPM divided by the RPM at the end of the gauge scale.")]
        public UnityEngine.UI.Image digitalRpmFill;

        [Tooltip("The TextMeshPro text of the digital gauge style that shows the engine RPM as a whole number.")]
        public TextMeshProUGUI digitalRpmText;

        [Tooltip("Optional. The settings dropdown that selects the gauge style. The code sets its value to the active style without an event. Connect its On Value Changed event to SetGaugeStyle().")]
        public TMP_Dropdown gaugeStyleDropdown;

        /// <summary>
        /// PlayerPrefs key that holds the style as its enum integer; SetGaugeStyle writes it and
        /// OnEnable reads it.
        /// </summary>
        private const string gaugeStylePrefKey = "RCCP_ModernGaugeStyle";

        #endregion

        #region Private

        /// <summary>
        /// Last strings built for each readout; they are reused every frame while the matching
        /// shown value is unchanged, which avoids building a new string each frame.
        /// </summary>
        private string cachedRpmText;
        private string cachedSpeedText;
        private string cachedGearText;
        private string cachedDamageText;
        private string cachedFuelText;

        /// <summary>
        /// Full-scale RPM that maps to the end of every gauge; ResolveGaugeScale overwrites it
        /// before LateUpdate divides by it, and it never drops below 1.
        /// </summary>
        private float gaugeFullScale = 8000f;
        /// <summary>
        /// Target from which gaugeFullScale was last resolved; the start value of -1 cannot match
        /// any clamped target (at least 1), so the first call always lays out the labels.
        /// </summary>
        private float resolvedFromMaxRPM = -1f;
        /// <summary>
        /// Distance from a needle pivot to that style's first scale label, measured once when its
        /// pool is built; -1 means not yet measured, and any value at or below 0 stops layout.
        /// </summary>
        private float radialTickRadius = -1f;
        private float analogTickRadius = -1f;

        #endregion

        #region Gauge Ceiling

        /// <summary>
        /// Candidate spacings between scale labels, finest first; ResolveGaugeScale takes the first
        /// one that reaches the target in no more than maxTickDivisions intervals.
        /// </summary>
        private static readonly float[] tickSteps = new float[] { 250f, 500f, 1000f, 2000f, 2500f, 5000f };
        /// <summary>
        /// The arc covers 240 degrees and leaves a 60-degree gap on each side of the bottom: 240 +
        /// 2 × 60 = 360. The needle starts at +120 degrees and turns clockwise by up to the full
        /// sweep, ending at -120.
        /// </summary>
        private const float arcSweep = 240f;
        private const float arcGapHalf = 60f;
        private const float needleStartZ = 120f;
        /// <summary>
        /// Bounds on the number of label intervals. The lower bound pads a small scale: 500 RPM
        /// gives 2 steps of 250, raised to 4, so the scale ends at 1000. The upper bound is
        /// exceeded only above 50000 RPM, where even the 5000 step needs more than 10 intervals.
        /// </summary>
        private const int minTickDivisions = 4;
        private const int maxTickDivisions = 10;

        [Tooltip("If on, the gauge scale comes from the engine Max RPM of the active player vehicle. If off, the gauge uses the Max RPM field of this component. In both cases, the code rounds the scale up to a round scale step and rebuilds the scale labels to match.")]
        public bool autoMaxRPM = true;

        [Tooltip("Sets the RPM at the end of the arc when Auto Max RPM is off. The code also uses this value if the Max RPM of the vehicle is 1 or lower. The code rounds the value up to a round scale step (for example, 7500 becomes 8000).")]
        [Min(1f)]
        public float maxRPM = 8000f;

        /// <summary>
        /// Per-style label pools for LayoutTicks; each stays null until that style's first layout.
        /// </summary>
        private List<RectTransform> radialTickPool;
        private List<RectTransform> analogTickPool;

        /// <summary>
        /// Keep the gauge ceiling round and readable: pick the finest round step (250, 500, 1000, 2000, 2500, 5000 RPM)
        /// that keeps the scale within maxTickDivisions, then rebuild the labels only when that ceiling changes.
        /// </summary>
        private void ResolveGaugeScale(RCCP_CarController car)
        {
            // Starts from the inspector value, which also serves when Auto Max RPM is off, no car
            // is given, or the car reports 1 RPM or less.
            float target = maxRPM;

            if (autoMaxRPM && car && car.maxEngineRPM > 1f)
                target = car.maxEngineRPM;

            target = Mathf.Max(1f, target);

            // Skips all layout work on frames where the target is unchanged, so labels are rebuilt
            // only when the vehicle or its Max RPM changes.
            if (Mathf.Approximately(target, resolvedFromMaxRPM))
                return;

            resolvedFromMaxRPM = target;

            // The coarsest step is the fallback when no step fits within maxTickDivisions.
            float step = tickSteps[tickSteps.Length - 1];
            int divisions = Mathf.CeilToInt(target / step);

            // Example for 7500 RPM: 250 needs 30 intervals and 500 needs 15, both over 10; 1000
            // needs 8, so the step is 1000 with 8 intervals and the scale ends at 8000. For 2000
            // RPM the first step fits: 250 × 8 = 2000.
            for (int i = 0; i < tickSteps.Length; i++)
            {
                int candidate = Mathf.CeilToInt(target / tickSteps[i]);

                if (candidate <= maxTickDivisions)
                {
                    step = tickSteps[i];
                    divisions = candidate;
                    break;
                }
            }

            divisions = Mathf.Max(divisions, minTickDivisions);
            gaugeFullScale = Mathf.Max(1f, divisions * step);
            // When no labels are assigned, radial and analog labels are searched under gauge style
            // roots 0 and 1. The same divisions and step feed all three layouts, so every style
            // shows the same scale.
            GameObject radialRoot = gaugeStyleRoots != null && gaugeStyleRoots.Length > 0 ? gaugeStyleRoots[0] : null;
            GameObject analogRoot = gaugeStyleRoots != null && gaugeStyleRoots.Length > 1 ? gaugeStyleRoots[1] : null;

            LayoutTicks(ref radialTickPool, ref radialTickRadius, radialTicks, radialRoot, needlePivot, divisions, step);
            LayoutTicks(ref analogTickPool, ref analogTickRadius, analogTicks, analogRoot, analogNeedlePivot, divisions, step);
            LayoutTelemetryTicks(divisions, step);
        }

        /// <summary>
        /// Places one style's scale labels on a circle around the pivot and writes their values.
        /// The pool and radius are passed by reference so each style keeps its own across calls;
        /// both are filled only on the first call, and later calls only clone, show, hide, move and
        /// relabel.
        /// </summary>
        private void LayoutTicks(
            ref List<RectTransform> pool,
            ref float radius,
            RectTransform[] authored,
            GameObject styleRoot,
            RectTransform pivot,
            int divisions,
            float step)
        {
            if (!pivot || divisions <= 0)
                return;

            // The pool is built once, from the assigned labels or else from children named Tick_0,
            // Tick_1 and onward. The search stops at the first missing name, so a gap in the
            // numbering ends it, and it checks at most 64 names.
            if (pool == null)
            {
                pool = new List<RectTransform>();

                if (authored != null && authored.Length > 0)
                {
                    for (int i = 0; i < authored.Length; i++)
                    {
                        if (authored[i])
                            pool.Add(authored[i]);
                    }
                }
                else if (styleRoot)
                {
                    for (int i = 0; i < 64; i++)
                    {
                        Transform tick = styleRoot.transform.Find("Tick_" + i);
                        if (!tick)
                            break;

                        pool.Add(tick as RectTransform);
                    }
                }

                // With no usable first label the pool stays empty but non-null, so every later
                // call returns at the count check below without searching again.
                if (pool.Count == 0 || !pool[0])
                    return;

                // The radius is the first label's anchored offset from the pivot; every label is
                // then placed at this same distance.
                radius = (pool[0].anchoredPosition - pivot.anchoredPosition).magnitude;
            }

            if (pool.Count == 0 || radius <= 0f)
                return;

            // An arc with N intervals needs N + 1 labels, one at each end.
            int activeCount = divisions + 1;

            // Clones copy the first label under the same parent and are named by their pool index,
            // so they continue the Tick_ sequence.
            while (pool.Count < activeCount)
            {
                RectTransform clone = Instantiate(pool[0], pool[0].parent, false);
                clone.name = "Tick_" + pool.Count;
                pool.Add(clone);
            }

            Vector2 pivotPosition = pivot.anchoredPosition;

            for (int i = 0; i < pool.Count; i++)
            {
                RectTransform tick = pool[i];

                if (!tick)
                    continue;

                // Labels beyond the needed count are hidden, not destroyed, so a later larger
                // scale can reuse them.
                bool active = i < activeCount;

                if (tick.gameObject.activeSelf != active)
                    tick.gameObject.SetActive(active);

                if (!active)
                    continue;

                // The angle runs from 210 degrees at the first label, through 90 degrees (straight
                // up) at the midpoint, to -30 degrees at the last, measured counterclockwise from
                // the right. With 8 divisions, label 2 sits at 210 − 0.25 × 240 = 150 degrees.
                float angle = (210f - ((float)i / divisions) * arcSweep) * Mathf.Deg2Rad;
                tick.anchoredPosition = pivotPosition + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;

                // The label text may sit on the tick itself or on a child, including an inactive
                // one.
                TMP_Text label = tick.GetComponent<TMP_Text>();

                if (!label)
                    label = tick.GetComponentInChildren<TMP_Text>(true);

                // Values are shown in thousands with up to two decimals: with a step of 250, label
                // 3 shows 0.75; with a step of 1000, label 8 shows 8.
                if (label)
                    label.text = (i * step / 1000f).ToString("0.##");
            }
        }

        /// <summary>
        /// Lays the telemetry labels along a horizontal strip by anchoring each one at a fraction
        /// of the parent width (index divided by divisions), at mid height, with zero offset.
        /// divisions is at least 4 here, so the division never uses zero.
        /// </summary>
        private void LayoutTelemetryTicks(int divisions, float step)
        {
            if (telemetryTicks == null || telemetryTicks.Length == 0 || !telemetryTicks[0])
                return;

            // The pool is seeded from the non-null assigned labels and seeded again whenever it is
            // empty; the check above ensures the first assigned label exists, so there is always
            // an entry to clone.
            if (telemetryTickPool == null || telemetryTickPool.Count == 0)
            {
                telemetryTickPool = new List<RectTransform>();
                foreach (RectTransform tick in telemetryTicks)
                {
                    if (tick)
                        telemetryTickPool.Add(tick);
                }
            }

            // Grows the pool to divisions + 1 labels by cloning the first one.
            while (telemetryTickPool.Count <= divisions)
            {
                RectTransform clone = Instantiate(telemetryTickPool[0], telemetryTickPool[0].parent, false);
                clone.name = "Tick_" + telemetryTickPool.Count;
                telemetryTickPool.Add(clone);
            }

            for (int index = 0; index < telemetryTickPool.Count; index++)
            {
                RectTransform tick = telemetryTickPool[index];
                if (!tick)
                    continue;

                tick.gameObject.SetActive(index <= divisions);
                if (index > divisions)
                    continue;

                // With 8 divisions, labels are anchored at x = 0, 0.125, 0.25 and so on up to 1 of
                // the parent width.
                tick.anchorMin = tick.anchorMax = new Vector2(index / (float)divisions, 0.5f);
                tick.anchoredPosition = Vector2.zero;

                if (tick.TryGetComponent<TMP_Text>(out TMP_Text label))
                    label.text = (index * step / 1000f).ToString("0.##");
            }
        }

        /// <summary>
        /// Writes the damage and fuel fills and percentage texts. A missing or disabled component
        /// gives a fill of 0 and the value -1, which becomes an em dash, so an empty tank and an
        /// absent tank look the same on the bar but differ in the text. Example: a damage ratio of
        /// 0.456 rounds to 46 and shows 46%.
        /// </summary>
        private void RefreshVehicleStatus(RCCP_CarController car)
        {
            bool damageReady = car && car.Damage && car.Damage.enabled;
            bool fuelReady = car && car.OtherAddonsManager && car.OtherAddonsManager.FuelTank && car.OtherAddonsManager.FuelTank.enabled;
            float damage = damageReady ? Mathf.Clamp01(car.Damage.GetOverallDamageRatio()) : 0f;
            float fuel = fuelReady ? Mathf.Clamp01(car.OtherAddonsManager.FuelTank.fuelTankFillAmount) : 0f;

            if (damageFill)
                damageFill.fillAmount = damage;
            if (fuelFill)
                fuelFill.fillAmount = fuel;

            int damagePercent = damageReady ? Mathf.RoundToInt(damage * 100f) : -1;
            int fuelPercent = fuelReady ? Mathf.RoundToInt(fuel * 100f) : -1;

            // Texts are rebuilt only when the rounded percent, or the -1 marker, changes from the
            // last shown value.
            if (damagePercent != shownDamage)
            {
                shownDamage = damagePercent;
                cachedDamageText = damagePercent >= 0 ? damagePercent + "%" : "—";
            }
            if (fuelPercent != shownFuel)
            {
                shownFuel = fuelPercent;
                cachedFuelText = fuelPercent >= 0 ? fuelPercent + "%" : "—";
            }

            if (damagePercentText) damagePercentText.text = cachedDamageText;
            if (fuelPercentText) fuelPercentText.text = cachedFuelText;
        }

        /// <summary>
        /// Sets a three-part telemetry indicator from two flags: ready (the system is switched on
        /// in an enabled Stability component) and engaged (it is intervening now). Element 0, the
        /// label, is always visible; element 1, the filled dot, only when ready and engaged; later
        /// elements, the ring, whenever ready. Engaged blinks between 40 and 100 percent of the way
        /// from the idle to the active color, ready but idle uses a fixed light gray, and not ready
        /// uses the idle color.
        /// </summary>
        private void SetTelemetryIndicator(Graphic[] targets, bool ready, bool engaged)
        {
            if (targets == null)
                return;

            for (int index = 0; index < targets.Length; index++)
            {
                if (!targets[index])
                    continue;

                targets[index].enabled = index == 0 || (ready && (index != 1 || engaged));
                targets[index].color = ready && engaged
                    ? Color.Lerp(indicatorIdleColor, indicatorActiveColor, 0.4f + (Mathf.PingPong(Time.unscaledTime * indicatorBlinkSpeed, 1f) * 0.6f))
                    : ready ? new Color(0.78f, 0.82f, 0.84f, 1f) : indicatorIdleColor;
            }
        }

        /// <summary>
        /// Sets the trailer and rig buttons' interactable state every frame. The body shell search
        /// includes inactive children, but the rig button also needs that component active and
        /// enabled.
        /// </summary>
        private void RefreshVehicleActions(RCCP_CarController car)
        {
            if (actionVehicle != car)
            {
                actionVehicle = car;
                actionBodyShell = car ? car.GetComponentInChildren<RCCP_BodyShellToggle>(true) : null;
            }

            if (trailerDetachButton)
                trailerDetachButton.interactable = car && car.OtherAddonsManager && car.OtherAddonsManager.TrailAttacher && car.OtherAddonsManager.TrailAttacher.attachedTrailer;

            if (mechanicalRigButton)
                mechanicalRigButton.interactable = actionBodyShell && actionBodyShell.isActiveAndEnabled;
        }

        #endregion

        #region Visibility & Replay

        /// <summary>
        /// Last integer values behind the cached strings; int.MinValue is a start value no readout
        /// produces, so the first frame always builds every text.
        /// </summary>
        private int shownRpm = int.MinValue;
        private int shownSpeed = int.MinValue;
        private int shownGear = int.MinValue;
        private int shownDamage = int.MinValue;
        private int shownFuel = int.MinValue;

        /// <summary>
        /// True while RefreshHUDVisibility has hidden hudRoots; hudCachedStates holds each root's
        /// activeSelf from the moment of hiding, so the same roots come back. ApplyGaugeStyle also
        /// writes into this cache while the HUD is hidden.
        /// </summary>
        private bool hudHidden;
        private bool[] hudCachedStates;
        /// <summary>
        /// Set while a Replay Director replay drives the replaying indicator, so that indicator is
        /// turned off once when the replay ends and left alone otherwise.
        /// </summary>
        private bool replayIndicatorOwned;
        private RCCP_UI_ReplayPanel replayPanel;
        private bool replayPanelSearched;

        /// <summary>
        /// Hide the HUD readouts while a menu is open and restore them when the menu closes. Only the listed roots are touched.
        /// </summary>
        private void RefreshHUDVisibility(RCCP_CarController car)
        {
            if (hudRoots == null || hudRoots.Length == 0)
                return;

            // During photo mode, a Replay Director replay or mobile layout editing, the method
            // returns before changing anything, so the HUD keeps whatever hidden or shown state it
            // had when that mode began.
            if (RCCP_PhotoMode.IsActive || RCCP_ReplayDirector.IsActive || RCCP_UI_MobileLayoutManager.IsAnyEditing)
                return;

            // A vehicle counts as ready only when it exists, accepts control, has its controller
            // enabled and is active in the hierarchy. Without the scene manager setting, a missing
            // vehicle alone never hides the HUD.
            bool vehicleReady = car && car.canControl && car.enabled && car.gameObject.activeInHierarchy;
            bool suppress = IsMenuOpen || (!vehicleReady && RCCPSceneManager && RCCPSceneManager.disableUIWhenNoPlayerVehicle);

            if (suppress)
            {
                // States are cached only on the first suppressed frame; caching again on later
                // frames would record the roots as inactive, and they would never come back.
                if (hudHidden)
                    return;

                if (hudCachedStates == null || hudCachedStates.Length != hudRoots.Length)
                    hudCachedStates = new bool[hudRoots.Length];

                for (int i = 0; i < hudRoots.Length; i++)
                {
                    if (!hudRoots[i])
                        continue;

                    hudCachedStates[i] = hudRoots[i].activeSelf;

                    // A root that was already inactive stays inactive after restore, because its
                    // cached state is false.
                    if (hudCachedStates[i])
                        hudRoots[i].SetActive(false);
                }

                hudHidden = true;
                return;
            }

            if (!hudHidden)
                return;

            for (int i = 0; i < hudRoots.Length; i++)
            {
                if (!hudRoots[i])
                    continue;

                // A root beyond the cache length, such as one added to the array after hiding, is
                // restored as active.
                bool cached = hudCachedStates != null && i < hudCachedStates.Length ? hudCachedStates[i] : true;

                if (hudRoots[i].activeSelf != cached)
                    hudRoots[i].SetActive(cached);
            }

            hudHidden = false;
        }

        /// <summary>
        /// Reports whether a replay panel under this dashboard is currently shown. The search
        /// covers inactive children and runs only once, even when it finds nothing, so a panel
        /// created later is not found.
        /// </summary>
        private bool ReplayPanelShown()
        {
            if (!replayPanelSearched)
            {
                replayPanel = GetComponentInChildren<RCCP_UI_ReplayPanel>(true);
                replayPanelSearched = true;
            }

            return replayPanel && replayPanel.isActiveAndEnabled && replayPanel.IsShown;
        }

        /// <summary>
        /// Replay Director drives the indicator during its replays (per-frame). Returns true while a replay is active.
        /// </summary>
        private bool RefreshReplayIndicator()
        {
            // In photo mode the indicators are left untouched, but the method still returns true,
            // so LateUpdate skips the recorder and gear controls for the whole replay.
            if (RCCP_ReplayDirector.IsActive)
            {
                if (!RCCP_PhotoMode.IsActive)
                {
                    // The replaying indicator is shown only while the replay panel overlay is not,
                    // so the two do not appear together.
                    bool shown = !ReplayPanelShown();

                    if (replayingIndicator && replayingIndicator.activeSelf != shown)
                        replayingIndicator.SetActive(shown);

                    if (recordingIndicator && recordingIndicator.activeSelf)
                        recordingIndicator.SetActive(false);

                    replayIndicatorOwned = true;
                }

                return true;
            }

            // Runs once after a replay ends; clearing the flag hands the replaying indicator back
            // to the recorder section of LateUpdate.
            if (replayIndicatorOwned)
            {
                replayIndicatorOwned = false;

                if (replayingIndicator && replayingIndicator.activeSelf)
                    replayingIndicator.SetActive(false);
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Runs after every Update call of the frame. Order matters: visibility and replay state
        /// are settled first because the recorder and gear section at the end reads hudHidden and
        /// the replay result, and ResolveGaugeScale must run before gaugeFullScale feeds any fill
        /// or needle.
        /// </summary>
        protected override void LateUpdate()
        {
            // The base field carController is refreshed from the scene manager every frame, so a
            // vehicle switch shows up on the next frame without any event.
            carController = RCCPSceneManager ? RCCPSceneManager.activePlayerVehicle : null;

            RCCP_CarController car = carController;

            RefreshMobileDependentButtons();
            RefreshHUDVisibility(car);
            RefreshVehicleActions(car);

            bool replayActive = RefreshReplayIndicator();

            // With no vehicle, only the telemetry readouts and status bars are reset to dashes and
            // zero; other gauges, needles and texts keep their last values.
            if (!car)
            {
                RefreshVehicleStatus(null);
                if (telemetrySpeedText) telemetrySpeedText.text = "—";
                if (telemetryGearText) telemetryGearText.text = "—";
                if (telemetryRpmFill) telemetryRpmFill.fillAmount = 0f;
                SetTelemetryIndicator(telemetryAbsIndicator, false, false);
                SetTelemetryIndicator(telemetryEspIndicator, false, false);
                SetTelemetryIndicator(telemetryTcsIndicator, false, false);
                return;
            }

            ResolveGaugeScale(car);

            // Example: 3200 RPM on an 8000 scale gives 0.4; values above the scale clamp to 1 and
            // negative values to 0.
            float rpmRatio = Mathf.Clamp01(car.engineRPM / gaugeFullScale);

            if (telemetryRpmFill)
                telemetryRpmFill.fillAmount = rpmRatio;

            // The fill covers the 60-degree gap plus the swept part: ratio 0 gives 60/360 ≈ 0.167,
            // ratio 0.5 gives 180/360 = 0.5, and ratio 1 gives 300/360 ≈ 0.833.
            if (rpmFill)
                rpmFill.fillAmount = (arcGapHalf + (rpmRatio * arcSweep)) / 360f;

            // Both needles turn from +120 degrees at 0 RPM to -120 at full scale; at ratio 0.5
            // they sit at 0.
            if (needlePivot)
                needlePivot.localEulerAngles = new Vector3(0f, 0f, needleStartZ - (rpmRatio * arcSweep));

            if (analogNeedlePivot)
                analogNeedlePivot.localEulerAngles = new Vector3(0f, 0f, needleStartZ - (rpmRatio * arcSweep));

            if (digitalRpmFill)
                digitalRpmFill.fillAmount = rpmRatio;

            // The RPM text is skipped while the text is inactive, and its string is rebuilt only
            // when the rounded value changes.
            if (digitalRpmText && digitalRpmText.isActiveAndEnabled)
            {
                int rpmInt = Mathf.RoundToInt(car.engineRPM);

                if (rpmInt != shownRpm)
                {
                    shownRpm = rpmInt;
                    cachedRpmText = rpmInt.ToString();
                }

                digitalRpmText.text = cachedRpmText;
            }

            // With MPH on, speed is converted at 0.621371 miles per kilometer, so 100 km/h shows
            // as 62. The same string feeds both speed texts.
            int speedInt = Mathf.RoundToInt(!RCCPSettings.useMPH ? car.absoluteSpeed : car.absoluteSpeed * 0.621371f);

            if (speedInt != shownSpeed)
            {
                shownSpeed = speedInt;
                cachedSpeedText = speedInt.ToString();
            }

            if (speedText)
                speedText.text = cachedSpeedText;

            if (telemetrySpeedText)
                telemetrySpeedText.text = cachedSpeedText;

            string speedUnit = RCCPSettings.useMPH ? "MPH" : "KM/H";

            if (speedUnitText)
                speedUnitText.text = speedUnit;

            if (telemetrySpeedUnitText)
                telemetrySpeedUnitText.text = speedUnit;

            // -2 = R, -1 = N, 0+ = D1+
            int gearValue = car.direction != 1 ? -2 : (car.NGearNow ? -1 : car.currentGear);

            // The gear text is rebuilt only when the gear code changes. Any direction other than 1
            // counts as reverse and takes priority over neutral; currentGear 0 shows as D1 and 2
            // as D3.
            if (gearValue != shownGear)
            {
                shownGear = gearValue;
                cachedGearText = gearValue == -2 ? "R" : gearValue == -1 ? "N" : "D" + (gearValue + 1);
            }

            if (gearText)
                gearText.text = cachedGearText;

            if (telemetryGearText)
                telemetryGearText.text = cachedGearText;

            // Readiness needs an enabled Stability component with the system switched on, and
            // engagement only shows when that is also true, so a disabled component never blinks.
            // ESP engagement comes from ESPIndicatorEngaged, as it does for the other indicators
            // below.
            RCCP_Stability telemetryStability = car.Stability;

            SetTelemetryIndicator(
                telemetryAbsIndicator,
                telemetryStability && telemetryStability.enabled && telemetryStability.ABS,
                telemetryStability && telemetryStability.ABSEngaged);

            SetTelemetryIndicator(
                telemetryEspIndicator,
                telemetryStability && telemetryStability.enabled && telemetryStability.ESP,
                telemetryStability && telemetryStability.ESPIndicatorEngaged);

            SetTelemetryIndicator(
                telemetryTcsIndicator,
                telemetryStability && telemetryStability.enabled && telemetryStability.TCS,
                telemetryStability && telemetryStability.TCSEngaged);

            // abs/esp/tcs indicators show actual intervention, not the config switch
            if (car.Stability)
            {
                // These calls run only when a Stability component exists; without one, the
                // graphics keep whatever colors they last had.
                SetIndicator(absIndicator, car.Stability.ABSEngaged);
                SetIndicator(espIndicator, car.Stability.ESPIndicatorEngaged);
                SetIndicator(tcsIndicator, car.Stability.TCSEngaged);
            }

            // turn signal and headlight icons
            if (car.Lights)
            {
                // As with stability, without a Lights component these icons keep their last
                // colors.
                if (leftIndicatorImage)
                    leftIndicatorImage.color = car.Lights.indicatorsLeft ? iconOnColor : iconOffColor;

                if (rightIndicatorImage)
                    rightIndicatorImage.color = car.Lights.indicatorsRight ? iconOnColor : iconOffColor;

                if (headlightImage)
                    headlightImage.color = car.Lights.lowBeamHeadlights ? iconOnColor : iconOffColor;
            }

            RefreshVehicleStatus(car);

            // The NOS amount is written straight into the fill, without clamping or scaling.
            if (nosFill)
                nosFill.fillAmount = (car.OtherAddonsManager && car.OtherAddonsManager.Nos) ? car.OtherAddonsManager.Nos.amount : 0f;

            // Recorder/gear indicators only when the HUD is visible
            if (replayActive || RCCP_PhotoMode.IsActive || RCCP_UI_MobileLayoutManager.IsAnyEditing || hudHidden)
                return;

            // The recorder's mode alone decides both indicators; with no recorder, both are turned
            // off.
            if (car.OtherAddonsManager && car.OtherAddonsManager.Recorder)
            {
                bool recording = car.OtherAddonsManager.Recorder.mode == RCCP_Recorder.RecorderMode.Record;
                bool replaying = car.OtherAddonsManager.Recorder.mode == RCCP_Recorder.RecorderMode.Play;

                if (recordingIndicator && recordingIndicator.activeSelf != recording)
                    recordingIndicator.SetActive(recording);

                if (replayingIndicator && replayingIndicator.activeSelf != replaying)
                    replayingIndicator.SetActive(replaying);
            }
            else
            {
                if (recordingIndicator && recordingIndicator.activeSelf)
                    recordingIndicator.SetActive(false);

                if (replayingIndicator && replayingIndicator.activeSelf)
                    replayingIndicator.SetActive(false);
            }

            // Manual shows the up and down buttons, Automatic_DNRP shows the selector, and any
            // other type hides all three; a vehicle without a gearbox also hides all three.
            if (car.Gearbox)
            {
                bool manual = car.Gearbox.transmissionType == RCCP_Gearbox.TransmissionType.Manual;
                bool dnrp = car.Gearbox.transmissionType == RCCP_Gearbox.TransmissionType.Automatic_DNRP;

                if (gearUpButton && gearUpButton.activeSelf != manual)
                    gearUpButton.SetActive(manual);

                if (gearDownButton && gearDownButton.activeSelf != manual)
                    gearDownButton.SetActive(manual);

                if (dnrpSelector && dnrpSelector.activeSelf != dnrp)
                    dnrpSelector.SetActive(dnrp);
            }
            else
            {
                if (gearUpButton && gearUpButton.activeSelf)
                    gearUpButton.SetActive(false);

                if (gearDownButton && gearDownButton.activeSelf)
                    gearDownButton.SetActive(false);

                if (dnrpSelector && dnrpSelector.activeSelf)
                    dnrpSelector.SetActive(false);
            }
        }

        /// <summary>
        /// Gives every graphic in the array one shared color: idle when not engaged, otherwise a
        /// blink whose mix runs from 0.4 to 1.0 toward the active color. At blink speed 6, PingPong
        /// goes 0 to 1 and back every 2/6 ≈ 0.33 seconds of unscaled time; at speed 0 the mix stays
        /// at 0.4.
        /// </summary>
        private void SetIndicator(UnityEngine.UI.Graphic[] targets, bool engaged)
        {
            if (targets == null)
                return;

            Color color = engaged ? Color.Lerp(indicatorIdleColor, indicatorActiveColor, (Mathf.PingPong(Time.unscaledTime * indicatorBlinkSpeed, 1f) * 0.6f) + 0.4f) : indicatorIdleColor;

            for (int i = 0; i < targets.Length; i++)
            {
                if (targets[i])
                    targets[i].color = color;
            }
        }

        /// <summary>
        /// Application.Quit has no effect while playing in the Unity editor.
        /// </summary>
        public void QuitGame()
        {
            Application.Quit();
        }

        /// <summary>
        /// Loads the active scene again by build index in single mode, which unloads all currently
        /// loaded scenes first.
        /// </summary>
        public void RestartScene()
        {
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        /// <summary>
        /// Close the settings panel with its fade animation when PageFader is present, otherwise deactivate it.
        /// </summary>
        public void CloseSettings()
        {
            if (!settings)
                return;

            if (settings.TryGetComponent(out RCCP_UI_PageFader fader))
                fader.FadeOutAndDisable();
            else
                settings.SetActive(false);
        }

        /// <summary>
        /// Settings is closed before customization opens, so this path never leaves both panels
        /// open together.
        /// </summary>
        public void OpenCustomization()
        {
            CloseSettings();

            if (customization)
                customization.SetActive(true);
        }

        public void CloseCustomization()
        {
            if (!customization)
                return;

            if (customization.TryGetComponent(out RCCP_UI_PageFader fader))
                fader.FadeOutAndDisable();
            else
                customization.SetActive(false);
        }

        /// <summary>
        /// Checks run in order: an open feature lab takes the press and is closed. Otherwise
        /// nothing happens without a settings panel or while a mobile layout is being edited.
        /// Otherwise settings toggles, closing through CloseSettings so a fader is used when
        /// present.
        /// </summary>
        public void ToggleSettings()
        {
            if (featureSettings && featureSettings.IsFeatureLabOpen)
            {
                featureSettings.CloseFeatureLab();
                return;
            }

            if (!settings)
                return;

            if (RCCP_UI_MobileLayoutManager.IsAnyEditing)
                return;

            if (!settings.activeSelf)
                settings.SetActive(true);
            else
                CloseSettings();
        }

        /// <summary>
        /// Routes the base class's options input to ToggleSettings, so the input and any UI button
        /// behave the same.
        /// </summary>
        protected override void RCCP_InputManager_OnOptions()
        {
            ToggleSettings();
        }

        /// <summary>
        /// Switch between gauge styles by index (0 Radial, 1 Analog, 2 Digital, 3 Minimal, 4 Telemetry) and save the choice.
        /// </summary>
        public void SetGaugeStyle(int styleIndex)
        {
            // Out-of-range indices are clamped: 7 selects Telemetry and -1 selects Radial.
            gaugeStyle = (GaugeStyle)Mathf.Clamp(styleIndex, 0, (int)GaugeStyle.Telemetry);
            ApplyGaugeStyle();

            // The saved value is gaugeStyle after ApplyGaugeStyle has run, so the style that was
            // actually applied, including any fallback, is stored, not the requested one.
            PlayerPrefs.SetInt(gaugeStylePrefKey, (int)gaugeStyle);
        }

        /// <summary>
        /// Activates the selected gauge style (falling back to an available one) and moves the status panel below the matching panel.
        /// </summary>
        public void ApplyGaugeStyle()
        {
            // Telemetry without telemetryRoot falls back to Radial, which may fall back again
            // below.
            int requestedStyle = Mathf.Clamp((int)gaugeStyle, 0, (int)GaugeStyle.Telemetry);
            if (requestedStyle == (int)GaugeStyle.Telemetry && !telemetryRoot)
                requestedStyle = (int)GaugeStyle.Radial;

            // A style from 0 to 3 whose root is absent or out of range is replaced by the first
            // assigned root among the first four. For example, Digital requested with only roots 0
            // and 3 assigned becomes Radial. If no root is assigned, the request stands.
            if (requestedStyle < (int)GaugeStyle.Telemetry && gaugeStyleRoots != null && (requestedStyle >= gaugeStyleRoots.Length || !gaugeStyleRoots[requestedStyle]))
            {
                for (int candidate = 0; candidate < gaugeStyleRoots.Length && candidate < (int)GaugeStyle.Telemetry; candidate++)
                {
                    if (gaugeStyleRoots[candidate])
                    {
                        requestedStyle = candidate;
                        break;
                    }
                }
            }

            // The resolved style is written back, so later code and the saved preference see the
            // style actually shown.
            gaugeStyle = (GaugeStyle)requestedStyle;

            // The status panel copies its anchor's anchors and pivot and sits below it by the
            // anchor's scaled height plus 12 units; an anchor 80 units tall at scale 1 puts the
            // panel 92 units lower.
            RectTransform vehicleStatusAnchor = requestedStyle == (int)GaugeStyle.Telemetry && telemetryRoot ? telemetryRoot.transform as RectTransform : legacyUtilityPanel;
            if (vehicleStatusPanel && vehicleStatusAnchor)
            {
                vehicleStatusPanel.anchorMin = vehicleStatusAnchor.anchorMin;
                vehicleStatusPanel.anchorMax = vehicleStatusAnchor.anchorMax;
                vehicleStatusPanel.pivot = vehicleStatusAnchor.pivot;
                vehicleStatusPanel.anchoredPosition = vehicleStatusAnchor.anchoredPosition + Vector2.down * (vehicleStatusAnchor.rect.height * Mathf.Abs(vehicleStatusAnchor.localScale.y) + 12f);
            }

            if (legacyClusterRoot)
                legacyClusterRoot.SetActive(requestedStyle != (int)GaugeStyle.Telemetry);
            if (telemetryRoot)
                telemetryRoot.SetActive(requestedStyle == (int)GaugeStyle.Telemetry);

            // If the HUD is hidden, the lines above have just activated a root that should stay
            // hidden. This loop records in the cache which of the two roots must return on
            // restore, then turns both off again.
            if (hudHidden && hudRoots != null && hudCachedStates != null)
            {
                for (int index = 0; index < hudRoots.Length && index < hudCachedStates.Length; index++)
                {
                    GameObject hudRoot = hudRoots[index];
                    if (hudRoot && (hudRoot == legacyClusterRoot || hudRoot == telemetryRoot))
                    {
                        hudCachedStates[index] = hudRoot == telemetryRoot ? requestedStyle == (int)GaugeStyle.Telemetry : requestedStyle != (int)GaugeStyle.Telemetry;
                        hudRoot.SetActive(false);
                    }
                }
            }

            if (gaugeStyleRoots == null)
                return;

            // Only the root whose index equals the style stays active; for Telemetry, index 4,
            // every root in a four-element array is turned off.
            for (int i = 0; i < gaugeStyleRoots.Length; i++)
            {
                if (gaugeStyleRoots[i] && gaugeStyleRoots[i].activeSelf != (i == (int)gaugeStyle))
                    gaugeStyleRoots[i].SetActive(i == (int)gaugeStyle);
            }

            // The value is set without notification, so the dropdown's On Value Changed does not
            // call SetGaugeStyle again and save a second time.
            if (gaugeStyleDropdown)
                gaugeStyleDropdown.SetValueWithoutNotify((int)gaugeStyle);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // The saved style is read before ApplyGaugeStyle runs; an out-of-range saved integer
            // is clamped there.
            if (PlayerPrefs.HasKey(gaugeStylePrefKey))
                gaugeStyle = (GaugeStyle)PlayerPrefs.GetInt(gaugeStylePrefKey, (int)gaugeStyle);

            ApplyGaugeStyle();
        }

        #region Indicator Colors

        /// <summary>
        /// SetIndicator and SetTelemetryIndicator read these colors every frame, so run-time
        /// changes show up on the next frame.
        /// </summary>
        [Tooltip("The color of an ABS, ESP or TCS indicator while the related system is active. The indicator blinks between this color and a mix of this color with Indicator Idle Color.")]
        public Color indicatorActiveColor = new Color(1f, 0.76f, 0.2f, 1f);

        [Tooltip("The color of an ABS, ESP or TCS indicator while the related system is not active.")]
        public Color indicatorIdleColor = new Color(0.28f, 0.3f, 0.33f, 1f);

        [Tooltip("Sets how fast an active indicator blinks. A higher value makes the blink faster. At 0, the indicator does not blink. The blink uses unscaled time, so the blink continues in slow motion and in pause.")]
        [Min(0f)]
        public float indicatorBlinkSpeed = 6f;

        [Tooltip("The color of the turn signal and headlight icons while the related light is on.")]
        public Color iconOnColor = Color.white;

        [Tooltip("The color of the turn signal and headlight icons while the related light is off.")]
        public Color iconOffColor = new Color(0.36f, 0.39f, 0.42f, 1f);

        #endregion

    }

}
