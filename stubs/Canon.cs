// Stand-in for Canon.Eos.Framework and Canon's native EDSDK: no Canon camera or driver is on these machines.
using System;

namespace Canon.Eos.Framework
{
    public class EosFramework
    {
    }
}

namespace Canon.Eos.Framework.Internal.SDK
{
    /// <summary>
    /// Every call answers 0, the SDK's "no error".
    /// </summary>
    public static class Edsdk
    {
        public static uint EdsInitializeSDK() { return 0; }

        public static uint EdsTerminateSDK() { return 0; }

        public static uint EdsCloseSession(IntPtr camera) { return 0; }

        public static uint EdsRelease(IntPtr reference) { return 0; }
    }
}
