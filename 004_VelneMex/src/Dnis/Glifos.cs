/*
 * Locates square binary markers in an image and, once every expected marker is found, returns a
 * straightened crop of the area they frame. DameGlifos turns the image into a binary edge map and
 * keeps quadrilateral blobs whose edges show a brightness step. It warps each one to 250x250,
 * reads its cell grid and hashes it, and puts the corners in the GlifosObjetivo slot holding the
 * same hash. The optional LectorDni chooses the target hashes and decides whether the crop is a
 * card warp or a fixed box. The found corners stay readable through EsquinasGlifos.
 */
using System;
using System.Collections.Generic;
using AForge;
using AForge.Imaging;
using AForge.Imaging.Filters;
using AForge.Math.Geometry;
using System.Drawing;
using System.Drawing.Imaging;


namespace VelneMex.Dnis
{
    class Glifos
    {
        /// <summary>
        /// Card layout used for target selection, downscaling and cropping; null selects photo
        /// mode, which uses two targets, skips downscaling and crops with AdquiereObjetivoFoto.
        /// </summary>
        private readonly LectorDni mDni;
        /// <summary>
        /// Hex hash strings of known marker grids. A marker's index here is the slot it fills in
        /// the corner array, so list order decides which marker is EsquinasGlifos[0], [1] and so
        /// on, which both cropping methods depend on.
        /// </summary>
        public List<string> GlifosObjetivo;

        public  int GlyphSize = 5;
        private List<IntPoint>[] _EsquinasGlifos;
        /// <summary>
        /// Angle limits in degrees for CheckIfShapeIsAcceptable: opposite sides may diverge by up
        /// to 45 and each corner may differ from 90 by up to 75.
        /// </summary>
        const double angleError1 = 45;
        const double angleError2 = 75;
        const double lengthError = 0.75;
        /// <summary>
        /// Pixel distance sampled on each side of a blob edge when measuring brightness contrast.
        /// </summary>
        const int stepSize = 3;
        /// <summary>
        /// Width cap in pixels for card mode; a 3840-wide input gets Reduccion 2 and is searched at
        /// 1920 wide.
        /// </summary>
        readonly int MaximoLargo = 1920;

        public Glifos(LectorDni mDni)
        {
            this.mDni = mDni;

            GlifosObjetivo = new List<string>();

            if (mDni != null)
            {
                // Both four-marker types share the same four hashes; any other marker type throws,
                // so a LectorDni built with Glifos2EsquinasFicticios cannot be used here.
                switch (mDni.TipoGlifo)
                {
                    case TiposGlifos.Glifos4Esquinas:
                        GlifosObjetivo.Add("3a839df13813921f17a62ce657468d42");
                        GlifosObjetivo.Add("3aa639dbfe3fdace138c7c9bb67e2dde");
                        GlifosObjetivo.Add("742908c57f0b3d65a639ba727340fb7a");
                        GlifosObjetivo.Add("ab2268f1faee536b303bcf577e457429");
                        break;
                    case TiposGlifos.Glifos4EsquinasPeque:
                        GlifosObjetivo.Add("3a839df13813921f17a62ce657468d42");
                        GlifosObjetivo.Add("3aa639dbfe3fdace138c7c9bb67e2dde");
                        GlifosObjetivo.Add("742908c57f0b3d65a639ba727340fb7a");
                        GlifosObjetivo.Add("ab2268f1faee536b303bcf577e457429");
                        break;
                    default:
                        throw new Exception("faltan grifos");
                    
                }

            }
            else
            {
                GlifosObjetivo.Add("bd24e6d56ac0f9f864cd9b2f8999650c");
                GlifosObjetivo.Add("02686df0db10d3a4faacb7054c9cdfd9");
            }
        }
        
