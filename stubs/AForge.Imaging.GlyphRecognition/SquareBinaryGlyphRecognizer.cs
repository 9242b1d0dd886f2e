// Stand-in for SquareBinaryGlyphRecognizer of the square binary glyph recognition library built on AForge.NET,
// with the members 004_VelneMex/src/Dnis/Glifos.cs calls: reads the N x N black/white cells of a glyph that
// fills a rectangle of a thresholded (black and white) image.
using System;
using System.Drawing;

namespace AForge.Imaging
{
    public class SquareBinaryGlyphRecognizer
    {
        private readonly int glyphSize;

        /// <summary>
        /// How clearly the last read cells are black or white: 0 when some cell is half black, half
        /// white; 1 when every cell is all of one colour. It is the lowest of the cells' values.
        /// </summary>
        public float confidence;

        public SquareBinaryGlyphRecognizer(int glyphSize)
        {
            this.glyphSize = glyphSize;
        }

        /// <summary>
        /// Splits rect into glyphSize x glyphSize cells and returns, per [row, column], whether the
        /// cell is white (more than half of its pixels brighter than 127). Only the middle of each
        /// cell is sampled (a fifth of the cell is skipped on every side) so edges do not count.
        /// </summary>
        public bool[,] Recognize(Bitmap image, Rectangle rect)
        {
            bool[,] cells = new bool[glyphSize, glyphSize];
            float cellWidth = (float)rect.Width / glyphSize;
            float cellHeight = (float)rect.Height / glyphSize;
            confidence = 1;

            for (int row = 0; row < glyphSize; row++)
            {
                for (int col = 0; col < glyphSize; col++)
                {
                    int x1 = rect.X + (int)((col + 0.2f) * cellWidth), x2 = rect.X + (int)((col + 0.8f) * cellWidth);
                    int y1 = rect.Y + (int)((row + 0.2f) * cellHeight), y2 = rect.Y + (int)((row + 0.8f) * cellHeight);
                    int white = 0, total = 0;

                    for (int y = y1; y <= y2 && y < image.Height; y++)
                    {
                        for (int x = x1; x <= x2 && x < image.Width; x++)
                        {
                            Color c = image.GetPixel(x, y);
                            if (c.R + c.G + c.B > 3 * 127) white++;
                            total++;
                        }
                    }

                    float whiteShare = total == 0 ? 0 : (float)white / total;
                    cells[row, col] = whiteShare > 0.5f;
                    confidence = Math.Min(confidence, Math.Abs(whiteShare - 0.5f) * 2);
                }
            }
            return cells;
        }
    }
}
