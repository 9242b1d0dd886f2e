/*
 * Holds the millimetre layout of one card or passport type and turns it into pixel rectangles once
 * a scale is known. DameEsquinas derives pixels per millimetre from the distance between the first
 * two given points and stores it in PPM. Foto and MRZ then convert PosFoto and PosMRZ through
 * MmToPixel, so DameEsquinas or DameRectangulo must run first on an image at the same scale as
 * Anverso and Reverso. The caller assigns both bitmaps.
 */
using AForge;
using AForge.Imaging;
using AForge.Imaging.Filters;
using AForge.Math.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace VelneMex.Dnis
{

    public class LectorDni
    {

        #region PROPIEDADES
        /// <summary>
        /// Names are used in resource paths, e.g. Nie gives /Assets/Dnis/EjNie.jpg, so renaming a
        /// member changes the file looked up.
        /// </summary>
        public enum Tipos
        {
            Dnie4 = 0,
            Dnie3 = 1,
            Dnie = 2,
            Nie = 3,
            Nie2 = 4,
            Passport = 5,
            Dni = 6
        }

        /// <summary>
        /// Distances between markers along X and Y, in the same units as Size; only the horizontal
        /// one feeds PPM.
        /// </summary>
        public float MmEntreGlifosH;
        public float MmEntreGlifosV;
        /// <summary>
        /// Vertical over horizontal spacing, e.g. 70/90 ≈ 0.778 for the small four-marker layout;
        /// Glifos uses it as the warp's height-to-width ratio.
        /// </summary>
        public float RelacionAspectoEntreGlifos;
        /// <summary>
        /// AireGlifos minus OffSetMargen is how far the card's bottom-left corner sits inside the
        /// given point on each axis; OffSetMargen is also the border added around the card and
        /// before each area offset.
        /// </summary>
        public float AireGlifos;
        public float OffSetMargen;
        public Tipos Tipo;
        public TiposGlifos TipoGlifo;
        public string NombreFiltroAplicado = string.Empty;

        /// <summary>
        /// Pixels per unit from the last DameEsquinas call; until then it is 0 and MmToPixel
        /// returns zero-sized rectangles.
        /// </summary>
        private float PPM;
        #endregion

        #region METODOS
        public LectorDni() { }
        
        /// <summary>
        /// Only Glifos2EsquinasFicticios and Glifos4EsquinasPeque set marker spacing here; any
        /// other marker type leaves every spacing at zero.
        /// </summary>
        public LectorDni(Tipos Tipo, TiposGlifos TipoGlifo)
        {
            this.Tipo = Tipo;
            this.TipoGlifo = TipoGlifo;

            if (TipoGlifo == TiposGlifos.Glifos2EsquinasFicticios)
            {
                MmEntreGlifosH = 130;
                MmEntreGlifosV = 90;
                AireGlifos = 2;
                OffSetMargen = 1;
            }
            if (TipoGlifo == TiposGlifos.Glifos4EsquinasPeque)
            {
                MmEntreGlifosH = 90;
                MmEntreGlifosV = 70;
                AireGlifos = 2;
                OffSetMargen = 1;
            }
                

            RelacionAspectoEntreGlifos = MmEntreGlifosV / MmEntreGlifosH;

        }

        public string Recurso
        {
            get
            {
                return string.Format("/Assets/Dnis/Ej{0}.jpg",Tipo.ToString());
            }
        }
        public static string GetRecurso(Tipos Tipo)
        {
            return string.Format("/Assets/Dnis/Ej{0}.jpg", Tipo.ToString());
        }

        /// <summary>
        /// 86 x 54 and 125 x 88 match the ID-1 card and ID-3 passport formats; an undefined Tipo
        /// value throws.
        /// </summary>
        public SizeF Size
        {
            get
            {
                switch (Tipo)
                {
                    case Tipos.Dnie4:
                    case Tipos.Dnie3:
                    case Tipos.Dnie:
                    case Tipos.Nie:
                    case Tipos.Nie2:
                    case Tipos.Dni:
                        return new SizeF(86f, 54);
                    case Tipos.Passport:
                        return new SizeF(125f, 88);
                    default:
                        throw (new Exception("Tipo dni no informado"));
                }
            }
        }
        /// <summary>
        /// Photo area relative to the card's top-left, before the OffSetMargen shift in MmToPixel.
        /// </summary>
        public RectangleF PosFoto
        {
            get
            {
                switch (Tipo)
                {
                    case Tipos.Dni:
                        return new RectangleF(4, 10, 24, 31);
                    case Tipos.Dnie:
                        return new RectangleF(59, 21, 24, 31);
                    case Tipos.Dnie3:
                        return new RectangleF(3, 10, 30, 38);
                    case Tipos.Dnie4:
                        return new RectangleF(3, 15, 30, 38);
                    case Tipos.Nie:
                        return new RectangleF(4, 20, 24, 31);
                    case Tipos.Nie2:
                        return new RectangleF(3, 15, 30, 38);
                    case Tipos.Passport:
                        return new RectangleF(6, 22, 26, 40);
                    default:
                        throw (new Exception("Tipo dni no informado"));
                }
            }
        }
        public RectangleF PosMRZ
        {
            get
            {
                switch (Tipo)
                {
                    case Tipos.Dnie4:
                    case Tipos.Dnie3:
                    case Tipos.Dnie:
                    case Tipos.Nie:
                    case Tipos.Nie2:
                    case Tipos.Dni:
                        return new RectangleF(3, 33, 82.5f, 19);
                    case Tipos.Passport:
                        return new RectangleF(4, 68, 119f, 13);
                    default:
                        throw (new Exception("Tipo dni no informado"));
                }
            }
        }
        public Bitmap Anverso { get; set; }

        public Bitmap Reverso { get; set; }
        public Bitmap Foto
        {
            get
            {

                Rectangle Recorte = MmToPixel(PosFoto);
                

                // Only overflow past the right and bottom edges is checked; the crop is taken from
                // Anverso at the scale of the last PPM.
                if (Recorte.X + Recorte.Width > BitmapFoto.Width) throw (new Exception("Excede tamaño Foto Width"));
                if (Recorte.Y + Recorte.Height > BitmapFoto.Height) throw (new Exception("Excede tamaño Foto Height"));

                return BitmapFoto.Clone(Recorte, BitmapFoto.PixelFormat); ;
            }
        }

        public Bitmap MRZ
        {
            get
            {

                Rectangle Recorte = MmToPixel(PosMRZ);

                if (Recorte.X + Recorte.Width > BitmapMSR.Width) throw (new Exception("Excede tamaño MRZ Width"));
                if (Recorte.Y + Recorte.Height > BitmapMSR.Height) throw (new Exception("Excede tamaño MRZ Height"));

                Bitmap bmp = BitmapMSR.Clone(Recorte, BitmapMSR.PixelFormat);

                // Scales the MRZ to 12 pixels per unit, casting before multiplying: the card's
                // 82.5 becomes 82, giving 984 x 228.
                ResizeBicubic Resize = new ResizeBicubic((int)PosMRZ.Width*12, (int)PosMRZ.Height*12);
                
                return Resize.Apply(bmp);
            }
        }
        private Bitmap BitmapFoto
        {
            get
            {
                return Anverso;
            }
        }
        /// <summary>
        /// Passports carry the MRZ on the front image and other types on the back, matching
        /// ConReverso.
        /// </summary>
        private Bitmap BitmapMSR
        {
            get
            {

                if (Tipo == Tipos.Passport)
                    return Anverso;

                return Reverso;
            }
        }
        public bool ConReverso
        {
            get
            {

                return Tipo != Tipos.Passport;
            }
        }

        /// <summary>
        /// Treats the image's own corners as the marker points, so PPM becomes the image width
        /// divided by MmEntreGlifosH.
        /// </summary>
        public List<IntPoint> DameEsquinas(Bitmap Bmp)
        {
            var Glifos = new List<IntPoint>()
            {
                new IntPoint(0, 0),
                new IntPoint(Bmp.Width, 0),
                new IntPoint(Bmp.Width, Bmp.Height),
                new IntPoint(0, Bmp.Height)
            };

            return DameEsquinas(Glifos);

        }

        /// <summary>
        /// Only points 0, 1 and 3 affect the result: 0 and 1 set the scale and 3 is the anchor. The
        /// anchor moves right and up by PPM*(AireGlifos-OffSetMargen), then the card plus an
        /// OffSetMargen border is laid out upward and rightward from it, truncating each product.
        /// Example on 1920x1493 with spacing 90 and margins 2 and 1: PPM 21.33, anchor (21,1472),
        /// top-left (21,278), top-right (1898,278).
        /// </summary>
        public List<IntPoint> DameEsquinas(List<IntPoint> Esquinas)
        {
            List<IntPoint> IpEscaneadas = new List<IntPoint>();

            foreach (var item in Esquinas)
            {
                IpEscaneadas.Add(new IntPoint(item.X, item.Y));
            }

            PPM = Esquinas[0].DistanceTo(Esquinas[1]) / MmEntreGlifosH;

            //Ajustamos la esquina de la izquierda abajo
            IpEscaneadas[3] = new IntPoint(IpEscaneadas[3].X + (int)(PPM * (AireGlifos - OffSetMargen)), IpEscaneadas[3].Y - (int)(PPM * (AireGlifos - OffSetMargen)));

            IpEscaneadas[0] = new IntPoint(IpEscaneadas[3].X, IpEscaneadas[3].Y - (int)(PPM * (Size.Height + (OffSetMargen * 2))));
            IpEscaneadas[1] = new IntPoint(IpEscaneadas[0].X + (int)(PPM * (Size.Width + (OffSetMargen * 2))), IpEscaneadas[0].Y);
            IpEscaneadas[2] = new IntPoint(IpEscaneadas[1].X, IpEscaneadas[3].Y);

            return IpEscaneadas;
        }

        public Rectangle DameRectangulo(Bitmap Bmp)
        {
            return EsquinasToRectangle(DameEsquinas(Bmp));
        }

        public Rectangle DameRectangulo(List<IntPoint> Esquinas)
        {
            return EsquinasToRectangle(DameEsquinas(Esquinas));
        }

        public Rectangle EsquinasToRectangle(List<IntPoint> Esquinas)
        {
            // Uses points 0, 1 and 3 only; the example above gives (21, 278, 1877, 1194).
            return new Rectangle(Esquinas[0].X, Esquinas[0].Y, Esquinas[1].X - Esquinas[0].X, Esquinas[3].Y - Esquinas[0].Y);
        }

        

        /// <summary>
        /// Shifts the area by OffSetMargen, then scales by PPM and rounds each value. Example: Dni
        /// PosFoto (4,10,24,31) with margin 1 and PPM 21.33 gives (107, 235, 512, 661).
        /// </summary>
        private Rectangle MmToPixel(RectangleF Entrada)
        {
            Entrada = new RectangleF(Entrada.X + OffSetMargen, Entrada.Y + OffSetMargen, Entrada.Width, Entrada.Height);
            
            return new Rectangle((int)(Math.Round((Double)(Entrada.X * PPM), 0)), (int)(Math.Round((Double)(Entrada.Y * PPM), 0)), (int)(Math.Round((Double)(Entrada.Width * PPM), 0)), (int)(Math.Round((Double)(Entrada.Height * PPM), 0)));
        }
        
        #endregion

    }
}
