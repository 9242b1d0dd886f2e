// Stand-in for AForge.Math.Geometry.GeometryTools (AForge.Math.dll, AForge.NET Framework): angles in degrees.
using System;

namespace AForge.Math.Geometry
{
    public static class GeometryTools
    {
        /// <summary>Angle between the vectors startPoint→vector1end and startPoint→vector2end, 0 to 180 degrees.</summary>
        public static double GetAngleBetweenVectors(IntPoint startPoint, IntPoint vector1end, IntPoint vector2end)
        {
            return Angle(vector1end.X - startPoint.X, vector1end.Y - startPoint.Y, vector2end.X - startPoint.X, vector2end.Y - startPoint.Y, false);
        }

        /// <summary>Acute angle between the lines a1-a2 and b1-b2, 0 to 90 degrees.</summary>
        public static double GetAngleBetweenLines(IntPoint a1, IntPoint a2, IntPoint b1, IntPoint b2)
        {
            return Angle(a2.X - a1.X, a2.Y - a1.Y, b2.X - b1.X, b2.Y - b1.Y, true);
        }

        private static double Angle(double x1, double y1, double x2, double y2, bool acute)
        {
            double cos = (x1 * x2 + y1 * y2) / System.Math.Sqrt((x1 * x1 + y1 * y1) * (x2 * x2 + y2 * y2));
            if (acute)
            {
                cos = System.Math.Abs(cos);
            }
            return System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, cos))) * 180.0 / System.Math.PI;
        }
    }
}
