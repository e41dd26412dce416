/*
 * Converts latitude/longitude into local metre coordinates around a centre point and measures how
 * far a map's sides lean. GetMapSlantAngle averages the lean of the left and right edges, and
 * GetRotatePoint turns a metre offset by the negative of such an angle, which takes points on a
 * tilted map into the map's upright frame.
 */
using TraceTrainerNet8.Models;

namespace TraceTrainerNet8.Commons
{
    public class MathUtil
    {
        /// <summary>
        /// 获取地图倾斜角
        /// </summary>
        /// <returns></returns>
        public static double GetMapSlantAngle(SimpleCoordinate tl, SimpleCoordinate tr, SimpleCoordinate bl, SimpleCoordinate br)
        {
            // Edge vectors run from bottom to top: bl to tl on the left, br to tr on the right.
            double dy1 = tl.Y - bl.Y;
            double dy2 = tr.Y - br.Y;

            double dx1 = tl.X - bl.X;
            double dx2 = tr.X - br.X;

            return (GetSlantAngle(dx1, dy1) + GetSlantAngle(dx2, dy2)) / 2;
        }

        public static double GetSlantAngle(double x, double y)
        {
            double angle = 0;

            // Reproduces Math.Atan2(y, x) quadrant by quadrant, with (0, 0) giving 0.
            if (x > 0)
            {
                angle = Math.Atan(y / x);
            }
            else if (x < 0)
            {
                if (y >= 0)
                {
                    angle = Math.Atan(y / x) + Math.PI;
                }
                else
                {
                    angle = Math.Atan(y / x) - Math.PI;
                }
            }
            else if (x == 0)
            {
                if (y > 0)
                {
                    angle = Math.PI / 2;
                }
                else if (y < 0)
                {
                    angle = -Math.PI / 2;
                }
                else
                {
                    angle = 0;
                }
            }

            // Shifts so straight up (+Y) is 0: (0, 1) gives 0, (1, 0) gives -π/2, (-1, 0) gives
            // π/2, (0, -1) gives -π, and the wrap keeps results in [-π, π).
            angle -= Math.PI / 2;
            if (angle < -Math.PI)
            {
                angle += 2 * Math.PI;
            }
            return angle;
        }

        public static SimpleCoordinate GetRotatePoint<T>(T point, SimpleLocation centerPoint, double rotateAngle)
            where T : ILocation
        {
            SimpleCoordinate destCoordinate = new SimpleCoordinate()
            {
                Unit = (int)MetaData.CoordinateUnit.米,
            };
            var distancePoint = GetPointWithoutRotate(point, centerPoint);
            destCoordinate.X = Math.Cos(-rotateAngle) * distancePoint.X
                   - Math.Sin(-rotateAngle) * distancePoint.Y;
            destCoordinate.Y = Math.Sin(-rotateAngle) * distancePoint.X
                + Math.Cos(-rotateAngle) * distancePoint.Y;
            return destCoordinate;
        }

        public static SimpleCoordinate GetPointWithoutRotate<T>(T point, SimpleLocation centerPoint)
            where T : ILocation
        {
            var distanceLon = point.Longitude - centerPoint.Longitude;
            var distanceLat = point.Latitude - centerPoint.Latitude;
            // Equirectangular approximation at 111000 m per degree; longitude shrinks by
            // cos(latitude), so at 60° 0.001° of longitude is 55.5 m while 0.001° of latitude is
            // 111 m.
            SimpleCoordinate result = new SimpleCoordinate()
            {
                Unit = (int)MetaData.CoordinateUnit.米,
                X = distanceLon * 111000 * Math.Cos((centerPoint.Latitude) * 2 * Math.PI / 360),
                Y = distanceLat * 111000
            };
            return result;

        }
    }
}
