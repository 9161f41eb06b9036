using UnityEngine;
using UnityEngine.Serialization;

namespace QualeVo
{
    /// <summary>
    /// Capability of an attachment that exposes a winch.
    /// </summary>
    public interface IRCCP_Winch
    {
        /// <summary>True while a load belongs to this winch.</summary>
        bool HasWinchLoad { get; }

        /// <summary>
        /// The range and meaning of the value are set by the implementer.
        /// </summary>
        void SetWinchSpool(float value);

        /// <summary>
        /// Returns false when no load was attached.
        /// </summary>
        bool TryAttachWinchLoad();

        /// <summary>Releases whatever this winch holds.</summary>
        void DetachWinchLoad();
    }
}
