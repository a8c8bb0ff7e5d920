/*
 * Turns an eOrigin anchor into the x and y offset of that point inside a box of the given width
 * and height.
 */
namespace SolbeTec.Resources
{
    public static class eOriginMethods
    {
        /// <summary>
        /// Centre anchors use half the size. For example, MiddleCentre with 64 by 32 gives (32,
        /// 16), and BottomRight gives (64, 32).
        /// </summary>
        public static void GetOriginPos(this eOrigin origin, float _width, float _height, out float originX, out float originY)
        {
            switch (origin)
            {
                case eOrigin.TopCentre:
                    originX = _width / 2;
                    originY = 0;
                    break;
                case eOrigin.TopRight:
                    originX = _width;
                    originY = 0;
                    break;
                case eOrigin.MiddleLeft:
                    originX = 0;
                    originY = _height / 2;
                    break;
                case eOrigin.MiddleCentre:
                    originX = _width / 2;
                    originY = _height / 2;
                    break;
                case eOrigin.MiddleRight:
                    originX = _width;
                    originY = _height / 2;
                    break;
                case eOrigin.BottomLeft:
                    originX = 0;
                    originY = _height;
                    break;
                case eOrigin.BottomCentre:
                    originX = _width / 2;
                    originY = _height;
                    break;
                case eOrigin.BottomRight:
                    originX = _width;
                    originY = _height;
                    break;
                // Any value not listed above, TopLeft included, yields (0, 0).
                default:// eOrigin.TopLeft
                    originX = originY = 0;
                    break;
            }
        }
    }
}
