using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Holds the vehicle's optional add-ons as its children and finds them.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_OtherAddons : RCCP_Component
    {
        private RCCP_FuelTank fuelTank;
        private RCCP_Nos nos;
        private RCCP_TrailerAttacher trailAttacher;
        private RCCP_AI ai;
        private RCCP_Recorder recorder;

        /// <summary>
        /// The fuel tank, or null.
        /// </summary>
        public RCCP_FuelTank FuelTank
        {
            get
            {
                if (fuelTank == null)
                    fuelTank = GetComponentInChildren<RCCP_FuelTank>(true);

                return fuelTank;
            }
        }

        /// <summary>
        /// The nitrous, or null.
        /// </summary>
        public RCCP_Nos Nos
        {
            get
            {
                if (nos == null)
                    nos = GetComponentInChildren<RCCP_Nos>(true);

                return nos;
            }
        }

        /// <summary>
        /// The trailer hitch, or null.
        /// </summary>
        public RCCP_TrailerAttacher TrailAttacher
        {
            get
            {
                if (trailAttacher == null)
                    trailAttacher = GetComponentInChildren<RCCP_TrailerAttacher>(true);

                return trailAttacher;
            }
        }

        /// <summary>
        /// The AI driver, or null.
        /// </summary>
        public RCCP_AI AI
        {
            get
            {
                if (ai == null)
                    ai = GetComponentInChildren<RCCP_AI>(true);

                return ai;
            }
        }

        /// <summary>
        /// The input recorder, or null. Set it when a recorder is added or removed at runtime.
        /// </summary>
        public RCCP_Recorder Recorder
        {
            get
            {
                if (recorder == null)
                    recorder = GetComponentInChildren<RCCP_Recorder>(true);

                return recorder;
            }
            set => recorder = value;
        }
    }
}
