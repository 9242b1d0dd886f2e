// Stand-in for AForge.Imaging.Image, UnmanagedImage and Drawing (AForge.Imaging.dll, AForge.NET Framework),
// plus the pixel access shared by the filters. Formats: 8 bpp grayscale, 24 bpp and 32 bpp colour.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AForge.Imaging
{
    public static class Image
    {
        /// <summary>Deep copy with the same pixel format.</summary>
        public static Bitmap Clone(Bitmap source)
        {
            Bitmap copy = Pixels.Create(source.Width, source.Height, source.PixelFormat);
            if (source.PixelFormat == PixelFormat.Format8bppIndexed)
            {
                copy.Palette = source.Palette;
            }
            int stride;
            Pixels.Write(copy, Pixels.Read(source, out stride));
            return copy;
        }
    }

    public class UnmanagedImage
    {
        private readonly BitmapData data;

        public UnmanagedImage(BitmapData imageData)
        {
            data = imageData;
        }

        public int Width
        {
            get { return data.Width; }
        }

        public byte[] Collect8bppPixelValues(List<IntPoint> points)
        {
            byte[] values = new byte[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                values[i] = Marshal.ReadByte(data.Scan0, points[i].Y * data.Stride + points[i].X);
            }
            return values;
        }
    }

    public static class Drawing
    {
        /// <summary>Draws the closed outline through the points, clipped to the image.</summary>
        public static void Polygon(BitmapData imageData, List<IntPoint> points, Color color)
        {
            int bpp = System.Drawing.Image.GetPixelFormatSize(imageData.PixelFormat) / 8;
            for (int i = 0; i < points.Count; i++)
            {
                IntPoint a = points[i], b = points[(i + 1) % points.Count];
                int steps = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
                for (int s = 0; s <= steps; s++)
                {
                    int x = a.X + (steps == 0 ? 0 : (int)Math.Round((b.X - a.X) * (double)s / steps));
                    int y = a.Y + (steps == 0 ? 0 : (int)Math.Round((b.Y - a.Y) * (double)s / steps));
                    if (x < 0 || y < 0 || x >= imageData.Width || y >= imageData.Height)
                    {
                        continue;
                    }
                    int offset = y * imageData.Stride + x * bpp;
                    if (bpp == 1)
                    {
                        Marshal.WriteByte(imageData.Scan0, offset, (byte)(0.2125 * color.R + 0.7154 * color.G + 0.0721 * color.B));
                    }
                    else
                    {
                        Marshal.WriteByte(imageData.Scan0, offset, color.B);
                        Marshal.WriteByte(imageData.Scan0, offset + 1, color.G);
                        Marshal.WriteByte(imageData.Scan0, offset + 2, color.R);
                    }
                }
            }
        }
    }

    internal static class Pixels
    {
        public static Bitmap Create(int width, int height, PixelFormat format)
        {
            if (format != PixelFormat.Format8bppIndexed)
            {
                return new Bitmap(width, height, format);
            }
            Bitmap gray = new Bitmap(width, height, format);
            ColorPalette palette = gray.Palette;
            for (int i = 0; i < 256; i++)
            {
                palette.Entries[i] = Color.FromArgb(i, i, i);
            }
            gray.Palette = palette;
            return gray;
        }

        public static int BytesPerPixel(Bitmap image)
        {
            switch (image.PixelFormat)
            {
                case PixelFormat.Format8bppIndexed:
                    return 1;
                case PixelFormat.Format24bppRgb:
                    return 3;
                case PixelFormat.Format32bppRgb:
                case PixelFormat.Format32bppArgb:
                case PixelFormat.Format32bppPArgb:
                    return 4;
                default:
                    throw new ArgumentException("Unsupported pixel format " + image.PixelFormat);
            }
        }

        public static byte[] Read(Bitmap image, out int stride)
        {
            BytesPerPixel(image);
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, image.PixelFormat);
            try
            {
                stride = data.Stride;
                byte[] bytes = new byte[stride * image.Height];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                image.UnlockBits(data);
            }
        }

        public static void Write(Bitmap image, byte[] bytes)
        {
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, image.PixelFormat);
            try
            {
                Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            }
            finally
            {
                image.UnlockBits(data);
            }
        }

        /// <summary>BT709 brightness of the pixel at offset; the byte itself for 8 bpp.</summary>
        public static double Luma(byte[] bytes, int offset, int bpp)
        {
            return bpp == 1 ? bytes[offset] : 0.2125 * bytes[offset + 2] + 0.7154 * bytes[offset + 1] + 0.0721 * bytes[offset];
        }

        public static void SetGray(byte[] bytes, int offset, int bpp, byte value)
        {
            for (int c = 0; c < Math.Min(bpp, 3); c++)
            {
                bytes[offset + c] = value;
            }
        }
    }
}
