// Stand-in for the engine's API: Dropdown and TMP_Dropdown's shared part, DropdownBase<TText> over the caption
// text type, and the legacy Dropdown with Text captions: options, value notifying onValueChanged only on a change
// (SetValueWithoutNotify never), Show() building the open list from the template (CreateDropdownList, one item per
// option, then the blocker under the root canvas, CreateBlocker) and Hide() removing it.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Dropdown : DropdownBase<Text>
    {
        private protected override void SetLabel(Text label, string text) => label.text = text;
    }

    /// <summary>Dropdown and TMP_Dropdown, told apart only by the text type of their caption and items.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class DropdownBase<TText> : Selectable, IPointerClickHandler where TText : Graphic
    {
        protected internal class DropdownItem : MonoBehaviour, IPointerEnterHandler
        {
            [SerializeField] TText m_Text;
            [SerializeField] Image m_Image;
            [SerializeField] RectTransform m_RectTransform;
            [SerializeField] Toggle m_Toggle;

            public TText text { get => m_Text; set => m_Text = value; }
            public Image image { get => m_Image; set => m_Image = value; }
            public RectTransform rectTransform { get => m_RectTransform; set => m_RectTransform = value; }
            public Toggle toggle { get => m_Toggle; set => m_Toggle = value; }

            public virtual void OnPointerEnter(PointerEventData eventData) { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject); }
        }

        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;
            [SerializeField] Color m_Color = Color.white;

            public OptionData() { }
            public OptionData(string text) { m_Text = text; }

            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
            public Color color { get => m_Color; set => m_Color = value; }
        }

        [Serializable]
        public class OptionDataList
        {
            [SerializeField] List<OptionData> m_Options = new List<OptionData>();

            public List<OptionData> options { get => m_Options; set => m_Options = value; }
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] RectTransform m_Template;
        [SerializeField] TText m_CaptionText;
        [SerializeField] Image m_CaptionImage;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] TText m_ItemText;
        [SerializeField] Image m_ItemImage;
        [SerializeField] int m_Value;
        [SerializeField] OptionDataList m_Options = new OptionDataList();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();

        [NonSerialized] GameObject m_Dropdown;
        [NonSerialized] GameObject m_Blocker;
        [NonSerialized] readonly List<DropdownItem> m_Items = new List<DropdownItem>();
        [NonSerialized] bool validTemplate;

        static readonly OptionData s_NoOptionData = new OptionData();

        public RectTransform template { get => m_Template; set { m_Template = value; RefreshShownValue(); } }
        public TText captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public TText itemText { get => m_ItemText; set { m_ItemText = value; RefreshShownValue(); } }
        public List<OptionData> options { get => m_Options.options; set { m_Options.options = value; RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public bool IsExpanded => m_Dropdown != null;

        public int value { get => m_Value; set => SetValue(value); }

        private protected abstract void SetLabel(TText label, string text);

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        /// <summary>Clamps to the options (or -1 with a placeholder); refreshes the caption and notifies when asked.</summary>
        void SetValue(int input, bool sendCallback = true)
        {
            if (input == m_Value || options.Count == 0) return;
            m_Value = Mathf.Clamp(input, m_Placeholder ? -1 : 0, options.Count - 1);
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        protected override void Awake()
        {
            base.Awake();
            if (m_CaptionImage) m_CaptionImage.enabled = m_CaptionImage.sprite != null && m_CaptionImage.color.a > 0f;
            if (m_Template) m_Template.gameObject.SetActive(false);
        }

        protected override void Start()
        {
            base.Start();
            RefreshShownValue();
        }

        protected override void OnDisable()
        {
            ImmediateDestroyDropdownList();
            if (m_Blocker != null) DestroyBlocker(m_Blocker);
            m_Blocker = null;
            base.OnDisable();
        }

        public void RefreshShownValue()
        {
            OptionData data = s_NoOptionData;
            if (options.Count > 0 && m_Value >= 0) data = options[Mathf.Clamp(m_Value, 0, options.Count - 1)];
            if (m_CaptionText) SetLabel(m_CaptionText, data != null && data.text != null ? data.text : string.Empty);
            if (m_CaptionImage)
            {
                m_CaptionImage.sprite = data?.image;
                m_CaptionImage.enabled = m_CaptionImage.sprite != null && m_CaptionImage.color.a > 0f;
            }
            if (m_Placeholder) m_Placeholder.enabled = options.Count == 0 || m_Value == -1;
        }

        public void AddOptions(List<string> options)
        {
            foreach (string s in options) this.options.Add(new OptionData(s));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = m_Placeholder ? -1 : 0;
            RefreshShownValue();
        }

        public virtual void OnPointerClick(PointerEventData eventData) => Show();

        // ------------------------------------------------------------------ the open list

        /// <summary>Checks the template (a child Toggle serves as the item) and readies it: item component, its own canvas on top.</summary>
        void SetupTemplate()
        {
            validTemplate = false;
            if (!m_Template)
            {
                Debug.LogError("The dropdown template is not assigned. The template needs to be assigned and must have a child GameObject with a Toggle component serving as the item.", this);
                return;
            }
            GameObject templateGo = m_Template.gameObject;
            templateGo.SetActive(true);
            Toggle itemToggle = m_Template.GetComponentInChildren<Toggle>();
            validTemplate = true;
            if (!itemToggle || itemToggle.transform == m_Template) { validTemplate = false; Debug.LogError("The dropdown template is not valid. The template must have a child GameObject with a Toggle component serving as the item.", m_Template); }
            else if (!(itemToggle.transform.parent is RectTransform)) { validTemplate = false; Debug.LogError("The dropdown template is not valid. The child GameObject with a Toggle component (the item) must have a RectTransform on its parent.", m_Template); }
            else if (m_ItemText != null && !m_ItemText.transform.IsChildOf(itemToggle.transform)) { validTemplate = false; Debug.LogError("The dropdown template is not valid. The Item Text must be on the item GameObject or children of it.", m_Template); }
            else if (m_ItemImage != null && !m_ItemImage.transform.IsChildOf(itemToggle.transform)) { validTemplate = false; Debug.LogError("The dropdown template is not valid. The Item Image must be on the item GameObject or children of it.", m_Template); }
            if (!validTemplate) { templateGo.SetActive(false); return; }
            DropdownItem item = itemToggle.GetComponent<DropdownItem>() ?? itemToggle.gameObject.AddComponent<DropdownItem>();
            item.text = m_ItemText;
            item.image = m_ItemImage;
            item.toggle = itemToggle;
            item.rectTransform = (RectTransform)itemToggle.transform;
            Canvas popupCanvas = templateGo.GetComponent<Canvas>() ?? templateGo.AddComponent<Canvas>();
            popupCanvas.overrideSorting = true;
            popupCanvas.sortingOrder = 30000;
            if (!templateGo.GetComponent<GraphicRaycaster>()) templateGo.AddComponent<GraphicRaycaster>();
            if (!templateGo.GetComponent<CanvasGroup>()) templateGo.AddComponent<CanvasGroup>();
            templateGo.SetActive(false);
        }

        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Dropdown != null) return;
            Canvas rootCanvas = null;
            foreach (Canvas c in GetComponentsInParent<Canvas>(false)) if (c.isRootCanvas) { rootCanvas = c; break; }
            if (rootCanvas == null) return;
            if (!validTemplate)
            {
                SetupTemplate();
                if (!validTemplate) return;
            }
            m_Template.gameObject.SetActive(true);
            m_Dropdown = CreateDropdownList(m_Template.gameObject);
            m_Dropdown.name = "Dropdown List";
            m_Dropdown.SetActive(true);
            var dropdownRect = (RectTransform)m_Dropdown.transform;
            dropdownRect.SetParent(m_Template.parent, false);

            DropdownItem itemTemplate = m_Dropdown.GetComponentInChildren<DropdownItem>();
            var contentRect = (RectTransform)itemTemplate.rectTransform.parent;
            itemTemplate.rectTransform.gameObject.SetActive(true);
            float itemHeight = itemTemplate.rectTransform.rect.height;
            float extraContent = contentRect.rect.height - itemHeight;
            Vector2 firstPosition = itemTemplate.rectTransform.anchoredPosition;

            m_Items.Clear();
            Toggle prev = null;
            for (int i = 0; i < options.Count; i++)
            {
                OptionData data = options[i];
                DropdownItem item = AddItem(data, m_Value == i, itemTemplate, m_Items);
                if (item == null) continue;
                item.rectTransform.anchoredPosition = firstPosition - new Vector2(0f, itemHeight * (m_Items.Count - 1));
                item.toggle.SetIsOnWithoutNotify(m_Value == i);
                Toggle toggle = item.toggle;
                toggle.onValueChanged.AddListener(x => OnSelectItem(toggle));
                if (toggle.isOn) toggle.Select();
                if (prev != null)
                {
                    Navigation prevNav = prev.navigation, toggleNav = toggle.navigation;
                    prevNav.mode = Navigation.Mode.Explicit;
                    toggleNav.mode = Navigation.Mode.Explicit;
                    prevNav.selectOnDown = toggle;
                    prevNav.selectOnRight = toggle;
                    toggleNav.selectOnLeft = prev;
                    toggleNav.selectOnUp = prev;
                    prev.navigation = prevNav;
                    toggle.navigation = toggleNav;
                }
                prev = toggle;
            }
            contentRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, itemHeight * m_Items.Count + extraContent);

            // The list appears at full alpha at once and stays where the template puts it, unlike
            // Unity's Dropdown, which fades it in over alphaFadeSpeed and moves it back inside the
            // root canvas when it would run off it.
            if (m_Dropdown.GetComponent<CanvasGroup>() is CanvasGroup group) group.alpha = 1f;
            m_Template.gameObject.SetActive(false);
            itemTemplate.gameObject.SetActive(false);
            m_Blocker = CreateBlocker(rootCanvas);
        }

        protected virtual GameObject CreateBlocker(Canvas rootCanvas)
        {
            var blocker = new GameObject("Blocker", typeof(RectTransform));
            blocker.layer = rootCanvas.gameObject.layer;
            var blockerRect = (RectTransform)blocker.transform;
            blockerRect.SetParent(rootCanvas.transform, false);
            blockerRect.anchorMin = Vector3.zero;
            blockerRect.anchorMax = Vector3.one;
            blockerRect.sizeDelta = Vector2.zero;
            Canvas blockerCanvas = blocker.AddComponent<Canvas>();
            blockerCanvas.overrideSorting = true;
            Canvas dropdownCanvas = m_Dropdown.GetComponent<Canvas>();
            blockerCanvas.sortingLayerID = dropdownCanvas ? dropdownCanvas.sortingLayerID : 0;
            blockerCanvas.sortingOrder = (dropdownCanvas ? dropdownCanvas.sortingOrder : 30000) - 1;
            blocker.AddComponent<GraphicRaycaster>();
            Image blockerImage = blocker.AddComponent<Image>();
            blockerImage.color = Color.clear;
            Button blockerButton = blocker.AddComponent<Button>();
            blockerButton.onClick.AddListener(Hide);
            return blocker;
        }

        protected virtual void DestroyBlocker(GameObject blocker) => Destroy(blocker);

        protected virtual GameObject CreateDropdownList(GameObject template) => Instantiate(template);

        protected virtual void DestroyDropdownList(GameObject dropdownList) => Destroy(dropdownList);

        protected virtual DropdownItem CreateItem(DropdownItem itemTemplate) => Instantiate(itemTemplate);

        protected virtual void DestroyItem(DropdownItem item) { }

        DropdownItem AddItem(OptionData data, bool selected, DropdownItem itemTemplate, List<DropdownItem> items)
        {
            DropdownItem item = CreateItem(itemTemplate);
            item.rectTransform.SetParent(itemTemplate.rectTransform.parent, false);
            item.gameObject.SetActive(true);
            item.gameObject.name = "Item " + items.Count + (data.text != null ? ": " + data.text : string.Empty);
            if (item.toggle != null) item.toggle.SetIsOnWithoutNotify(false);
            if (item.text) SetLabel(item.text, data.text);
            if (item.image)
            {
                item.image.sprite = data.image;
                item.image.enabled = item.image.sprite != null;
            }
            items.Add(item);
            return item;
        }

        public void Hide()
        {
            if (m_Dropdown != null)
            {
                // This stub destroys the list immediately, so IsExpanded turns false at once;
                // Unity's Dropdown instead fades the list out over alphaFadeSpeed and destroys it
                // only after that delay.
                ImmediateDestroyDropdownList();
            }
            if (m_Blocker != null) DestroyBlocker(m_Blocker);
            m_Blocker = null;
            if (IsActive()) Select();
        }

        void ImmediateDestroyDropdownList()
        {
            foreach (DropdownItem item in m_Items)
                if (item != null) DestroyItem(item);
            m_Items.Clear();
            if (m_Dropdown != null) DestroyDropdownList(m_Dropdown);
            m_Dropdown = null;
        }

        void OnSelectItem(Toggle toggle)
        {
            if (!toggle.isOn) toggle.SetIsOnWithoutNotify(true);
            int selectedIndex = m_Items.FindIndex(item => item != null && item.toggle == toggle);
            if (selectedIndex < 0) return;
            value = selectedIndex;
            Hide();
        }
    }
}
