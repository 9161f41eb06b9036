using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The feature lab's panel: the catalog's features of one category with their current values on the player
    /// vehicle ("—" for one the vehicle cannot use). The settings open it; its close button hides it, and the settings
    /// come back.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_FeatureLabUI : MonoBehaviour
    {
        [Tooltip("The panel shown while the lab is open.")]
        public GameObject panel;

        [Tooltip("Shows the name of the selected category.")]
        public TMP_Text categoryTitle;

        [Tooltip("Lists the features of the selected category, one a line as \"label: value\".")]
        public TMP_Text list;

        [Tooltip("Opens the panel when the lab starts.")]
        public bool startOpen;

        /// <summary>
        /// The canvas that opened the lab, and that gets the settings back when it closes.
        /// </summary>
        [System.NonSerialized] public RCCP_UIManager settingsOwner;

        private readonly RCCP_FeatureLabContext context = new RCCP_FeatureLabContext();
        private List<RCCP_FeatureLabEntry> entries;
        private RCCP_FeatureLabCategory category;
        private float nextRefresh;

        /// <summary>
        /// True while the panel is shown.
        /// </summary>
        public bool IsPanelVisible => panel && panel.activeSelf;

        private void Awake()
        {
            entries = RCCP_FeatureLabCatalog.Build();
        }

        private void Start()
        {
            SetPanelVisible(startOpen);
        }

        private void Update()
        {
            // Unscaled, so the values keep following the vehicle while the game is paused.
            if (!IsPanelVisible || Time.unscaledTime < nextRefresh)
                return;

            nextRefresh = Time.unscaledTime + 0.25f;
            Refresh();
        }

        /// <summary>
        /// Shows or hides the panel.
        /// </summary>
        public void SetPanelVisible(bool visible)
        {
            if (!panel)
                return;

            panel.SetActive(visible);

            if (visible)
                Refresh();
        }

        /// <summary>
        /// The close button: hides the panel (the settings that opened it notice and show themselves again).
        /// </summary>
        public void Close()
        {
            SetPanelVisible(false);
        }

        /// <summary>
        /// Shows the features of the category with this index (RCCP_FeatureLabCategory order).
        /// </summary>
        public void SelectCategory(int index)
        {
            category = (RCCP_FeatureLabCategory)Mathf.Clamp(index, 0, (int)RCCP_FeatureLabCategory.Systems);
            Refresh();
        }

        private void Refresh()
        {
            if (categoryTitle)
                categoryTitle.text = category.ToString();

            if (!list)
                return;

            var text = new StringBuilder();

            foreach (RCCP_FeatureLabEntry entry in entries)
            {
                if (entry.category != category)
                    continue;

                if (text.Length > 0)
                    text.Append('\n');

                text.Append(entry.label).Append(": ").Append(entry.IsAvailable(context) ? entry.Describe(context) : "—");
            }

            list.text = text.Length > 0 ? text.ToString() : "No features in this category.";
        }
    }
}
