/*
 * A feature-lab entry whose shown text comes from a caller-supplied function; it has no way to
 * change the value.
 */
using System;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// A value that is only shown.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_FeatureLabReadout : RCCP_FeatureLabEntry
    {
        public Func<RCCP_FeatureLabContext, string> read;

        public RCCP_FeatureLabReadout(string id, string label, RCCP_FeatureLabCategory category, Func<RCCP_FeatureLabContext, bool> available, Func<RCCP_FeatureLabContext, string> read) : base(id, label, category, available)
        {
            this.read = read;
        }

        /// <summary>
        /// Calls read afresh on each Describe, so the text follows the context's current state.
        /// </summary>
        public override string Describe(RCCP_FeatureLabContext ctx) => read(ctx);
    }
}
