using System;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
#pragma warning disable 1591
namespace DalroFen.Utils
{
    /// <summary>
    /// Encapsulates a Win32 token handle and closes it when the handle is released.
    /// </summary>
    [SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    public class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Used by marshalling, which sets the handle itself after a native call.
        /// </summary>
        private SafeTokenHandle()
            : base(true)
        { }

        /// <summary>
        /// Takes ownership of the handle; it will be closed when released.
        /// </summary>
        public SafeTokenHandle(IntPtr handle)
            : base(true)
        {
            this.SetHandle(handle);
        }

        //From SafeHandleZeroOrMinusOneIsInvalud
        //Note that OwnsHandle and IsInvalid are implemented by the base class
        protected override bool ReleaseHandle()
        {
            // Runs only for a valid handle; returning false reports that the close failed.
            return ShareMemory.CloseHandle(handle);
        }


    }
}
#pragma warning restore 1591
