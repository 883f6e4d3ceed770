/*
 * Reads and writes string values under the product's key in HKLM\SOFTWARE, and exposes each one as
 * a static property whose getter calls GetDalroFenValue and whose setter calls SetDalroFenValue.
 * Both helpers open the key in the process's default registry view first. If that fails, they fall
 * back to the 32-bit view, reached through a P/Invoke to RegOpenKeyEx plus reflection that wraps
 * the native handle in a RegistryKey. MekKey and MekIV live in a MEK subkey, and every other value
 * sits directly under the product key. CreateDalroFenKey has to run before the setters can write,
 * because they open the product key but never create it; DeleteDalroFenKey removes it together
 * with its subkeys.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using Microsoft.Win32.SafeHandles;
using System.ComponentModel;


namespace DalroFen.Utils
{
    /// <summary>
    /// Sets and gets the values in the product's registry location
    /// </summary>
    public class CPRegistry
    {
        #region Registry value names
        /// <summary>
        /// Value names under the product key; a getter returns an empty string when its value is
        /// absent.
        /// </summary>
        public const string DEBUG_COMMON = "DEBUG_COMMON";
        public const string DEBUG_LENS = "DEBUG_LENS";
        public const string DEBUG_AGENT_S = "DEBUG_AGENT_S";
        public const string DEBUG_CONSOLE_S = "DEBUG_CONSOLE_S";
        public const string DEBUG_CONSOLE = "DEBUG_CONSOLE";
        public const string KM_SERVER = "KM_SERVER";
        public const string MASTER_IP = "MASTER_IP";
        /// <summary>
        /// The stored value name is SLAVE_IPS, which differs from the constant's own name, so
        /// search the registry by the string.
        /// </summary>
        public const string SLAVER_IPS = "SLAVE_IPS";
        public const string INSTALLED_DIR_PATH = "INSTALLED_DIR_PATH";
        public const string ACLS_IS_DIRTY = "ACLS_IS_DIRTY";
        public const string STAND_ALONE_DECRYPT = "STAND_ALONE_DECRYPT";
        public const string SPVERSION = "SPVERSION";
        /// <summary>
        /// GetDalroFenValue and SetDalroFenValue route these two names, by exact string comparison,
        /// to the MEK subkey instead of the product key itself.
        /// </summary>
        public const string MEK_KEY = "MekKey";
        public const string MEK_IV = "MekIV";
        public const string DISABLE_OUTPUT_CACHE = "DISABLE_OUTPUT_CACHE";
        #endregion
        #region Registry value access helpers

        /// <summary>
        /// Returns a Win32 error code, zero on success; on success the opened key's native handle
        /// comes back in phkResult.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(IntPtr hKey, string subKey, int ulOptions, int samDesired, out IntPtr phkResult);

        /// <summary>
        /// ORed into the access mask passed to RegOpenKeyEx: KEY_WOW64_32KEY opens the 32-bit view
        /// of the registry whatever the process's bitness, and None keeps the default view.
        /// </summary>
        public enum RegWow64Options
        {
            None = 0,
            KEY_WOW64_64KEY = 0x0100,
            KEY_WOW64_32KEY = 0x0200
        }

        /// <summary>
        /// Access masks for RegOpenKeyEx; OpenSubKey picks one from its writable flag.
        /// </summary>
        public enum RegistryRights
        {
            ReadKey = 131097,//STANDARD_RIGHTS_READ | KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS | KEY_NOTIFY,
            WriteKey = 131078// STANDARD_RIGHTS_WRITE | KEY_SET_VALUE | KEY_CREATE_SUB_KEY
        }

        public static string MekKey
        {
            get { return GetDalroFenValue(MEK_KEY); }
            set { SetDalroFenValue(MEK_KEY, value); }
        }

        public static string MekIV
        {
            get { return GetDalroFenValue(MEK_IV); }
            set { SetDalroFenValue(MEK_IV, value); }
        }

        /// <summary>
        /// Each debug flag is stored as text: the setter passes a bool, which RegistryKey.SetValue
        /// writes as a string (for example false becomes "False"), and the getter parses it back.
        /// </summary>
        public static bool IsCommonDebugMode
        {
            get
            {
                string result = GetDalroFenValue(DEBUG_COMMON);
                // An absent or empty value reads as false; any other text that is not true or
                // false (case-insensitive) makes Convert.ToBoolean throw FormatException, which
                // reaches the caller.
                return !string.IsNullOrEmpty(result) ? Convert.ToBoolean(result) : false;
            }
            set
            {
                SetDalroFenValue(DEBUG_COMMON, value);
            }
        }

        public static bool IsAgentServiceDebugMode
        {
            get
            {
                string result = GetDalroFenValue(DEBUG_AGENT_S);
                return !string.IsNullOrEmpty(result) ? Convert.ToBoolean(result) : false;
            }
            set
            {
                SetDalroFenValue(DEBUG_AGENT_S, value);
            }
        }

        public static bool IsConsoleDebugMode
        {
            get
            {
                string result = GetDalroFenValue(DEBUG_CONSOLE);
                return !string.IsNullOrEmpty(result) ? Convert.ToBoolean(result) : false;
            }
            set
            {
                SetDalroFenValue(DEBUG_CONSOLE, value);
            }
        }

        public static bool IsConsoleServiceDebugMode
        {
            get
            {
                string result = GetDalroFenValue(DEBUG_CONSOLE_S);
                return !string.IsNullOrEmpty(result) ? Convert.ToBoolean(result) : false;
            }
            set
            {
                SetDalroFenValue(DEBUG_CONSOLE_S, value);
            }
        }

        public static bool IsLensDebugMode
        {
            get
            {
                string result = GetDalroFenValue(DEBUG_LENS);
                return !string.IsNullOrEmpty(result) ? Convert.ToBoolean(result) : false;
            }
            set
            {
                SetDalroFenValue(DEBUG_LENS, value);
            }
        }
        /// <summary>
        /// The getter returns the stored text, or an empty string when the key or value is missing,
        /// so callers cannot tell an unset value from an empty one.
        /// </summary>
        public static string KMServer
        {
            get
            {
                return GetDalroFenValue(KM_SERVER);
            }
            set
            {
                SetDalroFenValue(KM_SERVER, value);
            }
        }

        public static string DisableOutputCache
        {
            get
            {
                return GetDalroFenValue(DISABLE_OUTPUT_CACHE);
            }
            set
            {
                SetDalroFenValue(DISABLE_OUTPUT_CACHE, value);
            }
        }

        public static string MasterIp
        {
            get
            {
                return GetDalroFenValue(MASTER_IP);
            }
            set
            {
                SetDalroFenValue(MASTER_IP, value);
            }
        }

        public static string SlaverIps
        {
            get
            {
                return GetDalroFenValue(SLAVER_IPS);
            }
            set
            {
                SetDalroFenValue(SLAVER_IPS, value);
            }
        }

        public static string InstalledDirPath
        {
            get
            {
                return GetDalroFenValue(INSTALLED_DIR_PATH);
            }
            set
            {
                SetDalroFenValue(INSTALLED_DIR_PATH, value);
            }
        }

        public static string AclsIsDirty
        {
            get
            {
                return GetDalroFenValue(ACLS_IS_DIRTY);
            }
            set
            {
                SetDalroFenValue(ACLS_IS_DIRTY, value);
            }
        }

        public static string StandAloneDecrypt
        {
            get
            {
                return GetDalroFenValue(STAND_ALONE_DECRYPT);
            }
            set
            {
                SetDalroFenValue(STAND_ALONE_DECRYPT, value);
            }
        }

        public static string SPVersion
        {
            get
            {
                return GetDalroFenValue(SPVERSION);
            }
            set
            {
                SetDalroFenValue(SPVERSION, value);
            }
        }

        /// <summary>
        /// Opens subKeyName under parentKey in the view given by options, with read or write
        /// rights. It returns null only for a null parent or one with a zero handle; any
        /// RegOpenKeyEx failure, such as a missing subkey, throws instead.
        /// </summary>
        private static RegistryKey OpenSubKey(RegistryKey parentKey, string subKeyName, bool writable, RegWow64Options options)
        {
            if (parentKey == null || GetRegistryKeyHandle(parentKey) == IntPtr.Zero) return null;

            int rights;

            if (writable) rights = (int)RegistryRights.WriteKey;
            else rights = (int)RegistryRights.ReadKey;

            IntPtr subKeyHandle;
            // The view flag and the access mask travel together in samDesired, while ulOptions
            // stays 0; for example, a read in the 32-bit view sends ReadKey with 0x0200 ORed in.
            int ret = RegOpenKeyEx(GetRegistryKeyHandle(parentKey), subKeyName, 0, rights | (int)options, out subKeyHandle);

            if (ret != 0)
            {
                // The Win32 error code is kept in the inner Win32Exception; GetDalroFenValue
                // swallows this exception, and SetDalroFenValue's fallback lets it through.
                throw new Exception("Exception encountered opening registry key.",
                new Win32Exception(ret));
            }

            // Wraps the new native handle in a RegistryKey with the same writability, passing
            // ownsHandle as false.
            return PointerToRegistryKey(subKeyHandle, writable, false);
        }

        /// <summary>
        /// Reads RegistryKey's non-public instance field named hkey through reflection and returns
        /// the raw handle it holds. If the runtime has no such field, GetField returns null and the
        /// next line throws NullReferenceException.
        /// </summary>
        private static IntPtr GetRegistryKeyHandle(RegistryKey registryKey)
        {
            Type registryKeyType = typeof(RegistryKey);
            FieldInfo fieldInfo = registryKeyType.GetField("hkey", BindingFlags.NonPublic | BindingFlags.Instance);
            SafeHandle safeRegHandle = (SafeHandle)fieldInfo.GetValue(registryKey);
            return safeRegHandle.DangerousGetHandle();
        }

        /// <summary>
        /// Builds a RegistryKey around a raw handle by invoking two non-public constructors through
        /// reflection: first SafeRegistryHandle(IntPtr, bool ownsHandle), then
        /// RegistryKey(SafeRegistryHandle, bool writable).
        /// </summary>
        private static RegistryKey PointerToRegistryKey(IntPtr hKey, bool writable, bool ownsHandle)
        {
            // Create a SafeHandles.SafeRegistryHandle from this pointer - this is a private class
            BindingFlags privateConstructors = BindingFlags.Instance | BindingFlags.NonPublic;
            // The type is looked up in the assembly that defines
            // SafeHandleZeroOrMinusOneIsInvalid; if it is not found, GetType returns null and the
            // following GetConstructor call throws.
            Type safeRegistryHandleType = typeof(SafeHandleZeroOrMinusOneIsInvalid).Assembly.GetType("Microsoft.Win32.SafeHandles.SafeRegistryHandle");
            Type[] safeRegistryHandleConstructorTypes = { typeof(IntPtr), typeof(bool) };
            ConstructorInfo safeRegistryHandleConstructor = safeRegistryHandleType.GetConstructor(privateConstructors, null,
            safeRegistryHandleConstructorTypes, null);
            Object safeHandle = safeRegistryHandleConstructor.Invoke(new Object[] { hKey, ownsHandle });
            // Create a new Registry key using the private constructor using the SafeRegistryHandle retrieved above
            Type registryKeyType = typeof(RegistryKey);
            Type[] registryKeyConstructorTypes = new Type[] { safeRegistryHandleType, typeof(bool) };
            ConstructorInfo registryKeyConstructor = registryKeyType.GetConstructor(privateConstructors, null,
            registryKeyConstructorTypes, null);
            return (RegistryKey)registryKeyConstructor.Invoke(new Object[] { safeHandle, writable });
        }

        /// <summary>
        /// Helper for getting a string value in the product's registry location. Tries both 64-bit and 32-bit
        /// </summary>
        /// <param name="name">Value name</param>
        /// <returns></returns>
        private static string GetDalroFenValue(string name)
        {
            // A missing key or value leaves this empty string, so the result is never null.
            string value = string.Empty;
            RegistryKey key = null;
            try
            {
                // Default view first. If SOFTWARE cannot be opened, the chained call throws
                // NullReferenceException, and the empty catch turns any failure here into a null
                // key.
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE").OpenSubKey(@"DalroFen");
            }
            catch { }
            if (key == null) // Try 32-bit
            {
                try
                {
                    // Uses the 32-bit view for both SOFTWARE and the product key; a missing key
                    // makes OpenSubKey throw, which is swallowed, so key stays null and the method
                    // returns an empty string.
                    key = OpenSubKey(OpenSubKey(Registry.LocalMachine, @"SOFTWARE", false, RegWow64Options.KEY_WOW64_32KEY),
                                            "DalroFen", false, RegWow64Options.KEY_WOW64_32KEY);
                }
                catch { }
            }
            if (key != null)
            {
                // For example, "MekKey" is read from MEK\MekKey, while "KM_SERVER" is read
                // directly under the product key.
                if (name != MEK_KEY && name != MEK_IV)
                {
                    // The value is cast to string, so a value of another registry type, such as a
                    // DWORD, throws InvalidCastException here, and nothing catches it.
                    value = (string)key.GetValue(name) ?? string.Empty;
                    key.Close();
                    key = null;
                }
                else
                {
                    // MEK is opened read-only; if it is missing, the result stays empty.
                    key = key.OpenSubKey("MEK", false);
                    if (key != null)
                    {
                        value = (string)key.GetValue(name) ?? string.Empty;
                        key.Close();
                        key = null;
                    }
                }
            }
            return value;
        }
        /// <summary>
        /// Helper for setting a string value in the product's registry location. Tries both 64-bit and 32-bit
        /// </summary>
        /// <param name="name">Value name</param>
        /// <param name="value">Value</param>
        private static void SetDalroFenValue(string name, object value)
        {
            // Opens write access only on DalroFen. If SOFTWARE is missing, OpenSubKey returns null
            // and the chained call throws.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE").OpenSubKey("DalroFen", true);
            // Unlike in GetDalroFenValue, this fallback is not wrapped in a try, so a missing
            // 32-bit key throws to the caller.
            if (key == null)
            {
                // Fallback to the 32-bit view, opened writable, for when the default view has no
                // DalroFen key.
                key = OpenSubKey(OpenSubKey(Registry.LocalMachine, @"SOFTWARE", false, RegWow64Options.KEY_WOW64_32KEY),
                    "DalroFen", true, RegWow64Options.KEY_WOW64_32KEY);
            }
            if (key != null)
            {
                // Only the writes are guarded: an exception from SetValue or CreateSubKey goes to
                // the debug log and is not rethrown, so the caller never learns the write failed.
                try
                {
                    // Non-MEK names go straight under the product key; for example, MasterIp = ""
                    // stores an empty string value rather than deleting the value.
                    if (name != MEK_KEY && name != MEK_IV)
                        key.SetValue(name, value);
                    else
                    {
                        // CreateSubKey opens MEK if it exists or creates it, writable, so the
                        // first MekKey or MekIV write also creates the subkey. From here on the
                        // variable refers to MEK, and that is the key the Close below closes.
                        key = key.CreateSubKey("MEK");
                        if (key != null)
                            key.SetValue(name, value);
                    }
                }
                catch (Exception ex)
                {
                    writeDebug(ex.StackTrace);
                }
                key.Close();
                key = null;
            }
        }
        #endregion

        /// <summary>
        /// Creates the DalroFen area in app redirect-proof HKLM
        /// </summary>
        public static void CreateDalroFenKey()
        {
            // Everything runs in one try: a failure at any step, such as SOFTWARE not opening
            // writable, skips the remaining defaults and is only logged.
            try
            {
                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE", true);
                // The subkey has to exist before the setters below run, because SetDalroFenValue
                // opens it but never creates it.
                regkey.CreateSubKey("DalroFen");
                // Writes defaults for the flags and paths. MekKey, MekIV, DisableOutputCache and
                // SPVersion are left unset, so they read as empty strings.
                IsLensDebugMode = false;
                IsAgentServiceDebugMode = false;
                IsConsoleDebugMode = false;
                IsConsoleServiceDebugMode = false;
                IsCommonDebugMode = false;
                KMServer = string.Empty;
                MasterIp = string.Empty;
                SlaverIps = string.Empty;
                InstalledDirPath = string.Empty;
                // AclsIsDirty and StandAloneDecrypt are string properties, so their default is the
                // literal text false.
                AclsIsDirty = "false";
                StandAloneDecrypt = "false";
            }
            catch (Exception ex)
            {
                writeDebug(ex.ToString());
            }
        }

        /// <summary>
        /// Appends one line to a fixed log file and swallows every error, including a missing
        /// directory, so logging never throws.
        /// </summary>
        private static void writeDebug(string message)
        {
            try
            {
                System.IO.TextWriter textWriter = System.IO.File.AppendText("C:/DalroFenConfig/log.txt");
                textWriter.WriteLine(message);
                textWriter.Close();
                textWriter = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes DalroFen with its subkeys such as MEK; throws if it does not exist.
        /// </summary>
        public static void DeleteDalroFenKey()
        {
            RegistryKey rk = Registry.LocalMachine;
            rk = rk.OpenSubKey(@"SOFTWARE", true);
            // If SOFTWARE cannot be found, OpenSubKey returns null and the method does nothing.
            if (rk != null)
            {
                rk.DeleteSubKeyTree("DalroFen");
                rk.Close();
                rk = null;
            }
        }

        /// <summary>
        /// Resets only the five debug flags to false and leaves every other stored value as it was.
        /// </summary>
        public static void UpgradeFrom172()
        {
            IsLensDebugMode = false;
            IsAgentServiceDebugMode = false;
            IsConsoleDebugMode = false;
            IsConsoleServiceDebugMode = false;
            IsCommonDebugMode = false;
        }
    }
}
