/*
 * A feature-lab entry for an on/off setting read and written through get and set delegates.
 */
using System;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// A feature switched on and off.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_FeatureLabToggle : RCCP_FeatureLabEntry
    {
        public Func<RCCP_FeatureLabContext, bool> get;
        public Action<RCCP_FeatureLabContext, bool> set;

        public RCCP_FeatureLabToggle(string id, string label, RCCP_FeatureLabCategory category, Func<RCCP_FeatureLabContext, bool> available, Func<RCCP_FeatureLabContext, bool> get, Action<RCCP_FeatureLabContext, bool> set) : base(id, label, category, available)
        {
            this.get = get;
            this.set = set;
        }

        /// <summary>
        /// Calls get each time, so the shown On or Off follows the context's current state rather
        /// than a stored value.
        /// </summary>
        public override string Describe(RCCP_FeatureLabContext ctx) => get(ctx) ? "On" : "Off";
    }
}
