/*
 * Turns mouse-wheel input into one of four magnification steps, and a magnification into the
 * narrower camera field of view.
 */
using System;

namespace ScheduleIEndgameArsenal
{
    internal static class ScopeZoomPolicy
    {
        public static readonly float[] Magnifications = { 2f, 4f, 6f, 8f };

        // 4x is the opening view.
        public const int DefaultStep = 1;

        /// <summary>
        /// Any nonzero wheel moves exactly one step, clamped: step 3 with wheel +5 stays 3. NaN or
        /// 0 keeps the clamped current step.
        /// </summary>
        public static int Step(int current, float wheel)
        {
            current = Math.Clamp(current, 0, Magnifications.Length - 1);
            if (float.IsNaN(wheel) || wheel == 0f) return current;
            return Math.Clamp(current + (wheel > 0f ? 1 : -1),
                0, Magnifications.Length - 1);
        }

        public static float FieldOfView(float normalFov,float magnification)
        {
            if (!float.IsFinite(normalFov)) normalFov = 75f;
            if (!float.IsFinite(magnification)) magnification = 4f;
            normalFov = Math.Clamp(normalFov,20f,140f);
            magnification = Math.Clamp(magnification,1f,8f);
            var radians = normalFov * Math.PI / 180.0;
            // Tangent-scaled zoom: 75° at 4x gives 2·atan(tan 37.5° / 4), about 21.7°.
            var zoomed = 2 * Math.Atan(Math.Tan(radians/2) / magnification)
                         * 180 / Math.PI;
            return (float)Math.Clamp(zoomed,5d,normalFov);
        }
    }
}
