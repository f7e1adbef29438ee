// Stand-in for Accord's AddressOf extension: the real library is not served by NuGet here.
using System;
using System.Runtime.InteropServices;

namespace Accord
{
    public static class Extensions
    {
        /// <summary>
        /// A weak GC handle to the value, so the pointer refers to it without keeping it alive.
        /// </summary>
        public static IntPtr AddressOf<T>(this T value)
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(value, GCHandleType.Weak));
        }
    }
}
