using System;
using Microsoft.Win32;

namespace DalroFen.Utils.SPService
{
    public class IISUtil
    {
        /// <summary>
        /// Get the major and minor version of IIS where SharePoint is running
        /// </summary>
        /// <returns>E.g., Version(7, 0)</returns>
        public static Version GetIISVersion()
        {
            RegistryKey iisRegistrykey = Registry.LocalMachine;
            iisRegistrykey = iisRegistrykey.OpenSubKey(@"SOFTWARE\Microsoft\InetStp", false);
            // A missing key yields null, so callers must check before using the version.
            if (iisRegistrykey != null)
            {
                // Both values must be present as DWORDs, since the int casts fail otherwise.
                return new Version((int)iisRegistrykey.GetValue("MajorVersion"), (int)iisRegistrykey.GetValue("MinorVersion"));
            }

            return null;
        }
    }
}
