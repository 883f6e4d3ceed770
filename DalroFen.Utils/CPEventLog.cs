using System;
using System.Diagnostics;
using DalroFen.Utils.Log;

namespace DalroFen.Utils
{
    /// <summary>
    /// Writes an entry to the Windows event log (a Windows host; where it is absent the failure is
    /// noted in the debug log).
    /// </summary>
    public class CPEventLog
    {
        public static void Write(string source, string log, string message, EventLogEntryType type)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, log);
                }
                EventLog.WriteEntry(source, message, type);
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "CPEventLog:Write", ex.Message);
            }
        }
    }
}
