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
            uint num = (uint) Marshal.SizeOf(typeof(T));
            if ((((long) num) % ((long) UIntPtr.Size)) != 0)
            {
                num += (uint) (((long) UIntPtr.Size) - (((long) num) % ((long) UIntPtr.Size)));
            }
            UIntPtr ptr = new UIntPtr(base.handle.ToPointer());
            UIntPtr ptr2 = new UIntPtr((ptr.ToUInt64() + (num * index)));
            return (T) Marshal.PtrToStructure(new IntPtr(ptr2.ToPointer()), typeof(T));
        }

        protected override bool ReleaseHandle()
        {
            return (NCryptNative.UnsafeNativeMethods.NCryptFreeBuffer(base.handle) == NCryptNative.ErrorCode.Success);
        }
    }
}
