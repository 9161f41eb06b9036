// Stand-in for the engine's API: EventSystem (current, the selected object with its select / deselect events,
// raycasts through the raycasters, pointer checks), the input modules and BaseRaycaster. Pointers are not read
// from a device: a host or a test tells the event system where a pointer is with SetPointer.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    [DisallowMultipleComponent]
    public class EventSystem : UIBehaviour
    {
        [NonSerialized] internal static readonly List<EventSystem> systems = new List<EventSystem>();

        [SerializeField] GameObject m_FirstSelected;
        [SerializeField] bool m_sendNavigationEvents = true;
        [SerializeField] int m_DragThreshold = 10;

        [NonSerialized] GameObject m_CurrentSelected;
        [NonSerialized] bool m_SelectionGuard;
        [NonSerialized] BaseInputModule m_CurrentInputModule;
        [NonSerialized] BaseEventData m_DummyData;
        [NonSerialized] readonly Dictionary<int, Vector2> pointers = new Dictionary<int, Vector2>();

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

        public bool sendNavigationEvents { get => m_sendNavigationEvents; set => m_sendNavigationEvents = value; }
        public int pixelDragThreshold { get => m_DragThreshold; set => m_DragThreshold = value; }
        public GameObject firstSelectedGameObject { get => m_FirstSelected; set => m_FirstSelected = value; }
        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool alreadySelecting => m_SelectionGuard;
        public bool isFocused => true;

        public BaseInputModule currentInputModule
        {
            get
            {
                if (m_CurrentInputModule == null || !m_CurrentInputModule.isActiveAndEnabled) UpdateModules();
                return m_CurrentInputModule;
            }
        }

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

        /// <summary>Hits of every active raycaster under the pointer, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster raycaster in BaseRaycaster.all.ToArray())
            {
                if (raycaster == null || !raycaster.IsActive()) continue;
                raycaster.Raycast(eventData, raycastResults);
            }
            raycastResults.Sort(RaycastComparer);
        }

        static int RaycastComparer(RaycastResult lhs, RaycastResult rhs)
        {
            if (lhs.module != rhs.module)
            {
                if (lhs.module.sortOrderPriority != rhs.module.sortOrderPriority) return rhs.module.sortOrderPriority.CompareTo(lhs.module.sortOrderPriority);
                if (lhs.module.renderOrderPriority != rhs.module.renderOrderPriority) return rhs.module.renderOrderPriority.CompareTo(lhs.module.renderOrderPriority);
            }
            if (lhs.sortingOrder != rhs.sortingOrder) return rhs.sortingOrder.CompareTo(lhs.sortingOrder);
            if (lhs.depth != rhs.depth) return rhs.depth.CompareTo(lhs.depth);
            if (lhs.distance != rhs.distance) return lhs.distance.CompareTo(rhs.distance);
            return lhs.index.CompareTo(rhs.index);
        }

        /// <summary>Places (or with null removes) a pointer, as a host or a test tells where a mouse or touch is.</summary>
        internal void SetPointer(int pointerId, Vector2? screenPosition)
        {
            if (screenPosition.HasValue) pointers[pointerId] = screenPosition.Value;
            else pointers.Remove(pointerId);
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        /// <summary>True only when a pointer placed with SetPointer is over a raycast UI graphic.</summary>
        public bool IsPointerOverGameObject(int pointerId)
        {
            if (!pointers.TryGetValue(pointerId, out Vector2 position)) return false;
            var results = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { pointerId = pointerId, position = position }, results);
            return results.Count > 0;
        }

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
        [NonSerialized] protected List<RaycastResult> m_RaycastResultCache = new List<RaycastResult>();
        [NonSerialized] EventSystem m_EventSystem;
        [NonSerialized] AxisEventData m_AxisEventData;
        [NonSerialized] BaseEventData m_BaseEventData;

        protected EventSystem eventSystem => m_EventSystem ? m_EventSystem : m_EventSystem = GetComponent<EventSystem>();

        public abstract void Process();

        public virtual bool IsModuleSupported() => true;
        public virtual bool ShouldActivateModule() => enabled && gameObject.activeInHierarchy;
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }
        public virtual void UpdateModule() { }
        public virtual bool IsPointerOverGameObject(int pointerId) => eventSystem && eventSystem.IsPointerOverGameObject(pointerId);

        protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
        {
            foreach (RaycastResult r in candidates)
                if (r.gameObject != null) return r;
            return default;
        }

        protected virtual AxisEventData GetAxisEventData(float x, float y, float moveDeadZone)
        {
            m_AxisEventData ??= new AxisEventData(eventSystem);
            m_AxisEventData.Reset();
            m_AxisEventData.moveVector = new Vector2(x, y);
            m_AxisEventData.moveDir = DetermineMoveDirection(x, y, moveDeadZone);
            return m_AxisEventData;
        }

        protected virtual BaseEventData GetBaseEventData()
        {
            m_BaseEventData ??= new BaseEventData(eventSystem);
            m_BaseEventData.Reset();
            return m_BaseEventData;
        }

        protected static MoveDirection DetermineMoveDirection(float x, float y, float deadZone = 0.6f)
        {
            if (new Vector2(x, y).sqrMagnitude < deadZone * deadZone) return MoveDirection.None;
            if (Mathf.Abs(x) > Mathf.Abs(y)) return x > 0 ? MoveDirection.Right : MoveDirection.Left;
            return y > 0 ? MoveDirection.Up : MoveDirection.Down;
        }

        protected override void OnEnable() { base.OnEnable(); if (eventSystem) eventSystem.UpdateModules(); }
        protected override void OnDisable() { if (eventSystem) eventSystem.UpdateModules(); base.OnDisable(); }
    }

    /// <summary>The module of a desktop event system; with no device input it only sends the selected object its update.</summary>
    public class StandaloneInputModule : BaseInputModule
    {
        [SerializeField] string m_HorizontalAxis = "Horizontal";
        [SerializeField] string m_VerticalAxis = "Vertical";
        [SerializeField] string m_SubmitButton = "Submit";
        [SerializeField] string m_CancelButton = "Cancel";
        [SerializeField] float m_InputActionsPerSecond = 10f;
        [SerializeField] float m_RepeatDelay = 0.5f;
        [SerializeField] bool m_ForceModuleActive;

        public string horizontalAxis { get => m_HorizontalAxis; set => m_HorizontalAxis = value; }
        public string verticalAxis { get => m_VerticalAxis; set => m_VerticalAxis = value; }
        public string submitButton { get => m_SubmitButton; set => m_SubmitButton = value; }
        public string cancelButton { get => m_CancelButton; set => m_CancelButton = value; }
        public float inputActionsPerSecond { get => m_InputActionsPerSecond; set => m_InputActionsPerSecond = value; }
        public float repeatDelay { get => m_RepeatDelay; set => m_RepeatDelay = value; }
        public bool forceModuleActive { get => m_ForceModuleActive; set => m_ForceModuleActive = value; }

        public override void Process()
        {
            GameObject selected = eventSystem ? eventSystem.currentSelectedGameObject : null;
            if (selected != null) ExecuteEvents.Execute(selected, GetBaseEventData(), ExecuteEvents.updateSelectedHandler);
        }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        [NonSerialized] internal static readonly List<BaseRaycaster> all = new List<BaseRaycaster>();

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;

        public BaseRaycaster rootRaycaster
        {
            get
            {
                BaseRaycaster root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<BaseRaycaster>() is BaseRaycaster r && r) root = r;
                return root;
            }
        }

        protected override void OnEnable() { base.OnEnable(); if (!all.Contains(this)) all.Add(this); }
        protected override void OnDisable() { all.Remove(this); base.OnDisable(); }

        public override string ToString() => "Name: " + gameObject + " eventCamera: " + eventCamera;
    }
}
