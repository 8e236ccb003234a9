/*
 * Stateless easing and interpolation helpers that map a progress value, normally 0 to 1, onto a
 * shaped curve or blend two values, so they can be called in any order.
 */
using UnityEngine;

namespace Melvezo.Legacy
{
    public static class EaseFunction
    {
        public static float EaseInPoly(float x)
        {
            var y = x * x;
            return 3.0f * y - 2.0f * y * x;
        }

        public static float EaseInSin(float x)
        {
            // Shifts a sine half-wave so x = 0 gives (1 − 1) / 2 = 0, x = 0.5 gives 0.5 and x = 1
            // gives (1 + 1) / 2 = 1.
            return (1.0f - Mathf.Sin((x + 0.5f) * Mathf.PI)) * 0.5f;
        }

        public static float EaseInOut(float x, float c)
        {
            var cx = c * x;

            return cx / (cx - x + 1);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Dips to −extAmount over the first extInterval, climbs to 1 + extAmount by 1 −
        /// extInterval, then settles back to 1; with 0.1 and 0.2, x = 0.5 gives 0.5 × 1.2 − 0.1 =
        /// 0.5.
        /// </summary>
        public static double EaseInSinEx(float x, float extAmount, float extInterval)
        {
            if (x < extInterval)
            {
                return -EaseInSin(x / extInterval) * extAmount;
            }

            if (x < 1.0f - extInterval)
            {
                return (EaseInSin((x - extInterval) / (1.0f - extInterval * 2.0f)) * (1.0f + 2.0f * extAmount) -
                        extAmount);
            }

            return 1.0f + EaseInSin((1.0f - x) / extInterval) * extAmount;
        }

        public static float HalflifeInterpolate(float a, float b, float t)
        {
            // Geometric blend a·(b/a)^t, so a = 1, b = 4, t = 0.5 gives 2; b/a must be positive
            // for Log to give a real number.
            return a * Mathf.Exp(Mathf.Log(b / a) * t);
        }

        public static float EaseOutBack(float start, float end, float value)
        {
            const float s = 1.70158f;
            end -= start;
            value = (value / 1) - 1;

            return end * (value * value * ((s + 1) * value + s) + 1) + start;
        }

        public static float EaseOutCubic(float start, float end, float value)
        {
            value--;
            end -= start;
            return end * (value * value * value + 1) + start;
        }
    }
}
