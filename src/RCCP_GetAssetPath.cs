using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Returns an empty asset path.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_GetAssetPath
    {
        /// <summary>
        /// Always returns an empty string whatever object is passed.
        /// </summary>
        public static string GetAssetPath(UnityEngine.Object pathObject)
        {
            return "";
        }
    }
}
