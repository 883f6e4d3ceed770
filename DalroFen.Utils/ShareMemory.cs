/*
 * Wraps a named Win32 shared memory section backed by the paging file, so processes using the same
 * name see the same bytes. Init creates the section, or opens it when the name already exists,
 * maps a view of the requested size and sets _bInit. Write copies bytes into that view at an
 * offset, and Read hands out the raw base pointer. Close unmaps the view and closes the handle
 * once, guarded by _bInit; Dispose and the finalizer both call it.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace DalroFen.Utils
{
    public class ShareMemory : IDisposable
    {
        #region API Functions
        /// <summary>
        /// The last-error value CreateFileMapping leaves when it returns a handle to an existing
        /// mapping of the same name.
        /// </summary>
        const int ERROR_ALREADY_EXISTS = 183; //for win2000/xp
        const int FILE_MAP_COPY = 0x0001;
        const int FILE_MAP_WRITE = 0x0002;
        const int FILE_MAP_READ = 0x0004;
        const int FILE_MAP_ALL_ACCESS = FILE_MAP_WRITE | FILE_MAP_READ;

        const int PAGE_READONLY = 0x02;
        const int PAGE_READWRITE = 0x04;
        const int PAGE_WRITECOPY = 0x08;
        const int PAGE_EXECUTE = 0x10;
        const int PAGE_EXECUTE_READ = 0x20;
        const int PAGE_EXECUTE_READWRITE = 0x40;

        const int SEC_COMMIT = 0x8000000;
        const int SEC_IMAGE = 0x1000000;
        const int SEC_NOCACHE = 0x10000000;
        const int SEC_RESERVE = 0x4000000;

        /// <summary>
        /// Passed as hFile, so the mapping is backed by the system paging file rather than a disk
        /// file.
        /// </summary>
        const int INVALID_HANDLE_VALUE = -1;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(
            IntPtr hWnd,
            Int32 Msg,
            Int32 wParam,
            IntPtr lParam
        );

        /// <summary>
        /// The ref SECURITY_ATTRIBUTES overload carries a security descriptor; the IntPtr overload
        /// lets IntPtr.Zero ask for default security.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CreateFileMapping(
           int hFile,
           ref SECURITY_ATTRIBUTES lpAttributes,
           uint flProtect,
           uint dwMaxSizeHi,
           uint dwMaxSizeLow,
           string lpName
        );
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CreateFileMapping(
           int hFile,
           IntPtr lpAttributes,
           uint flProtect,
           uint dwMaxSizeHi,
           uint dwMaxSizeLow,
           string lpName
        );

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr OpenFileMapping(
            int dwDesiredAccess,
            [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle,
            string lpName
        );

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr MapViewOfFile(
            IntPtr hFileMapping,
            uint dwDesiredAccess,
            uint dwFileOffsetHigh,
            uint dwFileOffsetLow,
            uint dwNumberOfBytesToMap
        );

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool UnmapViewOfFile(
            IntPtr pvBaseAddress);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(
            IntPtr handle);

        [DllImport("kernel32")]
        public static extern int GetLastError();

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
            [In] String StringSecurityDescriptor,
            [In] Int32 StringSDRevision,
            out IntPtr SecurityDescriptor,
            [Out] IntPtr SecurityDescriptorSize
        );
        #endregion


        /// <summary>
        /// Handle of the file mapping object; Close closes it.
        /// </summary>
        IntPtr _hSharedMemoryFile = IntPtr.Zero;
        /// <summary>
        /// Base address of the mapped view; Write offsets from it and Read returns it.
        /// </summary>
        IntPtr _pwData = IntPtr.Zero;
        /// <summary>
        /// True only between a successful Init and Close; it keeps Close from unmapping twice and
        /// makes Write fail before Init.
        /// </summary>
        bool _bInit = false;
        /// <summary>
        /// Size actually mapped after clamping in Init; zero until Init runs, and it bounds every
        /// Write.
        /// </summary>
        long _lMemorySize = 0;

        public ShareMemory() { }

        public ShareMemory(string name, long size)
        {
            Init(name, size);
        }

        public void Dispose()
        {
            Close();
        }

        ~ShareMemory()
        {
            Close();
        }

        #region Public Functions
        /// <summary>
        /// Initialize the instance
        /// </summary>
        /// <param name="name">Specifies name for the map object</param>
        /// <param name="size">Specifies size in bytes (max: 8MB)</param>
        public void Init(string name, long size)
        {
            // check paramter
            if (size <= 0 || size > (1024 * 1024 * 8))
                size = 1024 * 1024 * 8;

            // size is now between 1 and 8388608 bytes: a size of 0 or of 10 MB becomes 8388608,
            // while 4096 stays 4096.
            _lMemorySize = size;

            // create map file
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 5)
            {
                // Windows XP
                _hSharedMemoryFile = CreateFileMapping(
                  INVALID_HANDLE_VALUE,
                  IntPtr.Zero,
                  PAGE_READWRITE,
                  0,
                  (uint)size,
                  name);
            }
            else if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6)
            {
                // On Windows major version 6 or later the mapping gets an explicit descriptor and
                // an inheritable handle (bInheritHandle = 1); on version 5 the IntPtr.Zero
                // overload gives default security.
                SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
                {
                    sa.nLength = Marshal.SizeOf(sa);
                    sa.bInheritHandle = 1;

                    // All access for SYSTEM (the agent service) and Administrators only.
                    bool result = ConvertStringSecurityDescriptorToSecurityDescriptor("D:(A;OICI;GA;;;SY)(A;OICI;GA;;;BA)", 1, out sa.lpSecurityDescriptor, IntPtr.Zero);
                    if (!result)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }

                _hSharedMemoryFile = CreateFileMapping(
                    INVALID_HANDLE_VALUE,
                    ref sa,
                    PAGE_READWRITE,
                    0,
                    (uint)size,
                    name);
            }

            // A platform matching neither branch leaves the handle zero, so Init throws here just
            // as it does when CreateFileMapping fails.
            if (_hSharedMemoryFile == IntPtr.Zero)
            {
               throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // For an existing name, CreateFileMapping succeeds but sets error 183, and the handle
            // is replaced by one from OpenFileMapping. The existing section keeps its original
            // size, and asking to map more than that makes MapViewOfFile fail below.
            if (GetLastError() == ERROR_ALREADY_EXISTS) // the named file mapping object already exists
            {
                _hSharedMemoryFile = OpenFileMapping(FILE_MAP_ALL_ACCESS, false, name);
            }

            _pwData = MapViewOfFile(
              _hSharedMemoryFile,
              FILE_MAP_ALL_ACCESS,
              0,
              0,
              (uint)size);

            if (_pwData == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

           // Set only after the view exists, so an Init that throws leaves Close doing nothing.
           _bInit = true;
        }

        /// <summary>
        /// After the first call _bInit is false, so later calls do nothing.
        /// </summary>
        public void Close()
        {
            if (_bInit)
            {
                UnmapViewOfFile(_pwData);
                CloseHandle(_hSharedMemoryFile);
                _bInit = false;
            }
        }

        /// <summary>
        /// Returns IntPtr.Zero before Init; callers read through the pointer themselves and must
        /// stay within the mapped size.
        /// </summary>
        public IntPtr Read()
        {
            return _pwData;
        }

        /// <summary>
        /// Write data into shared memory
        /// </summary>
        /// <param name="data"></param>
        /// <param name="address"></param>
        /// <param name="size"></param>
        /// <returns>
        /// 0: success
        /// 1: failed to write
        /// 2: size is too big
        /// </returns>
        public int Write(byte[] data, int address, int size)
        {
            // The bounds check runs before the init check, so before Init (_lMemorySize 0) any
            // positive size returns 2, not 1. With 4096 bytes mapped, address 4000 and size 100
            // give 4100 > 4096 and return 2.
            if (address + size > _lMemorySize)
            {
                return 2;
            }

            if (_bInit)
            {
                // Copies the first size bytes of data to base plus address; Marshal.Copy throws if
                // data holds fewer than size bytes.
                Marshal.Copy(
                    data,
                    0,
                    new IntPtr(_pwData.ToInt64() + address),
                    size);
            }
            else
            {
                return 1;
            }

            return 0;
        }
        #endregion
    }
}
