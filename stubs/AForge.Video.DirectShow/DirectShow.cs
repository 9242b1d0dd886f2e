// Stand-in for AForge.Video.DirectShow (AForge.Video.DirectShow.dll, AForge.NET Framework), the webcam access.
// No DirectShow here: the device list holds one camera with one capability (640x480), and a started capture
// device delivers a blank frame of that size every 100 ms until it is told to stop.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid(0x860BB310, 0x5D01, 0x11D0, 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86);
    }

    public class FilterInfo
    {
        internal FilterInfo(string name, string monikerString)
        {
            Name = name;
            MonikerString = monikerString;
        }

        public string Name { get; private set; }
        public string MonikerString { get; private set; }
    }

    public class FilterInfoCollection : ReadOnlyCollection<FilterInfo>
    {
        public FilterInfoCollection(Guid category) : base(new List<FilterInfo> { new FilterInfo("Stand-in camera", "@device:stand-in") })
        {
        }
    }

    public class VideoCapabilities
    {
        internal VideoCapabilities(Size frameSize)
        {
            FrameSize = frameSize;
        }

        public Size FrameSize { get; private set; }
    }

    public class VideoCaptureDevice
    {
        private readonly VideoCapabilities[] capabilities = { new VideoCapabilities(new Size(640, 480)) };
        private CancellationTokenSource parar;

        public VideoCaptureDevice(string deviceMoniker)
        {
        }

        public event NewFrameEventHandler NewFrame;

        public VideoCapabilities[] VideoCapabilities
        {
            get { return capabilities; }
        }

        public VideoCapabilities VideoResolution { get; set; }

        public void Start()
        {
            if (parar != null)
                return;
            parar = new CancellationTokenSource();
            CancellationToken token = parar.Token;
            new Thread(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    Frame();
                    token.WaitHandle.WaitOne(100);
                }
            }) { IsBackground = true }.Start();
        }

        public void SignalToStop()
        {
            if (parar != null)
            {
                parar.Cancel();
                parar = null;
            }
        }

        public void DisplayPropertyPage(IntPtr parentWindow)
        {
        }

        private void Frame()
        {
            Size size = (VideoResolution ?? capabilities[0]).FrameSize;
            using (Bitmap frame = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb))
            {
                NewFrame?.Invoke(this, new NewFrameEventArgs(frame));
            }
        }
    }
}
