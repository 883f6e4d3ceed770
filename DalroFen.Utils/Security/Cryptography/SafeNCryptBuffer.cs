/*
 * Owns a buffer returned by NCrypt and frees it with NCryptFreeBuffer on release. It can also read
 * the index-th struct of an array stored in that buffer. A zero or -1 handle is treated as
 * invalid.
 */
namespace Security.Cryptography
{
    using Microsoft.Win32.SafeHandles;
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    [SecurityCritical(SecurityCriticalScope.Everything)]
    internal sealed class SafeNCryptBuffer : SafeHandleZeroOrMinusOneIsInvalid
    {
        internal SafeNCryptBuffer()
            : base(true)
        {
        }

        [SecurityCritical]
        internal unsafe T ReadArray<T>(uint index) where T: struct
        {
            uint elementSize = (uint) Marshal.SizeOf(typeof(T));
            // Each element's stride is rounded up to pointer size. For example, a 12-byte struct
            // on 64-bit gets a 16-byte stride, so index 2 is read at offset 32.
            if (elementSize % UIntPtr.Size != 0)
            {
                elementSize += (uint) (UIntPtr.Size - elementSize % UIntPtr.Size);
            }
            UIntPtr start = new UIntPtr(base.handle.ToPointer());
            UIntPtr element = new UIntPtr(start.ToUInt64() + elementSize * index);
            return (T) Marshal.PtrToStructure(new IntPtr(element.ToPointer()), typeof(T));
        }

        protected override bool ReleaseHandle()
        {
            // Release reports success only when the free call returns Success.
            return (NCryptNative.UnsafeNativeMethods.NCryptFreeBuffer(base.handle) == NCryptNative.ErrorCode.Success);
        }
    }
}
