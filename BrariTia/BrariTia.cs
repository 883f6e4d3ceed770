using System;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

using DalroFen.Utils;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using DalroFen.Utils.XmlRepositories.Domains;
using DalroFen.Utils.XmlServices;
using VelsaLin.Model;

namespace BrariTia
{
    public partial class BrariTia : ServiceBase
    {
        private KMPoller _poller;
        private KMServer _server;
        private Timer _heartBeat;
        private Thread _pollerThread;
        private bool _pollerIsDown = true;
        private readonly object _tickLock = new object();

        public BrariTia()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            _heartBeat = new Timer(heartBeat_Tick, null, 10000, 10000);
        }

        protected override void OnStop()
        {
            try
            {
                // A tick still running ends first, so the server and poller it starts are stopped below.
                lock (_tickLock)
                {
                    _heartBeat.Dispose();
                }
                if (_server != null)
                {
                    _server.Stop();
                }
            }

            catch
            {
            }
            try
            {
                if (_poller != null)
                {
                    _poller.Stop();
                }

            }
            catch
            {
            }
            try
            {
                if (_pollerThread != null)
                {
                    _pollerThread.Abort();

                }
            }
            catch { }
        }

        private void heartBeat_Tick(Object state)
        {
            // One tick at a time: a tick that outlasts the period (an upgrade) would otherwise see
            // the fields still null and start a second server, poller and polling thread.
            if (!Monitor.TryEnter(_tickLock))
            {
                return;
            }

            #region Check BuildNumber
            //check for the build number that we used to update the version where we reversed. Since we are
            //promoting the code to user, in the Installer they will always have the new build number so we will
            //check here for the old build number..if presesnt we will run the upgrade code.
            //so this code should only get called once.
            if (File.Exists(CPRegistry.InstalledDirPath + "BuildNumber.txt"))
            {
                try
                {
                    StreamReader reader = File.OpenText(CPRegistry.InstalledDirPath + "BuildNumber.txt");
                    string oldBuildNumber = reader.ReadToEnd();
                    reader.Close();
                    reader = null;
                    FileLog.WriteDebug(DebugLocation.KMService, KMResource.ProductName + "Service:heartBeat_Tick", "oldBuidNumber->" + oldBuildNumber);
                    if (oldBuildNumber.StartsWith("1.7"))
                    {
                        FileLog.WriteDebug(DebugLocation.KMService, "Upgrade registry from old version " + oldBuildNumber);
                        CPRegistry.UpgradeFrom172();

                        FileLog.WriteDebug(DebugLocation.KMService, "Reverse ExpirationInterval and DeactivationInterval for 1.7.* buildnumber");
                        new KeyService().UpgradeFrom172To180();

                        FileLog.WriteDebug(DebugLocation.KMService, "Upgrade the AccessListUser data from 1.7.* to the 1.8.0");
                        new AccessUserService().UpgradeFrom172To180();

                        //We need to delete the topo file because its built differently in 1.8.0.
                        //So we need to delete it. So it will be built on the next time it runs
                        String topologyPath = CPRegistry.InstalledDirPath + "topo.xml";
                        if (File.Exists(topologyPath))
                        {
                            File.Delete(topologyPath);
                            FileLog.WriteDebug(DebugLocation.KMService, "Delete old file Topo.xml success");
                        }

                        SPContact firstSpContact = new SPContactService().GetTheFirstSPContact();
                        if (firstSpContact != null)
                        {
                            Topology newTopology = new Topology()
                            {
                                FilePath = CPRegistry.InstalledDirPath + "topo.xml",
                                SPMasterIP = firstSpContact.Address,
                                Port = firstSpContact.Port
                            };
                            newTopology.LoadTopology(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    FileLog.WriteDebug(DebugLocation.KMService, ex.ToString());
                }
            }
            //then create a new file with the new version number.
            FileLog.WriteDebug(DebugLocation.KMService, "About to attempt writing the build number.");
            try
            {
                FileStream buildNumberFile = File.Create(CPRegistry.InstalledDirPath + "BuildNumber.txt");
                byte[] bytes = Encoding.Default.GetBytes("1.8.0.44");
                buildNumberFile.Write(bytes, 0, bytes.Length);
                buildNumberFile.Flush();
                buildNumberFile.Close();
                buildNumberFile = null;
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.KMService, "There was a problem writing the build number.");
                FileLog.WriteDebug(DebugLocation.KMService, ex.ToString());
            }
            #endregion

            if (_server == null || _server.IsDown)
            {
                _server = new KMServer();
            }
            if (_poller == null)
            {
                _poller = new KMPoller();
                _poller.Init();
            }
            if (_pollerThread == null)
            {
                _pollerThread = new Thread(_poller.Poll);

                try
                {
                    _pollerThread.Start();
                }
                catch (Exception ex)
                {
                    FileLog.WriteDebug(DebugLocation.KMService, KMResource.ProductName + "Service:heartBeat_Tick", ex.ToString());

                }
            }
            Monitor.Exit(_tickLock);
        }
    }
}