        private Bitmap AdquiereObjetivo(List<IntPoint>[] EsquinasGlifos, Bitmap Bmp)
        {
            if (mDni == null)
                return AdquiereObjetivoFoto(EsquinasGlifos, Bmp);

            return AdquiereObjetivoDnis(EsquinasGlifos, Bmp);

        }
        /// <summary>
        /// Builds the outer quadrilateral from one corner per marker: corner 1 of markers 0 and 3,
        /// corner 0 of markers 1 and 2, where corner 0 has the smallest X+Y.
        /// QuadrilateralTransformation maps the list in order to the output's top-left, top-right,
        /// bottom-right and bottom-left, so this order fixes the result's orientation.
        /// </summary>
        private Bitmap AdquiereObjetivoDnis(List<IntPoint>[] EsquinasGlifos, Bitmap Bmp)
        {
            var Corners = new List<IntPoint>();
            Corners.Add(EsquinasGlifos[0][1]);
           
            Corners.Add(EsquinasGlifos[1][0]);
            Corners.Add(EsquinasGlifos[2][0]);
            Corners.Add(EsquinasGlifos[3][1]);

            //NOS ASEGURAMOS QUE CREAMOS UN RECTANGULO COMO EL JPG PARA REDUCIR DISTORSION
            float Ancho = Bmp.Width;
            // Output keeps the input width and takes its height from the marker spacing ratio,
            // e.g. 1920 wide with 70/90 spacing gives 1920 x 1493 (1493.3 rounded).
            var quadrilateralTransformation = new QuadrilateralTransformation(Corners, Convert.ToInt32(Ancho), Convert.ToInt32(Ancho * mDni.RelacionAspectoEntreGlifos));
            var Resultado = quadrilateralTransformation.Apply(Bmp);

            // DameRectangulo treats the warped image's own corners as the marker positions,
            // derives the card rectangle and its margins from them, and crops to that; it also
            // sets the PPM later used by Foto and MRZ.
            var Crop = new Crop(mDni.DameRectangulo(Resultado));
            return Crop.Apply(Resultado);
          

        }
        /// <summary>
        /// Cuts a fixed-shape box above two markers without warping. Pixels per unit are the
        /// distance from corner 0 of marker 0 to corner 1 of marker 1 divided by 15; the box is 38
        /// units tall and 28.5 wide, centred 7.5 units right of marker 0, with its bottom edge 2
        /// units above the larger of the two sampled Y values.
        /// </summary>
        private Bitmap AdquiereObjetivoFoto(List<IntPoint>[] EsquinasGlifos, Bitmap Bmp)
        {
            const double pLengthError = lengthError;
            const int GIfotSize = 15;

            const float Alto = 38;
            float Ppm = EsquinasGlifos[0][0].DistanceTo(EsquinasGlifos[1][1]) / GIfotSize;
            float Ancho = Alto * Convert.ToSingle(pLengthError);

            const float offset = 2;


            // Example with Ppm 10, marker 0 at X 200 and larger Y 900: width 285, x = 200 + 75 -
            // 142.5 = 132.5, truncated to 132 by the Rectangle cast; y = 900 - 400 = 500 and
            // height 380.
            float x = EsquinasGlifos[0][0].X + (GIfotSize * Ppm) / 2 - (Ancho / 2 * Ppm);
            float y = Math.Max(EsquinasGlifos[0][0].Y, EsquinasGlifos[1][1].Y) - (Alto + offset) * Ppm;

            float W = Ancho * Ppm;
            float H = Alto * Ppm;


            //definicion del recorte
            var c = new AForge.Imaging.Filters.Crop(new Rectangle((int)x, (int)y, (int)W, (int)H));
            //creamos un nuevo bitmap con el recorte del original
            return c.Apply(Bmp);
        }

        public List<IntPoint>[] EsquinasGlifos
        {
            get
            {
                return _EsquinasGlifos;
            }
        }

