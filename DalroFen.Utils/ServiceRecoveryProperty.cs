/*
 * Sets a service's recovery options in one pass. It opens the service control manager and the
 * service, and enables the shutdown privilege if any action reboots. It then copies the actions
 * into unmanaged memory and calls ChangeServiceConfig2 twice, once for the actions and once for
 * the non-crash flag. The handles and the buffer are released in finally whether or not a step
 * throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DalroFen.Utils
{
    /// <summary>
    /// Sets a Windows service's recovery options (what the service control manager does when the
    /// service fails). Windows only: advapi32's service and token functions.
    /// </summary>
    public class ServiceRecoveryProperty
    {
        /// <summary>
        /// These are the Win32 values of the same-named constants. Info levels 2 and 4 tell
        /// ChangeServiceConfig2 which structure its third argument points to.
        /// </summary>
        private const int SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const int SERVICE_ALL_ACCESS = 0xF01FF;
        private const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;
        private const int SERVICE_CONFIG_FAILURE_ACTIONS_FLAG = 4;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x20;
        private const int TOKEN_QUERY = 0x8;
        private const int SE_PRIVILEGE_ENABLED = 0x2;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, int desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, int desiredAccess);

        /// <summary>
        /// ChangeServiceConfig2 is imported twice because its third argument's type depends on the
        /// info level. Each import fixes one structure type.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "ChangeServiceConfig2")]
        private static extern bool ChangeServiceFailureActions(IntPtr hService, int infoLevel, ref SERVICE_FAILURE_ACTIONS info);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "ChangeServiceConfig2")]
        private static extern bool ChangeServiceFailureActionsFlag(IntPtr hService, int infoLevel, ref SERVICE_FAILURE_ACTIONS_FLAG info);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// The SafeTokenHandle out parameter lets the using block in GrantShutdownPrivilege close
        /// the token.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, out SafeTokenHandle tokenHandle);

        /// <summary>
        /// A LUID is 64 bits, read here as one long.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        /// <summary>
        /// With buffer length 0 and null pointers, the previous state is not returned.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(SafeTokenHandle tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        /// <summary>
        /// The pseudo-handle it returns needs no closing.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Gives the service the failure actions (in order: first, second, subsequent failures),
        /// the period in seconds after which the failure count is reset, the command run by a
        /// Run_Command action and the message broadcast before a RebootComputer action.
        /// </summary>
        public static void ChangeRecoveryProperty(string serviceName, List<SC_ACTION> actions, int resetPeriod, string command, bool failureActionsOnNonCrashFailures, string rebootMessage)
        {
            // Handles start at zero so that finally releases only what was opened before an
            // exception.
            IntPtr scManager = IntPtr.Zero;
            IntPtr service = IntPtr.Zero;
            IntPtr actionsBuffer = IntPtr.Zero;
            try
            {
                // Null machine and database names mean the local machine's active database.
                scManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                if (scManager == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                service = OpenService(scManager, serviceName, SERVICE_ALL_ACCESS);
                if (service == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // A reboot action needs the shutdown privilege in the caller's token.
                if (actions.Exists(a => a.Type == (int)SC_ACTION_TYPE.RebootComputer))
                {
                    GrantShutdownPrivilege();
                }

                // Actions lie back to back. If SC_ACTION marshals to 8 bytes, three actions fill
                // 24 bytes and the third starts at offset 16.
                int actionSize = Marshal.SizeOf(typeof(SC_ACTION));
                actionsBuffer = Marshal.AllocHGlobal(actionSize * actions.Count);
                for (int i = 0; i < actions.Count; i++)
                {
                    // ToInt64 keeps the offset arithmetic right in 64-bit processes. The false
                    // argument is used because the fresh memory holds no earlier structure to
                    // free.
                    Marshal.StructureToPtr(actions[i], new IntPtr(actionsBuffer.ToInt64() + i * actionSize), false);
                }

                // lpsaActions points into actionsBuffer, so the buffer is freed only in finally,
                // after the call has read it.
                var failureActions = new SERVICE_FAILURE_ACTIONS
                {
                    dwResetPeriod = resetPeriod,
                    lpRebootMsg = rebootMessage,
                    lpCommand = command,
                    cActions = actions.Count,
                    lpsaActions = actionsBuffer
                };
                if (!ChangeServiceFailureActions(service, SERVICE_CONFIG_FAILURE_ACTIONS, ref failureActions))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // The flag is a separate info level: if this call fails, the actions set above
                // stay in effect.
                var flag = new SERVICE_FAILURE_ACTIONS_FLAG { fFailureActionsOnNonCrashFailures = failureActionsOnNonCrashFailures };
                if (!ChangeServiceFailureActionsFlag(service, SERVICE_CONFIG_FAILURE_ACTIONS_FLAG, ref flag))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                if (actionsBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(actionsBuffer);
                }
                // The service handle is closed before the manager handle it was opened through.
                if (service != IntPtr.Zero)
                {
                    CloseServiceHandle(service);
                }
                if (scManager != IntPtr.Zero)
                {
                    CloseServiceHandle(scManager);
                }
            }
        }

        /// <summary>
        /// Enables SeShutdownPrivilege in this process's token, which must already hold it. The
        /// change is not undone afterwards, so it lasts for the life of the process.
        /// </summary>
        private static void GrantShutdownPrivilege()
        {
            SafeTokenHandle token;
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            using (token)
            {
                // The structure carries one privilege entry, which is filled in below.
                var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1 };
                if (!LookupPrivilegeValue(null, "SeShutdownPrivilege", out privileges.Privileges.Luid))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                privileges.Privileges.Attributes = SE_PRIVILEGE_ENABLED;
                // Windows also returns true when the token lacks the privilege, setting the last
                // error to ERROR_NOT_ALL_ASSIGNED instead.
                if (!AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
        }
    }
}
