using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;


namespace Security.Cryptography
{
    /// <summary>
    /// Base for handles that own both a native handle and a separate data buffer. ReleaseHandle
    /// frees both.
    /// </summary>
    [SecurityCritical(SecurityCriticalScope.Everything)]
    abstract internal class SafeHandleWithBuffer : SafeHandleZeroOrMinusOneIsInvalid
    {
        private IntPtr m_dataBuffer;

        /// <summary>
        /// Subclasses free only the native handle here. It can run during finalization, so it must
        /// not fail or allocate.
        /// </summary>
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        abstract protected bool ReleaseNativeHandle();

        protected SafeHandleWithBuffer()
            : base(true)
        {
        }

        public override bool IsInvalid
        {
            get
            {
                // Counts as valid if either pointer is set, so ReleaseHandle still runs when only
                // the buffer was assigned.
                return handle == IntPtr.Zero && m_dataBuffer == IntPtr.Zero;
            }
        }

        internal IntPtr DataBuffer
        {
            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
            get
            {
                return m_dataBuffer;
            }
            // Assigning the buffer hands ownership to this handle. It is freed with FreeCoTaskMem
            // unless ReleaseBuffer is overridden.
            [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
            set
            {
                m_dataBuffer = value;
            }
        }


        //
        // The only callers of ReleaseBuffer are SafeHandleWithBuffer.ReleaseHandle.  We'll 
        // release the main handle first, the buffer second, since typically the buffer 
        // lifetime is tied to the lifetime of the outer handle.
        //
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected virtual bool ReleaseBuffer()
        {
            Marshal.FreeCoTaskMem(m_dataBuffer);

            return true;
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        sealed protected override bool ReleaseHandle()
        {
            bool releaseNativeHandleResult = false;

            if (handle != IntPtr.Zero)
            {
                // Doing the work in finally after an empty try keeps the release from being
                // interrupted by a thread abort.
                try
                {
                }
                finally
                {
                    //
                    // Both of the props above are CERs (since they are overriden from 
                    // SafeHandleMinusOneIsInvalid), but we cannot currently statically verify that 
                    // subclasses fulfill all the criteria.  Do not try programatically
                    // checking for a Cer.Success here as that would limit the subclasses
                    // *implementations*.
                    // 

                    releaseNativeHandleResult = ReleaseNativeHandle();
                }

            }

            //
            // Release the buffer, if necessary.  The buffer is allocated by
            // unmanaged code and manages a pointer stored inside the main
            // handle. We're doing this second to release resources in the
            // reverse order they were allocated.
            //

            if (m_dataBuffer != IntPtr.Zero)
            {
                // &= makes the overall result false if either release fails.
                releaseNativeHandleResult &= ReleaseBuffer();
            }

            return releaseNativeHandleResult;
        }
    }
}
