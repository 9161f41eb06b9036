// Stand-in for the engine's API: EventSystem (current, the selected object with its select / deselect events), the
// input modules and BaseRaycaster. No pointer is read from a device or placed over the screen (the host's pointer
// commands go to their object), so IsPointerOverGameObject is false.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    [DisallowMultipleComponent]
    public class EventSystem : UIBehaviour
    {
        [NonSerialized] internal static readonly List<EventSystem> systems = new List<EventSystem>();

        [SerializeField] GameObject m_FirstSelected;

        [NonSerialized] GameObject m_CurrentSelected;
        [NonSerialized] bool m_SelectionGuard;
        [NonSerialized] BaseInputModule m_CurrentInputModule;
        [NonSerialized] BaseEventData m_DummyData;

        /// <summary>The most recently enabled active event system.</summary>
        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            set
            {
                int i = systems.IndexOf(value);
                if (i < 0) return;
                systems.RemoveAt(i);
                systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool alreadySelecting => m_SelectionGuard;

        BaseEventData baseEventDataCache => m_DummyData ??= new BaseEventData(this);

        public void UpdateModules()
        {
            m_CurrentInputModule = null;
            // The components in place, as the engine's own list, so the update every frame allocates nothing.
            foreach (Component c in gameObject.components)
                if (!c.destroyed && c is BaseInputModule module && module.isActiveAndEnabled && module.IsModuleSupported()) { m_CurrentInputModule = module; break; }
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, baseEventDataCache);

        /// <summary>Deselects the old object and selects the new one, sending IDeselectHandler then ISelectHandler.</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected) return;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally { m_SelectionGuard = false; }
        }

        /// <summary>False: no pointer rests over the screen here (the host's pointer commands go to their object).</summary>
        public bool IsPointerOverGameObject(int pointerId) => false;

        protected override void OnEnable()
        {
            base.OnEnable();
            systems.Remove(this);
            systems.Insert(0, this);
        }

        protected override void OnDisable()
        {
            if (m_CurrentInputModule != null) { m_CurrentInputModule.DeactivateModule(); m_CurrentInputModule = null; }
            systems.Remove(this);
            base.OnDisable();
        }

        protected override void Start()
        {
            base.Start();
            if (m_FirstSelected && m_CurrentSelected == null) SetSelectedGameObject(m_FirstSelected);
        }

        protected virtual void Update()
        {
            if (current != this) return;
            BaseInputModule before = m_CurrentInputModule;
            UpdateModules();
            if (before != m_CurrentInputModule)
            {
                if (before != null) before.DeactivateModule();
                if (m_CurrentInputModule != null) m_CurrentInputModule.ActivateModule();
            }
            if (m_CurrentInputModule != null) m_CurrentInputModule.Process();
        }

        public override string ToString() => "EventSystem, selected: " + m_CurrentSelected;
    }

    /// <summary>Works with the EventSystem on its object. It doesn't add one itself: with no
    /// DisallowMultipleComponent check in AddComponent, the host's "module, then EventSystem" would make two.</summary>
    public abstract class BaseInputModule : UIBehaviour
    {
        [NonSerialized] EventSystem m_EventSystem;
        [NonSerialized] BaseEventData m_BaseEventData;

        protected EventSystem eventSystem => m_EventSystem ? m_EventSystem : m_EventSystem = GetComponent<EventSystem>();

        public abstract void Process();

        public virtual bool IsModuleSupported() => true;
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }

        protected virtual BaseEventData GetBaseEventData()
        {
            m_BaseEventData ??= new BaseEventData(eventSystem);
            m_BaseEventData.Reset();
            return m_BaseEventData;
        }

        protected override void OnEnable() { base.OnEnable(); if (eventSystem) eventSystem.UpdateModules(); }
        protected override void OnDisable() { if (eventSystem) eventSystem.UpdateModules(); base.OnDisable(); }
    }

    /// <summary>The module of a desktop event system; with no device input it only sends the selected object its update.</summary>
    public class StandaloneInputModule : BaseInputModule
    {
        public override void Process()
        {
            GameObject selected = eventSystem ? eventSystem.currentSelectedGameObject : null;
            if (selected != null) ExecuteEvents.Execute(selected, GetBaseEventData(), ExecuteEvents.updateSelectedHandler);
        }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        [NonSerialized] internal static readonly List<BaseRaycaster> all = new List<BaseRaycaster>();

        public abstract Camera eventCamera { get; }

        protected override void OnEnable() { base.OnEnable(); if (!all.Contains(this)) all.Add(this); }
        protected override void OnDisable() { all.Remove(this); base.OnDisable(); }

        public override string ToString() => "Name: " + gameObject + " eventCamera: " + eventCamera;
    }
}
