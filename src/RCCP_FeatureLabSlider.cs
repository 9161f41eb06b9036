/*
 * A feature-lab entry for a number read and written through get and set delegates within min and
 * max, shown as its formatted value and unit.
 */
using System;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// A value set within a range, shown with its format and unit.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_FeatureLabSlider : RCCP_FeatureLabEntry
    {
        public float min, max;
        public Func<RCCP_FeatureLabContext, float> get;
        public Action<RCCP_FeatureLabContext, float> set;
        public string format = "0.00";
        public string unit = "";

        public RCCP_FeatureLabSlider(string id, string label, RCCP_FeatureLabCategory category, Func<RCCP_FeatureLabContext, bool> available, float min, float max, string format, string unit, Func<RCCP_FeatureLabContext, float> get, Action<RCCP_FeatureLabContext, float> set) : base(id, label, category, available)
        {
            this.min = min;
            this.max = max;
            this.format = format;
            // A null unit becomes empty, so Describe can test its Length without a null check.
            this.unit = unit ?? "";
            this.get = get;
            this.set = set;
        }

        /// <summary>
        /// A space comes only before a non-empty unit: 3.5f with "0.00" and "km/h" gives "3.50
        /// km/h", with no unit just "3.50".
        /// </summary>
        public override string Describe(RCCP_FeatureLabContext ctx) => get(ctx).ToString(format) + (unit.Length > 0 ? " " + unit : "");
    }
}
