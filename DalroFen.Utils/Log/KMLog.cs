using System;
using DalroFen.Utils.CPEncryptionFiles;

namespace DalroFen.Utils.Log
{
    /// <summary>
    /// Forwards log entries to the KM server by serialising them into a local queue that another
    /// process sends on.
    /// </summary>
    public class KMLog
    {
        /// <summary>
        /// Writes the message to the debug log and queues it for transfer to the KM server.
        /// The stand-alone edition has no KM server, so nothing is queued there.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="severity"></param>
        /// <param name="message"></param>
        public static void Write(string source, Severity severity, string message)
        {
            // A new license object is built on every write, so the edition is read again on each
            // call.
            CPEdition edition = new CPLicense().CurrentEdition;
            // Stand-alone has no KM server: only a debug note is written, and the message itself
            // is not logged.
            if (edition == CPEdition.StandAlone)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "KMLog", "Can not send this log to the KM server, because this is the 'Stand alone' edition. Please contact to our sales for more informations.");
                return;
            }

            // Any other edition value is dropped without a trace.
            if (edition == CPEdition.Enterprise || edition == CPEdition.Eval)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, source, message);

                var logInfo = new LogInfo
                {
                    Severity = severity,
                    Source = source,
                    Message = message,
                    IsTransferred = false,
                    CreatedDate = DateTime.Now
                };
                // IsTransferred starts false so the sender can tell which entries it has not yet
                // sent.
                LogInfoSerializeUtil.Serialize(logInfo);
            }
        }
    }
}
