/*
 * Holds a one-shot lab feature as two delegates: invoke is the work done when the entry is used,
 * and status, when given, supplies the text Describe returns.
 */
using System;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Something done at once (a repair, a refill), with an optional status text.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_FeatureLabAction : RCCP_FeatureLabEntry
    {
        public Action<RCCP_FeatureLabContext> invoke;
        public Func<RCCP_FeatureLabContext, string> status;

        public RCCP_FeatureLabAction(string id, string label, RCCP_FeatureLabCategory category, Func<RCCP_FeatureLabContext, bool> available, Action<RCCP_FeatureLabContext> invoke, Func<RCCP_FeatureLabContext, string> status = null) : base(id, label, category, available)
        {
            this.invoke = invoke;
            this.status = status;
        }

        /// <summary>
        /// Without a status delegate the action describes itself as an empty string.
        /// </summary>
        public override string Describe(RCCP_FeatureLabContext ctx) => status != null ? status(ctx) : "";
    }
}
