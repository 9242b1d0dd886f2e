// Stand-in for AForge.Imaging.BlobCounter, Blob and ObjectsOrder (AForge.Imaging.dll, AForge.NET Framework):
// 8-connected labelling of the pixels brighter than 0.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace AForge.Imaging
{
    public enum ObjectsOrder
    {
        None,
        Size
    }

    public class Blob
    {
        internal int ID;
        internal Rectangle Rectangle;
        internal int Area;
    }

    public class BlobCounter
    {
        private int[] labels;
        private int width;
        private Blob[] blobs = new Blob[0];

        public int MinWidth { get; set; }
        public int MinHeight { get; set; }
        public bool FilterBlobs { get; set; }
        public ObjectsOrder ObjectsOrder { get; set; }

        public void ProcessImage(Bitmap image)
        {
            int stride;
            int bpp = Pixels.BytesPerPixel(image);
            byte[] bytes = Pixels.Read(image, out stride);
            width = image.Width;
            int height = image.Height;
            labels = new int[width * height];
            List<Blob> found = new List<Blob>();
            Stack<int> pending = new Stack<int>();

            for (int start = 0; start < labels.Length; start++)
            {
                if (labels[start] != 0 || Pixels.Luma(bytes, start / width * stride + start % width * bpp, bpp) <= 0)
                {
                    continue;
                }
                Blob blob = new Blob { ID = found.Count + 1 };
                int minX = width, minY = height, maxX = -1, maxY = -1;
                labels[start] = blob.ID;
                pending.Push(start);
                while (pending.Count > 0)
                {
                    int index = pending.Pop();
                    int x = index % width, y = index / width;
                    blob.Area++;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                    for (int ny = Math.Max(0, y - 1); ny <= Math.Min(height - 1, y + 1); ny++)
                    {
                        for (int nx = Math.Max(0, x - 1); nx <= Math.Min(width - 1, x + 1); nx++)
                        {
                            int next = ny * width + nx;
                            if (labels[next] == 0 && Pixels.Luma(bytes, ny * stride + nx * bpp, bpp) > 0)
                            {
                                labels[next] = blob.ID;
                                pending.Push(next);
                            }
                        }
                    }
                }
                blob.Rectangle = new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
                if (!FilterBlobs || (blob.Rectangle.Width >= MinWidth && blob.Rectangle.Height >= MinHeight))
                {
                    found.Add(blob);
                }
            }

            if (ObjectsOrder == ObjectsOrder.Size)
            {
                found.Sort((a, b) => b.Area.CompareTo(a.Area));
            }
            blobs = found.ToArray();
        }

        public Blob[] GetObjectsInformation()
        {
            return (Blob[])blobs.Clone();
        }

        /// <summary>The leftmost and rightmost pixel of the blob on each of its rows.</summary>
        public void GetBlobsLeftAndRightEdges(Blob blob, out List<IntPoint> leftEdge, out List<IntPoint> rightEdge)
        {
            leftEdge = new List<IntPoint>();
            rightEdge = new List<IntPoint>();
            for (int y = blob.Rectangle.Top; y < blob.Rectangle.Bottom; y++)
            {
                int left = -1, right = -1;
                for (int x = blob.Rectangle.Left; x < blob.Rectangle.Right; x++)
                {
                    if (labels[y * width + x] == blob.ID)
                    {
                        if (left < 0)
                        {
                            left = x;
                        }
                        right = x;
                    }
                }
                if (left >= 0)
                {
                    leftEdge.Add(new IntPoint(left, y));
                    rightEdge.Add(new IntPoint(right, y));
                }
            }
        }

        /// <summary>The row ends and the column ends of the blob, each point once.</summary>
        public List<IntPoint> GetBlobsEdgePoints(Blob blob)
        {
            List<IntPoint> left, right;
            GetBlobsLeftAndRightEdges(blob, out left, out right);
            HashSet<IntPoint> seen = new HashSet<IntPoint>();
            List<IntPoint> edge = new List<IntPoint>();
            left.AddRange(right);
            for (int x = blob.Rectangle.Left; x < blob.Rectangle.Right; x++)
            {
                int top = -1, bottom = -1;
                for (int y = blob.Rectangle.Top; y < blob.Rectangle.Bottom; y++)
                {
                    if (labels[y * width + x] == blob.ID)
                    {
                        if (top < 0)
                        {
                            top = y;
                        }
                        bottom = y;
                    }
                }
                if (top >= 0)
                {
                    left.Add(new IntPoint(x, top));
                    left.Add(new IntPoint(x, bottom));
                }
            }
            foreach (IntPoint point in left)
            {
                if (seen.Add(point))
                {
                    edge.Add(point);
                }
            }
            return edge;
        }
    }
}
