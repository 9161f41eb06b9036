using System;

namespace QualeVo {

    /// <summary>
    /// Splits the body mass over the wheel stations so the shares sum to the mass and balance its moments about the
    /// centre of mass. Of all such splits it takes the one closest to an even split, which is the static load of equal
    /// springs under a rigid body. Pure math (no Monobehaviour).
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    public static class RCCP_SprungMass {

        /// <summary>Smallest share a station keeps, as a fraction of the even share, when the centre of mass lies outside the stations.</summary>
        public const float MinShare = 0.05f;

        /// <summary>
        /// Writes count shares to sprungMass. Stations are hub offsets from the centre of mass along body x (right) and z
        /// (forward). Four stations at (±0.8, ±1.3) around the centre give mass / 4 each; moving the centre of mass 0.13 m
        /// forward gives the front pair 0.55 of the mass.
        /// </summary>
        public static void Solve(float[] stationsX, float[] stationsZ, int count, float mass, float[] sprungMass) {

            if (count <= 0) return;
            double even = (double)mass / count, cx = 0, cz = 0;
            for (int i = 0; i < count; i++) {
                cx += stationsX[i];
                cz += stationsZ[i];
            }
            cx /= count;
            cz /= count;
            // Shares m = even + b (x - cx) + c (z - cz) always sum to the mass; the two moment conditions give
            // S [b c] = -mass [cx cz] with S the scatter of the stations about their centroid.
            double sxx = 0, sxz = 0, szz = 0;
            for (int i = 0; i < count; i++) {
                double x = stationsX[i] - cx, z = stationsZ[i] - cz;
                sxx += x * x; sxz += x * z; szz += z * z;
            }
            double trace = sxx + szz, det = sxx * szz - sxz * sxz, b = 0, c = 0;
            if (det > 1e-9 * trace * trace) {
                b = -mass * (szz * cx - sxz * cz) / det;
                c = -mass * (sxx * cz - sxz * cx) / det;
            } else if (trace > 1e-12) {
                // Stations on one line (one axle, a bicycle) can balance only the moment along that line; the other
                // moment is left to whatever else holds the body.
                double ux = sxx >= szz ? sxx : sxz, uz = sxx >= szz ? sxz : szz, length = Math.Sqrt(ux * ux + uz * uz);
                ux /= length;
                uz /= length;
                double along = -mass * (ux * cx + uz * cz) / trace;
                b = along * ux;
                c = along * uz;
            }
            double total = 0;
            for (int i = 0; i < count; i++) {
                double share = even + b * (stationsX[i] - cx) + c * (stationsZ[i] - cz);
                // The negated test also floors a NaN share.
                if (!(share >= MinShare * even)) share = MinShare * even;
                sprungMass[i] = (float)share;
                total += share;
            }
            // Floored shares are scaled back so the sum stays the body mass.
            for (int i = 0; i < count; i++) sprungMass[i] = (float)(sprungMass[i] * mass / total);
        }
    }
}