        /// <summary>
        /// Returns the straightened target, or null when any marker is missing or any step throws.
        /// EsquinasGlifos is null after a miss and holds the marker corners after a hit.
        /// </summary>
        public Bitmap DameGlifos(Bitmap BmpEntrada)
        {



            // One slot per target hash, filled by hash index rather than detection order; a null
            // slot at the end means that marker was not found.
            var Resultado = new List<IntPoint>[GlifosObjetivo.Count];
            Bitmap Bmp = null, BmpGris = null, BmpResultado = null, tmp = null;


            try
            {
                double Reduccion = 1;


                Bmp = BmpEntrada;

                // Only card mode is downscaled; corners found on the smaller image are scaled back
                // by Reduccion so they refer to BmpEntrada.
                if ((mDni != null) && (BmpEntrada.Width > MaximoLargo))
                {
                    Reduccion = (double)BmpEntrada.Width / (double)MaximoLargo;
                    Bmp = new ResizeBicubic(Convert.ToInt32(BmpEntrada.Width / Reduccion), Convert.ToInt32(BmpEntrada.Height / Reduccion)).Apply(BmpEntrada);

                }

                //convertimos la imagen en una mascara de ocachos para detectar donde están los glifos
                BmpGris = Grayscale.CommonAlgorithms.BT709.Apply(Bmp);
                BmpResultado = new DifferenceEdgeDetector().Apply(BmpGris);
                new AForge.Imaging.Filters.Threshold(40).ApplyInPlace(BmpResultado);

                BlobCounter blobCounter = new BlobCounter();

                // Blobs under 28 pixels on either side are dropped; size ordering means larger
                // candidates are examined and matched first.
                blobCounter.MinHeight = 28;
                blobCounter.MinWidth = 28;
                blobCounter.FilterBlobs = true;
                blobCounter.ObjectsOrder = ObjectsOrder.Size;

                blobCounter.ProcessImage(BmpResultado);
                Blob[] blobs = blobCounter.GetObjectsInformation();

                tmp = AForge.Imaging.Image.Clone(Bmp);


                // lock image
                BitmapData tmpData = tmp.LockBits(new Rectangle(0, 0, Bmp.Width, Bmp.Height), ImageLockMode.ReadWrite, tmp.PixelFormat);
                // The gray image is locked read-only so edge brightness can be sampled through
                // UnmanagedImage; the inner finally unlocks it before the warping loop because
                // BmpGris is used again there.
                BitmapData bitmapData = BmpGris.LockBits(new Rectangle(0,
                                                                            0, Bmp.Width, Bmp.Height),
                                                                            ImageLockMode.ReadOnly, BmpGris.PixelFormat);

                UnmanagedImage image = new UnmanagedImage(bitmapData);

                const float minBrightnessDifference = 20;


                // check each object and highlight rectangular ones
                List<List<IntPoint>> quadrilateral = new List<List<IntPoint>>();

                SimpleShapeChecker shapeChecker = new SimpleShapeChecker();

                try
                {

                for (int i = 0, n = blobs.Length; i < n; i++)
                {

                    List<IntPoint> edgePoints = blobCounter.GetBlobsEdgePoints(blobs[i]);

                    List<IntPoint> corners;

                    // is triangle or quadrilateral
                    if (shapeChecker.IsQuadrilateral(edgePoints, out corners))
                    {
                        // get edge points on the left and on the right side
                        List<IntPoint> leftEdgePoints, rightEdgePoints;
                        blobCounter.GetBlobsLeftAndRightEdges(blobs[i],
                            out leftEdgePoints, out rightEdgePoints);

                        // calculate average difference between pixel values from outside of the
                        // shape and from inside
                        float diff = CalculateAverageEdgesBrightnessDifference(leftEdgePoints, rightEdgePoints, image);

                        // check average difference
                        if (diff > minBrightnessDifference)
                        {
                            // highlight the corner's points on the image
                            //colorea los rectangulos
                            Drawing.Polygon(tmpData, corners, Color.Red);

                            // add corners' coordinates to the list



                            int menor = int.MaxValue;
                            // Rotates the four corners so the one with the smallest X+Y comes
                            // first while keeping their cyclic order; ties keep the earliest.
                            // Example: (50,10),(60,60),(10,55),(5,5) sum to 60,120,65,10, so cont
                            // is 3 and the result is (5,5),(50,10),(60,60),(10,55).
                            int cont = 0;
                            for (int j = 0; j < 4; j++)

                            {
                                int suma = corners[j].X + corners[j].Y;

                                if (menor > suma)
                                {
                                    menor = suma;
                                    cont = j;
                                }

                            }
                            List<IntPoint> returnCorners = new List<IntPoint>();
                            for (int j = 0; j < 4; j++)
                            {
                                returnCorners.Add(corners[cont]);
                                cont++;
                                if (cont == 4) cont = 0;

                            }
                            quadrilateral.Add(returnCorners);
                        }
                    }
                }



                }
                finally
                {
                    tmp.UnlockBits(tmpData);
                    BmpGris.UnlockBits(bitmapData);
                }

                int SequenceNumber = 1;

                foreach (List<IntPoint> item in quadrilateral)
                {



                    // Warps the marker to a 250x250 square with its first corner at the top-left,
                    // so every grid is read in the orientation set by the corner rotation above.
                    QuadrilateralTransformation qt = new QuadrilateralTransformation(item, 250, 250);


                    Bitmap bmp_qt = qt.Apply(BmpGris);

                    Bitmap BmpThreshold = (new OtsuThreshold()).Apply(bmp_qt);
                    SquareBinaryGlyphRecognizer oGr = new SquareBinaryGlyphRecognizer(GlyphSize);

                    bool[,] bmpip = oGr.Recognize(BmpThreshold, new Rectangle(0, 0, 250, 250));
                    bmp_qt.Dispose();
                    BmpThreshold.Dispose();

                    // Grids read with confidence 0.1 or less are ignored without hashing.
                    if (oGr.confidence > 0.1)
                    {
                        // The grid is serialized and hashed through the Dal helpers and the text
                        // is compared with GlifosObjetivo; if two blobs give the same hash, the
                        // later and smaller one overwrites the slot.
                        string HashCodeGlifo = Dal.DbBase.GetMD5(Dal.Utilidades.Gzip.SerielizeObject(bmpip));

                        if (GlifosObjetivo.Contains(HashCodeGlifo))
                        {

                            if (Reduccion == 1)
                            {
                                Resultado[GlifosObjetivo.IndexOf(HashCodeGlifo)] = item;
                            }
                            else
                            {
                                // Scales each corner back to input coordinates, e.g. with
                                // Reduccion 2 a corner at (100, 50) becomes (200, 100).
                                Resultado[GlifosObjetivo.IndexOf(HashCodeGlifo)] = new List<IntPoint>
                                                                                        {
                                                                                        new IntPoint(Convert.ToInt32(item[0].X * Reduccion),Convert.ToInt32(item[0].Y * Reduccion)),
                                                                                        new IntPoint(Convert.ToInt32(item[1].X * Reduccion),Convert.ToInt32(item[1].Y * Reduccion)),
                                                                                        new IntPoint(Convert.ToInt32(item[2].X * Reduccion),Convert.ToInt32(item[2].Y * Reduccion)),
                                                                                        new IntPoint(Convert.ToInt32(item[3].X * Reduccion),Convert.ToInt32(item[3].Y * Reduccion))
                                                                                       };
                            }

                        }

                    }

                    SequenceNumber++;
                }

               
                bool Completos = true;

                foreach (List<IntPoint> item in Resultado)
                {
                    if (item == null) Completos = false;
                }

                if (Completos)
                {
                    _EsquinasGlifos = Resultado;
                    return AdquiereObjetivo(Resultado, BmpEntrada);
                }

                _EsquinasGlifos = null;
                

            }catch
            {
            }
            finally
            {
                // Only intermediates are disposed; Bmp is the caller's bitmap unless it was
                // resized, so it is released only when it is a separate copy.
                if (Bmp != null && Bmp != BmpEntrada) Bmp.Dispose();
                if (BmpGris != null) BmpGris.Dispose();
                if (BmpResultado != null) BmpResultado.Dispose();
                if (tmp != null) tmp.Dispose();
            }
            // Reached after a miss or after any exception, which the empty catch swallows.
            return null;
        }

