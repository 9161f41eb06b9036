using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Deterministic viewpoint selection for the crash camera.
    /// </summary>
    [MovedFrom(true)]
    public static class RCCP_ShotScoring
    {
        /// <summary>
        /// 30-degree steps; with two elevations and two distances, at most 48 raycasts per
        /// selection.
        /// </summary>
        const int CandidateAzimuths = 12;

        static readonly float[] CandidateElevations = { 8.0f, 28.0f };

        /// <summary>
        /// Exceeds the 3.2 spread of the other score terms, so within one distance pass any clear
        /// candidate beats one crossing the subject.
        /// </summary>
        public const float SelfOcclusionPenalty = 10.0f;

        /// <summary>
        /// Returns true when a collider outside subjectRoot obscures the segment.
        /// Hits on colliders that are descendants of a non-null subjectRoot count as subject hits;
        /// subjectCrossesLine reports whether such a hit has been seen.
        /// </summary>
        public static bool IsSightlineBlocked(Vector3 from, Vector3 to, int occlusionMask, Transform subjectRoot, RaycastHit[] buffer, out bool subjectCrossesLine)
        {
            subjectCrossesLine = false;

            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance <= Mathf.Epsilon)
                return false;

            int hitCount = Physics.RaycastNonAlloc(from, delta / distance, buffer, distance, occlusionMask, QueryTriggerInteraction.Ignore);

            // A full buffer may have dropped hits: treat the sight line as blocked.
            if (hitCount >= buffer.Length)
                return true;

            bool nonSubjectHit = false;

            for (int i = 0; i < hitCount; i++) {
                // IsChildOf is also true for subjectRoot itself.
                if (subjectRoot != null && buffer[i].collider.transform.IsChildOf(subjectRoot))
                    subjectCrossesLine = true;
                else
                    nonSubjectHit = true;
            }

            return nonSubjectHit;
        }

        /// <summary>Returns the world-space position seen from the anchor for azimuth, elevation and distance.</summary>
        public static Vector3 CandidatePosition(Vector3 anchor, float azimuthDegrees, float elevationDegrees, float distance)
        {
            // Negative pitch raises the forward vector. Example: 28 degrees at 10 m lies about 4.7
            // m up and 8.8 m out; azimuth 0 points along world +Z.
            Quaternion rotation = Quaternion.Euler(-elevationDegrees, azimuthDegrees, 0.0f);
            return anchor + rotation * Vector3.forward * distance;
        }

        /// <summary>
        /// Selects the highest scoring candidate around the anchor, trying the full shot distance first and half of it
        /// only when nothing was found. Candidates below the allowed anchor height or with a blocked sight line are skipped,
        /// and a sight line crossing the subject incurs SelfOcclusionPenalty.
        /// </summary>
        public static bool SelectImpactShot(Vector3 anchor, Vector3 normal, Vector3 carCentre,
            float shotDistance, int occlusionMask, Transform subjectRoot, RaycastHit[] buffer, out Vector3 position)
        {
            position = Vector3.zero;

            float[] distances = { shotDistance, shotDistance * 0.5f };
            float bestScore = float.NegativeInfinity;
            bool found = false;

            for (int distanceIndex = 0; distanceIndex < distances.Length; distanceIndex++) {
                for (int azimuthIndex = 0; azimuthIndex < CandidateAzimuths; azimuthIndex++) {
                    float azimuth = (360.0f / CandidateAzimuths) * azimuthIndex;

                    for (int elevationIndex = 0; elevationIndex < CandidateElevations.Length; elevationIndex++) {
                        Vector3 candidate = CandidatePosition(anchor, azimuth, CandidateElevations[elevationIndex], distances[distanceIndex]);

                        if (candidate.y < anchor.y - 0.5f)
                            continue;

                        if (IsSightlineBlocked(candidate, anchor, occlusionMask, subjectRoot, buffer, out bool subjectCrossesLine))
                            continue;

                        Vector3 candidateToAnchor = (anchor - candidate).normalized;
                        // 1 when the camera sits along the impact normal; a zero normal makes this
                        // term 0.
                        float score = Vector3.Dot(-candidateToAnchor, normal.normalized);
                        // Favours views where the car centre lies behind the impact point.
                        score += Vector3.Dot(candidateToAnchor, (carCentre - candidate).normalized) * 0.6f;

                        // The shorter fallback distance is slightly discounted.
                        score -= distanceIndex * 0.5f;

                        if (subjectCrossesLine)
                            score -= SelfOcclusionPenalty;

                        // Equal scores keep the earlier candidate, so ties resolve by loop order.
                        if (score <= bestScore)
                            continue;

                        bestScore = score;
                        position = candidate;
                        found = true;
                    }
                }

                // The half distance runs only when every full-distance candidate was rejected.
                if (found)
                    break;
            }

            return found;
        }
    }
}
