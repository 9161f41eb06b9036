/*
 * Finds a wheel's ground contact from a fan of sphere casts. Frame builds the steered wheel frame,
 * and BuildSamples places an odd number of spheres along an arc of the lower rim, all cast along
 * -axis. The hits for those samples come back into ValidateSamples, which turns each hit into a
 * compression and a normal. ResolveValidated then picks the deepest supporting sample or an
 * optional fallback hit, blends nearby normals, and smooths the result against RCCP_ContactMemory.
 * It also builds friction axes from the result. That memory carries wasGrounded, filteredNormal
 * and the wall latch from one call to the next, so each wheel needs its own memory passed on every
 * call.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using static QualeVo.RCCP_Math;

namespace QualeVo
{
    [MovedFrom(true, "", null, null)]
    public static class RCCP_WheelContact
    {
        public const float CosMin = 0.258819f;
        public const float PhiCapDeg = 75f;
        /// <summary>
        /// While the wall latch is set, the wall threshold uses wallSlopeDeg minus this value. A
        /// cache built by RCCP_WheelSettingsCache.RefreshContact with wallSlopeDeg 75 then treats
        /// normals steeper than 70 degrees as wall.
        /// </summary>
        public const float WallReleaseDeg = 5f;
        /// <summary>
        /// Bounds SampleCount and sizes every stackalloc buffer below.
        /// </summary>
        public const int MaxSamples = 9;
        private const float Deg2Rad = 0.017453292f;
        private const float SupportPlaneCos = 0.9961947f;

        /// <summary>
        /// Half-angle of the sample arc: the rim angle at which the rim rises hStep above its
        /// lowest point. For example, r = 0.35 and step 0.15 give acos(0.571) ≈ 55 degrees, and the
        /// result is capped at 75 degrees.
        /// </summary>
        static public float PhiMax(in RCCP_ContactSettings s)
        {
            // Capping hStep at 0.9·r keeps the acos argument at or above 0.1.
            float r = Max(s.radius, 0.001f), hStep = Min(Max(s.maxStepHeight, 0f), 0.9f * r);
            return Min(Acos(Clamp(1f - hStep / r, -1f, 1f)), PhiCapDeg * Deg2Rad);
        }

        public static RCCP_ContactFrame Frame(Vector3 anchor, Vector3 axis, Vector3 forward, float steerRadians)
        {
            // The steered forward has its axis component removed, so forward, side and axis are
            // orthogonal; side = axis × forward.
            Vector3 k = Unit(axis), a = RotateAbout(forward, k, steerRadians), q = Unit(a - k * Vector3.Dot(k, a));
            return new RCCP_ContactFrame { anchor = anchor, axis = k, forward = q, side = Vector3.Cross(k, q) };
        }

        static public int SampleCount(in RCCP_ContactSettings s)
        {
            // The count is clamped to 1..9, and an even count is reduced by one so index n/2 is
            // the centre sample; for example, 8 becomes 7 with centre index 3.
            int n = s.samples < 1 ? 1 : s.samples > MaxSamples ? MaxSamples : s.samples;
            return (n & 1) == 0 ? n - 1 : n;
        }

        public static float SphereRadius(in RCCP_ContactSettings s)
        {
            // The sphere radius is half the patch width, at least 0.005 and at most half the wheel
            // radius; a 0.2 width gives 0.1.
            return Min(Max(0.5f * s.contactPatchWidth, 0.005f), 0.5f * Max(s.radius, 0.001f));
        }

        public static float SampleAngle(int index, int count, float phiMax)
        {
            // Spreads angles evenly from -phiMax to +phiMax; with 7 samples, index 0 is -phiMax, 3
            // is 0 and 6 is +phiMax.
            return count > 1 ? phiMax * (2f * index / (count - 1) - 1f) : 0f;
        }

        /// <summary>
        /// Writes SampleCount(s) entries starting at offset.
        /// </summary>
        public static void BuildSamples(in RCCP_ContactSettings s, in RCCP_ContactFrame f, Span<RCCP_ContactSample> samples, int offset)
        {
            int n = SampleCount(s);
            float r = Max(s.radius, 0.001f), rSample = SphereRadius(s), phiMax = PhiMax(s),
                  length = Max(s.travel, 0.001f) + Max(0f, s.startMargin) + Max(0f, s.contactMargin);
            Vector3 down = -f.axis;
            for (int i = 0; i < n; i++)
            {
                float phi = SampleAngle(i, n, phiMax);
                // Direction from the wheel centre to the rim at angle phi in the forward/down
                // plane.
                Vector3 d = f.forward * Sin(phi) - f.axis * Cos(phi);
                // Each sphere centre sits r - rSample from the hub, so the sphere touches the rim,
                // and is lifted startMargin up the axis. Every cast uses the same downward
                // direction and length, travel + startMargin + contactMargin.
                samples[offset + i] = new RCCP_ContactSample
                {
                    origin = f.anchor + d * (r - rSample) + f.axis * Max(0f, s.startMargin),
                    radius = rSample,
                    direction = down,
                    distance = length
                };
            }
        }

        /// <summary>
        /// Rebuilds the settings cache on every call and never passes the centre flag, so
        /// compression beyond travel is always rejected here.
        /// </summary>
        public static bool IsSampleValid(in RCCP_ContactSettings s, in RCCP_ContactFrame f,
                                         in RCCP_ContactSample sample, in RCCP_SampleHit hit,
                                         out float compression, out Vector3 normal)
        {
            var cache = new RCCP_WheelSettingsCache();
            cache.RefreshContact(in s);
            return IsSampleValid(in cache, in f, in sample, in hit, false, out compression, out normal);
        }

        private static bool IsSampleValid(in RCCP_WheelSettingsCache cache, in RCCP_ContactFrame f,
                                          in RCCP_ContactSample sample, in RCCP_SampleHit hit,
                                          bool centre, out float compression, out Vector3 normal)
        {
            compression = 0f;
            normal = f.axis;

            if (!hit.hit || !(hit.distance > 0f) || float.IsInfinity(hit.distance)
                || !Finite(hit.point) || !Finite(hit.normal))
            {
                return false;
            }

            // v runs from the hit point to the sphere centre at impact, so its direction is the
            // surface normal seen by the sphere. The hit normal is used only when that gap is
            // under 1e-5.
            Vector3 v = sample.origin + sample.direction * hit.distance - hit.point;
            float d = Length(v);
            if (float.IsNaN(d) || float.IsInfinity(d))
            {
                return false;
            }
            Vector3 n = d > 1e-5f ? v / d : Unit(hit.normal);
            if (!Finite(n))
            {
                return false;
            }
            normal = n;

            // For example, travel 0.2, startMargin 0.05 and a hit at 0.1 give 0.15. Only the
            // centre sample may exceed travel, which lets it report bottoming.
            compression = cache.travel + cache.startMargin - hit.distance;
            if (float.IsNaN(compression) || float.IsInfinity(compression) || compression < 0f
                || (!centre && compression > cache.travel))
            {
                return false;
            }

            // The sample counts only if the normal lies within wallSlopeDeg of the axis.
            return Vector3.Dot(normal, f.axis) >= cache.cosWall;
        }

        /// <summary>
        /// Validates SampleCount(s) samples from offset into validated, rejected ones too: their compression and normal
        /// are still read (a wall-facing reject flags a wall, a reject past travel can be higher support). A sample with
        /// no hit keeps compression 0 and the axis as normal. Returns 1 when any sample is valid.
        /// </summary>
        internal static byte ValidateSamples(in RCCP_ContactSettings s, in RCCP_WheelSettingsCache cache,
                                             in RCCP_ContactFrame f, ReadOnlySpan<RCCP_ContactSample> samples,
                                             ReadOnlySpan<RCCP_SampleHit> hits, Span<RCCP_ValidatedSample> validated,
                                             int offset)
        {
            int n = SampleCount(s);
            byte any = 0;
            for (int i = 0; i < n; i++)
            {
                // The centre flag goes to index n/2, matching SampleCount's odd count.
                bool valid = IsSampleValid(in cache, in f, in samples[offset + i], in hits[offset + i], i == n / 2,
                                           out float compression, out Vector3 normal);
                validated[offset + i] = new RCCP_ValidatedSample
                {
                    valid = valid ? (byte)1 : (byte)0, compression = compression, normal = normal
                };
                if (valid)
                {
                    any = 1;
                }
            }
            return any;
        }

        internal static bool ShareSupportPlane(in RCCP_ContactSettings s,
                                               Vector3 centrePoint, Vector3 centreNormal,
                                               Vector3 point, Vector3 normal)
        {
            // Both conditions must hold: the normals nearly agree, and the point lies within
            // contactMargin (at least 1 mm) of the centre plane.
            return Vector3.Dot(centreNormal, normal) >= SupportPlaneCos
                && Abs(Vector3.Dot(point - centrePoint, centreNormal))
                <= Max(0.001f, s.contactMargin);
        }

        public static RCCP_ContactResult Resolve(in RCCP_ContactSettings s, in RCCP_ContactFrame f,
                                                 ReadOnlySpan<RCCP_ContactSample> samples,
                                                 ReadOnlySpan<RCCP_SampleHit> hits,
                                                 int offset, float deltaTime,
                                                 ref RCCP_ContactMemory memory,
                                                 RCCP_FallbackHit fallback = default)
        {
            var cache = new RCCP_WheelSettingsCache();
            cache.RefreshContact(in s);
            // Sample indices are rebased to 0 in this local buffer, and hits is sliced by the same
            // offset so the indices line up.
            Span<RCCP_ValidatedSample> validated = stackalloc RCCP_ValidatedSample[MaxSamples];
            ValidateSamples(in s, in cache, in f,
                            samples.Slice(offset), hits.Slice(offset), validated, 0);
            return ResolveValidated(in s, in cache, in f, validated,
                                    hits.Slice(offset), 0, deltaTime,
                                    ref memory, fallback);
        }

        internal static RCCP_ContactResult ResolveValidated(in RCCP_ContactSettings s,
                                                            in RCCP_WheelSettingsCache cache,
                                                            in RCCP_ContactFrame f,
                                                            ReadOnlySpan<RCCP_ValidatedSample> validated,
                                                            ReadOnlySpan<RCCP_SampleHit> hits,
                                                            int offset, float deltaTime,
                                                            ref RCCP_ContactMemory memory,
                                                            RCCP_FallbackHit fallback = default)
        {
            var r = new RCCP_ContactResult();
            int n = SampleCount(s);
            float travel = cache.travel;
            // Defaults describe an airborne wheel: hub at full droop, every normal equal to the
            // axis, and no winning sample.
            Vector3 hub = f.anchor - f.axis * travel;
            r.hub = hub;
            r.normal = f.axis;
            r.rawNormal = f.axis;
            r.frictionNormal = f.axis;
            r.longitudinal = f.forward;
            r.lateral = f.side;
            r.winningSample = -1;

            // Once latched, the stricter threshold holds until a contact is found.
            float cosWall = memory.wallLatched ? cache.cosWallLatched : cache.cosWall;
            Span<float> support = stackalloc float[MaxSamples];
            Span<Vector3> samplesValid = stackalloc Vector3[MaxSamples];
            Span<bool> valid = stackalloc bool[MaxSamples];
            float comp = 0f;
            int winner = -1;
            bool wallReject = false;
            for (int i = 0; i < n; i++)
            {
                valid[i] = false;
                RCCP_ValidatedSample sample = validated[offset + i];
                float compression = sample.compression;
                Vector3 nl = sample.normal;
                // The wall test runs before the valid check, so a rejected sample with a steep
                // normal still flags a wall. A sample with no hit keeps the axis as its normal and
                // never does.
                if (Vector3.Dot(nl, f.axis) < cosWall)
                {
                    wallReject = true;
                    continue;
                }
                if (sample.valid == 0)
                {
                    continue;
                }
                support[i] = compression;
                samplesValid[i] = nl;
                valid[i] = true;
                // The deepest compression wins; ties keep the lower index.
                if (winner < 0 || compression > comp)
                {
                    comp = compression;
                    winner = i;
                }
            }

            int zeroIndex = n / 2;
            bool fallbackWon = false;
            // The fallback is consulted only when no sample won, or when it overlaps the centre.
            if (fallback.valid != 0 && (winner < 0 || fallback.centreOverlap))
            {
                float cosFalLocal = Vector3.Dot(fallback.normal, f.axis);
                if (cosFalLocal > 0f && cosFalLocal >= cosWall)
                {
                    // sFal is a depth derived from the fallback distance, with a sphere term for
                    // tilt. comp becomes travel + sFal, so a winning fallback is always reported
                    // as bottomed, with sFal as overtravel.
                    float sFal = cache.startMargin + s.radius
                               + SphereRadius(s) * (1f / cosFalLocal - 1f)
                               - fallback.distance;
                    if (float.IsNaN(sFal) || float.IsInfinity(sFal))
                    {
                        sFal = 0f;
                    }
                    // Against a sample winner, the fallback needs a depth of at least startMargin
                    // and above zero.
                    fallbackWon = winner < 0 || (sFal > 0f && sFal >= cache.startMargin);
                    if (fallbackWon)
                    {
                        comp = travel + Max(0f, sFal);
                    }
                }
                else
                {
                    // A fallback normal that faces away from the axis or is too steep flags a
                    // wall.
                    wallReject = true;
                }
            }

            if (winner < 0 && !fallbackWon)
            {
                // A miss clears the grounded history, so the next contact starts without normal
                // smoothing.
                memory.wasGrounded = false;
                memory.wallLatched = wallReject;
                r.wallContact = wallReject;
                return r;
            }
            memory.wallLatched = false;

            float cComp = comp;
            // Compression is clamped to travel; any excess is reported as overtravel.
            if (cComp >= travel)
            {
                cComp = travel;
                r.bottomed = true;
            }

            float tau = Max(s.contactMargin, 1e-5f);
            Vector3 raw = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                if (!valid[i])
                {
                    continue;
                }
                // The centre sample weighs 1 and the others weigh offAxisWeight. Each weight fades
                // linearly to zero for samples contactMargin shallower than the winner; with a
                // margin of 0.005, a sample 0.002 shallower keeps 0.6 of its weight.
                float kernel = (i == zeroIndex ? 1f : Max(0f, s.offAxisWeight))
                             * Max(0f, 1f - (comp - support[i]) / tau);
                raw += samplesValid[i] * kernel;
            }
            // If the weights cancel out, the winner's own normal is used.
            Vector3 nRaw = fallbackWon ? fallback.normal
                         : (Length(raw) > 1e-6f ? Unit(raw) : samplesValid[winner]);
            Vector3 n2 = nRaw;
            // For example, dt 0.02 and smooth time 0.03 give alpha ≈ 0.49. maxAlpha caps the turn
            // at normalMaxRate radians per second; a 0.1 rad gap at a rate of 10 allows 2, so
            // alpha stays.
            if (memory.wasGrounded && Length(memory.filteredNormal) > 0.5f && s.normalSmoothTime > 0f)
            {
                float dt = Max(deltaTime, 0f);
                float alpha = 1f - Exp(-dt / Max(s.normalSmoothTime, 1e-4f));
                float angle = AngleBetween(memory.filteredNormal, nRaw);
                float maxAlpha = Max(0f, s.normalMaxRate) * dt / Max(angle, 1e-5f);
                n2 = Unit(SlerpUnit(memory.filteredNormal, nRaw, Min(alpha, maxAlpha)));
            }
            // Stored even when not smoothed, so the next call blends from this normal.
            memory.filteredNormal = n2;
            memory.wasGrounded = true;

            // Only the friction normal is limited to maxDrivableSlopeDeg; normal and rawNormal
            // keep the true tilt.
            Vector3 nk = ClampIntoCone(n2, f.axis, s.maxDrivableSlopeDeg * Deg2Rad);
            Vector3 longitudinal = f.forward - nk * Vector3.Dot(nk, f.forward);
            bool tireCapable = true;
            Vector3 lateral;
            // If forward is nearly parallel to the normal, the axes are built from side instead.
            // If both are degenerate, the tire is marked unable to produce force.
            if (Length(longitudinal) < 0.1f)
            {
                lateral = f.side - nk * Vector3.Dot(nk, f.side);
                if (Length(lateral) < 0.1f)
                {
                    tireCapable = false;
                    lateral = f.side;
                }
                lateral = Unit(lateral);
                longitudinal = Vector3.Cross(lateral, nk);
            }
            else
            {
                longitudinal = Unit(longitudinal);
                lateral = Vector3.Cross(nk, longitudinal);
            }

            r.grounded = true;
            r.tireCapable = tireCapable;
            r.point = fallbackWon ? fallback.point : hits[offset + winner].point;
            r.normal = n2;
            r.rawNormal = nRaw;
            r.frictionNormal = nk;
            r.longitudinal = longitudinal;
            r.lateral = lateral;
            r.compression = cComp;
            r.overtravel = comp - cComp;
            // cosTheta uses the smoothed normal, not the cone-clamped one.
            r.cosTheta = Vector3.Dot(f.axis, n2);
            r.winningSample = fallbackWon ? -1 : winner;
            r.hub = hub + f.axis * cComp;
            return r;
        }

        public static Vector3 ClampIntoCone(Vector3 n, Vector3 axis, float maxAngleRadians)
        {
            float theta = Acos(Clamp(Vector3.Dot(n, axis), -1f, 1f));
            if (theta <= maxAngleRadians)
            {
                return n;
            }
            // Rotating n about n × axis moves it toward the axis by the excess angle. An
            // antiparallel n has no defined plane and is returned unchanged.
            Vector3 t = Vector3.Cross(n, axis);
            float mag = Length(t);
            if (mag < 1e-5f)
            {
                return n;
            }
            return Unit(RotateAbout(n, t / mag, theta - maxAngleRadians));
        }

        public static Vector3 RotateAbout(Vector3 v, Vector3 axis, float radians)
        {
            float c = Cos(radians), s = Sin(radians);
            // Rodrigues rotation; axis must be unit length for the result to keep v's length.
            return v * c + Vector3.Cross(axis, v) * s + axis * (Vector3.Dot(axis, v) * (1f - c));
        }

        public static Vector3 SlerpUnit(Vector3 from, Vector3 to, float t)
        {
            float theta = Acos(Clamp(Vector3.Dot(from, to), -1f, 1f));
            // Nearly equal vectors use a normalised lerp, and nearly opposite ones return the
            // target, because the arc is undefined there. Inputs are assumed to be unit vectors.
            if (theta < 1e-4f)
            {
                return Unit(from + (to - from) * t);
            }
            if (theta > 3.1414928f)
            {
                return to;
            }
            float s = Sin(theta);
            return (from * Sin((1f - t) * theta) + to * Sin(t * theta)) / s;
        }

        private static float AngleBetween(Vector3 a, Vector3 b)
        {
            return Acos(Clamp(Vector3.Dot(a, b), -1f, 1f));
        }

        private static float Length(Vector3 v)
        {
            return Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        }

        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
                && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
                && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }

        private static Vector3 Unit(Vector3 v)
        {
            float l = Length(v);
            // A near-zero vector maps to zero instead of NaN, so callers must handle a zero
            // result.
            return l > 1e-12f ? v / l : Vector3.zero;
        }

        private static float Clamp(float v, float lo, float hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
