/*
 * Reads machine-readable-zone text from bitmaps with Tesseract and parses it with MRZ.Generator,
 * treating a result as usable only when HayError is false. ProcessSimple, ProcessBySizes and
 * ProcessTexto each create, configure and dispose their own engine synchronously. ProcessImage
 * goes through RecognizeAsync, which wires BackgroundWorkers to Worker_DoWork, where each
 * ContrastJob gets up to three filtered attempts, and to Worker_RunWorkerCompleted, which stores
 * successes in recognizedMrz under resultLock. The bitmap helpers work pixel by pixel or through a
 * GDI+ color matrix.
 */
using AForge.Imaging.Filters;
using System;
using System.Collections.Generic;
using Tesseract;
using System.Drawing;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Drawing.Imaging;

public partial class OCR
{
    private sealed partial class WorkerPlan
    {
        /// <summary>
        /// Values for plan.Run, filled in by RecognizeAsync.
        /// </summary>
        public Bitmap sourceImage;
        public OCR owner;
        public int workerCount;
    }

    private sealed class ContrastJob
    {
        /// <summary>
        /// One Worker_DoWork input: a shared image, cloned under a lock on itself, and a contrast
        /// multiplier.
        /// </summary>
        public Bitmap image;
        public float contrast;
    }

    /// <summary>
    /// Set only by Worker_RunWorkerCompleted under resultLock; each success replaces the previous
    /// one.
    /// </summary>
    private iMRZ recognizedMrz;
    private List<BackgroundWorker> workers;
    private readonly object resultLock = new object();

    public OCR()
    {

    }

    /// <summary>
    /// Returns a fixed p.bz string without creating an engine.
    /// </summary>
    public string Ping()
    {
        return p.bz(478998891);
    }

    public async Task<iMRZ> ProcessImage(Bitmap bmp)
    {
        return await RecognizeAsync(bmp);
    }

    /// <summary>
    /// Exceptions from the filters or the first Process call lie outside the inner catch, so the
    /// BackgroundWorker passes them on as e.Error; later failures are swallowed. e.Result stays
    /// null unless an attempt parses without error.
    /// </summary>
    private void Worker_DoWork(object sender, DoWorkEventArgs e)
    {
        var argument = (ContrastJob)e.Argument;

        TesseractEngine engine = new TesseractEngine(p.bz(478998884), p.bz(478998903));
        try
        {
            e.Result = null;

            engine.SetVariable(p.bz(478998912), p.bz(478998958));
            engine.SetVariable(p.bz(478999002), true);
            Bitmap bitmap;
            lock (argument.image)
            {
                bitmap = (Bitmap)argument.image.Clone();
            }
            ContrastCorrection filter = new ContrastCorrection(ToContrastFactor(argument.contrast));

            Bitmap Img = new ContrastStretch().Apply(bitmap);
            Img = filter.Apply(Img);

            Page page = engine.Process(Img);

            try
            {
                iMRZ iMRZ = MRZ.Generator(page.GetText());
                if (!iMRZ.HayError)
                {
                    e.Result = (object)iMRZ;
                    return;
                }
                page.Dispose();

                // AForge's Threshold takes 8bpp grayscale images, so other formats are converted
                // with BT709 weights first.
                if (Img.PixelFormat != PixelFormat.Format8bppIndexed)
                {
                    Bitmap gray = Grayscale.CommonAlgorithms.BT709.Apply(Img);
                    Img.Dispose();
                    Img = gray;
                }
                // Second attempt on a black-and-white image split at 128.
                new Threshold(128).ApplyInPlace(Img);
                page = engine.Process(Img);
                iMRZ = MRZ.Generator(page.GetText());
                if (!iMRZ.HayError)
                {
                    e.Result = (object)iMRZ;
                    return;
                }
                page.Dispose();
                // Third attempt: correction only, on the unstretched clone.
                Img = filter.Apply(bitmap);
                page = engine.Process(Img);
                iMRZ = MRZ.Generator(page.GetText());
                if (!iMRZ.HayError)
                {
                    e.Result = (object)iMRZ;
                }
            }
            catch
            {
                // Any exception here ends the job with e.Result null; the finally blocks still
                // dispose the image, page and engine.
                return;
            }
            finally
            {
                Img.Dispose();
                page.Dispose();
            }
        }

        finally
        {
            engine.Dispose();
        }


    }

