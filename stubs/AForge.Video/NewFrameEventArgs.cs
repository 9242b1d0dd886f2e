// Stand-in for AForge.Video.NewFrameEventArgs and NewFrameEventHandler (AForge.Video.dll, AForge.NET Framework).
using System;
using System.Drawing;

namespace AForge.Video
{
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    public class NewFrameEventArgs : EventArgs
    {
        private readonly Bitmap frame;

        public NewFrameEventArgs(Bitmap frame)
        {
            this.frame = frame;
        }

        public Bitmap Frame
        {
            get { return frame; }
        }
    }
}
