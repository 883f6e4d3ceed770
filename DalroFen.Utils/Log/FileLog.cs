/*
 * Appends timestamped lines to a debug log file, but only when the registry switch for the calling
 * area is on. Both WriteDebug overloads check IsDebugMode first and then pass a finished line to
 * AppendToLog, which opens, writes, flushes and closes the file on every call. The file name is
 * worked out once, from the install path, when the class is first used.
 */
using System;
using System.IO;
using DalroFen.Utils.Extension;

namespace DalroFen.Utils.Log
{
    public class FileLog
    {
        /// <summary>
        /// This cuts InstalledDirPath at its last backslash. For example, "C:\A\B\" gives "C:\A\B",
        /// so LogName becomes "B Debug Log.txt". A path with no backslash makes Remove(-1) throw
        /// inside the static initializer, and the type then fails to load.
        /// </summary>
        private static readonly string installDirectory = CPRegistry.InstalledDirPath.Remove(CPRegistry.InstalledDirPath.LastIndexOf('\\'));
        private static readonly string LogName = installDirectory.Substring(installDirectory.LastIndexOf('\\') + 1) + " Debug Log.txt";

        /// <summary>
        /// Writes a line to the debug log when debugging is switched on for the given location.
        /// </summary>
        /// <param name="location"></param>
        /// <param name="message"></param>
        public static void WriteDebug(DebugLocation location, string message)
        {
            if (!IsDebugMode(location))
            {
                return;
            }

            AppendToLog(DateTime.Now + ": " + message + "\r\n");
        }

        /// <summary>
        /// Writes a line, prefixed with its source, to the debug log when debugging is switched on for the given location.
        /// </summary>
        /// <param name="location"></param>
        /// <param name="source"></param>
        /// <param name="message"></param>
        public static void WriteDebug(DebugLocation location, string source, string message)
        {
            if (!IsDebugMode(location))
            {
                return;
            }

            AppendToLog(source + ": " + DateTime.Now + ": " + message + "\r\n");
        }

        private static bool IsDebugMode(DebugLocation location)
        {
            switch (location)
            {
                case DebugLocation.CommonLibraries:
                    return CPRegistry.IsCommonDebugMode;
                case DebugLocation.KMConsole:
                    return CPRegistry.IsConsoleDebugMode;
                case DebugLocation.KMService:
                    return CPRegistry.IsConsoleServiceDebugMode;
                case DebugLocation.Lens:
                    return CPRegistry.IsLensDebugMode;
                case DebugLocation.SPService:
                    return CPRegistry.IsAgentServiceDebugMode;
                default:
                    return false;
            }
        }

        private static void AppendToLog(string line)
        {
            FileStream stream = null;
            try
            {
                // The file is opened in append mode with ReadWrite sharing, so other writers can
                // hold it open at the same time. An IOException is swallowed so a logging failure
                // never reaches the caller, but other exceptions still propagate.
                stream = new FileStream(CPRegistry.InstalledDirPath + LogName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                byte[] bytes = line.ToByteArray();
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
            catch (IOException)
            {
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }
    }
}
