/*
 * Managed layouts matching the Win32 structures of the same names, used to pass token privileges,
 * security attributes and service failure actions to native calls. Field order follows the native
 * definitions.
 */
using System;
using System.Runtime.InteropServices;

namespace DalroFen.Utils
{
    public struct LUID_AND_ATTRIBUTES
    {
        public long Luid;
        public int Attributes;
    }

    /// <summary>
    /// Pack = 1 removes padding, so the single Privileges entry starts right after the 4-byte
    /// count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TOKEN_PRIVILEGES
    {
        public int PrivilegeCount;
        public LUID_AND_ATTRIBUTES Privileges;
    }

    public struct SC_ACTION
    {
        public int Type;
        public int Delay;
    }

    public struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public int bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SERVICE_FAILURE_ACTIONS
    {
        public int dwResetPeriod;
        public string lpRebootMsg;
        public string lpCommand;
        public int cActions;
        public IntPtr lpsaActions;
    }

    public struct SERVICE_FAILURE_ACTIONS_FLAG
    {
        public bool fFailureActionsOnNonCrashFailures;
    }
}
