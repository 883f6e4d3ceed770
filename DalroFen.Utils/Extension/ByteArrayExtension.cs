/*
 * Converts byte arrays to strings: a binary security identifier to its textual SID form through a
 * Win32 call, and raw bytes to text via Windows-1252, UTF-8 or Base64. Each method is an
 * independent extension with no shared state.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace DalroFen.Utils.Extension
{
    public static class ByteArrayExtension
    {
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool ConvertSidToStringSid([MarshalAs(UnmanagedType.LPArray)] byte[] pSID, out IntPtr ptrSid);
        public static string ToSid(this byte[] sid)
        {
               IntPtr pStr;
               
              // Because the import sets SetLastError, the Win32Exception carries the error code
              // from the failed conversion.
              if (!ConvertSidToStringSid(sid, out pStr))
                    throw new Win32Exception();

              try
              {
                 return Marshal.PtrToStringAuto(pStr);
              }
              finally
              {
                 // Freeing in finally releases the native string even if copying it into a managed
                 // string throws.
                 Marshal.FreeHGlobal(pStr);
              }
        }

        public static string ToDefaultEncodingString(this byte[] bytes)
        {
            // Windows-1252, the pair of StringExtension.ToByteArray (see there).
            return Encoding.GetEncoding(1252).GetString(bytes);
        }

        public static string ToUTF8EncodingString(this byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }

         public static string ToBase64String(this byte[] bytes)
        {
            // A null array throws NullReferenceException at bytes.Length before any conversion.
            return Convert.ToBase64String(bytes, 0, bytes.Length);
   
        }
    }
}
