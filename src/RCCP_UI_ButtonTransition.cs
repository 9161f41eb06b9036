/*
 * Gives Buttons, Toggles and optionally other Selectables under this object hover, press and
 * selection feedback by scaling them and tinting their text labels. At Awake, and every rescan
 * interval after, the owner scans its children and attaches a hidden handler to each targeted
 * selectable. Handlers take pointer and selection events, pick a target scale and label colors,
 * and join the owner's active list only while not at rest. Each frame the owner checks every
 * handler for interactable changes and drops destroyed ones, then ticks the active handlers with
 * unscaled time until each reports it has settled. Disabling either side puts handlers back to
 * their base scale and label colors.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;
using TMPro;

namespace QualeVo
{

    /// <summary>
    /// Adds hover, press, and selection feedback to every targeted Selectable under this Canvas/UI Controller.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/UI/RCCP UI Button Transition")]
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_UI_ButtonTransition : RCCP_UIComponent {

        /// <summary>
        /// Hover/press scale amounts because Unity's color transition can't scale objects.
        /// </summary>
        [HeaderAttribute("Scale")]
        [TooltipAttribute("Sets the scale multiplier of a selectable while the pointer is over the selectable or while the selectable is selected. A value of 1 keeps the original size.")]
        [RangeAttribute(1f, 1.15f)]
        public float hoverScale = 1.020f;

        /// <summary>
        /// Evaluate gives press priority over hover and selection, so a held button uses this value
        /// even while the pointer is over it.
        /// </summary>
        [TooltipAttribute("Sets the scale multiplier of a selectable while the player holds the selectable down. A value of 1 keeps the original size.")]
        [RangeAttribute(0.85f, 1f)]
        public float pressScale = 0.970f;
        /// <summary>
        /// Tick turns this into a time constant of duration × 0.35. With 0.08 that is 0.028 s, so
        /// one 60 fps frame (0.0167 s) covers about 45% of the remaining gap, and after 0.08 s
        /// about 94% is covered.
        /// </summary>
        [TooltipAttribute("Sets about how long, in seconds, the scale and the label color take to reach a new state. The code uses unscaled time, so the effect also works while the game is paused.")]
        [RangeAttribute(0.02f, 0.4f)]
        public float duration = 0.080f;

        /// <summary>
        /// How the code tints a label on hover, press, and selection.
        /// </summary>
        public enum LabelTintMode {
            /// <summary>
            /// Multiplies the color channels of the label and keeps its hue, so a blue glyph stays blue and only gets brighter or darker.
            /// </summary>
            Brightness,

            /// <summary>
            /// Moves the color of the label toward an accent color on press and toward another accent color on hover and selection.
            /// </summary>
            BlendToColor
        }

        /// <summary>
        /// Label feedback on hover, press, and selection.
        /// Unity's ColorTint transition leaves labels untouched.
        /// </summary>
        [HeaderAttribute("Label Tint")]
        [TooltipAttribute("If on, the code tints the labels (TextMeshPro or legacy Text) of each selectable on hover, press, and selection. If off, the labels keep their color. The code skips selectables without a label.")]
        public bool tintLabels = true;

        [TooltipAttribute("Selects how the code tints a label. Brightness multiplies the label color and keeps the hue. Blend To Color moves the label color toward an accent color.")]
        public LabelTintMode labelTintMode = LabelTintMode.Brightness;

        /// <summary>
        /// Each channel is clamped to 0..1 after multiplying. A label at (0.4, 0.6, 1.0) with 1.3
        /// becomes (0.52, 0.78, 1.0), and pure white cannot get any brighter.
        /// </summary>
        [TooltipAttribute("Sets the brightness multiplier of a label while the pointer is over the selectable or while the selectable is selected. A value above 1 makes the label brighter. Used only in Brightness mode.")]
        [RangeAttribute(0.5f, 2.5f)]
        public float hoverLabelBrightness = 1.3f;

        /// <summary>
        /// Alpha is never multiplied in Brightness mode; only the red, green and blue channels
        /// change.
        /// </summary>
        [TooltipAttribute("Sets the brightness multiplier of a label while the selectable is pressed. A value below 1 makes the label darker. Used only in Brightness mode.")]
        [RangeAttribute(0.3f, 2.5f)]
        public float pressLabelBrightness = 0.75f;

        [TooltipAttribute("Sets the accent color for a label while the pointer is over the selectable or while the selectable is selected. Used only in Blend To Color mode.")]
        public Color hoverLabelColor = Color.white;

        /// <summary>
        /// The value is clamped to 0..1 again when used. A black label with a white accent at 0.5
        /// becomes mid gray (0.5, 0.5, 0.5).
        /// </summary>
        [TooltipAttribute("Sets how far the label color moves toward Hover Label Color. 0 = original color, 1 = accent color. Used only in Blend To Color mode.")]
        [RangeAttribute(0f, 1f)]
        public float hoverLabelBlend = 0.5f;

        [TooltipAttribute("Sets the accent color for a label while the selectable is pressed. Used only in Blend To Color mode.")]
        public Color pressLabelColor = new Color(1f, 0.706f, 0.227f, 1f);

        [TooltipAttribute("Sets how far the label color moves toward Press Label Color. 0 = original color, 1 = accent color. Used only in Blend To Color mode.")]
        [RangeAttribute(0f, 1f)]
        public float pressLabelBlend = 0.6f;

        /// <summary>
        /// On a non-interactable selectable the target graphic fades, so the code fades its labels to match when this is on.
        /// </summary>
        [TooltipAttribute("If on, the code fades the labels of a selectable that is not interactable, to match the faded target graphic. If off, the labels keep their alpha. Works only if Tint Labels is on.")]
        public bool dimLabelsWhenDisabled = true;

        /// <summary>
        /// This multiplies the base alpha, so a fully opaque label drops to 0.45. The disabled
        /// state takes precedence over all hover and press tinting.
        /// </summary>
        [TooltipAttribute("Sets the alpha multiplier of a label while the selectable is not interactable. A lower value makes the label more transparent. Used only if Dim Labels When Disabled is on.")]
        [RangeAttribute(0.1f, 1f)]
        public float disabledLabelAlpha = 0.45f;

        /// <summary>
        /// Selectable kinds that get the feedback.
        /// </summary>
        [HeaderAttribute("Targets")]
        [TooltipAttribute("If on, the code adds the hover and press feedback to Buttons under this Canvas. If off, the code skips Buttons. A selectable with Transition set to None never gets feedback.")]
        public bool includeButtons = true;

        /// <summary>
        /// IsTargeted tests for Button before Toggle, and anything that is neither falls under
        /// Include Other Selectables.
        /// </summary>
        [TooltipAttribute("If on, the code adds the hover and press feedback to Toggles under this Canvas. If off, the code skips Toggles. A selectable with Transition set to None never gets feedback.")]
        public bool includeToggles = true;

        /// <summary>
        /// Sliders, Scrollbars, and Dropdowns are skipped by default, since scaling these widgets usually looks wrong.
        /// </summary>
        [TooltipAttribute("If on, the code also adds the feedback to Sliders, Scrollbars, Dropdowns, and other selectables. If off, the code skips these selectables. Scaling these widgets usually looks wrong, so the default is off.")]
        public bool includeOtherSelectables = false;

        /// <summary>
        /// Unity keeps a clicked button selected, so it keeps the selected color.
        /// The component can clear that selection after a left click.
        /// </summary>
        [HeaderAttribute("Behaviour")]
        [TooltipAttribute("If on, the code clears the EventSystem selection after a left click on a Button or Toggle. The clicked button then does not keep the selected color. If off, the clicked button stays selected.")]
        public bool deselectOnPointerClick = true;

        /// <summary>
        /// Screen buttons are created and destroyed at runtime by other features, so the code rescans the Canvas every few seconds.
        /// </summary>
        [TooltipAttribute("If on, the code scans the Canvas again every Rescan Interval seconds, so selectables created at runtime also get the feedback. If off, the code scans only at Awake.")]
        public bool autoRescan = true;

        /// <summary>
        /// Refresh resets the timer every time it runs, so a manual Refresh also pushes back the
        /// next automatic scan.
        /// </summary>
        [TooltipAttribute("Sets the time in seconds between two scans of the Canvas. Used only if Auto Rescan is on. The timer uses unscaled time.")]
        [RangeAttribute(0.25f, 10f)]
        public float rescanInterval = 2f;

        // ---- internal ----

        private readonly List<Selectable> selectableBuffer = new List<Selectable>(256);
        /// <summary>
        /// Holds every handler wired to this owner. Update prunes destroyed entries, and Refresh
        /// uses the list to tell known handlers from copied ones.
        /// </summary>
        private readonly List<RCCP_UI_ButtonTransitionHandler> allHandlers = new List<RCCP_UI_ButtonTransitionHandler>(160);
        /// <summary>
        /// Holds only the handlers whose tween has not settled. Register keeps each handler in it
        /// at most once.
        /// </summary>
        private readonly List<RCCP_UI_ButtonTransitionHandler> activeHandlers = new List<RCCP_UI_ButtonTransitionHandler>(16);

        /// <summary>
        /// This is measured in unscaled time. Awake sets it through Refresh, so the initial 0 never
        /// triggers an early scan.
        /// </summary>
        private float nextRescanTime = 0f;

        private void Awake() {
            // Handlers are created here, before the first Update, so selectables already react on
            // the first frame.
            Refresh();
        }

        /// <summary>
        /// Scans the Canvas and adds a handler to each targeted selectable without one.
        /// </summary>
        public void Refresh() {

            selectableBuffer.Clear();
            // Passing true also collects selectables on inactive objects, so hidden panels already
            // have handlers when they are shown.
            GetComponentsInChildren(true, selectableBuffer);

            for (int i = 0; i < selectableBuffer.Count; i++) {

                Selectable selectable = selectableBuffer[i];
                // The Unity null check also skips selectables destroyed since the scan.
                if (!selectable || !IsTargeted(selectable))
                    continue;

                // A selectable that already has a handler never gets a second one; the handler is
                // only wired up if this owner does not know it yet.
                if (selectable.TryGetComponent<RCCP_UI_ButtonTransitionHandler>(out RCCP_UI_ButtonTransitionHandler existingHandler)) {

                    // A handler copied along with a cloned object has no owner yet, so it is wired here.
                    if (!allHandlers.Contains(existingHandler)) {

                        existingHandler.Initialize(this, selectable);
                        allHandlers.Add(existingHandler);

                    }

                    continue;

                }

                // AddComponent runs the handler's OnEnable before Initialize, and at that point
                // the handler has no owner, so it does nothing until wired here.
                RCCP_UI_ButtonTransitionHandler handler = selectable.gameObject.AddComponent<RCCP_UI_ButtonTransitionHandler>();
                // DontSave keeps the runtime handler out of saved scenes and prefabs, and
                // HideInInspector keeps it out of the Inspector.
                handler.hideFlags = HideFlags.DontSave | HideFlags.HideInInspector;
                handler.Initialize(this, selectable);
                allHandlers.Add(handler);

            }

            // The timer counts from the end of this scan, in unscaled time, so a paused game still
            // rescans.
            nextRescanTime = Time.unscaledTime + rescanInterval;

        }

        /// <summary>
        /// Takes the base colors of every label again. Call it after changing a label color at runtime.
        /// </summary>
        public void ResampleLabelColors() {

            for (int i = 0; i < allHandlers.Count; i++) {

                // Destroyed handlers are skipped here but not removed; Update does the pruning.
                if (allHandlers[i])
                    allHandlers[i].ResampleLabelColors();

            }

        }

        /// <summary>
        /// Exclusions come before the type flags. A selectable with Transition None, an
        /// RCCP_UIController or an RCCP_UI_ButtonTextHighlighter is never targeted, whatever the
        /// include flags say. A Button subclass counts as a Button, and Sliders, Scrollbars and
        /// Dropdowns fall through to the last check.
        /// </summary>
        private bool IsTargeted(Selectable selectable) {

            if (selectable.transition == Selectable.Transition.None)
                return false;

            if (selectable.TryGetComponent<RCCP_UIController>(out RCCP_UIController uiController))
                return false;

            if (selectable.TryGetComponent<RCCP_UI_ButtonTextHighlighter>(out RCCP_UI_ButtonTextHighlighter highlighter))
                return false;

            if (selectable is Button)
                return includeButtons;

            if (selectable is Toggle)
                return includeToggles;

            return includeOtherSelectables;

        }

        /// <summary>
        /// Called by handlers while they need a tween, until the tween settles.
        /// </summary>
        public void Register(RCCP_UI_ButtonTransitionHandler handler) {

            if (!handler)
                return;

            // This linear Contains keeps a handler from being ticked twice in one frame; the list
            // normally holds only the few handlers that are animating.
            if (activeHandlers.Contains(handler))
                return;

            activeHandlers.Add(handler);

        }

        /// <summary>
        /// Called by handlers when their tween settles.
        /// </summary>
        public void Unregister(RCCP_UI_ButtonTransitionHandler handler) {

            if (!handler)
                return;

            // Removing a handler that is not in the list does nothing.
            activeHandlers.Remove(handler);

        }

        private void Update() {

            // The loop runs backward so that RemoveAt does not shift unvisited entries and skip
            // one.
            for (int i = allHandlers.Count - 1; i >= 0; i--) {

                RCCP_UI_ButtonTransitionHandler handler = allHandlers[i];

                if (!handler) {

                    allHandlers.RemoveAt(i);

                    continue;

                }

                // Polling from here replaces a separate Update on every handler, and catches
                // interactable changes that send no pointer event.
                handler.WatchInteractable();

            }

            // Unscaled delta time keeps tweens running while timeScale is 0.
            float deltaTime = Time.unscaledDeltaTime;

            for (int i = activeHandlers.Count - 1; i >= 0; i--) {

                RCCP_UI_ButtonTransitionHandler handler = activeHandlers[i];
                if (!handler) {

                    activeHandlers.RemoveAt(i);

                    continue;

                }

                // Tick returns false once the handler has settled or lost its owner, and the
                // handler is removed then. The bounds and identity checks make sure the entry at i
                // is still this handler before it is removed, in case the list changed during
                // Tick.
                if ((i < activeHandlers.Count) && !handler.Tick(deltaTime) && (i < activeHandlers.Count) && (activeHandlers[i] == handler))
                    activeHandlers.RemoveAt(i);

            }

            if (!autoRescan)
                return;

            if (Time.unscaledTime < nextRescanTime)
                return;

            // Refresh also schedules the next scan, so this runs once per interval.
            Refresh();

        }

        private void OnDisable() {

            // Only active handlers can be away from rest, so settling these puts every selectable
            // back to its base scale and label colors.
            for (int i = 0; i < activeHandlers.Count; i++) {

                if (activeHandlers[i])
                    activeHandlers[i].ForceSettle();

            }

            // ForceSettle has cleared each handler's registered flag, so a later state change can
            // register it again.
            activeHandlers.Clear();

        }

    }

    /// <summary>
    /// Per-Selectable transition state and tweening.
    /// Added by RCCP_UI_ButtonTransition at runtime.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [AddComponentMenu("")]
    [DisallowMultipleComponent]
    public class RCCP_UI_ButtonTransitionHandler : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, ISelectHandler, IDeselectHandler {

        /// <summary>
        /// Stays null until Initialize; Evaluate, Tick and SnapToCurrentState do nothing without
        /// it.
        /// </summary>
        private RCCP_UI_ButtonTransition owner;
        private Selectable selectable;

        /// <summary>
        /// All scaling multiplies this captured scale, so any change made to localScale elsewhere
        /// is overwritten by the next Tick, snap or settle.
        /// </summary>
        private Vector3 baseScale = Vector3.one;
        private float currentMultiplier = 1f;
        private float targetMultiplier = 1f;
        /// <summary>
        /// Holds the interactable flag from the last check, so WatchInteractable reacts only when
        /// it changes.
        /// </summary>
        private bool lastInteractable = true;

        /// <summary>
        /// These three arrays run in parallel and always have the same length; index i in each
        /// refers to the same label.
        /// </summary>
        private Graphic[] labels;
        private Color[] labelBaseColors;
        private Color[] labelCurrentColors;

        private bool hovering = false;
        private bool pressing = false;
        private bool selected = false;
        /// <summary>
        /// Mirrors whether this handler is in the owner's active list, so Evaluate does not
        /// register it again every event.
        /// </summary>
        private bool registered = false;

        /// <summary>
        /// Tick snaps a color channel once it is closer than this to its target, and IsSettled
        /// counts a color as settled only within this distance.
        /// </summary>
        private const float snapThreshold = 0.002f;

        /// <summary>
        /// Wires the handler to its owner and the selectable it belongs to.
        /// </summary>
        public void Initialize(RCCP_UI_ButtonTransition newOwner, Selectable newSelectable) {

            // A handler already wired to another live owner keeps that owner.
            if (owner && owner != newOwner)
                return;

            owner = newOwner;
            selectable = newSelectable;

            // Whatever scale the object has now becomes the rest size, so a call made while it is
            // scaled takes that scaled size as the new base.
            baseScale = transform.localScale;
            currentMultiplier = 1f;
            targetMultiplier = 1f;
            lastInteractable = selectable && selectable.IsInteractable();

            // Labels must be collected before Evaluate, because IsSettled inside it reads the
            // label arrays.
            CollectLabels();
            Evaluate();

        }

        private void CollectLabels() {

            // The first pass counts and the second fills, so the arrays are exactly as long as the
            // number of labels. Base colors are sampled at this moment.
            Graphic[] allGraphics = GetComponentsInChildren<Graphic>(true);

            int labelCount = 0;
            for (int i = 0; i < allGraphics.Length; i++) {

                if (IsOwnLabel(allGraphics[i]))
                    labelCount++;

            }

            labels = new Graphic[labelCount];
            labelBaseColors = new Color[labelCount];
            labelCurrentColors = new Color[labelCount];

            int index = 0;
            for (int i = 0; i < allGraphics.Length; i++) {

                if (!IsOwnLabel(allGraphics[i]))
                    continue;

                labels[index] = allGraphics[i];
                labelBaseColors[index] = allGraphics[i].color;
                labelCurrentColors[index] = allGraphics[i].color;
                index++;

            }

        }

        // Nested Selectable children own their own labels; non-text graphics and the target graphic are skipped.
        private bool IsOwnLabel(Graphic graphic) {

            if (!graphic)
                return false;

            if (!(graphic is TMP_Text) && !(graphic is Text))
                return false;

            // A Text that is itself the target graphic is left to Unity's own transition.
            if (selectable && selectable.targetGraphic == graphic)
                return false;

            // The nearest Selectable on or above the graphic must be this one. For example, a
            // Toggle nested inside a Button claims its own text, and the Button skips it.
            if (graphic.GetComponentInParent<Selectable>(true) != selectable)
                return false;

            return true;

        }

        /// <summary>
        /// Takes the current color of every label as its base color again.
        /// Used when a label color is changed at runtime.
        /// </summary>
        public void ResampleLabelColors() {

            if (labels == null)
                return;

            for (int i = 0; i < labels.Length; i++) {

                if (!labels[i])
                    continue;

                // If the label is tinted at this moment, the tinted color becomes its new base, so
                // call this while the selectable is at rest.
                labelBaseColors[i] = labels[i].color;
                labelCurrentColors[i] = labels[i].color;

            }

        }

        /// <summary>
        /// Re-evaluates the state when the interactable flag of the selectable changes.
        /// Called every frame by the owner instead of every handler running its own Update.
        /// </summary>
        public void WatchInteractable() {

            if (!selectable)
                return;

            // Inactive handlers are skipped; OnEnable samples the flag again when they come back.
            if (!isActiveAndEnabled)
                return;

            bool interactable = selectable.IsInteractable();
            if (interactable == lastInteractable)
                return;

            lastInteractable = interactable;

            if (!interactable) {

                // Hover and press are cleared so that becoming interactable again does not bring
                // back a stale press. The selection flag is kept.
                hovering = false;
                pressing = false;

            }

            Evaluate();

        }

        /// <summary>
        /// Picks the target multiplier in a fixed order: not interactable gives 1, pressed gives
        /// pressScale, hovered or selected gives hoverScale, and otherwise 1. It then registers
        /// with the owner only when there is something to animate. For example, pointer enter with
        /// hoverScale 1.02 sets the target to 1.02 against a current 1, so the handler registers.
        /// </summary>
        private void Evaluate() {

            if (!owner) {

                // Without an owner the target is reset, but nothing can register, so no tween
                // runs.
                targetMultiplier = 1f;

                return;

            }

            if (!selectable || !selectable.IsInteractable()) {

                targetMultiplier = 1f;

            } else if (pressing) {

                targetMultiplier = owner.pressScale;

            } else if (hovering || selected) {

                targetMultiplier = owner.hoverScale;

            } else {

                targetMultiplier = 1f;

            }

            if (registered)
                return;

            // IsSettled also compares label colors, so a change that only alters the tint still
            // registers a tween.
            if (IsSettled())
                return;

            registered = true;
            owner.Register(this);

        }

        /// <summary>
        /// Returns the label color for the current state. Tint off gives the base color; a
        /// non-interactable selectable gives the base color or its dimmed version; a resting
        /// selectable gives the base color; otherwise press settings take priority over hover and
        /// selection settings.
        /// </summary>
        private Color ResolveLabelColor(Color baseColor) {

            if (!owner || !owner.tintLabels)
                return baseColor;

            if (selectable && !selectable.IsInteractable()) {

                if (!owner.dimLabelsWhenDisabled)
                    return baseColor;

                return new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * owner.disabledLabelAlpha);

            }

            if (!pressing && !hovering && !selected)
                return baseColor;

            if (owner.labelTintMode == RCCP_UI_ButtonTransition.LabelTintMode.Brightness) {

                float factor = pressing ? owner.pressLabelBrightness : owner.hoverLabelBrightness;

                return new Color(
                    Mathf.Clamp01(baseColor.r * factor),
                    Mathf.Clamp01(baseColor.g * factor),
                    Mathf.Clamp01(baseColor.b * factor),
                    baseColor.a
                );

            }

            // The same press-over-hover choice picks both the accent color and the blend amount.
            Color accentColor = pressing ? owner.pressLabelColor : owner.hoverLabelColor;
            float blend = Mathf.Clamp01(pressing ? owner.pressLabelBlend : owner.hoverLabelBlend);

            return new Color(
                Mathf.Lerp(baseColor.r, accentColor.r, blend),
                Mathf.Lerp(baseColor.g, accentColor.g, blend),
                Mathf.Lerp(baseColor.b, accentColor.b, blend),
                baseColor.a
            );

        }

        /// <summary>
        /// The handler counts as settled when the scale multiplier equals its target within float
        /// tolerance and every live label is within snapThreshold of its resolved color on all four
        /// channels. Destroyed labels are ignored.
        /// </summary>
        private bool IsSettled() {

            if (!Mathf.Approximately(currentMultiplier, targetMultiplier))
                return false;

            if (labels == null)
                return true;

            for (int i = 0; i < labels.Length; i++) {

                if (!labels[i])
                    continue;

                Color target = ResolveLabelColor(labelBaseColors[i]);
                Color current = labelCurrentColors[i];

                if (Mathf.Abs(target.r - current.r) > snapThreshold ||
                    Mathf.Abs(target.g - current.g) > snapThreshold ||
                    Mathf.Abs(target.b - current.b) > snapThreshold ||
                    Mathf.Abs(target.a - current.a) > snapThreshold)
                    return false;

            }

            return true;

        }

        // Called by the owner every frame while this handler is registered.
        // Exponential approach toward the target, then snap when close enough; on rest it snaps and stops being called.
        public bool Tick(float deltaTime) {

            // The handler clears its own flag and returns false so that the owner drops it from
            // the active list.
            if (!owner || !isActiveAndEnabled) {

                registered = false;

                return false;

            }

            // The floor of 0.0001 prevents a division by zero. Because alpha uses exp(-dt/tau),
            // the approach covers the same share of the gap per second at any frame rate.
            float tau = Mathf.Max(0.0001f, owner.duration * 0.35f);
            float alpha = 1f - Mathf.Exp(-deltaTime / tau);

            currentMultiplier = Mathf.Lerp(currentMultiplier, targetMultiplier, alpha);
            // Without this snap the exponential approach would never exactly reach the target and
            // IsSettled could stay false.
            if (Mathf.Abs(currentMultiplier - targetMultiplier) < 0.0005f)
                currentMultiplier = targetMultiplier;

            // At a multiplier of 1 the exact base scale is written, so repeated tweens do not
            // leave floating-point drift on the transform.
            transform.localScale = Mathf.Approximately(currentMultiplier, 1f) ? baseScale : baseScale * currentMultiplier;

            if (labels != null) {

                for (int i = 0; i < labels.Length; i++) {

                    Graphic label = labels[i];
                    if (!label)
                        continue;

                Color target = ResolveLabelColor(labelBaseColors[i]);
                // Colors use the same alpha as the scale, so the label and the size finish
                // together.
                Color current = Color.Lerp(labelCurrentColors[i], target, alpha);

                if (Mathf.Abs(target.r - current.r) < snapThreshold &&
                    Mathf.Abs(target.g - current.g) < snapThreshold &&
                    Mathf.Abs(target.b - current.b) < snapThreshold &&
                    Mathf.Abs(target.a - current.a) < snapThreshold)
                    current = target;

                labelCurrentColors[i] = current;
                label.color = current;

            }

            }

            // Tick returns true while still moving; the owner removes the handler after the first
            // false.
            bool settled = IsSettled();
            if (settled)
                registered = false;

            return !settled;

        }

        // Called when the controller needs every handler back to rest.
        public void ForceSettle() {

            // ForceSettle does not unregister itself. The owner clears its whole list in its
            // OnDisable, and the handler's OnDisable calls Unregister first.
            hovering = false;
            pressing = false;
            selected = false;

            currentMultiplier = 1f;
            targetMultiplier = 1f;
            registered = false;
            transform.localScale = baseScale;

            if (labels == null)
                return;

            for (int i = 0; i < labels.Length; i++) {

                if (!labels[i])
                    continue;

                labelCurrentColors[i] = labelBaseColors[i];
                labels[i].color = labelBaseColors[i];

            }

        }

        private void OnEnable() {

            // The interactable flag is sampled again so that a change made while the object was
            // disabled is not replayed as an edge in WatchInteractable.
            lastInteractable = selectable && selectable.IsInteractable();

            // Snapping before Evaluate shows the correct state at once, and Evaluate then usually
            // finds the handler settled and does not register it.
            SnapToCurrentState();
            Evaluate();

        }

        // Jumps straight to the current state without tweening.
        private void SnapToCurrentState() {

            if (!owner)
                return;

            // After a disable, ForceSettle has set the target to 1. Labels can still resolve to a
            // dimmed color here if the selectable is not interactable.
            currentMultiplier = targetMultiplier;

            transform.localScale = Mathf.Approximately(currentMultiplier, 1f) ? baseScale : baseScale * currentMultiplier;

            if (labels == null)
                return;

            for (int i = 0; i < labels.Length; i++) {

                if (!labels[i])
                    continue;

                Color target = ResolveLabelColor(labelBaseColors[i]);
                labelCurrentColors[i] = target;
                labels[i].color = target;

            }

        }

        private void OnDisable() {

            // Unregistering first keeps the owner from ticking a disabled handler.
            if (owner)
                owner.Unregister(this);

            ForceSettle();

        }

        public void OnPointerEnter(PointerEventData eventData) {

            hovering = true;
            Evaluate();

        }

        public void OnPointerExit(PointerEventData eventData) {

            hovering = false;
            // Leaving also ends a press, so dragging off a held button drops the press scale at
            // once.
            pressing = false;
            Evaluate();

        }

        public void OnPointerDown(PointerEventData eventData) {

            // A null eventData counts as a left click; right and middle clicks neither start nor
            // end a press.
            if ((eventData != null) && (eventData.button != PointerEventData.InputButton.Left))
                return;

            pressing = true;
            Evaluate();

        }

        public void OnPointerUp(PointerEventData eventData) {

            if ((eventData != null) && (eventData.button != PointerEventData.InputButton.Left))
                return;

            pressing = false;
            Evaluate();

        }

        public void OnPointerClick(PointerEventData eventData) {

            if (!owner || !owner.deselectOnPointerClick)
                return;

            if ((eventData != null) && (eventData.button != PointerEventData.InputButton.Left))
                return;

            // Only Buttons and Toggles lose the selection on click; other selectables keep it.
            if (!(selectable is Button) && !(selectable is Toggle))
                return;

            if (EventSystem.current && (EventSystem.current.currentSelectedGameObject == gameObject))
                EventSystem.current.SetSelectedGameObject(null);

        }

        public void OnSelect(BaseEventData eventData) {

            selected = true;
            Evaluate();

        }

        public void OnDeselect(BaseEventData eventData) {

            selected = false;
            Evaluate();

        }

    }

}
