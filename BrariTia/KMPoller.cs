/*
 * Runs on its own thread, registering with the first configured SP contact and pushing the active
 * portal's access control list to it whenever that list differs from the last one it sent
 * successfully. Init must run before Poll, because Poll compares against the baseline list Init
 * builds. Each pass waits until an address is known, sends RegisterKM, and logs failure replies to
 * LogService. If a reply came back, it compares the serialized lists and sends SendAcl when they
 * differ. Stop only sets a flag, which Poll checks between passes.
 */
using System;
using System.Collections.Generic;
using System.Threading;






using DalroFen.Utils;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using DalroFen.Utils.SecureComm;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlServices;

namespace BrariTia
{
    internal class KMPoller
    {
        /// <summary>
        /// An empty address means no SP contact is known yet; Poll's inner loop waits while it
        /// stays empty.
        /// </summary>
        private string _address = "";
        private readonly LogService _logger = new LogService();
        private int _port;
        /// <summary>
        /// Baseline list. It is replaced only after a SendAcl gets a non-empty reply, so a failed
        /// push is retried on the next pass.
        /// </summary>
        private List<AclDTO> _accessLists;
        /// <summary>
        /// Read only at the top of each outer pass, so Stop takes effect once the current pass,
        /// including its sleeps, has finished.
        /// </summary>
        private bool _stop;

        public void Init()
        {
            FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Init", "BEGIN");
            // With no contact, the address and port keep their previous values, which are empty
            // and 0 on a fresh poller.
            SPContact spContact = new SPContactService().GetTheFirstSPContact();
            if (spContact != null)
            {
                _address = spContact.Address;
                _port = spContact.Port;
            }

            // Sets the starting list that the first pass compares against. Without it, the
            // comparison in Poll would have no list to serialize.
            _accessLists = DTOUtil.BuildAccessControlList(new PortalService().GetActivePortal());
            FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Init", "END");
        }



        /// <summary>
        /// Inits the specified address.
        /// </summary>
        /// <param name="address">The address.</param>
        public void Init(string address)
        {
            _address = address;
        }

        public void Stop()
        {
            _stop = true;
        }

        public void Poll()
        {
            FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Poll", "BEGIN");
            Thread.Sleep(2000);
            // Used only in the debug log, so the first logged value is 6.
            int loopCounter = 5;
            while (!_stop)
            {
                loopCounter++;
                FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Poll" , "Version 1.8.0.44");
                FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Poll", "loopCounter = " + loopCounter);
                String reply = "";
                var cantConnect = true;
                // Repeats until an address is known. It re-reads the contact on each try, and a
                // failed lookup leaves cantConnect true. The 10 s sleep runs even after success,
                // so each pass waits at least that long before registering.
                while (cantConnect)
                {
                    try
                    {
                        SPContact spContact = new SPContactService().GetTheFirstSPContact();
                        if (spContact != null)
                        {
                            _address = spContact.Address;
                            _port = spContact.Port;
                        }

                        // A null contact keeps the previous address, so a contact removed after
                        // one success still lets the pass connect to the old address.
                        cantConnect = _address.Length == 0;
                        FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Poll", "cantConnect = " + cantConnect);
                    }
                    catch(Exception ex)
                    {
                        FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Poll", ex.ToString());
                    }
                    Thread.Sleep(10000);
                }
                var client = new DalroFenClient(_address, _port);
                try
                {
                    reply = client.WriteTo(CPSerialization.Serialize2String(new CPMessage() { Command = CPCommand.RegisterKM } )  );
           

                    // An empty reply is treated as a failed connection and also skips the sync
                    // check below.
                    if(String.IsNullOrEmpty(reply))
                    {
                        String message = String.Format("User: " + KMResource.ProductName + ":Service \t Request: Failed to connect to " + SPResource.ProductName + " Service\t Object: {0} {1}", _address, _port);
                        _logger.Insert(KMResource.ProductName, "Application", KMResource.ProductName, Severity.Three.ToString(), DateTime.Now, message);
                    }
                    else if(reply.Contains(CPCommand.InvalidLicense.ToString()))
                    {
                        _logger.Insert(KMResource.ProductName, "Application", KMResource.ProductName, Severity.Three.ToString(), DateTime.Now, CommonResource.LicenseInvalidMessage);
                    }
                    else if (reply.Contains(CPCommand.SPWasRegistered.ToString()))
                    {
                        _logger.Insert(KMResource.ProductName, "Application", KMResource.ProductName, Severity.Three.ToString(), DateTime.Now, KMResource.KMExistInSP);
                    }

                }
                catch (Exception err)
                {
                    FileLog.WriteDebug(DebugLocation.KMService, "KMPoller", err.ToString());

                }
                FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Poll" , "reply = " + reply);
                // Only a peer that answered registration is sent a list.
                if (!String.IsNullOrEmpty(reply))
                {
                    //Before create a sync command let's check to see if a sync is needed
                    List<AclDTO> newAcl = DTOUtil.BuildAccessControlList(new PortalService().GetActivePortal());
                    // Two lists count as the same only if their serialized strings match exactly.
                    bool theSame = ( CPSerialization.Serialize2String(_accessLists.ToArray())== CPSerialization.Serialize2String(newAcl.ToArray()) );
                    FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Poll" , "theSame = " + theSame);
                    if (!theSame)
                    {
                        //Lets try to sync while in this thread
                        try
                        {
                            FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Poll", "CPSerialization.Serialize2String(newAcl.ToArray())->" + CPSerialization.Serialize2String(newAcl.ToArray()));
                            var syncMessage = CPSerialization.Serialize2String(new CPMessage()
                            {
                                Command = CPCommand.SendAcl,
                                Message = CPSerialization.Serialize2String(newAcl.ToArray())
                            });
                            FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Poll", "message->" + syncMessage);
                            // A fresh client is opened for the sync message, separate from the
                            // registration one.
                            client = new DalroFenClient(_address, _port);
                            reply = client.WriteTo(syncMessage);
                            FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Poll", "reply->" + reply);
                            if (!String.IsNullOrEmpty(reply))
                            {
                                // A successful reply makes newAcl the baseline, so it is not sent
                                // again until the portal's list changes.
                                _accessLists = newAcl;
                            } 
                        }
                        catch(Exception ex)
                        {
                            FileLog.WriteDebug(DebugLocation.KMService, "KMPoller:Poll", ex.ToString());
                        }
                    }

                }
                GC.Collect();
                // Together with the inner loop's sleep, this makes each pass take at least about
                // 20 s.
                Thread.Sleep(10000);
            }
            FileLog.WriteDebug(DebugLocation.KMService, "BrariTia->KMPoller->Poll", "END");
        }
    }
}
