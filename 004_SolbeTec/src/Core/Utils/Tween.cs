/*
 * Easing curves built from a cubic Bezier whose ends are fixed at (0,0) and (1,1).
 */
namespace SolbeTec.Core.Utils
{
    public static class Tween
    {
        public static float EaseInCircular(float t)
        {
            return CubicBezier(t, 0.600f, 0.040f, 0.980f, 0.335f);
        }

        public static float EaseOutCircular(float t)
        {
            return CubicBezier(t, 0.075f, 0.82f, 0.165f, 1f);
        }

        public static float CubicBezier(float t, float x1, float y1, float x2, float y2)
        {
            point start = new point(0f,0f);
            point p1 = new point(x1, y1);
            point p2 = new point(x2, y2);
            point end = new point(1f, 1f);

            float inv = 1.0f - t;
            float inv2 = inv * inv;
            float c1 = inv2 * inv;
            float c2 = 3.0f * inv2 * t;
            float c3 = 3.0f * inv * t * t;
            // At t = 0.5 the weights are 0.125, 0.375, 0.375 and 0.125, so EaseOutCircular gives
            // 0.375*0.82 + 0.375*1 + 0.125 = 0.8075; t is the curve parameter, not the x position.
            float c4 = t * t * t;

            point result = c1 * start + c2 * p1 + c3 * p2 + c4 * end;
            return result.y;
        }
    }
}
