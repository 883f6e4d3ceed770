/*
 * Runs as a Windows service that, on start, marks access-control data as dirty on this machine and
 * sends the same request to each listed peer, then hands worker setup to a timer. The timer
 * callback runs at once and then every six hours. Each run rewrites the build-number file, running
 * a registry upgrade when the previous build began with 1.7, and creates the secure-comm object,
 * the watcher and the worker with their threads if they are missing. OnStop tells each worker to
 * stop before joining and aborting its thread. The fields are shared between the timer callback,
 * which runs on a thread-pool thread, and OnStop.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Security.Permissions;
using DalroFen.Utils.Log;
using DalroFen.Utils;
using System.Threading;
using System.Configuration.Install;
using System.ComponentModel;
using DalroFen.Utils.Resources;
using DalroFen.Utils.SecureComm;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace ValdeRel
{
    public class DalroFenService : ServiceBase
    {
        /// <summary>
        /// Null until the first timer tick creates them; OnStop checks each one for null because it
        /// can run before that tick.
        /// </summary>
        private LensWatcher _lensWatcher = null;
        private SSLComm _sslComm = null;
        private CPWorker _cpWorker = null;

        /// <summary>
        /// Each thread is created only while its field is null, so a thread that has ended is not
        /// started again by later ticks.
        /// </summary>
        private Thread _lensWatcherThread = null;
        private Thread _cpWorkerThread = null;

        /// <summary>
        /// Kept in a field so the timer stays referenced and keeps firing for the life of the
        /// service.
        /// </summary>
        private Timer _heartBeat = null;

        /// <summary>
        /// Only ever null here, so Dispose has nothing extra to release.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        public DalroFenService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:OnStart", "BEGIN");
            FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:OnStart", "*** Build V. 1.8.0.44 ***");
            // A due time of 0 makes the first tick start the workers right after OnStart, without
            // waiting six hours.
            _heartBeat = new Timer(heartBeat_Tick, null, 0, (long)System.TimeSpan.FromHours(6).TotalMilliseconds);

            FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:OnStart", "Delete the old acl file on this machine");
            string fileName = CPRegistry.InstalledDirPath + "Config\\acls.cpf";
            // The file is not deleted here; its presence only raises the dirty flag in the
            // registry.
            if (File.Exists(fileName))
            {
                CPRegistry.AclsIsDirty = "true";
            }

            FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:OnStart", "Delete the old acl files on these machines: " + CPRegistry.SlaverIps);
            // Splitting "a,,b," gives "a", "", "b", ""; the empty entries are skipped below.
            if (!string.IsNullOrEmpty(CPRegistry.SlaverIps))
            {
                string[] ips = CPRegistry.SlaverIps.Split(',');
                foreach (string ip in ips)
                {
                    if (!string.IsNullOrEmpty(ip))
                    {
                        // A peer that cannot be reached only logs its stack trace, and the loop
                        // goes on to the next address.
                        try
                        {
                            DalroFenClient client = new DalroFenClient(ip, 5194);
                            CPMessage cpMessage = new CPMessage();
                            cpMessage.Command = CPCommand.SetAclDirty;
                            // The message carries only the command, serialized to a string and
                            // sent to port 5194 on the peer.
                            client.WriteTo(CPSerialization.Serialize2String(cpMessage));
                        }
                        catch (Exception ex)
                        {
                            FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:OnStart", ex.StackTrace);
                        }
                    }
                }
            }
        }

        protected override void OnStop()
        {

            FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:OnStop", "BEGIN");
            // The watcher is told to stop before its thread is joined, so the five-second wait
            // gives its loop a chance to finish.
            if (_lensWatcher != null)
            {
                _lensWatcher.Stop();
            }
            // The thread is still null if no tick has run yet. The empty catch absorbs that as
            // well as any abort error. The thread first gets a few seconds to end its round on
            // Stop: an abort inside Mono's file-backed registry leaves values.xml locked.
            try
            {
                _lensWatcherThread.Join(5000);
                _lensWatcherThread.Abort();
            }
            catch
            {
            }

            // The secure-comm object has no thread of its own here, so it only needs Stop.
            if (_sslComm != null)
            {
                _sslComm.Stop();
            }
            if (_cpWorker != null)
            {
                _cpWorker.Stop();
            }
            // Same null and abort handling as for the watcher thread above.
            try
            {
                _cpWorkerThread.Join(5000);
                _cpWorkerThread.Abort();
            }
            catch
            {
            }
            FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:OnStop", "END");
        }

        private void heartBeat_Tick(object state)
        {
            FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:heartBeat_Tick", "BEGIN");
            // The old build number must be read before File.Create below, because Create truncates
            // the file.
            if (File.Exists(CPRegistry.InstalledDirPath + "BuildNumber.txt"))
            {
                using (StreamReader streamReader = File.OpenText(CPRegistry.InstalledDirPath + "BuildNumber.txt"))
                {
                    try
                    {
                        string oldBuildNumber = streamReader.ReadToEnd();
                        FileLog.WriteDebug(DebugLocation.SPService, KMResource.ProductName + "ValdeRel:heartBeat_Tick", "oldBuidNumber->" + oldBuildNumber);
                        if (oldBuildNumber.StartsWith("1.7"))
                        {
                            FileLog.WriteDebug(DebugLocation.SPService, "Upgrade registry from old version " + oldBuildNumber);
                            CPRegistry.UpgradeFrom172();
                        }
                    }
                    catch (Exception ex)
                    {
                        FileLog.WriteDebug(DebugLocation.SPService, "There was a problem writing the build number.");
                        FileLog.WriteDebug(DebugLocation.SPService, ex.ToString());
                    }
                }
            }
            using (FileStream fs = File.Create(CPRegistry.InstalledDirPath + "BuildNumber.txt"))
            {
                try
                {
                    FileLog.WriteDebug(DebugLocation.SPService, "About to attempt writing the build number.");
                    // Encoding.Default is the machine's ANSI code page, so the file has no
                    // byte-order mark.
                    byte[] buildNumber = Encoding.Default.GetBytes("1.8.0.44");
                    fs.Write(buildNumber, 0, buildNumber.Length);
                    fs.Flush();
                }
                catch (Exception ex)
                {
                    FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:heartBeat_Tick", ex.ToString());
                }
            }
            
            // A secure-comm object that reports IsDown is replaced by a fresh one on the next
            // tick, at most six hours later.
            if (_sslComm == null || _sslComm.IsDown) 
            {
                _sslComm = new SSLComm();
            }
            if (_lensWatcher == null)
            {
                FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:heartBeat_Tick", "Defining the watcher thread");
                _lensWatcher = new LensWatcher();
                FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:heartBeat_Tick", "Watcher thread defined.");
            }
            if (_lensWatcherThread == null)
            {
                FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:heartBeat_Tick", "Starting the watcher thread.");
                // The thread runs the watcher's DoWork loop until Stop ends it or OnStop aborts
                // the thread.
                _lensWatcherThread = new Thread(new ThreadStart(_lensWatcher.DoWork));
                _lensWatcherThread.Start();
                FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:heartBeat_Tick", "Lens Watcher started fine.");
            }
            if (_cpWorker == null)
            {
                FileLog.WriteDebug(DebugLocation.SPService, "DalroFenService:transferLogHeartBeat_Tick", "Defining the LogListener thread.");
                _cpWorker = new CPWorker();
                FileLog.WriteDebug(DebugLocation.SPService, "DalroFenService:transferLogHeartBeat_Tick", "LogListener thread is defined.");
            }
            if (_cpWorkerThread == null)
            {
                FileLog.WriteDebug(DebugLocation.SPService, "DalroFenService:transferLogHeartBeat_Tick", "Starting the LogListener thread.");
                _cpWorkerThread = new Thread(new ThreadStart(_cpWorker.DoWork));
                _cpWorkerThread.Start();
                FileLog.WriteDebug(DebugLocation.SPService, "DalroFenService:transferLogHeartBeat_Tick", "LogListener started fine.");
            }

            FileLog.WriteDebug(DebugLocation.SPService, "ValdeRel:heartBeat_Tick", "END");
        }

        /// <summary>
        /// Releases the designer container if one exists, then lets ServiceBase release its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name this process reports as a service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Melretro SharePoint encrypt Service";
        }
    }
}
