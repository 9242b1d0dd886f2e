// Stand-in for HAPILib, the fingerprint reader's device library: it starts, but finds no reader, so no device can be opened.
using System;

namespace HAPILib
{
    public static class HAPI
    {
        public const int Ok = 0;

        public static int Init() => Ok;

        public static int GetDeviceCount() => 0;

        public static IntPtr OpenDevice(int index) => IntPtr.Zero;

        public static int CloseDevice(IntPtr device) => Ok;

        public static int Terminate() => Ok;
    }
}
