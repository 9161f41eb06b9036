// Stand-in for the engine's API: the UI part's hooks into the frame loop. Before each frame the root canvases
// follow the screen size; at the end of a frame the layouts marked dirty are rebuilt (the canvas update);
// a reset clears the UI registries.
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    internal static class UIHooks
    {
        [ModuleInitializer]
        internal static void Register()
        {
            Engine.beforeFrame += Canvas.RefreshAll;
            Engine.endOfFrame += LayoutRebuilder.RebuildPending;
            Engine.onReset += Reset;
        }

        static void Reset()
        {
            Canvas.active.Clear();
            EventSystem.systems.Clear();
            BaseRaycaster.all.Clear();
            Selectable.ClearAll();
            LayoutRebuilder.Clear();
        }
    }
}
