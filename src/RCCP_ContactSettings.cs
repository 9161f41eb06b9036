using System;
using UnityEngine;

namespace QualeVo {

    /// <summary>
    /// Contact sampling settings as plain data (no Monobehaviour).
    /// </summary>
    [Serializable, UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    public struct RCCP_ContactSettings {

        public float radius;

        public float travel;

        public float maxStepHeight;

        public float contactPatchWidth;

        public float contactMargin;

        public float startMargin;

        public int samples;

        public float wallSlopeDeg;

        public float maxDrivableSlopeDeg;

        public float offAxisWeight;

        public float normalSmoothTime;

        public float normalMaxRate;

        /// <summary>Road-car settings for the given radius and travel.</summary>
        public static RCCP_ContactSettings Create(float radius, float travel) {

            // Radius and travel are stored unvalidated; RCCP_WheelSettingsCache.RefreshContact
            // applies the floors.
            return new RCCP_ContactSettings {
                radius = radius,
                travel = travel,
                maxStepHeight = 0.15f,
                contactPatchWidth = 0.2f,
                contactMargin = 0.005f,
                startMargin = 0.05f,
                samples = 7,
                wallSlopeDeg = 75f,
                maxDrivableSlopeDeg = 70f,
                offAxisWeight = 0.4f,
                normalSmoothTime = 0.03f,
                normalMaxRate = 10f
            };
        }
    }

    /// <summary>
    /// Per-wheel values derived from <see cref="RCCP_ContactSettings"/> and the sprung mass override.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    internal struct RCCP_WheelSettingsCache {

        /// <summary>RCCP_ContactSettings.travel with a small positive floor.</summary>
        public float travel;

        /// <summary>RCCP_ContactSettings.startMargin, never negative.</summary>
        public float startMargin;

        /// <summary>Wall normal.y ceiling: cos(wallSlopeDeg).</summary>
        public float cosWall;

        /// <summary>Cosine of wallSlopeDeg less 5 degrees.</summary>
        public float cosWallLatched;

        /// <summary>Latest sprung mass override value.</summary>
        private float sprungMassOverride;

        internal bool RefreshSprungMassOverride(float value) {

            // Exact float comparison reports any change so callers can rebuild derived mass
            // values.
            bool changed = sprungMassOverride != value;
            sprungMassOverride = value;
            return changed;
        }

        internal void RefreshContact(in RCCP_ContactSettings s) {

            // The floor keeps divisions by travel finite when the authored travel is zero or
            // negative.
            travel = RCCP_Math.Max(s.travel, 0.001f);
            startMargin = RCCP_Math.Max(0f, s.startMargin);
            cosWall = RCCP_Math.Cos(s.wallSlopeDeg * Mathf.Deg2Rad);
            // Latched uses a 5 degree lower angle, so its cosine is larger; with the default 75
            // degrees it is cos 70, about 0.342, against cos 75, about 0.259. This gives a
            // hysteresis band.
            cosWallLatched = RCCP_Math.Cos((s.wallSlopeDeg - RCCP_WheelContact.WallReleaseDeg) * Mathf.Deg2Rad);
        }

    }
}