        private bool CheckIfShapeIsAcceptable(List<IntPoint> corners)
        {
            // calculate sides of the quadrilateral

            double angle1 = GeometryTools.GetAngleBetweenLines(corners[0], corners[1], corners[2], corners[3]);
            // Angles between the two pairs of opposite sides; both must be at most 45 degrees for
            // the shape to continue.
            double angle2 = GeometryTools.GetAngleBetweenLines(corners[1], corners[2], corners[3], corners[0]);

            // check angles, it should be close to consise angle (90 degrees)
            if ((angle1 <= angleError1) && (angle2 <= angleError1))
            {
                // Each interior angle is measured at its corner between the two neighbouring
                // corners and must lie within 75 of 90, so anything from 15 to 165 degrees passes.
                double cornerAngle1 = GeometryTools.GetAngleBetweenVectors(corners[1], corners[0], corners[2]);
                double cornerAngle2 = GeometryTools.GetAngleBetweenVectors(corners[2], corners[1], corners[3]);
                double cornerAngle3 = GeometryTools.GetAngleBetweenVectors(corners[3], corners[2], corners[0]);
                double cornerAngle4 = GeometryTools.GetAngleBetweenVectors(corners[0], corners[3], corners[1]);

                if ((Math.Abs(cornerAngle1 - 90.0) <= angleError2) && (Math.Abs(cornerAngle2 - 90.0) <= angleError2) &&
                    (Math.Abs(cornerAngle3 - 90.0) <= angleError2) && (Math.Abs(cornerAngle4 - 90.0) <= angleError2))
                {
                    // all 4 corners are close to 90 degees

                    // calculate all sides
                    float len1 = (float)corners[0].DistanceTo(corners[1]);
                    float len2 = (float)corners[1].DistanceTo(corners[2]);
                    float len3 = (float)corners[2].DistanceTo(corners[3]);
                    float len4 = (float)corners[3].DistanceTo(corners[0]);

                    // find min and max sides
                    float min = Math.Max(Math.Max(len1, len2), Math.Max(len3, len4));
                    float max = Math.Min(Math.Min(len1, len2), Math.Min(len3, len4));

                    if (max >= min * 0.25)
                        return true;

                }
            }

            return false;
        }

