// Stand-in for AForge.IntPoint (AForge.dll, AForge.NET Framework): the integer point 004 uses for marker corners.
using System;

namespace AForge
{
    public struct IntPoint
    {
        public int X;
        public int Y;

        public IntPoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        public float DistanceTo(IntPoint anotherPoint)
        {
            int dx = X - anotherPoint.X;
            int dy = Y - anotherPoint.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
