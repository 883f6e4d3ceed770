/*
 * Listens for CPMessage commands from peers and answers each through the reply parameter of the
 * DalroFenServer MessageReceived event. It serves access control lists, license data, key
 * requests, log entries and decryption-complete notices. The constructor opens the listener on
 * port 5194; Init(int) replaces it with one on another port. IsDown lets the hosting service see
 * that the listener has stopped and build a new KMServer. For an ACL request, the list is sent
 * back to the caller over a separate outgoing connection.
 */
using System;
using System.Linq;
using System.Net;

using DalroFen.Utils;
using DalroFen.Utils.CPEncryptionFiles;
using DalroFen.Utils.Log;
using DalroFen.Utils.SecureComm;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlServices;

namespace BrariTia
{
    internal class KMServer
    {
        private readonly LogService _logger = new LogService();
        /// <summary>
        /// Set by the RequestAcl case just before SendAcl reads it, so those two steps must stay in
        /// this order.
        /// </summary>
        private String _acl2Send;
        private System.Threading.Timer _heartBeat;
        /// <summary>
        /// Also used as the remote port in SendAcl, so lists are pushed to peers on the same port
        /// number this server listens on.
        /// </summary>
        private int _port = 5194;
        private DalroFenServer _server;

        public KMServer()
        {
            FileLog.WriteDebug(DebugLocation.KMService, "KMServer:Init", "BEGIN");
            this._server = new DalroFenServer(_port);
            this._server.MessageReceived += this.MessageReceived;
            FileLog.WriteDebug(DebugLocation.KMService, "KMServer:Init", "Open port'" + _port + "' Listener");
            FileLog.WriteDebug(DebugLocation.KMService, "KMServer:Init", "END");
        }

        public bool IsDown
        {
            get
            {
                // True when the listener is missing or stopped; the service's heartbeat then
                // replaces the whole KMServer.
                return this._server == null || this._server.IsStopped;
            }

        }



        /// <summary>
        /// Method override for constructor when initilized from a windows service.
        /// </summary>
        public void Init(int listenPort)
        {
            FileLog.WriteDebug(DebugLocation.KMService, "KMServer:Init", "BEGIN");
            // Changes the listen port and the port SendAcl will connect to.
            this._port = listenPort;
            this._server = new DalroFenServer(_port);
            this._server.MessageReceived += this.MessageReceived;
            FileLog.WriteDebug(DebugLocation.KMService, "KMServer:Init", "END");
        }

        public void Stop()
        {
            FileLog.WriteDebug(DebugLocation.KMService, "KMServer:Stop", "try to stop socket listener");
            try
            {
                // Failures are only logged, so a caller's shutdown continues.
                this._server.Stop();
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.KMService, "KMServer:Stop", ex.ToString());
            }
            FileLog.WriteDebug(DebugLocation.KMService, "KMServer:Stop", "END");
        }

        private void MessageReceived(string message, EndPoint remoteEndpoint, ref string reply)
        {
            FileLog.WriteDebug(DebugLocation.KMService, "KMServer:MessageReceived", "BEGIN");

            string sRemoteEndpoint = remoteEndpoint.ToString();
            // Removes the port: "host:51234" becomes "host". The bare host is used for the license
            // check and as the target of SendAcl.
            sRemoteEndpoint = sRemoteEndpoint.Substring(0, sRemoteEndpoint.LastIndexOf(':'));

            FileLog.WriteDebug(DebugLocation.KMService, "KMServer:MessageReceived", "Message from " + sRemoteEndpoint);

            FileLog.WriteDebug(DebugLocation.KMService, "KMServer:MessageReceived", "We are talking to: " + remoteEndpoint);
            FileLog.WriteDebug(DebugLocation.KMService, "KMServer:MessageReceived", "The client said that: " + message);

            // An empty message returns with the reply left as the server set it.
            if (String.IsNullOrEmpty(message)) return;

            CPMessage cpMsg = CPSerialization.DeserializeFromString<CPMessage>(message); //deserialize

            FileLog.WriteDebug(DebugLocation.KMService, "KMServer->MessageReceived", String.Format("Message have command '{0}'", cpMsg.Command));

            String[] fields = null;
            switch (cpMsg.Command)
            {
                case CPCommand.RequestAcl:
                    try
                    {
                        // Builds a fresh list from the active portal on every request rather than
                        // reusing any earlier one.
                        _acl2Send = CPSerialization.Serialize2String(new CPMessage
                                                             {
                                                                 Command = CPCommand.SendAcl,
                                                                 Message = CPSerialization.Serialize2String(DTOUtil.BuildAccessControlList(new PortalService().GetActivePortal()).ToArray())
                                                             }
                                                 ); //prepaire acl list
                        FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMServer->MessageReceived", "message2send->" + _acl2Send);
                        // The answer to the original request is whatever the peer replies to this
                        // push. If anything throws, the reply is left unchanged.
                        reply = SendAcl(sRemoteEndpoint);
                        FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMServer->MessageReceived", "reply->" + reply);
                    }
                    catch (Exception ex)
                    {
                        FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMServer", ex.ToString());
                    }
                    break;
                case CPCommand.EnterLicense:
                    //check ip

                    SPContact spContact = new SPContactService().GetTheFirstSPContact();
                    String address = "";
                    if (spContact != null)
                    {
                        address = spContact.Address;
                    }
                    // A license is stored only if it comes from the first SP contact's host.
                    // Otherwise the case breaks and sends no reply of its own.
                    if (address == sRemoteEndpoint)
                    {
                        CPLicense license = new CPLicense() {Data = cpMsg.Message};
                        license.Serialize();
                        return;
                    }
                    break;
                case CPCommand.RequestDEK:
                    reply = new KeyService().GetActualKey(cpMsg.Message);
                    return;
                case CPCommand.RequestNewDEK:
                    reply = new KeyService().GetNewKey(cpMsg.Message);
                    return;
                case CPCommand.EnterLog:
                    // The message is Base64 of UTF-16 text with fields split by ";#": source,
                    // severity, date, text. With fewer than four fields nothing is logged, but the
                    // reply still reports success.
                    byte[] bytes = Convert.FromBase64String(cpMsg.Message);
                    String log = System.Text.Encoding.Unicode.GetString(bytes);
                    fields = log.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Count() > 3)
                    {
                        new LogService().Insert(fields[0], "Application", fields[0], fields[1], Convert.ToDateTime(fields[2]), fields[3]);
                    }
                    reply = "Write log ok";
                    return;
                case CPCommand.DecryptedComplete:
                    // Plain text with the same separator. It needs a fifth field holding the
                    // library id whose portal entry is deleted. Because RemoveEmptyEntries is
                    // used, an empty field shifts the later ones down: "a;#;#b" yields two fields.
                    fields = cpMsg.Message.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Count() > 4)
                    {
                        string libraryGuid = fields[4];
                        new LogService().Insert(fields[0], "Application", fields[0], fields[1], Convert.ToDateTime(fields[2]), fields[3]);
                        if (!String.IsNullOrEmpty(libraryGuid))
                        {
                            new PortalService().Delete(libraryGuid);
                        }

                        reply = "Write log decrypt all file of library '" + libraryGuid + "' ok";
                        return;
                    }
                    break;
                default:
                    // Every command the switch does not handle gets this reply.
                    reply = "Who the heck are you??";
                    break;
            }
        }

        private string SendAcl(string clientAddress)
        {
            // Opens a new outgoing connection for each push.
            DalroFenClient sender = new DalroFenClient(clientAddress, _port);
            return sender.WriteTo(_acl2Send);
        }
    }
}
