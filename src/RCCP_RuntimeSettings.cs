using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The settings the running game reads. It is the settings asset itself, so a value changed through one way to the
    /// settings is seen through every other.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public static class RCCP_RuntimeSettings
    {
        /// <summary>
        /// The settings instance of the running game; null when no settings asset exists.
        /// </summary>
        public static RCCP_Settings RCCPSettingsInstance => RCCP_Settings.Instance;
    }
}
