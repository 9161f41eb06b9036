using System;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Bits of RCCP_ReplayEvent.filterFlags.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [Flags]
    public enum RCCP_ReplayEventFilter
    {
        None = 0,
        /// <summary>
        /// The impact dented the vehicle. A saved clip has no damage snapshots, so this bit stands in for the snapshot id.
        /// </summary>
        DamagingImpact = 4
    }
}