    private int ToContrastFactor(float contrast)
    {
        // 1.2 gives 0.2 × 255 = 51, 1.0 gives 0 and 0.8 gives -51.
        return (int)Math.Round((double)((contrast - 1f) * 255f), 0);
    }

    private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        // A worker's exception is rethrown in this handler; a null Result leaves recognizedMrz
        // unchanged.
        if (e.Error != null)
        {
            throw e.Error;
        }
        if (e.Result != null)
        {
            lock (resultLock)
            {
                recognizedMrz = (iMRZ)e.Result;
            }
        }
    }

    private async Task<iMRZ> RecognizeAsync(Bitmap image)
    {
        WorkerPlan plan = new WorkerPlan();
        plan.sourceImage = image;
        plan.owner = this;
        // Convert.ToInt32 rounds halves to even: 2 processors give 1.5 → 2, 6 give 4.5 → 4, 1
        // gives 0.75 → 1.
        plan.workerCount = Convert.ToInt32(Environment.ProcessorCount * 0.75);
        if (plan.workerCount < 1)
        {
            plan.workerCount = 1;
        }
        // Each call replaces the workers list, attaching both handlers before plan.Run starts on
        // the thread pool.
        workers = new List<BackgroundWorker>();
        for (int i = 0; i < plan.workerCount; i++)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_RunWorkerCompleted);
            workers.Add(worker);
        }
        try
        {
            return await Task.Run<iMRZ>(new Func<iMRZ>(plan.Run));
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    private iMRZ ProcessBySizes(Bitmap image)
    {
        TesseractEngine engine = new TesseractEngine(p.bz(478998884), p.bz(478998903));
        try
        {
            engine.SetVariable(p.bz(478998912), p.bz(478998958));
            engine.SetVariable(p.bz(478999002), true);
            // Scales rise, so the width test breaks out of all larger ones: a 2000-pixel-wide
            // image tries 0.1, 0.2 and 0.3 (200, 400, 600 pixels) and stops at 0.5 (1000 > 680).
            foreach (decimal num in new decimal[] { 0.1m, 0.2m, 0.3m, 0.5m, 0.7m, 1m, 1.5m, 2m })
            {
                if ((decimal)image.Width * num > 680m)
                {
                    break;
                }
                // Contrast multipliers tried in this order with brightness 1, which adds no
                // offset; Resize also grays the copy.
                foreach (float num2 in new float[] { 1.3f, 1.1f, 1.2f, 1f, 1.4f, 1.5f })
                {
                    Bitmap Img = Resize(Brightness_old(image, 1f, num2), (decimal)image.Width * num, (decimal)image.Height * num);
                    try
                    {
                        Page page = engine.Process(Img);
                        try
                        {
                            iMRZ iMRZ = MRZ.Generator(page.GetText());
                            string nombreCompleto = iMRZ.NombreCompleto;
                            // The first result without error is returned; null comes back only
                            // after every scale and contrast fails.
                            if (!iMRZ.HayError)
                            {
                                iMRZ result = iMRZ;
                                return result;
                            }
                            continue;
                        }
                        finally
                        {
                            if (page != null)
                            {
                                page.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (Img != null)
                        {
                            ((IDisposable)Img).Dispose();
                        }
                    }
                }
            }
        }
        finally
        {
            engine.Dispose();
        }
        return null;
    }

    public iMRZ ProcessSimple(Bitmap bmp)
    {
        TesseractEngine engine = new TesseractEngine(p.bz(478998884), p.bz(478998903));
        try
        {
            engine.SetVariable(p.bz(478998912), p.bz(478998958));
            engine.SetVariable(p.bz(478999002), true);
            // The engine gets a clone rather than bmp itself.
            Page page = engine.Process((Bitmap)bmp.Clone());
            try
            {
                iMRZ iMRZ = MRZ.Generator(page.GetText());
                string nombreCompleto = iMRZ.NombreCompleto;
                if (!iMRZ.HayError)
                {
                    iMRZ result = iMRZ;
                    return result;
                }
            }
            finally
            {
                if (page != null)
                {
                    ((IDisposable)page).Dispose();
                }
            }
        }
        finally
        {
            engine.Dispose();
        }
        return null;
    }

    public string ProcessTexto(Bitmap bmp)
    {
        string text;
        // Raw text with no MRZ parsing; the using blocks dispose page and engine even when Process
        // throws.
        using (TesseractEngine engineOld = new TesseractEngine(p.bz(478998884), p.bz(478998903)))
        {
            engineOld.SetVariable(p.bz(478998912), p.bz(478998958));
            engineOld.SetVariable(p.bz(478999002), true);
            using (Page pageOld = engineOld.Process(bmp))
            {
                text = pageOld.GetText();
            }
        }
        return text;
    }

    public Bitmap Resize(Bitmap bmp, decimal newWidth, decimal newHeight)
    {
        // Convert.ToInt32 rounds the decimal sizes to the nearest integer, halves to even: 600.5
        // gives 600.
        return Resize(bmp, Convert.ToInt32(newWidth), Convert.ToInt32(newHeight));
    }

    /// <summary>
    /// Bilinear resize: each target pixel maps back to x × nxFactor, blends the two neighbouring
    /// columns in both rows, truncates those blends to bytes, then blends the rows. Widening 4 to 8
    /// pixels gives nxFactor 0.5, so x = 3 maps to 1.5: nX = 1, xP = 0.5, and columns 1 and 2 weigh
    /// equally. Neighbours past the last row or column are clamped to it, and the output is opaque
    /// before SetGrayscale.
    /// </summary>
    public Bitmap Resize(Bitmap bmp, int newWidth, int newHeight)
    {
        // Cambiar el tamaño de una imagen
        Bitmap temp = bmp;
        double dAnchor, dHigh;

        int x, y;
        double xP;
        double yP;

        double red, green, blue;

        Color c1;
        Color c2;
        Color c3;
        Color c4;

        byte b1, b2;

        Bitmap bmap = new Bitmap(newWidth, newHeight, temp.PixelFormat);

        double nxFactor = temp.Width / (double)(newWidth);
        double nyFactor = temp.Height / (double)(newHeight);

        int nX;
        int nY;

        int nXMax;
        int nyMax;


        for (x = 0; x < bmap.Width; x++)
        {
            for (y = 0; y < bmap.Height; y++)
            {
                // Trasladar los pixeles al nuevo tamaño
                nX = (int)Math.Floor(x * nxFactor);
                nY = (int)Math.Floor(y * nyFactor);

                nXMax = nX + 1;
                if (nXMax >= temp.Width)
                {
                    nXMax = nX;
                }

                nyMax = nY + 1;
                if (nyMax >= temp.Height)
                {
                    nyMax = nY;
                }

                // Calculo de pixeles de nueva imagen.
                xP = x * nxFactor - nX;

                yP = y * nyFactor - nY;

                // inverse
                dAnchor = (1 - xP);
                dHigh = (1 - yP);

                // obtener color de cada pixel
                c1 = temp.GetPixel(nX, nY);
                c2 = temp.GetPixel(nXMax, nY);
                c3 = temp.GetPixel(nX, nyMax);
                c4 = temp.GetPixel(nXMax, nyMax);

                blue = (dAnchor * (double)(c1.B)) + (xP * (double)(c2.B));
                b1 = (byte)blue;

                blue = (dAnchor * (double)(c3.B)) + (xP * (double)(c4.B));

                b2 = (byte)blue;

                blue = (dHigh * (double)(b1)) + (yP * (double)(b2));


                // obtener color de cada pixel
                c1 = temp.GetPixel(nX, nY);
                c2 = temp.GetPixel(nXMax, nY);
                c3 = temp.GetPixel(nX, nyMax);
                c4 = temp.GetPixel(nXMax, nyMax);

                green = (dAnchor * (double)(c1.G)) + (xP * (double)(c2.G));
                b1 = (byte)green;

                green = (dAnchor * (double)(c3.G)) + (xP * (double)(c4.G));

                b2 = (byte)green;

                green = (dHigh * (double)(b1)) + (yP * (double)(b2));


                // obtener color de cada pixel
                c1 = temp.GetPixel(nX, nY);
                c2 = temp.GetPixel(nXMax, nY);
                c3 = temp.GetPixel(nX, nyMax);
                c4 = temp.GetPixel(nXMax, nyMax);

                red = (dAnchor * (double)(c1.R)) + (xP * (double)(c2.R));
                b1 = (byte)red;

                red = (dAnchor * (double)(c3.R)) + (xP * (double)(c4.R));
                b2 = (byte)red;

                red = (dHigh * (double)(b1)) + (yP * (double)(b2));

                bmap.SetPixel(x, y, Color.FromArgb(255, (int)red, (int)green, (int)blue));

            }
        }

        bmap = SetGrayscale(bmap);
        return bmap;
    }

    /// <summary>
    /// Works on a clone, leaving img unchanged, and writes the 0.299/0.587/0.114 weighted sum to
    /// all three channels; the weights add to 1, so the byte cannot overflow.
    /// </summary>
    public Bitmap SetGrayscale(Bitmap img)
    {
        Bitmap temp = (Bitmap)img.Clone();

        for (int x = 0; x < temp.Width; x++)
        {
            for (int y = 0; y < temp.Height; y++)

            {
                byte redGS;
                Color c = temp.GetPixel(x, y);
                redGS = (byte)(c.R * 0.299 + c.G * 0.587 + c.B * 0.114);
                temp.SetPixel(x, y, Color.FromArgb(redGS, redGS, redGS));
            }
        }
        return (Bitmap)temp.Clone();
    }

    /// <summary>
    /// Alters bmap in place: a pixel with every channel below 128 turns black, any other white.
    /// </summary>
    public Bitmap RemoveNoise(Bitmap bmap)
    {
        // Eliminar pixeles que no son de peso
        for (int x = 0; x < bmap.Width; x++)
        {
            for (int y = 0; y < bmap.Height; y++)
            {
                var pixel = bmap.GetPixel(x, y);
                if (pixel.R < 128 && pixel.G < 128 && pixel.B < 128)
                    bmap.SetPixel(x, y, Color.Black);
                else
                    bmap.SetPixel(x, y, Color.White);
            }
        }
        return bmap;
    }

    /// <summary>
    /// Dark means every channel below 162. The product peaks at an even split: 100 pixels give 50 ×
    /// 50 = 2500 but 10 × 90 = 900, and a single-tone image gives 0.
    /// </summary>
    public decimal BalanceBN(Bitmap bmap)
    {
        // Calcular balance de blanco y negro
        long blanco = 0;
        long negro = 0;
        for (int x = 0; x < bmap.Width; x++)
        {
            for (int y = 0; y < bmap.Height; y++)
            {
                var pixel = bmap.GetPixel(x, y);
                if (pixel.R < 162 && pixel.G < 162 && pixel.B < 162)
                    negro++;
                else
                    blanco++;
            }
        }

        return negro * blanco;
    }

    /// <summary>
    /// The matrix multiplies red, green and blue by contrast and adds brightness - 1, with GDI+
    /// clipping the result; brightness 1 adds nothing, and contrast 1.3 turns a channel of 100 into
    /// 130. Like Worker_DoWork, this locks the bitmap object itself, so drawing from a shared
    /// bitmap does not overlap a clone of it.
    /// </summary>
    public Bitmap Brightness_old(Bitmap originalImage, float brightness, float contrast)
    {
        Bitmap editedImage;
        ImageAttributes imageAttributes;

        float rgb = brightness - 1f;
        float[][] colorMatrix = new float[][] {
                new float[]{contrast,0,0,0,0},  // red scaling factor
                new float[]{0,contrast,0,0,0},  // green scaling factor
                new float[]{0,0,contrast,0,0},  // blue scaling factor
                new float[]{0, 0, 0, 1, 0},     // alpha scaling factor
                new float[]{rgb, rgb, rgb, 0, 1}};

        imageAttributes = new ImageAttributes();
        imageAttributes.ClearColorMatrix();
        imageAttributes.SetColorMatrix(new ColorMatrix(colorMatrix), ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
        imageAttributes.SetGamma(1f, ColorAdjustType.Bitmap);

        lock (originalImage)
        {
            editedImage = new Bitmap(originalImage.Width, originalImage.Height);

            System.Drawing.Graphics.FromImage(editedImage).DrawImage(originalImage, new System.Drawing.Rectangle(0, 0, editedImage.Width, editedImage.Height), 0, 0, originalImage.Width, originalImage.Height, GraphicsUnit.Pixel, imageAttributes);
            return editedImage;
        }
    }
}
