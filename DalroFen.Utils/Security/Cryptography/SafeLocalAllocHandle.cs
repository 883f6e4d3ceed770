/*
 * Wraps a native pointer obtained from LocalAlloc and frees it with LocalFree when the handle is
 * disposed or finalized. Read copies a struct of type T from a byte offset into that memory,
 * holding a reference on the handle while copying so it cannot be released mid-read.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;


namespace Security.Cryptography
{
    //
    // Holds a LocalAlloc'd pointer.
    //
    [SecurityCritical(SecurityCriticalScope.Everything)]
    sealed internal class SafeLocalAllocHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeLocalAllocHandle()
            : base(true)
        {
        }

        unsafe internal T Read<T>(int offset) where T : struct
        {
            bool mustRelease = false;

            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // mustRelease becomes true only if the reference is taken, so the finally releases
                // only what was acquired.
                DangerousAddRef(ref mustRelease);
                // The offset is in bytes and unchecked, so offset plus the size of T must stay
                // inside the allocation.
                IntPtr addr = new IntPtr(((byte*)handle.ToPointer()) + offset);
                return (T)Marshal.PtrToStructure(addr, typeof(T));
            }
            finally
            {
                if (mustRelease)
                    DangerousRelease();
            }
        }

        protected override bool ReleaseHandle()
        {
            // LocalFree returns null on success, so a null result reports a successful release.
            return (LocalFree(handle) == IntPtr.Zero);
        }

        [DllImport("kernel32.dll")]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        [SuppressUnmanagedCodeSecurity]
        private static extern IntPtr LocalFree(IntPtr hMem);
    }
}
