using System;
using System.Drawing;
using System.Reflection;
using Xunit;

namespace VelneMex.Tests
{
    public class DnisTests
    {
        // Draws a 5 x 5 corner mark, 20 px a cell: black border, inner 3 x 3 cells white where the
        // code's bit is set, bit 0 at the top left, row by row.
        private static void DibujaGlifo(Graphics g, int x, int y, int codigo)
        {
            g.FillRectangle(Brushes.Black, x, y, 100, 100);
            for (int i = 0; i < 9; i++)
                if ((codigo >> i & 1) == 1)
                    g.FillRectangle(Brushes.White, x + 20 + i % 3 * 20, y + 20 + i / 3 * 20, 20, 20);
        }

        [Fact]
        public void Photo_marks_drawn_as_the_first_commit_expects_are_found()
        {
            Type tipo = typeof(VelneMex.Dnis.LectorDni).Assembly.GetType("VelneMex.Dnis.Glifos");
            object glifos = Activator.CreateInstance(tipo, new object[] { null });
            using (var bmp = new Bitmap(600, 700))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    DibujaGlifo(g, 100, 550, 323);
                    DibujaGlifo(g, 350, 550, 326);
                }
                object recorte = tipo.GetMethod("DameGlifos").Invoke(glifos, new object[] { bmp });
                Assert.NotNull(tipo.GetProperty("EsquinasGlifos").GetValue(glifos));
                Assert.NotNull(recorte);
            }
        }
    }
}
