using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DalroFen.Utils;
using DalroFen.Utils.Extension;
using DalroFen.Utils.Log;
using DalroFen.Utils.SecureComm;

namespace ValdeRel
{
    /// <summary>
    /// The agent's round of work with the KM and the other agents: a slave registers with its
    /// master (MASTER_IP), the master passes the KM's address on to its slaves, the queued logs
    /// (WaitingTransfer\) go to the KM, and dirty ACLs are fetched again from the KM.
    /// </summary>
    public class CPWorker
    {
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);
        private int _port = 5194;

        public void DoWork()
        {
            FileLog.WriteDebug(DebugLocation.SPService, "CPWorker:DoWork", "LogListener BEGIN");
            do
            {
                try
                {
                    RegisterToMaster();
                    SendKMToSlavers();
                    TransferLogs();
                    RequestAclIfDirty();
                }
                catch (Exception ex)
                {
                    FileLog.WriteDebug(DebugLocation.SPService, "CPWorker:DoWork", ex.ToString());
                }
            } while (!_stopped.WaitOne(Interval));
            FileLog.WriteDebug(DebugLocation.SPService, "CPWorker:DoWork", "LogListener END");
        }

        public void Stop()
        {
            _stopped.Set();
        }

        private string Send(string ip, CPCommand command, string message)
        {
            string reply = new DalroFenClient(ip, _port).WriteTo(CPSerialization.Serialize2String(new CPMessage { Command = command, Message = message }));
            FileLog.WriteDebug(DebugLocation.SPService, "CPWorker:Send", command + " to " + ip + ", reply = " + reply);
            return reply;
        }

        private void RegisterToMaster()
        {
            if (CPRegistry.MasterIp.CanBeSlaver())
            {
                Send(CPRegistry.MasterIp, CPCommand.RegisterSlaver, null);
            }
        }

        private void SendKMToSlavers()
        {
            if (string.IsNullOrEmpty(CPRegistry.KMServer))
            {
                return;
            }
            foreach (var ip in CPRegistry.SlaverIps.Split(',').Where(ip => !String.IsNullOrEmpty(ip)))
            {
                Send(ip, CPCommand.SendKMIPToSlaver, CPRegistry.KMServer);
            }
        }

        /// <summary>
        /// Sends each queued log not yet transferred to the KM, in the form the KM's EnterLog
        /// handler reads (source;#severity;#date;#message, Unicode, Base64), and marks it
        /// transferred. An unanswered send leaves it and the rest for the next round.
        /// </summary>
        private void TransferLogs()
        {
            string folder = CPRegistry.InstalledDirPath + "WaitingTransfer\\";
            if (string.IsNullOrEmpty(CPRegistry.KMServer) || !Directory.Exists(folder))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
            {
                LogInfo logInfo;
                try
                {
                    logInfo = LogInfoSerializeUtil.Deserialize(file);
                }
                catch (Exception ex)
                {
                    FileLog.WriteDebug(DebugLocation.SPService, "CPWorker:TransferLogs", file + ": " + ex.Message);
                    continue;
                }
                if (logInfo.IsTransferred)
                {
                    continue;
                }
                string log = logInfo.Source + ";#" + logInfo.Severity + ";#" + logInfo.CreatedDate.ToString("s") + ";#" + logInfo.Message;
                if (string.IsNullOrEmpty(Send(CPRegistry.KMServer, CPCommand.EnterLog, Convert.ToBase64String(Encoding.Unicode.GetBytes(log)))))
                {
                    return;
                }
                logInfo.IsTransferred = true;
                LogInfoSerializeUtil.Serialize(logInfo, file);
            }
        }

        /// <summary>
        /// The KM answers RequestAcl by pushing the ACLs to this agent (SendAcl) and returning this
        /// agent's reply; a reply means the ACLs are fresh again.
        /// </summary>
        private void RequestAclIfDirty()
        {
            if (CPRegistry.AclsIsDirty != "true" || string.IsNullOrEmpty(CPRegistry.KMServer))
            {
                return;
            }
            if (!string.IsNullOrEmpty(Send(CPRegistry.KMServer, CPCommand.RequestAcl, null)))
            {
                CPRegistry.AclsIsDirty = "false";
            }
        }
    }
}
