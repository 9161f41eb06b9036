// Stand-in for the engine's API: ExecuteEvents, which sends an event to the enabled handler components of an
// object (Execute) or finds the object up its parents that would handle it (GetEventHandler).
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (!(data is T result)) throw new ArgumentException("Invalid type: " + data?.GetType() + " passed to event expecting " + typeof(T));
            return result;
        }

        static PointerEventData P(BaseEventData d) => ValidateEventData<PointerEventData>(d);

        /// <summary>
        /// Only these twelve event functions exist in this stub; Unity also supplies scroll, drop,
        /// move, submit, cancel and other handlers, plus ExecuteHierarchy.
        /// </summary>
        static readonly EventFunction<IPointerEnterHandler> s_PointerEnter = (h, d) => h.OnPointerEnter(P(d));
        static readonly EventFunction<IPointerExitHandler> s_PointerExit = (h, d) => h.OnPointerExit(P(d));
        static readonly EventFunction<IPointerDownHandler> s_PointerDown = (h, d) => h.OnPointerDown(P(d));
        static readonly EventFunction<IPointerUpHandler> s_PointerUp = (h, d) => h.OnPointerUp(P(d));
        static readonly EventFunction<IPointerClickHandler> s_PointerClick = (h, d) => h.OnPointerClick(P(d));
        static readonly EventFunction<IInitializePotentialDragHandler> s_InitializePotentialDrag = (h, d) => h.OnInitializePotentialDrag(P(d));
        static readonly EventFunction<IBeginDragHandler> s_BeginDrag = (h, d) => h.OnBeginDrag(P(d));
        static readonly EventFunction<IDragHandler> s_Drag = (h, d) => h.OnDrag(P(d));
        static readonly EventFunction<IEndDragHandler> s_EndDrag = (h, d) => h.OnEndDrag(P(d));
        static readonly EventFunction<IUpdateSelectedHandler> s_UpdateSelected = (h, d) => h.OnUpdateSelected(d);
        static readonly EventFunction<ISelectHandler> s_Select = (h, d) => h.OnSelect(d);
        static readonly EventFunction<IDeselectHandler> s_Deselect = (h, d) => h.OnDeselect(d);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler => s_PointerEnter;
        public static EventFunction<IPointerExitHandler> pointerExitHandler => s_PointerExit;
        public static EventFunction<IPointerDownHandler> pointerDownHandler => s_PointerDown;
        public static EventFunction<IPointerUpHandler> pointerUpHandler => s_PointerUp;
        public static EventFunction<IPointerClickHandler> pointerClickHandler => s_PointerClick;
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag => s_InitializePotentialDrag;
        public static EventFunction<IBeginDragHandler> beginDragHandler => s_BeginDrag;
        public static EventFunction<IDragHandler> dragHandler => s_Drag;
        public static EventFunction<IEndDragHandler> endDragHandler => s_EndDrag;
        public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler => s_UpdateSelected;
        public static EventFunction<ISelectHandler> selectHandler => s_Select;
        public static EventFunction<IDeselectHandler> deselectHandler => s_Deselect;

        /// <summary>Calls the functor on each enabled handler component of the target; true when one handled it.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = new List<T>();
            GetEventList(target, handlers);
            foreach (T handler in handlers)
            {
                try { functor(handler, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        static bool ShouldSendToComponent<T>(Component component)
        {
            if (!(component is T)) return false;
            return !(component is Behaviour b) || b.isActiveAndEnabled;
        }

        static void GetEventList<T>(GameObject go, List<T> results) where T : IEventSystemHandler
        {
            // A null object returns here with no handlers, so Execute and CanHandleEvent give
            // false; Unity throws an ArgumentException for a null GameObject.
            if (go == null || !go.activeInHierarchy) return;
            foreach (Component c in go.GetComponents<Component>())
                if (ShouldSendToComponent<T>(c)) results.Add((T)(object)c);
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
        {
            var handlers = new List<T>();
            GetEventList(go, handlers);
            return handlers.Count > 0;
        }

        /// <summary>The first object from the root up its parents with an active, enabled handler of T; null when none.</summary>
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            if (root == null) return null;
            for (Transform t = root.transform; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }
}
