using HAPILib;
using System;
using System.Drawing;
using System.Threading;
using TorleLio;

namespace VelneMex.Huellas
{
    /// <summary>
    /// One of the three reads of the same finger while enrolling (EnrollIndex 1 to 3), with its
    /// image and its quality in percent.
    /// </summary>
    public class ImageReadyEventArgs : EventArgs
    {
        public int EnrollIndex { get; set; }
        public int Quality { get; set; }
        public Bitmap Image { get; set; }
    }

    /// <summary>
    /// Template made from the three enrolment reads, as stored in HueTemplateStr.
    /// </summary>
    public class RegisteredEventArgs : EventArgs
    {
        public string TemplateRegistered { get; set; }
    }

    /// <summary>
    /// Motor del lector de huellas. Init opens the reader through HAPILib and returns -1 when
    /// there is none; StartCapture then raises Captured for each read, or, with _mode "register",
    /// ImageReady for each of the three reads and Registered with the resulting template.
    /// </summary>
    public class FingerPrint
    {
        /// <summary>
        /// "register" while enrolling; anything else captures to verify.
        /// </summary>
        public string _mode;

        private IntPtr mDevice = IntPtr.Zero;

        public event EventHandler<CapturedEventArgs> Captured;
        public event EventHandler<RegisteredEventArgs> Registered;
        public event EventHandler<ImageReadyEventArgs> ImageReady;

        /// <summary>
        /// Opens reader number Indice; 0 when it is open, -1 when the library fails or there is no
        /// such reader.
        /// </summary>
        public int Init(int Indice = 0)
        {
            if (HAPI.Init() != HAPI.Ok) return -1;
            if (HAPI.GetDeviceCount() > Indice)
            {
                mDevice = HAPI.OpenDevice(Indice);
            }
            if (mDevice == IntPtr.Zero)
            {
                HAPI.Terminate();
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Reading needs an open reader; the HAPILib stand-in has no capture calls and never
        /// opens one, so no read is ever raised.
        /// </summary>
        public void StartCapture(CancellationToken Token)
        {
            if (mDevice == IntPtr.Zero) throw new InvalidOperationException("No hay lector de huellas abierto");
        }

        /// <summary>
        /// Lights the reader's LED ("green", "red") for Milisegundos; nothing to light without a
        /// reader.
        /// </summary>
        public void Light(string Color, int Milisegundos)
        {
        }

        /// <summary>
        /// Compares a stored template with a captured one. The comparison is the reader engine's;
        /// without a reader no template matches.
        /// </summary>
        public bool VerFingerFromStr(string TemplateRegistrado, string TemplateCapturado)
        {
            return false;
        }

        /// <summary>
        /// Closes the reader and the library when a reader is open.
        /// </summary>
        public void CloseZK()
        {
            if (mDevice == IntPtr.Zero) return;
            HAPI.CloseDevice(mDevice);
            mDevice = IntPtr.Zero;
            HAPI.Terminate();
        }

        /// <summary>
        /// Frees what an earlier Init left open, before a new one.
        /// </summary>
        public void Free()
        {
            CloseZK();
            _mode = null;
        }
    }
}
