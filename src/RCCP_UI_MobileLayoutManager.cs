using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Lets the player place the on-screen controls. While editing, each control can be dragged inside the controls
    /// container (RCCP_UI_DraggableControl forwards the drags); the places are saved to the player preferences when a
    /// drag ends and come back on the next start. The other HUD parts hold still while any layout is being edited.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_UI_MobileLayoutManager : RCCP_UIComponent
    {
        [Tooltip("The rect the controls are placed in. Each control stays wholly inside it.")]
        public RectTransform controlsContainer;

        [Tooltip("The controls the player can move. Each gets an RCCP_UI_DraggableControl.")]
        public RectTransform[] controls = new RectTransform[0];

        [Tooltip("Shown while editing (for example a Done and a Reset button).")]
        public GameObject editingPanel;

        private const string prefsKey = "RCCP_MobileLayout_";
        private static readonly List<RCCP_UI_MobileLayoutManager> editing = new List<RCCP_UI_MobileLayoutManager>();
        private readonly Dictionary<RectTransform, Vector2> defaults = new Dictionary<RectTransform, Vector2>();

        /// <summary>
        /// True while any layout manager is editing.
        /// </summary>
        public static bool IsAnyEditing
        {
            get
            {
                editing.RemoveAll(manager => !manager);
                return editing.Count > 0;
            }
        }

        /// <summary>
        /// True while the controls of this manager can be dragged.
        /// </summary>
        public bool IsEditing => editing.Contains(this);

        private void OnEnable()
        {
            foreach (RectTransform control in controls)
            {
                if (!control)
                    continue;

                if (!defaults.ContainsKey(control))
                    defaults[control] = control.localPosition;

                RCCP_UI_DraggableControl draggable = control.GetComponent<RCCP_UI_DraggableControl>();

                if (!draggable)
                    draggable = control.gameObject.AddComponent<RCCP_UI_DraggableControl>();

                draggable.Initialize(this);

                string saved = PlayerPrefs.GetString(prefsKey + control.name, "");
                string[] parts = saved.Split(';');

                if (parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    DragTo(control, new Vector2(x, y));
            }

            if (editingPanel)
                editingPanel.SetActive(false);
        }

        private void OnDisable()
        {
            editing.Remove(this);
        }

        /// <summary>
        /// Starts or ends editing; ending keeps the places.
        /// </summary>
        public void ToggleEditing()
        {
            if (IsEditing)
                editing.Remove(this);
            else
                editing.Add(this);

            if (editingPanel)
                editingPanel.SetActive(IsEditing);
        }

        /// <summary>
        /// Puts every control back where the scene placed it and forgets the saved places.
        /// </summary>
        public void ResetLayout()
        {
            foreach (KeyValuePair<RectTransform, Vector2> pair in defaults)
            {
                if (!pair.Key)
                    continue;

                pair.Key.localPosition = pair.Value;
                PlayerPrefs.DeleteKey(prefsKey + pair.Key.name);
            }
        }

        /// <summary>
        /// Moves the control to the point of the container (its local space), kept wholly inside the container.
        /// </summary>
        public void DragTo(RectTransform control, Vector2 localPosition)
        {
            if (controlsContainer)
            {
                Rect area = controlsContainer.rect;
                Vector2 half = control.rect.size * 0.5f;
                localPosition.x = Mathf.Clamp(localPosition.x, area.xMin + half.x, Mathf.Max(area.xMin + half.x, area.xMax - half.x));
                localPosition.y = Mathf.Clamp(localPosition.y, area.yMin + half.y, Mathf.Max(area.yMin + half.y, area.yMax - half.y));
            }

            control.localPosition = new Vector3(localPosition.x, localPosition.y, control.localPosition.z);
        }

        /// <summary>
        /// Saves the place the control was dragged to.
        /// </summary>
        public void CommitDrag(RectTransform control)
        {
            Vector3 position = control.localPosition;
            PlayerPrefs.SetString(prefsKey + control.name, position.x.ToString("R", CultureInfo.InvariantCulture) + ";" + position.y.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
