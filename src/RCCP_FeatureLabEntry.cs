using System;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// One feature of the lab: an id the settings rows name, a label, its group, and when it can be used. The
    /// subclasses say how it is used (a toggle, a slider, an action or a readout).
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_FeatureLabEntry
    {
        /// <summary>
        /// The id a settings row names in its featureId.
        /// </summary>
        public string id;

        /// <summary>
        /// The name shown in the lab.
        /// </summary>
        public string label;

        /// <summary>
        /// The group the lab shows it in.
        /// </summary>
        public RCCP_FeatureLabCategory category;

        /// <summary>
        /// Whether the feature can be used now. Null means "while there is a player vehicle".
        /// </summary>
        public Func<RCCP_FeatureLabContext, bool> available;

        public RCCP_FeatureLabEntry(string id, string label, RCCP_FeatureLabCategory category, Func<RCCP_FeatureLabContext, bool> available)
        {
            this.id = id;
            this.label = label;
            this.category = category;
            this.available = available;
        }

        /// <summary>
        /// True when the feature can be used now.
        /// </summary>
        public bool IsAvailable(RCCP_FeatureLabContext ctx)
        {
            return available != null ? available(ctx) : ctx.V;
        }

        /// <summary>
        /// The current value as the lab lists it.
        /// </summary>
        public virtual string Describe(RCCP_FeatureLabContext ctx)
        {
            return "";
        }
    }
}
