using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Base of the UI components: the short ways to the scene manager and the settings, which every component outside a
    /// vehicle has.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_UIComponent : RCCP_GenericComponent
    {
    }
}
