// Stand-in for AForge.Math.Geometry.SimpleShapeChecker (AForge.Math.dll, AForge.NET Framework): tells whether
// a blob's edge points form a quadrilateral and returns its corners clockwise on screen.
using System;
using System.Collections.Generic;

namespace AForge.Math.Geometry
{
    public class SimpleShapeChecker
    {
        private const float MinAcceptableDistortion = 0.5f;
        private const float RelativeDistortionLimit = 0.03f;

        public bool IsQuadrilateral(List<IntPoint> edgePoints, out List<IntPoint> corners)
        {
            corners = FindCorners(edgePoints);
            if (corners.Count != 4)
            {
                return false;
            }

            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (IntPoint point in edgePoints)
            {
                minX = System.Math.Min(minX, point.X);
                minY = System.Math.Min(minY, point.Y);
                maxX = System.Math.Max(maxX, point.X);
                maxY = System.Math.Max(maxY, point.Y);
            }

            // The mean distance of the edge points to the nearest side must stay within the distortion limit.
            double total = 0;
            foreach (IntPoint point in edgePoints)
            {
                double nearest = double.MaxValue;
                for (int i = 0; i < 4; i++)
                {
                    nearest = System.Math.Min(nearest, DistanceToSegment(point, corners[i], corners[(i + 1) % 4]));
                }
                total += nearest;
            }
            double limit = System.Math.Max(MinAcceptableDistortion, ((maxX - minX) + (maxY - minY)) / 2.0 * RelativeDistortionLimit);
            return total / edgePoints.Count <= limit;
        }

        private static List<IntPoint> FindCorners(List<IntPoint> points)
        {
            List<IntPoint> corners = new List<IntPoint>();
            if (points.Count < 4)
            {
                return corners;
            }

            double cx = 0, cy = 0;
            foreach (IntPoint point in points)
            {
                cx += point.X;
                cy += point.Y;
            }
            IntPoint center = new IntPoint((int)(cx / points.Count), (int)(cy / points.Count));
            IntPoint point1 = Furthest(points, center);
            IntPoint point2 = Furthest(points, point1);

            // The furthest point on each side of the diagonal point1-point2 gives the other two corners.
            IntPoint right = point1, left = point1;
            double rightDistance = 0, leftDistance = 0;
            double length = point1.DistanceTo(point2);
            foreach (IntPoint point in points)
            {
                double cross = (double)(point2.X - point1.X) * (point.Y - point1.Y) - (double)(point2.Y - point1.Y) * (point.X - point1.X);
                double distance = System.Math.Abs(cross) / length;
                if (cross < 0 && distance > rightDistance)
                {
                    rightDistance = distance;
                    right = point;
                }
                else if (cross > 0 && distance > leftDistance)
                {
                    leftDistance = distance;
                    left = point;
                }
            }

            // A side that hardly leaves the diagonal makes the shape a triangle.
            corners.Add(point1);
            if (rightDistance >= 0.1 * length)
            {
                corners.Add(right);
            }
            corners.Add(point2);
            if (leftDistance >= 0.1 * length)
            {
                corners.Add(left);
            }
            return corners;
        }

        private static IntPoint Furthest(List<IntPoint> points, IntPoint from)
        {
            IntPoint result = from;
            float best = -1;
            foreach (IntPoint point in points)
            {
                float distance = point.DistanceTo(from);
                if (distance > best)
                {
                    best = distance;
                    result = point;
                }
            }
            return result;
        }

        private static double DistanceToSegment(IntPoint p, IntPoint a, IntPoint b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double lengthSquared = dx * dx + dy * dy;
            double t = lengthSquared == 0 ? 0 : System.Math.Max(0, System.Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared));
            double x = a.X + t * dx - p.X, y = a.Y + t * dy - p.Y;
            return System.Math.Sqrt(x * x + y * y);
        }
    }
}
