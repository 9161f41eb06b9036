/*
 * Sizes and positions a settings sheet inside the primary display's safe area, and lays it out
 * again whenever the screen, safe area, canvas scale or derived density changes. Awake checks and
 * caches the hierarchy. OnEnable and LateUpdate call RefreshLayout, which computes a density and
 * passes the clipped safe area to ApplyLayout. With category navigation, ApplyCategoryLayout picks
 * a desktop, compact, stacked or phone-landscape arrangement and then lays out the navigation, the
 * page rows and the session actions; without navigation, a legacy card grid is used. Every element
 * is placed through Place in top-left, y-down sheet units, and the sheet's local scale turns those
 * units into pixels. LateUpdate also keeps the current page's height in step with its content and
 * keeps open dropdown popups on screen.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Device = UnityEngine.Device;

namespace QualeVo
{

    /// <summary>
    /// Lays a settings sheet out for the display's safe area.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true, "", null, null)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/UI/Settings Layout")]
    public class RCCP_UI_SettingsLayout : MonoBehaviour
    {

        [Tooltip("The fixed settings header, including its close button.")]
        public RectTransform header;
        [Tooltip("Assign the clipped viewport with the ScrollRect that uses Content.")]
        public RectTransform viewport;
        [Tooltip("The scroll content containing the cards and session buttons.")]
        public RectTransform content;
        /// <summary>
        /// Indexes here and in categoryButtons are category indices. Null entries are skipped, and
        /// Awake moves selectedCategory to the first non-null card.
        /// </summary>
        [Tooltip("Settings pages in navigation order. Older canvases can retain their three cards.")]
        public RectTransform[] cards;
        [Tooltip("The existing engine and session controls.")]
        public RectTransform actionBar;
        [Tooltip("The version and credits text.")]
        public RectTransform footer;

        /// <summary>
        /// Also colours section labels that have a Band. The selection band uses this colour at 14%
        /// alpha.
        /// </summary>
        [Tooltip("Accent color for the title, selected category icon and selection tint.")]
        [SerializeField] Color accentColor = new Color32(0xFF, 0x8A, 0x00, 0xFF);

        /// <summary>
        /// Whether this is set after Awake decides the layout family: ApplyCategoryLayout when set,
        /// the legacy card grid in ApplyLayout when not.
        /// </summary>
        [Tooltip("Assign the category navigation on a modern canvas. Leave empty only when Action Bar and Footer are children of the legacy Content.")]
        public RectTransform navigation;
        [Tooltip("Category buttons in the same order as Cards. Connect each button to SelectCategory with its index.")]
        public Button[] categoryButtons;
        [Tooltip("Customization and photo mode shortcuts below the categories.")]
        public RectTransform shortcuts;

        /// <summary>
        /// Phone-landscape rail metrics in sheet units. Category rows start 42 below the rail top
        /// and are 44 high with a gap of 4. Shortcuts are 48 high in three columns. A 48-high
        /// resume action sits above 44-high secondary actions spaced by 8, and the actions end 12
        /// above the sheet bottom.
        /// </summary>
        const float PhoneNavigationTop = 42f;
        const float PhoneNavigationGap = 4f;
        const float PhoneCategoryHeight = 44f, PhoneShortcutHeight = 48f;
        const int PhoneShortcutColumns = 3;
        const float PhoneResumeHeight = 48f, PhoneActionHeight = 44f, PhoneActionGap = 8f, PhoneActionsBottom = 12f;
        /// <summary>
        /// Spacing shared by the Row_ label and value columns and by every GridLayoutGroup on the
        /// pages.
        /// </summary>
        const float GridColumnGap = 24f, GridRowGap = 8f;
        /// <summary>
        /// If a stacked navigation leaves less page viewport than this, the navigation is moved
        /// into the scroll content so it scrolls with the page.
        /// </summary>
        const float MinimumPageViewportHeight = 100f;
        /// <summary>
        /// ApplyCategoryLayout lowers the density so that, in sheet units, the safe area is at
        /// least 320 wide and 360 high.
        /// </summary>
        const float MinimumCompactSafeWidth = 320f, MinimumCompactSafeHeight = 360f;

        RectTransform sheet;
        /// <summary>
        /// The authored parent and sibling index of the navigation, used to put it back after phone
        /// controls moved it to the top of content.
        /// </summary>
        Transform navigationParent;
        int navigationSiblingIndex;
        /// <summary>
        /// Top of the current page inside content. It is the stacked navigation height while the
        /// navigation lives in content, and zero otherwise.
        /// </summary>
        float pageTop;
        Canvas canvas;
        ScrollRect scroll;
        RectTransform closeButton;
        TMP_Text title;
        /// <summary>
        /// The children of actionBar, cached once in Awake. Children added later are not laid out.
        /// </summary>
        RectTransform[] actions;
        RectTransform resumeAction, restartAction, quitAction;
        /// <summary>
        /// The authored layout of each action, kept in arrays parallel to actions. The non-compact
        /// legacy layout restores these values.
        /// </summary>
        Vector2[] actionPositions;
        Vector2[] actionSizes;
        Vector2[] actionAnchorMins, actionAnchorMaxs, actionPivots;
        /// <summary>
        /// Every TMP text under content, with its authored size in the parallel fontSizes array.
        /// The legacy layout derives auto-size limits from those sizes.
        /// </summary>
        TMP_Text[] texts;
        float[] fontSizes;
        TMP_Dropdown[] dropdowns;
        /// <summary>
        /// Inputs of the last applied layout. RefreshLayout skips its work while they stay
        /// unchanged and no pass is forced.
        /// </summary>
        Rect lastSafeArea, lastCanvasArea;
        Vector2Int lastScreen;
        /// <summary>
        /// lastScale starts at -1 so the first unforced comparison cannot match a real scale
        /// factor, because RefreshLayout rejects scales that are not positive.
        /// </summary>
        float lastScale = -1f, lastDensity;
        /// <summary>
        /// The safe area, in screen pixels, of the last ApplyLayout call that passed its size
        /// check. ClampDropdowns keeps popups inside it.
        /// </summary>
        Rect appliedSafeArea;
        /// <summary>
        /// A reused corner buffer, so ClampDropdowns does not allocate on every frame.
        /// </summary>
        readonly Vector3[] popupCorners = new Vector3[4];
        int selectedCategory;
        /// <summary>
        /// Every object under content whose name starts with Row_. Those with both a Label and a
        /// Value child are laid out as label and control pairs.
        /// </summary>
        RectTransform[] rows;
        GridLayoutGroup[] grids;
        /// <summary>
        /// A scratch list that is filled per row by GetComponentsInChildren and cleared after use.
        /// </summary>
        readonly List<Button> rowButtons = new List<Button>(8);
        /// <summary>
        /// Set by ApplyCategoryLayout when a short landscape safe area holds both the navigation
        /// and the actions in a left rail. Most later layout steps branch on it.
        /// </summary>
        bool phoneLandscape;
        /// <summary>
        /// Set by OnEnable to force one more full layout pass on the next LateUpdate.
        /// </summary>
        bool layoutPending;

        void Awake()
        {

            sheet = (RectTransform)transform;
            canvas = GetComponentInParent<Canvas>();
            // A missing required reference logs a warning and disables the component before
            // anything is cached.
            if (!canvas || !header || !viewport || !content || !actionBar || !footer || cards == null || cards.Length == 0) { DisableLayout("Assign the Canvas, Header, Viewport, Content, Cards, Action Bar and Footer."); return; }

            // The root canvas owns the render mode, the target display and the scale factor used
            // for every conversion between pixels and canvas units.
            canvas = canvas.rootCanvas;
            Camera screenCamera = ScreenCamera;
            // The safe-area maths maps screen pixels onto the canvas, so world-space canvases and
            // canvases or cameras on other displays are refused.
            if (canvas.renderMode == RenderMode.WorldSpace || canvas.targetDisplay != 0 || (screenCamera && screenCamera.targetDisplay != 0)) { DisableLayout("Use a screen-space Canvas on the primary display."); return; }
            if (!viewport.TryGetComponent(out ScrollRect scroller) || scroller.content != content) { DisableLayout("Assign the ScrollRect on Viewport and set its Content to the layout's Content."); return; }
            // A saved index that is out of range, or that points at an empty slot, falls back to
            // the first assigned card. A result of -1 means no card is assigned.
            if (selectedCategory >= cards.Length || !cards[selectedCategory]) selectedCategory = Array.FindIndex(cards, card => card);
            if (selectedCategory < 0) { DisableLayout("Assign at least one settings page or legacy card."); return; }
            // In the modern hierarchy, where the action bar or the footer sits outside content,
            // navigation is required. If unassigned, it is looked up as a direct child of the
            // sheet named CategoryNavigation.
            if (!navigation && (actionBar.parent != content || footer.parent != content)) { navigation = sheet.Find("CategoryNavigation") as RectTransform; if (!navigation) { DisableLayout("Assign category navigation, or use the legacy hierarchy with Action Bar and Footer under Content."); return; } }
            if (navigation) { navigationParent = navigation.parent; navigationSiblingIndex = navigation.GetSiblingIndex(); }

            scroll = scroller;
            // These optional children are found by name. Later code skips any of them that are
            // missing.
            closeButton = (RectTransform)header.Find("HeaderCloseButton");
            Transform heading = header.Find("Title");
            if (heading) heading.TryGetComponent(out title);
            resumeAction = actionBar.Find("CloseButton") as RectTransform;
            restartAction = actionBar.Find("RestartButton") as RectTransform;
            quitAction = actionBar.Find("QuitButton") as RectTransform;
            // These arrays have the same length as actionBar's children at this moment. Index i in
            // each array describes the same action.
            actions = new RectTransform[actionBar.childCount];
            actionPositions = new Vector2[actions.Length];
            actionSizes = new Vector2[actions.Length];
            actionAnchorMins = new Vector2[actions.Length];
            actionAnchorMaxs = new Vector2[actions.Length];
            actionPivots = new Vector2[actions.Length];
            for (int i = 0; i < actions.Length; i++)
            {
                actions[i] = (RectTransform)actionBar.GetChild(i);
                // The authored action positions, sizes, anchors and pivots are stored so the legacy
                // desktop layout can restore them after a compact layout has moved them.
                actionPositions[i] = actions[i].anchoredPosition;
                actionSizes[i] = actions[i].sizeDelta;
                actionAnchorMins[i] = actions[i].anchorMin;
                actionAnchorMaxs[i] = actions[i].anchorMax;
                actionPivots[i] = actions[i].pivot;
            }
            // Inactive objects are included, so texts on hidden pages are cached as well.
            texts = content.GetComponentsInChildren<TMP_Text>(true);
            fontSizes = new float[texts.Length];
            for (int i = 0; i < texts.Length; i++) fontSizes[i] = texts[i].fontSize;
            dropdowns = content.GetComponentsInChildren<TMP_Dropdown>(true);
            // Only the name prefix Row_ marks a row. ApplyPageLayout further requires Label and
            // Value children.
            rows = Array.FindAll(content.GetComponentsInChildren<RectTransform>(true), r => r.name.StartsWith("Row_"));
            grids = content.GetComponentsInChildren<GridLayoutGroup>(true);
        }

        void DisableLayout(string reason)
        {

            Debug.LogWarning("RCCP settings layout: " + reason, this);
            enabled = false;
        }

        void OnEnable()
        {

            // scroll is assigned only after Awake's checks pass, so a component that Awake
            // disabled does nothing here.
            if (!canvas || !scroll) return;
            // This reapplies visibility and button styling for the remembered category before the
            // first layout pass.
            if (navigation) ApplyCategorySelection(selectedCategory);
            RefreshLayout(true);
            // The forced pass above runs now, and this flag forces one more full pass on the next
            // LateUpdate.
            layoutPending = true;
            // A normalized position of 1 is the top of the scroll content.
            scroll.verticalNormalizedPosition = 1f;
        }

        void LateUpdate()
        {

            // The pass is forced only once after OnEnable; after that it runs only when
            // RefreshLayout sees changed inputs.
            RefreshLayout(layoutPending);
            layoutPending = false;
            ClampDropdowns();
            // Page content can change height between layouts, for example when rows are toggled.
            // When the preferred height differs by more than half a unit from what content was
            // sized for, content is resized without a forced scroll reset.
            if (navigation && scroll && selectedCategory < cards.Length && cards[selectedCategory])
            {

                RectTransform currentCard = cards[selectedCategory];
                float pageHeight = LayoutUtility.GetPreferredHeight(currentCard);
                if (pageHeight > 0f && Mathf.Abs(content.sizeDelta.y - (pageTop + pageHeight)) > 0.5f) SetPageHeight(currentCard, pageHeight, false);
            }
        }

        /// <summary>
        /// Called by the category buttons. It does nothing while disabled, without navigation, or
        /// for an index with no card.
        /// </summary>
        public void SelectCategory(int index)
        {

            if (!enabled || !navigation || cards == null || index < 0 || index >= cards.Length || !cards[index]) return;
            ApplyCategorySelection(index);
            if (!scroll) return;

            // The forced layout recomputes pageTop for the new page. When the navigation sits
            // above the page inside content, the view scrolls to the page top. For example, with
            // content 1000 high, a viewport 400 high and pageTop 300, the scrollable range is 600
            // and the position becomes 1 - 300/600 = 0.5.
            RefreshLayout(true);
            float scrollableHeight = content.rect.height - viewport.rect.height;
            if (pageTop > 0f && scrollableHeight > 0f) scroll.verticalNormalizedPosition = 1f - Mathf.Clamp01(pageTop / scrollableHeight);
        }

        /// <summary>
        /// Shows only the chosen card and restyles every category button. The current selection is
        /// read first so keyboard or gamepad focus can be moved if it sat on a page that is now
        /// hidden.
        /// </summary>
        void ApplyCategorySelection(int index)
        {

            EventSystem eventSystem = EventSystem.current;
            GameObject selectedControl = eventSystem ? eventSystem.currentSelectedGameObject : null;
            // Only a selection inside content can be hidden by switching pages, so only then is
            // focus moved later.
            bool pageHadSelection = selectedControl && content && selectedControl.transform.IsChildOf(content);
            selectedCategory = index;
            for (int i = 0; i < cards.Length; i++)
            {

                // Cards and buttons are matched by index. A missing button, or a button index
                // beyond the cards, gets no styling.
                if (cards[i]) cards[i].gameObject.SetActive(i == index);
                if (categoryButtons == null || i >= categoryButtons.Length || !categoryButtons[i]) continue;
                bool selected = i == index;
                TMP_Text buttonLabel = categoryButtons[i].GetComponentInChildren<TMP_Text>(true);
                if (buttonLabel)
                {

                    buttonLabel.fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
                    // Selected labels are bold and warm-tinted; all other labels are normal weight
                    // and grey.
                    buttonLabel.color = selected ? new Color32(0xFF, 0xB5, 0x63, 0xFF) : new Color32(0xC3, 0xC8, 0xCD, 0xFF);
                }
                Transform selectionBand = categoryButtons[i].transform.Find("Selection");
                if (selectionBand)
                {

                    // The band is tinted with the accent at 14% alpha and shown only on the
                    // selected button.
                    if (selectionBand.TryGetComponent(out Image band)) band.color = new Color(accentColor.r, accentColor.g, accentColor.b, 0.14f);
                    selectionBand.gameObject.SetActive(selected);
                }
                Transform iconTransform = categoryButtons[i].transform.Find("Icon");
                if (iconTransform && iconTransform.TryGetComponent(out Image icon)) icon.color = selected ? accentColor : new Color(0.64f, 0.69f, 0.75f, 1f);
            }
            // Focus is moved only when the event system still holds the same object, is not
            // already changing the selection, and that object is gone or inactive. The chosen
            // category button is preferred, then the first navigable control on the new card,
            // otherwise the selection is cleared.
            if (pageHadSelection && eventSystem && !eventSystem.alreadySelecting && eventSystem.currentSelectedGameObject == selectedControl
                && (!selectedControl || !selectedControl.activeInHierarchy))
            {

                Selectable firstAvailable = categoryButtons != null && index < categoryButtons.Length ? categoryButtons[index] : null;
                if (!CanNavigate(firstAvailable))
                {

                    firstAvailable = null;
                    foreach (Selectable control in cards[index].GetComponentsInChildren<Selectable>()) { if (CanNavigate(control)) { firstAvailable = control; break; } }
                }
                eventSystem.SetSelectedGameObject(firstAvailable ? firstAvailable.gameObject : null);
            }
        }

        /// <summary>
        /// A control can take focus only when it exists, is active and interactable, and has a
        /// navigation mode other than None.
        /// </summary>
        static bool CanNavigate(Selectable control)
        {

            return control && control.IsActive() && control.IsInteractable() && control.navigation.mode != Navigation.Mode.None;
        }

        /// <summary>
        /// Null for overlay canvases, for which RectTransformUtility takes a null camera and screen
        /// coordinates equal world coordinates.
        /// </summary>
        Camera ScreenCamera => canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;

        /// <summary>
        /// Gathers the screen size, the scale factor, the canvas pixel rect and the safe area, and
        /// calls ApplyLayout only when something changed or force is set.
        /// </summary>
        void RefreshLayout(bool force)
        {

            Vector2Int screen = new Vector2Int(Device.Screen.width, Device.Screen.height);
            float scale = canvas.scaleFactor;
            // A zero-sized screen or a non-positive scale skips the pass. The cached inputs are
            // left unchanged, so the next valid frame lays out.
            if (screen.x <= 0 || screen.y <= 0 || scale <= 0f) return;

            Rect screenRect = new Rect(0, 0, screen.x, screen.y);
            Camera screenCamera = ScreenCamera;
            // A camera canvas covers only its camera's pixel rect, so the safe area is clipped to
            // that rect as well as to the screen.
            Rect canvasRect = screenCamera ? screenCamera.pixelRect : screenRect;
            Rect safe = Device.Screen.safeArea;
            // An empty reported safe area falls back to the whole screen.
            if (safe.width <= 0f || safe.height <= 0f) safe = screenRect;
            safe = Rect.MinMaxRect(Mathf.Max(0, Mathf.Max(safe.xMin, canvasRect.xMin)), Mathf.Max(0, Mathf.Max(safe.yMin, canvasRect.yMin)),
                Mathf.Min(screen.x, Mathf.Min(safe.xMax, canvasRect.xMax)), Mathf.Min(screen.y, Mathf.Min(safe.yMax, canvasRect.yMax)));
            if (safe.width <= 0f || safe.height <= 0f) return;
            float density = scale;
            // On desktop, one sheet unit equals the canvas scale factor in pixels. On mobile, the
            // short side is converted to dp (pixels divided by dpi/160), clamped to 480..800, and
            // the density is the number of pixels per clamped unit, never below 1. Example: a
            // 1080-pixel short side at 420 dpi gives 411 dp, clamped to 480, so the density is
            // 1080/480 = 2.25. An unknown dpi uses 480.
            if (Device.Application.isMobilePlatform)
            {

                float shortSide = Mathf.Min(safe.width, safe.height);
                float displayDensity = Device.Screen.dpi;
                float referenceWidth = displayDensity > 0f ? Mathf.Clamp(shortSide / (displayDensity / 160f), 480f, 800f) : 480f;
                density = Mathf.Max(1f, shortSide / referenceWidth);
            }
            // All five inputs must match for the pass to be skipped. The scale and the density are
            // compared approximately.
            if (!force && safe == lastSafeArea && canvasRect == lastCanvasArea && screen == lastScreen && Mathf.Approximately(lastScale, scale) && Mathf.Approximately(lastDensity, density)) return;

            lastSafeArea = safe;
            lastCanvasArea = canvasRect;
            lastScreen = screen;
            lastScale = scale;
            lastDensity = density;
            ApplyLayout(safe, density);
        }

        /// <summary>
        /// Lays out for a safe area given in pixels. The navigation branch hands off to
        /// ApplyCategoryLayout; the remainder is the legacy card grid.
        /// </summary>
        void ApplyLayout(Rect safe, float density)
        {

            // Safe areas smaller than 48 by 112 sheet units are ignored, leaving the previous
            // layout and appliedSafeArea in place.
            if (safe.width / density <= 48f || safe.height / density <= 112f) return;
            appliedSafeArea = safe;
            if (navigation)
            {

                ApplyCategoryLayout(safe, density);
                return;
            }
            phoneLandscape = false;
            // The layout is compact when the safe area is under 1600 by 900 in either density
            // units or canvas units. Otherwise it uses a fixed 1600 by 900 sheet at scale 1.
            bool compact = safe.width / density < 1600f || safe.height / density < 900f || safe.width / canvas.scaleFactor < 1600f || safe.height / canvas.scaleFactor < 900f;
            // In compact mode the sheet is scaled by density divided by scale factor, so one sheet
            // unit covers density pixels. Example: a 1280 by 720 desktop at scale factor 1 is
            // compact, which gives a 1256 by 696 sheet.
            float effectiveScale = compact ? density / canvas.scaleFactor : 1f;
            float width = compact ? safe.width / density - 24f : 1600f;
            float height = compact ? safe.height / density - 24f : 900f;
            PlaceSheet(safe.center, width, height, effectiveScale);

            float railWidth = compact ? 12f : 32f;
            float headerHeight = compact ? 72f : 112f;
            Place(header, 0, 0, width, headerHeight);
            // The viewport sits below the header, with a rail margin on each side and 16 units
            // left free at the bottom.
            Place(viewport, railWidth, headerHeight, width - railWidth * 2f, height - headerHeight - 16f);
            if (closeButton) Place(closeButton, width - (compact ? 64f : 92f), compact ? 8f : 24f, 52f, 52f);
            if (title)
            {

                title.fontSize = compact ? 32 : 48;
                title.rectTransform.anchoredPosition = compact ? new Vector2(24f, -8f) : new Vector2(40f, -24f);
                title.rectTransform.sizeDelta = new Vector2(compact ? width - 100f : 350f, compact ? 52 : 56);
            }
            float contentWidth = width - railWidth * 2f;
            // Compact sheets use two card columns when the content width is at least 720,
            // otherwise one. The desktop layout always uses three. In the example above, a content
            // width of 1232 gives two cards 608 wide.
            int columns = compact ? (contentWidth >= 720f ? 2 : 1) : 3;
            float gap = compact ? 16f : 30f;
            float cardWidth = (contentWidth - gap * (columns - 1)) / columns;
            const float cardHeight = 604f;
            for (int i = 0; i < cards.Length; i++) if (cards[i]) Place(cards[i], (i % columns) * (cardWidth + gap), (i / columns) * (cardHeight + gap), cardWidth, cardHeight);
            // In compact mode the action bar follows the last card row. On desktop it sits at a
            // fixed 644, just below one row of 604-high cards.
            float actionTop = compact ? Mathf.CeilToInt(cards.Length / (float)columns) * (cardHeight + gap) : 644f;
            float actionHeight = 54f;
            if (compact)
            {

                int actionColumns = contentWidth >= 480f ? 3 : 2;
                float actionWidth = (contentWidth - 12f * (actionColumns - 1)) / actionColumns;
                // The actions form a grid with a row pitch of 66 (54-high buttons plus a gap of
                // 12). Example: five actions in three columns make two rows, so the bar is 2*66 -
                // 12 = 120 high.
                actionHeight = Mathf.CeilToInt(actions.Length / (float)actionColumns) * 66f - 12f;
                for (int i = 0; i < actions.Length; i++) Place(actions[i], (i % actionColumns) * (actionWidth + 12f), (i / actionColumns) * 66f, actionWidth, 54f);
            }
            else
            {

                // On desktop the snapshot taken in Awake is restored, undoing any compact grid
                // placement from an earlier pass.
                for (int i = 0; i < actions.Length; i++) { actions[i].anchorMin = actionAnchorMins[i]; actions[i].anchorMax = actionAnchorMaxs[i]; actions[i].pivot = actionPivots[i]; actions[i].anchoredPosition = actionPositions[i]; actions[i].sizeDelta = actionSizes[i]; }
            }
            Place(actionBar, 0, actionTop, contentWidth, actionHeight);
            float footerY = compact ? actionTop + actionHeight + 24f : 728f;
            Place(footer, 8, footerY, contentWidth - 16, 44f);
            content.sizeDelta = new Vector2(0, footerY + 44f);
            // Compact text auto-sizes between 16 and 22, or its authored size when smaller.
            // Desktop text returns to its authored size with auto-sizing off.
            for (int i = 0; i < texts.Length; i++)
            {

                texts[i].enableAutoSizing = compact;
                texts[i].fontSizeMin = Mathf.Min(16f, fontSizes[i]);
                texts[i].fontSizeMax = compact ? Mathf.Min(22f, fontSizes[i]) : fontSizes[i];
                texts[i].fontSize = texts[i].fontSizeMax;
            }
            // Dropdown lists get the sheet height minus 96, kept within 100..250, and any open
            // list is closed so it is rebuilt at the new size.
            SizeDropdownTemplates(compact ? Mathf.Clamp(height - 96f, 100f, 250f) : 250f, true);
            // Only compact sheets can scroll, because the desktop layout fits its fixed 1600 by
            // 900 content.
            scroll.vertical = compact;
            scroll.StopMovement();
            scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Sets the scale and the size, and moves the sheet so its centre sits on the safe-area
        /// centre. The offset is converted from pixels to canvas units and is measured from the
        /// canvas-rect centre, so it expects the sheet's anchors and pivot at that centre; nothing
        /// in this method sets them.
        /// </summary>
        void PlaceSheet(Vector2 center, float width, float height, float scale)
        {

            sheet.localScale = Vector3.one * scale;
            sheet.sizeDelta = new Vector2(width, height);
            sheet.anchoredPosition = (center - lastCanvasArea.center) / canvas.scaleFactor;
        }

        /// <summary>
        /// Chooses among a desktop sheet, a compact sheet with a side rail, a stacked layout
        /// (navigation above the page), phone controls (stacked navigation inside the scroll
        /// content) and phone landscape (full-height rail). It then places the header, navigation,
        /// viewport, pages and actions in that order, because later steps read heights produced by
        /// earlier ones.
        /// </summary>
        void ApplyCategoryLayout(Rect safe, float density)
        {

            // Example: a 2400 by 1080 safe area at density 2.25 keeps 2.25, since 2400/320 and
            // 1080/360 are both larger. That gives a sheet 1066.7 wide and 480 high.
            density = Mathf.Min(density, Mathf.Min(safe.width / MinimumCompactSafeWidth, safe.height / MinimumCompactSafeHeight));
            float safeWidth = safe.width / density, safeHeight = safe.height / density;
            bool portrait = safe.height > safe.width;
            // Below 1248 by 808 in either density units or canvas units, the sheet shrinks to the
            // safe area and scales by density.
            bool compact = safeWidth < 1248f || safeHeight < 808f || safe.width / canvas.scaleFactor < 1248f || safe.height / canvas.scaleFactor < 808f;
            int categoryCount = categoryButtons != null ? categoryButtons.Length : 0;
            int shortcutCount = shortcuts ? shortcuts.childCount : 0;
            bool wasPhoneLandscape = phoneLandscape;
            // Only compact landscape safe areas at most 560 units high can use the phone rail.
            bool phoneCandidate = compact && safeWidth > safeHeight && safeHeight <= 560f;
            // The rail's estimated height: 42 plus 48 per category plus 52 per row of three
            // shortcuts. Example: five categories and two shortcuts give 42 + 240 + 52 = 334.
            float phoneRows = PhoneNavigationTop + categoryCount * 48f + Mathf.Ceil(shortcutCount / 3f) * 52f;
            float phoneActions = GetPhoneActionsHeight();
            // The rail is used only if it also fits the actions and a bottom margin. With the 334
            // above and resume, restart and quit actions (100 high), 334 + 100 + 12 + 8 = 454 fits
            // a 480-unit sheet, so phone landscape applies. Otherwise a phone-sized sheet falls
            // back to phone controls.
            phoneLandscape = phoneCandidate && safeHeight >= phoneRows + phoneActions + PhoneActionsBottom + 8f;
            bool phoneControls = phoneCandidate && !phoneLandscape;
            float effectiveScale = compact ? density / canvas.scaleFactor : 1f;
            // Phone landscape fills the whole safe area. Compact sheets keep a 12-unit margin on
            // each side and are capped at 1200 wide and 960 (portrait) or 760 (landscape) high.
            float width = phoneLandscape ? safeWidth : compact ? Mathf.Min(1200f, safeWidth - 24f) : 1200f;
            float height = phoneLandscape ? safeHeight : compact ? Mathf.Min(portrait ? 960f : 760f, safeHeight - 24f) : 760f;
            float navigationWidth = phoneLandscape ? 240 : 280;

            // A compact side-rail layout switches to stacked when the sheet is narrower than 760,
            // or when 180 units of header and footer plus the measured rail do not fit. The rail
            // height is 32, plus 8 between categories, plus 64 per shortcut, plus each category
            // button's wrapped height at a label width of 204.
            bool vertical = phoneControls;
            if (compact && !phoneLandscape && !vertical)
            {

                float height280 = 32 + Mathf.Max(0, categoryCount - 1) * 8 + shortcutCount * 64;
                for (int i = 0; i < categoryCount; i++)
                {

                    TMP_Text candidate = categoryButtons[i] ? categoryButtons[i].GetComponentInChildren<TMP_Text>(true) : null;
                    if (candidate) SetTypography(candidate, 20f, i == selectedCategory ? FontStyles.Bold : FontStyles.Normal);
                    height280 += GetNavigationButtonHeight(candidate, navigationWidth - 76f);
                }
                vertical = width < 760f || height < 180f + height280;
            }
            PlaceSheet(safe.center, width, height, effectiveScale);

            // Narrow sheets that are not in phone landscape stack the footer text below full-width
            // actions.
            bool phoneLayout = !phoneLandscape && width < 760f;
            // Phone landscape drops the header and footer strips entirely. Compact side-rail
            // sheets get a taller header than stacked or desktop ones.
            float headerHeight = phoneLandscape ? 0f : compact && !vertical ? 88 : 76, footerHeight = phoneLandscape ? 0f : phoneLayout ? 148f : compact ? 92 : 84;
            Place(header, 0, 0, width, headerHeight);
            if (header.Find("HeaderRule") is Transform headerRule) headerRule.gameObject.SetActive(!phoneLandscape);
            if (closeButton)
            {

                Place(closeButton, width - 68f, phoneLandscape ? 4 : 16, 44f, 44f);
                TMP_Text close = closeButton.GetComponentInChildren<TMP_Text>(true);
                if (close) SetTypography(close, 24f, FontStyles.Bold);
            }
            if (title)
            {

                RectTransform rect = title.rectTransform;
                // Without a header in phone landscape, the title moves to the top of the
                // navigation rail. It is reparented back to the header when leaving that mode.
                Transform titleParent = phoneLandscape ? navigation : header;
                if (rect.parent != titleParent) rect.SetParent(titleParent, false);
                Place(rect, phoneLandscape ? 12 : 24, phoneLandscape ? 4 : 0, phoneLandscape ? navigationWidth - 24f : width - 120f, phoneLandscape ? 32f : headerHeight);
                SetTypography(title, phoneLandscape ? 22 : 30, FontStyles.Bold | FontStyles.UpperCase);
                title.alignment = TextAlignmentOptions.MidlineLeft;
                title.color = accentColor;
            }
            // Stacked navigation spans the sheet less its margins; otherwise it is a rail 240 or
            // 280 wide.
            float bodyWidth = vertical ? width - 24f : navigationWidth;
            float navHeight = height - headerHeight - footerHeight;
            float contentHeight = ApplyNavigation(width, bodyWidth, categoryCount, shortcutCount, compact, vertical);
            if (vertical)
            {

                // A stacked navigation is as tall as its contents. If that leaves less than 100
                // units of page viewport, phone controls are turned on even for sheets that did
                // not start as phone candidates.
                navHeight = contentHeight;
                phoneControls |= height - headerHeight - footerHeight - navHeight - 12f < MinimumPageViewportHeight;
            }
            // Under phone controls the navigation becomes the first child of content, so it
            // scrolls above the page. Otherwise it returns to its authored parent and sibling
            // index.
            Transform phoneNavigationParent = phoneControls ? content : navigationParent;
            if (navigation.parent != phoneNavigationParent)
            {

                navigation.SetParent(phoneNavigationParent, false);
                navigation.SetSiblingIndex(phoneControls ? 0 : navigationSiblingIndex);
            }
            Place(navigation, phoneControls ? 0 : vertical ? 12 : 0, phoneControls ? 0f : headerHeight, bodyWidth, navHeight);
            // Under phone controls the page starts below the navigation inside content; in every
            // other mode it starts at the top of content.
            pageTop = phoneControls ? navHeight : 0f;

            // The viewport sits right of the rail, below a stacked navigation, or directly under
            // the header when the navigation scrolls inside content. In phone landscape it starts
            // 48 down, beside the title in the rail.
            float viewportX = vertical ? 12f : phoneLandscape ? bodyWidth : bodyWidth + 16;
            float viewportY = phoneLandscape ? 48f : headerHeight + (vertical ? navHeight - pageTop : 8);
            float viewportWidth = Mathf.Max(1, width - viewportX - (phoneLandscape ? 0 : vertical ? 12 : 24));
            Place(viewport, viewportX, viewportY, viewportWidth, Mathf.Max(1, height - viewportY - footerHeight - (phoneLandscape ? 0 : 12)));
            // Compact sheets use controls 48 high, others 44.
            ApplyPageLayout(viewportWidth, compact ? 48 : 44);
            ApplySessionActions(width, height, navigationWidth, footerHeight, phoneLayout, phoneActions);
            // Phone landscape lets dropdown lists use 60% of the sheet. Otherwise they get the
            // viewport height minus 20, kept within 100..280. Open lists are closed only when
            // phone landscape switches on or off.
            SizeDropdownTemplates(phoneLandscape ? height * 0.6f : Mathf.Clamp(viewport.rect.height - 20f, 100f, 280f), wasPhoneLandscape != phoneLandscape);
        }

        /// <summary>
        /// Lays out the category buttons and the shortcuts, and returns the y just below the last
        /// element. horizontal arranges the categories in rows of several columns without icons;
        /// otherwise there is one column with icons on the left.
        /// </summary>
        float ApplyNavigation(float width, float navWidth, int categoryCount, int shortcutCount, bool compact, bool horizontal)
        {

            // Rows hold 2, 3 or 5 categories for sheet widths under 420, under 920, and above,
            // never more than the category count. Example: a 700-wide sheet with a navigation
            // width of 676 gives three buttons of (676 - 16)/3 = 220.
            int horizontalColumns = horizontal ? Mathf.Max(1, Mathf.Min(categoryCount, width < 420f ? 2 : width < 920f ? 3 : 5)) : 1;
            float horizontalWidth = horizontal ? (navWidth - 8f * (horizontalColumns - 1)) / horizontalColumns : navWidth - 24f;
            float horizontalLeft = horizontal ? 8f : phoneLandscape ? 40 : 44;
            // The label inset leaves room for the 24-unit icon in the single column, and is 8 on
            // each side in rows.
            float labelWidth = Mathf.Max(1, horizontalWidth - (horizontal ? 16 : horizontalLeft + (phoneLandscape ? 4 : 8)));
            float categoryHeight = phoneLandscape ? PhoneCategoryHeight : horizontal ? 52f : 52f, rowGap = phoneLandscape ? PhoneNavigationGap : 8;
            float y = phoneLandscape ? PhoneNavigationTop : horizontal ? 0 : 12f;
            for (int start = 0; start < categoryCount; start += horizontalColumns)
            {

                float rowHeight = categoryHeight;
                int end = Mathf.Min(start + horizontalColumns, categoryCount);
                for (int i = start; i < end; i++)
                {

                    if (!categoryButtons[i]) continue;
                    TMP_Text label = categoryButtons[i].GetComponentInChildren<TMP_Text>(true);
                    if (label)
                    {

                        SetTypography(label, horizontal ? 18 : phoneLandscape ? 17 : 20, i == selectedCategory ? FontStyles.Bold : FontStyles.Normal);
                        label.alignment = TextAlignmentOptions.MidlineLeft;
                        if (phoneLandscape) label.textWrappingMode = TextWrappingModes.NoWrap;
                        // In compact non-phone layouts a row grows to its tallest wrapped label,
                        // so every button in the row shares one height.
                        if (compact && !phoneLandscape) rowHeight = Mathf.Max(rowHeight, GetNavigationButtonHeight(label, labelWidth));
                    }
                }
                for (int i = start; i < end; i++)
                {

                    if (!categoryButtons[i]) continue;
                    RectTransform button = (RectTransform)categoryButtons[i].transform;
                    Place(button, horizontal ? (i - start) * (horizontalWidth + 8f) : 12f, y, horizontalWidth, rowHeight);
                    TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                    if (label) Place(label.rectTransform, horizontalLeft, 0, labelWidth, rowHeight);
                    if (button.Find("Icon") is RectTransform icon)
                    {

                        icon.gameObject.SetActive(!horizontal);
                        if (!horizontal) Place(icon, 12f, (rowHeight - 24f) * 0.5f, 24f, 24f);
                    }
                }
                // rowGap is added after each row, so y ends one gap below the last row.
                y += rowHeight + rowGap;
            }
            if (!shortcuts || shortcutCount == 0) return y;

            // The trailing gap is removed and a larger separation is added before the shortcuts.
            float shortcutsTop = y - rowGap + (phoneLandscape ? 8 : compact ? 20 : 20);
            int columns = phoneLandscape ? PhoneShortcutColumns : horizontal ? Mathf.Min(shortcutCount, width < 420f ? 2 : 3) : 1;
            float shortcutGap = phoneLandscape ? 4 : 8, buttonHeight = phoneLandscape ? PhoneShortcutHeight : compact ? 56f : 48f;
            float containerWidth = navWidth - (horizontal ? 0 : phoneLandscape ? 8 : 24);
            float buttonWidth = (containerWidth - shortcutGap * (columns - 1)) / columns;
            // Rows times pitch, less the final gap. Example: two shortcuts in three phone columns
            // make one row of 48.
            float shortcutsHeight = Mathf.Ceil(shortcutCount / (float)columns) * (buttonHeight + shortcutGap) - shortcutGap;
            float shortcutsX = horizontal ? 0 : phoneLandscape ? 4 : 12;
            Place(shortcuts, shortcutsX, shortcutsTop, containerWidth, shortcutsHeight);
            // An optional ShortcutsDivider beside the shortcuts is drawn as a one-unit line just
            // above them.
            if (shortcuts.parent?.Find("ShortcutsDivider") is RectTransform divider) Place(divider, shortcutsX, shortcutsTop - (phoneLandscape ? 4 : 10), containerWidth, 1);
            for (int i = 0; i < shortcutCount; i++)
            {

                RectTransform button = shortcuts.GetChild(i) as RectTransform;
                if (!button) continue;
                Place(button, (i % columns) * (buttonWidth + shortcutGap), (i / columns) * (buttonHeight + shortcutGap), buttonWidth, buttonHeight);
                RectTransform icon = button.Find("Icon") as RectTransform;
                if (icon)
                {

                    icon.gameObject.SetActive(!horizontal);
                    // Phone shortcuts show a 20-unit icon centred at the top, with the label
                    // filling the space below.
                    if (phoneLandscape) Place(icon, (buttonWidth - 20f) * 0.5f, 5, 20, 20);
                    else if (!horizontal) Place(icon, 12f, (buttonHeight - 24f) * 0.5f, 24f, 24f);
                }
                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                if (label)
                {

                    SetTypography(label, phoneLandscape ? 13 : horizontal ? 18 : 20, FontStyles.Normal);
                    label.alignment = phoneLandscape ? TextAlignmentOptions.Center : TextAlignmentOptions.MidlineLeft;
                    if (phoneLandscape)
                    {

                        label.textWrappingMode = TextWrappingModes.NoWrap;
                        label.enableAutoSizing = true;
                        label.fontSizeMin = 10; label.fontSizeMax = 13;
                        // The label is pushed down 25 only when an icon exists.
                        float textInset = (bool)icon ? 25 : 0;
                        Place(label.rectTransform, 0, textInset, buttonWidth, buttonHeight - textInset);
                    }
                    else Place(label.rectTransform, horizontal ? 8 : 44, 0, Mathf.Max(1, buttonWidth - (horizontal ? 16 : 52)), buttonHeight);
                }
            }
            // Stacked navigation adds 16 below the shortcuts. The function returns earlier, at the
            // category rows, when there are no shortcuts.
            return shortcutsTop + shortcutsHeight + (horizontal ? 16 : 0);
        }

        /// <summary>
        /// Wrapped text height at the given width plus 12, rounded up and never below 52. A missing
        /// label counts as 52.
        /// </summary>
        static float GetNavigationButtonHeight(TMP_Text label, float width)
        {

            return label ? Mathf.Max(52, Mathf.Ceil(label.GetPreferredValues(label.text, width, float.PositiveInfinity).y + 12f)) : 52;
        }

        /// <summary>
        /// Height of the phone rail's action block: a 48-high resume action, then two secondary
        /// actions per row at a pitch of 52. Example: resume, restart and quit give 48 + 52 = 100.
        /// Without resume, two actions give 52 - 8 = 44, because there is no gap above the first
        /// row.
        /// </summary>
        float GetPhoneActionsHeight()
        {

            int loadedActions = actions.Length - (resumeAction ? 1 : 0);
            int secondaryRows = (loadedActions + 1) / 2;
            return (resumeAction ? PhoneResumeHeight : 0) + secondaryRows * 52f - (!resumeAction && secondaryRows > 0 ? PhoneActionGap : 0);
        }

        /// <summary>
        /// Places the footer rule, the action bar, each action and the footer text. Phone landscape
        /// stacks the actions at the bottom of the rail and hides the footer. Other modes put the
        /// actions either at the right of the footer strip or full width on top of it.
        /// </summary>
        void ApplySessionActions(float width, float height, float railWidth, float footerHeight, bool stackedFooter, float phoneActionsHeight)
        {

            float footerY = height - footerHeight;
            if (sheet.Find("FooterRule") is RectTransform footerRule)
            {

                footerRule.gameObject.SetActive(!phoneLandscape);
                if (!phoneLandscape) Place(footerRule, 24f, footerY, width - 48f, 1);
            }
            // The footer stays hidden in phone landscape until a later pass leaves that mode.
            footer.gameObject.SetActive(!phoneLandscape);
            float actionsWidth = stackedFooter ? width - 24f : 396f;
            if (phoneLandscape)
            {

                // In the rail, the actions span the rail width less 12 on each side.
                actionsWidth = railWidth - 24f;
                Place(actionBar, 12f, height - phoneActionsHeight - PhoneActionsBottom, actionsWidth, phoneActionsHeight);
                if (resumeAction) Place(resumeAction, 0, 0, actionsWidth, PhoneResumeHeight);
                int slot = 0;
                // Fills two-column slots in call order: restart first, then quit, then any other
                // children. The shared slot counter decides each column and row.
                void PlaceSecondary(RectTransform action)
                {

                    float actionSpacing = PhoneActionGap;
                    float secondaryWidth = (actionsWidth - actionSpacing) * 0.5f;
                    float secondaryTop = resumeAction ? PhoneResumeHeight + actionSpacing : 0;
                    Place(action, (slot % 2) * (secondaryWidth + actionSpacing), secondaryTop + (slot / 2) * (PhoneActionHeight + actionSpacing), secondaryWidth, PhoneActionHeight);
                    slot++;
                }
                if (restartAction) PlaceSecondary(restartAction);
                if (quitAction) PlaceSecondary(quitAction);
                foreach (RectTransform action in actions) if (action && action != resumeAction && action != restartAction && action != quitAction) PlaceSecondary(action);
            }
            else Place(actionBar, stackedFooter ? 12f : width - actionsWidth - 24f, footerY + (stackedFooter ? 12f : (footerHeight - 48) * 0.5f), actionsWidth, 48);
            for (int i = 0; i < actions.Length; i++)
            {

                if (!actions[i]) continue;
                if (!phoneLandscape)
                {

                    // Actions share the bar equally, with 12 between them. Example: a 396-wide bar
                    // with three actions gives buttons (396 - 24)/3 = 124 wide.
                    float actionWidth = (actionsWidth - 12f * (actions.Length - 1)) / actions.Length;
                    Place(actions[i], i * (actionWidth + 12f), 0, actionWidth, 48);
                }
                TMP_Text label = actions[i].GetComponentInChildren<TMP_Text>(true);
                bool phoneSecondaryAction = phoneLandscape && actions[i] != resumeAction;
                if (label) SetTypography(label, phoneSecondaryAction ? 17 : 20, FontStyles.Bold);
            }

            if (phoneLandscape) return;

            // Stacked footers put the text 72 below the footer top, under the actions. Otherwise
            // the text fills the strip to the left of the action bar.
            Place(footer, 24f, footerY + (stackedFooter ? 72 : 12), stackedFooter ? width - 48f : width - actionsWidth - 72f, footerHeight - (stackedFooter ? 80 : 24));
            TMP_Text footerText = footer.GetComponent<TMP_Text>();
            if (footerText)
            {

                SetTypography(footerText, 14f, FontStyles.Normal);
                footerText.alignment = TextAlignmentOptions.MidlineLeft;
                footerText.color = new Color(0.62f, 0.68f, 0.74f, 1);
                footerText.lineSpacing = 2f;
            }
        }

        /// <summary>
        /// Restyles every page for the viewport width and the control height: text sizes, Row_
        /// label and value columns, grids, section headers and page padding. It then sizes the
        /// current page and the scroll content. bodyWidth receives the viewport width, so rowWidth
        /// is the viewport less the page padding on both sides.
        /// </summary>
        void ApplyPageLayout(float bodyWidth, float controlHeight)
        {

            int pagePadding = phoneLandscape ? 24 : 20;
            float rowWidth = Mathf.Max(1, bodyWidth - pagePadding * 2);
            foreach (TMP_Text text in texts)
            {

                if (text.name == "Heading") continue;
                // Labels inside a button whose grandparent is named Value get a smaller body size
                // than other text.
                bool needsControlLabel = text.GetComponentInParent<Button>(true) && text.transform.parent && text.transform.parent.parent && text.transform.parent.parent.name == "Value";
                // A text with a ReadoutBackground sibling is a readout: 19, bold, with 10-unit
                // side margins.
                bool readout = text.transform.parent && text.transform.parent.Find("ReadoutBackground");
                float bodySize = needsControlLabel ? (phoneLandscape ? 17 : 19) : (phoneLandscape ? 19 : 21);
                SetTypography(text, readout ? 19f : bodySize, readout ? FontStyles.Bold : FontStyles.Normal);
                if (readout) text.margin = new Vector4(10, 0, 10, 0);
                // These helper texts share a small, muted style. A hint's LayoutElement is sized
                // to its wrapped height at the row width plus 8, so layout groups reserve its full
                // height.
                if (text.name == "Description" || text.name == "Hint" || text.name == "Availability" || text.name == "ReplayStatus")
                {

                    SetTypography(text, 14, FontStyles.Normal);
                    text.alignment = TextAlignmentOptions.MidlineLeft;
                    text.color = new Color(0.67f, 0.72f, 0.77f, 1);
                    if (text.name == "Hint" && text.TryGetComponent(out LayoutElement hintSize))
                        hintSize.preferredHeight = hintSize.minHeight = Mathf.Ceil(text.GetPreferredValues(text.text, rowWidth, float.PositiveInfinity).y + 8f);
                }
            }
            // Under 520 units the label sits above a full-width control. Otherwise they sit side
            // by side.
            bool compactControl = bodyWidth < 520f;
            bool desktopControlColumnSizing = !phoneLandscape && !Device.Application.isMobilePlatform;
            foreach (RectTransform row in rows)
            {

                RectTransform label = row.Find("Label") as RectTransform, value = row.Find("Value") as RectTransform;
                if (!label || !value) continue;
                // Side by side, the label takes 38% of the row, kept within 220..280. Example: a
                // 700-wide row gives a label of 266, with the value starting at 290 and 410 wide.
                float labelWidth = compactControl ? rowWidth : Mathf.Clamp(rowWidth * 0.38f, 220f, 280f);
                float valueX = compactControl ? 0 : labelWidth + GridColumnGap;
                TMP_Text labelText = label.GetComponent<TMP_Text>();
                // Label height is its wrapped text height plus 4, at least 52.
                float labelHeight = labelText ? Mathf.Max(52, Mathf.Ceil(labelText.GetPreferredValues(labelText.text, labelWidth, float.PositiveInfinity).y + 4)) : 52;
                RCCP_UI_FeatureControl featureControl = row.GetComponent<RCCP_UI_FeatureControl>();
                float valueWidth = rowWidth - valueX;
                // On non-mobile, non-phone-landscape layouts, button controls for these feature
                // ids are capped at 248 wide instead of filling the value column.
                bool actionControl = desktopControlColumnSizing && featureControl && featureControl.control is Button &&
                    (featureControl.featureId == "damage-repair" || featureControl.featureId == "wheels-deflate" ||
                     featureControl.featureId == "wheels-inflate" || featureControl.featureId == "fuel-refill");
                if (actionControl) valueWidth = Mathf.Min(valueWidth, 248f);
                Place(label, 0, 0, labelWidth, labelHeight);
                if (labelText) labelText.alignment = TextAlignmentOptions.MidlineLeft;
                value.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, valueWidth);
                float controlContentHeight = controlHeight;
                // Children are first set to the control height and the group is rebuilt at once,
                // so each choice label has a real width for measuring wrapped text.
                if (value.TryGetComponent(out HorizontalLayoutGroup valueGroup))
                {

                    valueGroup.spacing = 12f;
                    for (int i = 0; i < value.childCount; i++) if (value.GetChild(i).TryGetComponent(out LayoutElement childSize)) childSize.preferredHeight = childSize.minHeight = controlHeight;
                    LayoutRebuilder.ForceRebuildLayoutImmediate(value);
                    value.GetComponentsInChildren(true, rowButtons);
                    foreach (Button choice in rowButtons)
                    {

                        Component choiceComponent = choice;
                        TMP_Text choiceLabel = choiceComponent.GetComponentInChildren<TMP_Text>(true);
                        LayoutElement choiceSize = choiceComponent.GetComponent<LayoutElement>();
                        if (!choiceLabel || !choiceSize) continue;
                        // A label without a measured width is skipped, leaving its button at the
                        // control height.
                        float labelWidthForPreferredHeight = choiceLabel.rectTransform.rect.width;
                        if (labelWidthForPreferredHeight <= 1f) continue;
                        float contentHeight = choiceLabel.GetPreferredValues(choiceLabel.text, labelWidthForPreferredHeight, float.PositiveInfinity).y;
                        // A choice grows only when its text is taller than the control, to that
                        // height plus 8. The tallest choice sets the height of the whole value
                        // area.
                        float requestedHeight = contentHeight > controlHeight ? Mathf.Ceil(contentHeight + 8f) : controlHeight;
                        choiceSize.preferredHeight = choiceSize.minHeight = requestedHeight;
                        controlContentHeight = Mathf.Max(controlContentHeight, requestedHeight);
                    }
                    rowButtons.Clear();
                }
                LayoutElement rowSize = row.GetComponent<LayoutElement>();
                // Stacked rows are label, 8 gap, then controls. Side-by-side rows take the taller
                // of label and controls, and the controls are centred vertically within them.
                float rowHeight = compactControl ? labelHeight + 8f + controlContentHeight : Mathf.Max(labelHeight, controlContentHeight);
                if (!compactControl) label.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rowHeight);
                Place(value, valueX, compactControl ? labelHeight + 8f : (rowHeight - controlContentHeight) * 0.5f, valueWidth, controlContentHeight);
                // The availability label is placed directly below the row's height, spanning the
                // full row width.
                if (featureControl && featureControl.availabilityLabel) Place(featureControl.availabilityLabel.rectTransform, 0f, rowHeight, rowWidth, 32f);
                if (featureControl && featureControl.valueLabel)
                {
                    if (featureControl.valueLabel.TryGetComponent(out LayoutElement readoutSize))
                    {

                        readoutSize.preferredWidth = readoutSize.minWidth = 132;
                        // Readouts are fixed at 132 wide. Next to a slider they do not stretch, so
                        // the slider, with a flexible width of 1, takes the remaining space.
                        readoutSize.flexibleWidth = featureControl.control is Slider ? 0 : 1;
                    }
                    if (!value.Find("ReadoutBackground")) featureControl.valueLabel.alignment = TextAlignmentOptions.MidlineRight;
                }
                if (featureControl && featureControl.control is Slider slider && slider.TryGetComponent(out LayoutElement sliderSize)) { sliderSize.minWidth = 48f; sliderSize.flexibleWidth = 1f; }
                if (rowSize)
                    rowSize.preferredHeight = rowSize.minHeight = rowHeight;
                if (featureControl) featureControl.RefreshRowHeight();
            }
            foreach (GridLayoutGroup grid in grids)
            {

                bool assists = grid.name == "Assists";
                // Ordinary grids use one column when compact and two otherwise. The Assists grid
                // starts at two, or three in phone landscape at 720 units or more, and
                // FitAssistsGrid may lower the column count and raise the cell height.
                int columns = compactControl && !assists ? 1 : 2;
                float cellHeight = controlHeight;
                if (assists) { grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; if (phoneLandscape && bodyWidth >= 720f) columns = 3; FitAssistsGrid(grid.transform, rowWidth, ref columns, ref cellHeight); }
                grid.constraintCount = columns;
                grid.spacing = new Vector2(GridColumnGap, GridRowGap);
                // Cells split the row width evenly after the column gaps.
                grid.cellSize = new Vector2(Mathf.Max(1, (rowWidth - (columns - 1) * GridColumnGap) / columns), cellHeight);
                if (grid.TryGetComponent(out LayoutElement gridSize))
                {

                    // The grid's LayoutElement reserves rows times (cell + 8) less one gap, so the
                    // page layout knows its height.
                    float gridRows = Mathf.Ceil(grid.transform.childCount / (float)columns);
                    gridSize.preferredHeight = gridSize.minHeight = Mathf.Max(0, gridRows * (cellHeight + GridRowGap) - GridRowGap);
                }
            }
            foreach (RectTransform page in cards)
            {

                if (!page) continue;
                // Page headings are hidden, because the category navigation already names the
                // page.
                if (page.Find("Heading")) page.Find("Heading").gameObject.SetActive(false);
                if (page.TryGetComponent(out VerticalLayoutGroup pageLayout))
                {

                    pageLayout.padding.left = pageLayout.padding.right = pagePadding;
                    pageLayout.padding.top = phoneLandscape ? 14 : 12;
                    pageLayout.padding.bottom = phoneLandscape ? 14 : 16;
                    pageLayout.spacing = phoneLandscape ? 3 : 8;
                }
                bool firstVisibleSection = true;
                foreach (Transform child in page)
                {

                    if (!child.name.StartsWith("Section_", System.StringComparison.Ordinal)) continue;
                    // The first visible section gets no top gap. Phone landscape uses no gaps at
                    // all and shorter labels.
                    float sectionGap = phoneLandscape || firstVisibleSection ? 0 : 8, sectionLabelHeight = phoneLandscape ? 22 : 36;
                    if (child.TryGetComponent(out LayoutElement sectionSize))
                        sectionSize.preferredHeight = sectionSize.minHeight = sectionGap + sectionLabelHeight + (phoneLandscape ? 1 : 4);
                    RectTransform band = child.Find("Band") as RectTransform;
                    float labelX = 0;
                    if (child.Find("Label") is Transform label && label.TryGetComponent(out TMP_Text section))
                    {

                        section.alignment = TextAlignmentOptions.MidlineLeft;
                        if (band)
                        {

                            SetTypography(section, phoneLandscape ? 14 : 17, FontStyles.Bold | FontStyles.UpperCase);
                            section.color = accentColor;
                            float textHeight = phoneLandscape ? 32 : 40;
                            Place(section.rectTransform, 0, sectionGap + (sectionLabelHeight - textHeight) * 0.5f, rowWidth, textHeight);
                            float preferredTitleWidth = section.GetPreferredValues(float.PositiveInfinity, float.PositiveInfinity).x;
                            // With a Band, the accent label is measured on one line and the band
                            // starts 12 after its text, capped at the row width.
                            labelX = Mathf.Min(rowWidth, Mathf.Ceil(preferredTitleWidth) + 12f);
                        }
                        else
                        {

                            SetTypography(section, phoneLandscape ? 13 : 14, FontStyles.Bold | FontStyles.UpperCase);
                            section.characterSpacing = 14;
                            section.color = new Color32(0x8D, 0x94, 0x9B, 0xFF);
                            Place(section.rectTransform, 0, sectionGap, rowWidth, sectionLabelHeight);
                        }
                    }
                    // The band is a one-unit line through the middle of the label strip, spanning
                    // the rest of the row.
                    if (band) Place(band, labelX, sectionGap + (sectionLabelHeight - 1f) * 0.5f, rowWidth - labelX, 1);
                    if (child.Find("Rule") is RectTransform rule)
                    {

                        rule.gameObject.SetActive(true);
                        Place(rule, 0, sectionGap + sectionLabelHeight, rowWidth, 1);
                    }
                    // Only an active section clears the first-section flag, so inactive leading
                    // sections do not add a gap to the first visible one.
                    if (child.gameObject.activeSelf) firstVisibleSection = false;
                }
            }

            // The current page is placed at pageTop with zero height. Its description is sized to
            // its wrapped text, and an immediate rebuild yields the preferred height used for
            // content.
            RectTransform currentPage = cards[selectedCategory];
            if (!currentPage) return;
            Place(currentPage, 0, pageTop, bodyWidth, 0);
            Transform descriptionTransform = currentPage.Find("Description");
            if (descriptionTransform && descriptionTransform.TryGetComponent(out TMP_Text pageDescription) && descriptionTransform.TryGetComponent(out LayoutElement descriptionSize))
                descriptionSize.preferredHeight = descriptionSize.minHeight = Mathf.Ceil(pageDescription.GetPreferredValues(pageDescription.text, rowWidth, float.PositiveInfinity).y + 8f);
            LayoutRebuilder.ForceRebuildLayoutImmediate(currentPage);
            SetPageHeight(currentPage, LayoutUtility.GetPreferredHeight(currentPage), true);
        }

        /// <summary>
        /// Finds the widest cell any Assists label needs to stay on one line, using label width =
        /// cell width × anchor span + sizeDelta.x solved for the cell width. It uses the most
        /// columns that fit, up to the caller's count. If the labels still cannot fit, or any label
        /// has no anchor span, cellHeight grows to the tallest wrapped label plus 4.
        /// </summary>
        static void FitAssistsGrid(Transform grid, float rowWidth, ref int columns, ref float cellHeight)
        {

            float naturalWidth = 0;
            bool stretchedLabel = false;
            foreach (Transform control in grid)
            {

                Transform labelTransform = control.Find("Label");
                if (!labelTransform || !labelTransform.TryGetComponent(out TMP_Text label)) continue;
                RectTransform rect = label.rectTransform;
                float anchoredWidth = rect.anchorMax.x - rect.anchorMin.x;
                // A label with no horizontal anchor span has a width independent of the cell. It
                // sets stretchedLabel and is left out of naturalWidth.
                if (anchoredWidth <= 0f) { stretchedLabel = true; continue; }
                float preferredWidth = label.GetPreferredValues(label.text, float.PositiveInfinity, float.PositiveInfinity).x;
                naturalWidth = Mathf.Max(naturalWidth, (Mathf.Ceil(preferredWidth) + 4f - rect.sizeDelta.x) / anchoredWidth);
            }
            // Example: a 600-wide row whose widest label needs 250 gives floor(624/274) = 2
            // columns. When no label is measured, naturalWidth stays 0 and the caller's count is
            // kept.
            columns = Mathf.Clamp(Mathf.FloorToInt((rowWidth + GridColumnGap) / (naturalWidth + GridColumnGap)), 1, columns);
            float availableCellWidth = Mathf.Max(1, (rowWidth - (columns - 1) * GridColumnGap) / columns);
            // When every label fits in its cell and every label has an anchor span, the given cell
            // height is kept.
            if (availableCellWidth >= naturalWidth && !stretchedLabel) return;

            foreach (Transform control in grid)
            {

                Transform labelTransform = control.Find("Label");
                if (!labelTransform || !labelTransform.TryGetComponent(out TMP_Text label)) continue;
                RectTransform rect = label.rectTransform;
                // Each label's width at the chosen cell width, never below 1, is used to measure
                // its wrapped height.
                float labelWidth = Mathf.Max(1, availableCellWidth * (rect.anchorMax.x - rect.anchorMin.x) + rect.sizeDelta.x);
                float preferredHeight = label.GetPreferredValues(label.text, labelWidth, float.PositiveInfinity).y;
                if (preferredHeight > cellHeight) cellHeight = Mathf.Ceil(preferredHeight + 4f);
            }

        }

        /// <summary>
        /// Sets the page height and makes content exactly pageTop plus that height. Scrolling is on
        /// only while content is taller than the viewport.
        /// </summary>
        void SetPageHeight(RectTransform page, float height, bool resetScroll)
        {

            page.sizeDelta = new Vector2(page.sizeDelta.x, height);
            float requiredHeight = pageTop + height;
            content.sizeDelta = new Vector2(0, requiredHeight);
            bool overflow = requiredHeight > viewport.rect.height;
            // The scroll returns to the top on request, and also when scrolling was on and the
            // content no longer overflows, so no stale offset remains.
            if (resetScroll || (scroll.vertical && !overflow)) { scroll.StopMovement(); scroll.verticalNormalizedPosition = 1f; }
            scroll.vertical = overflow;
        }

        /// <summary>
        /// Sets every dropdown template to the given height and its item to 48. The template's
        /// direct item parent is raised to at least 48, so one item always shows.
        /// </summary>
        void SizeDropdownTemplates(float height, bool closeExpanded)
        {

            foreach (TMP_Dropdown dropdown in dropdowns)
            {

                if (!dropdown) continue;
                // Closing open lists makes the next opening build from the resized template.
                if (closeExpanded && dropdown.IsExpanded) dropdown.Hide();
                if (!dropdown.template) continue;
                dropdown.template.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                Toggle item = dropdown.template.GetComponentInChildren<Toggle>(true);
                if (item)
                {

                    RectTransform itemRect = (RectTransform)item.transform;
                    if (itemRect.parent is RectTransform viewport && viewport.rect.height < 48f) viewport.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 48f);
                    itemRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 48f);
                }
            }
        }

        /// <summary>
        /// Resets a text to a fixed size and style: auto-sizing, spacing and margins are cleared,
        /// wrapping is on and overflow is allowed. Callers set alignment, colour or auto-size
        /// limits afterwards, because this call would overwrite them.
        /// </summary>
        static void SetTypography(TMP_Text text, float size, FontStyles style)
        {

            text.textStyle = TMP_Style.NormalStyle;
            text.enableAutoSizing = false;
            text.fontSizeMax = text.fontSize = text.fontSizeMin = size;
            text.fontStyle = style;
            text.characterSpacing = 0;
            text.wordSpacing = 0;
            text.lineSpacing = 0;
            text.margin = Vector4.zero;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
        }

        /// <summary>
        /// Runs every LateUpdate for expanded dropdowns. It finds each one's Dropdown List child
        /// and moves it so it stays visible.
        /// </summary>
        void ClampDropdowns()
        {

            foreach (TMP_Dropdown dropdown in dropdowns)
            {

                if (!dropdown || !dropdown.IsExpanded || !(dropdown.transform.Find("Dropdown List") is RectTransform popup)) continue;
                Camera screenCamera = ScreenCamera;

                // In phone landscape the list is at most 560 wide, or the sheet width less 32, and
                // at most 60% of the sheet height. It is moved so the centre of its bottom edge
                // (rect yMin) lands on the centre of the sheet's bottom edge.
                if (phoneLandscape)
                {

                    Rect sheetRect = sheet.rect;
                    float popupWidth = Mathf.Min(560f, sheetRect.width - 32f), popupHeight = Mathf.Min(popup.rect.height, sheetRect.height * 0.6f);
                    if (!Mathf.Approximately(popup.rect.width, popupWidth)) popup.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, popupWidth);
                    if (!Mathf.Approximately(popup.rect.height, popupHeight)) popup.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, popupHeight);
                    Rect localPopupRect = popup.rect;
                    Vector3 sheetSwipeCenter = sheet.TransformPoint(sheetRect.center.x, sheetRect.yMin, 0);
                    Vector3 popupTopCenter = popup.TransformPoint(localPopupRect.center.x, localPopupRect.yMin, 0);
                    popup.position += sheetSwipeCenter - popupTopCenter;
                    continue;
                }

                // Corners 0 and 2 are the bottom-left and top-right in world space. They are
                // converted to screen pixels and compared with appliedSafeArea on each axis
                // separately.
                popup.GetWorldCorners(popupCorners);
                Vector2 popupMinimum = RectTransformUtility.WorldToScreenPoint(screenCamera, popupCorners[0]);
                Vector2 popupMaximum = RectTransformUtility.WorldToScreenPoint(screenCamera, popupCorners[2]);
                Vector2 popupOffset = new Vector2(GetPopupOffset(popupMinimum.x, popupMaximum.x, appliedSafeArea.xMin, appliedSafeArea.xMax),
                    GetPopupOffset(popupMinimum.y, popupMaximum.y, appliedSafeArea.yMin, appliedSafeArea.yMax));
                if (popupOffset == Vector2.zero) continue;

                // For overlay canvases, world space is screen pixels, so the offset is added
                // directly. With a camera, the shifted screen point is projected back onto the
                // popup's plane.
                if (!screenCamera) popup.position += (Vector3)popupOffset;
                else
                {

                    Vector2 movedScreenPosition = (Vector2)RectTransformUtility.WorldToScreenPoint(screenCamera, popup.position) + popupOffset;
                    if (RectTransformUtility.ScreenPointToWorldPointInRectangle(popup, movedScreenPosition, screenCamera, out Vector3 movedWorldPosition)) popup.position = movedWorldPosition;
                }
            }
        }

        /// <summary>
        /// Returns the smallest shift that keeps [min, max] inside the safe range. Example with a
        /// safe range of 0..1000: a popup at 950..1100 moves by -100, one at -50..200 moves by 50,
        /// and one already inside stays at 0. A popup larger than the range is aligned to safeMin.
        /// For example, 100..1300 moves by -100.
        /// </summary>
        static float GetPopupOffset(float min, float max, float safeMin, float safeMax)
        {
            float lowOffset = safeMin - min, highOffset = safeMax - max;
            return lowOffset <= highOffset ? Mathf.Clamp(0, lowOffset, highOffset) : lowOffset;
        }

        /// <summary>
        /// Anchors and pivots the rect at its parent's top-left, so x grows to the right and y
        /// grows downward from the parent's top edge. The size is then exactly width by height.
        /// </summary>
        static void Place(RectTransform rect, float x, float y, float width, float height)
        {

            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
