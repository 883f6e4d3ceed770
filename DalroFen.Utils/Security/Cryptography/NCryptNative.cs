/*
 * Declares the one ncrypt.dll import used, NCryptFreeBuffer, which frees memory CNG allocated.
 */
namespace Security.Cryptography
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Native calls into ncrypt.dll (Windows CNG key storage).
    /// </summary>
    internal static class NCryptNative
    {
        internal enum ErrorCode
        {
            /// <summary>
            /// Only success is named; any other status comes back as an unnamed value.
            /// </summary>
            Success = 0
        }

        [SuppressUnmanagedCodeSecurity]
        internal static class UnsafeNativeMethods
        {
            [DllImport("ncrypt.dll")]
            internal static extern ErrorCode NCryptFreeBuffer(IntPtr pvInput);
        }
    }
}
