// Stand-in for AForge.Video.DirectShow (AForge.Video.DirectShow.dll, AForge.NET Framework), the webcam access.
// No DirectShow here: the device list is always empty and a capture device never delivers a frame.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid(0x860BB310, 0x5D01, 0x11D0, 0xBD, 0x3B, 0x00, 0xA0, 0xC9, 0x11, 0xCE, 0x86);
    }

    public class FilterInfo
    {
        public string Name { get; private set; }
        public string MonikerString { get; private set; }
    }

    public class FilterInfoCollection : ReadOnlyCollection<FilterInfo>
    {
        public FilterInfoCollection(Guid category) : base(new List<FilterInfo>())
        {
        }
    }

    public class VideoCapabilities
    {
        public Size FrameSize { get; private set; }
    }

    public class VideoCaptureDevice
    {
        public VideoCaptureDevice(string deviceMoniker)
        {
        }

        public event NewFrameEventHandler NewFrame;

        public VideoCapabilities[] VideoCapabilities
        {
            get { return new VideoCapabilities[0]; }
        }

        public VideoCapabilities VideoResolution { get; set; }

        public void Start()
        {
        }

        public void SignalToStop()
        {
        }

        public void DisplayPropertyPage(IntPtr parentWindow)
        {
        }
    }
}
