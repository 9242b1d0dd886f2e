// Stand-in for the AForge.Imaging.Filters that 004_VelneMex and 005_part use (AForge.Imaging.dll, AForge.NET
// Framework). Each does its real image operation on 8 bpp grayscale, 24 bpp and 32 bpp System.Drawing bitmaps;
// the grayscale-only filters work on the BT709 brightness when given a colour image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace AForge.Imaging.Filters
{
    public abstract class BaseInPlaceFilter
    {
        public Bitmap Apply(Bitmap image)
        {
            Bitmap result = Image.Clone(image);
            ApplyInPlace(result);
            return result;
        }

        public void ApplyInPlace(Bitmap image)
        {
            int stride;
            byte[] bytes = Pixels.Read(image, out stride);
            Process(bytes, stride, image.Width, image.Height, Pixels.BytesPerPixel(image));
            Pixels.Write(image, bytes);
        }

        protected abstract void Process(byte[] bytes, int stride, int width, int height, int bpp);

        /// <summary>Applies map to every colour channel (not alpha) of every pixel.</summary>
        protected static void MapChannels(byte[] bytes, int stride, int width, int height, int bpp, Func<int, byte, byte> map)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int c = 0; c < Math.Min(bpp, 3); c++)
                    {
                        int offset = y * stride + x * bpp + c;
                        bytes[offset] = map(c, bytes[offset]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A positive factor stretches the levels factor..255-factor to 0..255; a negative one squeezes
    /// 0..255 into -factor..255+factor. The factor is limited to -127..127.
    /// </summary>
    public class ContrastCorrection : BaseInPlaceFilter
    {
        private readonly int factor;

        public ContrastCorrection(int factor)
        {
            this.factor = Math.Max(-127, Math.Min(127, factor));
        }

        protected override void Process(byte[] bytes, int stride, int width, int height, int bpp)
        {
            MapChannels(bytes, stride, width, height, bpp, (c, v) => factor > 0
                ? (byte)Math.Max(0, Math.Min(255, (v - factor) * 255 / (255 - 2 * factor)))
                : (byte)(-factor + v * (255 + 2 * factor) / 255));
        }
    }

    /// <summary>Stretches each channel's own min..max range to 0..255.</summary>
    public class ContrastStretch : BaseInPlaceFilter
    {
        protected override void Process(byte[] bytes, int stride, int width, int height, int bpp)
        {
            int[] min = { 255, 255, 255 };
            int[] max = { 0, 0, 0 };
            MapChannels(bytes, stride, width, height, bpp, (c, v) =>
            {
                min[c] = Math.Min(min[c], v);
                max[c] = Math.Max(max[c], v);
                return v;
            });
            MapChannels(bytes, stride, width, height, bpp, (c, v) => max[c] > min[c] ? (byte)((v - min[c]) * 255 / (max[c] - min[c])) : v);
        }
    }

    /// <summary>Pixels at or above the threshold become white (255), the rest black (0).</summary>
    public class Threshold : BaseInPlaceFilter
    {
        protected int threshold;

        public Threshold(int threshold)
        {
            this.threshold = threshold;
        }

        protected override void Process(byte[] bytes, int stride, int width, int height, int bpp)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int offset = y * stride + x * bpp;
                    Pixels.SetGray(bytes, offset, bpp, Pixels.Luma(bytes, offset, bpp) >= threshold ? (byte)255 : (byte)0);
                }
            }
        }
    }

    /// <summary>Threshold at the level that maximises the between-class variance of the histogram (Otsu).</summary>
    public class OtsuThreshold : Threshold
    {
        public OtsuThreshold() : base(0)
        {
        }

        protected override void Process(byte[] bytes, int stride, int width, int height, int bpp)
        {
            double[] histogram = new double[256];
            double total = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int level = (int)Pixels.Luma(bytes, y * stride + x * bpp, bpp);
                    histogram[level]++;
                    total += level;
                }
            }
            double count = (double)width * height, belowCount = 0, belowSum = 0, best = -1;
            for (int t = 0; t < 256; t++)
            {
                belowCount += histogram[t];
                belowSum += t * histogram[t];
                double aboveCount = count - belowCount;
                if (belowCount == 0 || aboveCount == 0)
                {
                    continue;
                }
                double difference = belowSum / belowCount - (total - belowSum) / aboveCount;
                double variance = belowCount * aboveCount * difference * difference;
                if (variance > best)
                {
                    best = variance;
                    threshold = t + 1;
                }
            }
            base.Process(bytes, stride, width, height, bpp);
        }
    }

    /// <summary>Each inner pixel takes the largest brightness difference across its four opposite neighbour pairs; the border is black.</summary>
    public class DifferenceEdgeDetector : BaseInPlaceFilter
    {
        protected override void Process(byte[] bytes, int stride, int width, int height, int bpp)
        {
            double[] gray = new double[width * height];
            for (int i = 0; i < gray.Length; i++)
            {
                gray[i] = Pixels.Luma(bytes, i / width * stride + i % width * bpp, bpp);
            }
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double edge = 0;
                    if (x > 0 && y > 0 && x < width - 1 && y < height - 1)
                    {
                        int i = y * width + x;
                        edge = Math.Max(Math.Max(Math.Abs(gray[i - width - 1] - gray[i + width + 1]), Math.Abs(gray[i - width] - gray[i + width])),
                                        Math.Max(Math.Abs(gray[i - width + 1] - gray[i + width - 1]), Math.Abs(gray[i + 1] - gray[i - 1])));
                    }
                    Pixels.SetGray(bytes, y * stride + x * bpp, bpp, (byte)Math.Min(255, edge));
                }
            }
        }
    }

    /// <summary>Converts to an 8 bpp grayscale image with the given channel weights.</summary>
    public class Grayscale
    {
        public static class CommonAlgorithms
        {
            public static readonly Grayscale BT709 = new Grayscale(0.2125, 0.7154, 0.0721);
        }

        private readonly double red, green, blue;

        public Grayscale(double cr, double cg, double cb)
        {
            red = cr;
            green = cg;
            blue = cb;
        }

        public Bitmap Apply(Bitmap image)
        {
            int stride, bpp = Pixels.BytesPerPixel(image);
            if (bpp == 1)
            {
                return Image.Clone(image);
            }
            byte[] source = Pixels.Read(image, out stride);
            Bitmap result = Pixels.Create(image.Width, image.Height, PixelFormat.Format8bppIndexed);
            int grayStride;
            byte[] gray = Pixels.Read(result, out grayStride);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    int offset = y * stride + x * bpp;
                    gray[y * grayStride + x] = (byte)Math.Min(255, red * source[offset + 2] + green * source[offset + 1] + blue * source[offset]);
                }
            }
            Pixels.Write(result, gray);
            return result;
        }
    }

    /// <summary>Cuts the rectangle (limited to the image) out into a new image of the same format.</summary>
    public class Crop
    {
        private readonly Rectangle rectangle;

        public Crop(Rectangle rect)
        {
            rectangle = rect;
        }

        public Bitmap Apply(Bitmap image)
        {
            Rectangle area = Rectangle.Intersect(rectangle, new Rectangle(0, 0, image.Width, image.Height));
            return Image.Clone(image.Clone(area, image.PixelFormat));
        }
    }

    /// <summary>Bicubic resize to the new size; 8 bpp grayscale stays grayscale, colour comes back as 24 bpp.</summary>
    public class ResizeBicubic
    {
        private readonly int newWidth, newHeight;

        public ResizeBicubic(int newWidth, int newHeight)
        {
            this.newWidth = newWidth;
            this.newHeight = newHeight;
        }

        public Bitmap Apply(Bitmap image)
        {
            Bitmap result = new Bitmap(newWidth, newHeight, PixelFormat.Format24bppRgb);
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(image, new Rectangle(0, 0, newWidth, newHeight), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
            }
            if (image.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                return result;
            }
            using (result)
            {
                return Grayscale.CommonAlgorithms.BT709.Apply(result);
            }
        }
    }

    /// <summary>
    /// Maps the quadrilateral with corners top-left, top-right, bottom-right, bottom-left onto a
    /// newWidth x newHeight image of the same format (projective warp, nearest source pixel).
    /// </summary>
    public class QuadrilateralTransformation
    {
        private readonly List<IntPoint> corners;
        private readonly int newWidth, newHeight;

        public QuadrilateralTransformation(List<IntPoint> sourceQuadrilateral, int newWidth, int newHeight)
        {
            corners = sourceQuadrilateral;
            this.newWidth = newWidth;
            this.newHeight = newHeight;
        }

        public Bitmap Apply(Bitmap image)
        {
            // Unit square to quadrilateral (Heckbert): x = (a u + b v + c) / (g u + h v + 1), y likewise with d, e, f.
            double x0 = corners[0].X, y0 = corners[0].Y, x1 = corners[1].X, y1 = corners[1].Y;
            double x2 = corners[2].X, y2 = corners[2].Y, x3 = corners[3].X, y3 = corners[3].Y;
            double sx = x0 - x1 + x2 - x3, sy = y0 - y1 + y2 - y3, g = 0, h = 0;
            if (sx != 0 || sy != 0)
            {
                double dx1 = x1 - x2, dx2 = x3 - x2, dy1 = y1 - y2, dy2 = y3 - y2;
                double den = dx1 * dy2 - dx2 * dy1;
                g = (sx * dy2 - dx2 * sy) / den;
                h = (dx1 * sy - sx * dy1) / den;
            }
            double a = x1 - x0 + g * x1, b = x3 - x0 + h * x3, d = y1 - y0 + g * y1, e = y3 - y0 + h * y3;

            int stride, bpp = Pixels.BytesPerPixel(image);
            byte[] source = Pixels.Read(image, out stride);
            Bitmap result = Pixels.Create(newWidth, newHeight, image.PixelFormat);
            int resultStride;
            byte[] target = Pixels.Read(result, out resultStride);
            for (int ty = 0; ty < newHeight; ty++)
            {
                for (int tx = 0; tx < newWidth; tx++)
                {
                    double u = newWidth > 1 ? tx / (double)(newWidth - 1) : 0, v = newHeight > 1 ? ty / (double)(newHeight - 1) : 0;
                    double w = g * u + h * v + 1;
                    int sxp = (int)Math.Round((a * u + b * v + x0) / w), syp = (int)Math.Round((d * u + e * v + y0) / w);
                    if (sxp < 0 || syp < 0 || sxp >= image.Width || syp >= image.Height)
                    {
                        continue;
                    }
                    Buffer.BlockCopy(source, syp * stride + sxp * bpp, target, ty * resultStride + tx * bpp, bpp);
                }
            }
            Pixels.Write(result, target);
            return result;
        }
    }
}
