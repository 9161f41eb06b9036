using System;

namespace QualeVo {

    /// <summary>
    /// Float wrappers used by the wheel solver's job code. NaN passes through every call, so callers can test the result
    /// once instead of every input.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    public static class RCCP_Math {

        public static float Abs(float value) => MathF.Abs(value);

        public static float Max(float a, float b) => MathF.Max(a, b);

        public static float Min(float a, float b) => MathF.Min(a, b);

        public static float Sqrt(float value) => MathF.Sqrt(value);

        public static float Sin(float radians) => MathF.Sin(radians);

        public static float Cos(float radians) => MathF.Cos(radians);

        public static float Acos(float value) => MathF.Acos(value);

        public static float Atan(float value) => MathF.Atan(value);

        public static float Exp(float value) => MathF.Exp(value);

        /// <summary>-1, 0 or 1; NaN stays NaN (MathF.Sign would throw).</summary>
        public static float Sign(float value) => value > 0f ? 1f : (value < 0f ? -1f : value);

        /// <summary>Rounds up, keeping the result a float so a NaN or infinite count can still be tested.</summary>
        public static float Ceiling(float value) => MathF.Ceiling(value);
    }
}