        /// <summary>
        /// Calculate average brightness difference between pixels from inside and from outside of the specified blob.
        /// </summary>
        ///
        /// <param name="leftEdgePoints">The left edge points of the specified blob.</param>
        /// <param name="rightEdgePoints">The right edge points of the specified blob.</param>
        /// <param name="image">Image where we should search for the blob. It must match to the image,
        /// which was used for blob detection - it should not be rotated, flipped, etc.</param>
        ///
        /// <returns>Average difference between inside edge brightness and outside edge brightness.</returns>
        ///
        private float CalculateAverageEdgesBrightnessDifference(List<IntPoint> leftEdgePoints, List<IntPoint> rightEdgePoints, UnmanagedImage image)
        {
            float diff = 0;
            // Counts two samples per usable row; when no row is wide enough it stays 0 and the
            // float division returns NaN, which fails the comparison in DameGlifos.
            int pointsUsed = 0;

            // check all points from left and right edges
            // (both lists must have the same length)

            List<IntPoint> insideLeftPoints = new List<IntPoint>();
            List<IntPoint> outsideLeftPoints = new List<IntPoint>();
            List<IntPoint> insideRightPoints = new List<IntPoint>();
            List<IntPoint> outsideRigthPoints = new List<IntPoint>();
            // For each scan row, samples stepSize pixels left and right of both edges; left-hand
            // samples are clamped at 0 and right-hand ones at Width-1, e.g. a left edge at X=1
            // samples X=0 and X=4.
            for (int i = 0; i < leftEdgePoints.Count; i++)
            {
                int cX, yX, curY;
                cX = leftEdgePoints[i].X - stepSize;
                yX = leftEdgePoints[i].X + stepSize;
                curY = leftEdgePoints[i].Y;

                insideLeftPoints.Add(new IntPoint((cX < 0) ? 0 : cX, curY));
                outsideLeftPoints.Add(new IntPoint((yX > (image.Width - 1)) ? (image.Width - 1) : yX, curY));

                cX = rightEdgePoints[i].X - stepSize;
                yX = rightEdgePoints[i].X + stepSize;
                curY = rightEdgePoints[i].Y;

                insideRightPoints.Add(new IntPoint((cX < 0) ? 0 : cX, curY));
                outsideRigthPoints.Add(new IntPoint((yX > (image.Width - 1)) ? (image.Width - 1) : yX, curY));

            }
            byte[] insideLeftValues = image.Collect8bppPixelValues(insideLeftPoints);
            byte[] outsideLeftValues = image.Collect8bppPixelValues(outsideLeftPoints);
            byte[] insideRightValues = image.Collect8bppPixelValues(insideRightPoints);
            byte[] outsideRightValues = image.Collect8bppPixelValues(outsideRigthPoints);



            for (int i = 0; i < leftEdgePoints.Count; i++)
            {

                // Rows whose edges are 6 pixels apart or less are skipped, since their samples
                // would reach past the opposite edge.
                if((rightEdgePoints[i].X - leftEdgePoints[i].X) > stepSize * 2)
                {
                    // Both lines add the value outside the blob minus the value inside it: at the
                    // left edge X-3 lies outside, at the right edge X+3 does, so a blob darker
                    // than its surroundings gives a positive average.
                    diff += (insideLeftValues[i] - outsideLeftValues[i]);
                    diff += (outsideRightValues[i] - insideRightValues[i]);
                    pointsUsed += 2;
                }
            }

            return (diff / pointsUsed);
        }
    }
}
