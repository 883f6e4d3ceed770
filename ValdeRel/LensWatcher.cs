using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalroFen.Utils.CPServer;
using DalroFen.Utils.Log;
using Microsoft.SharePoint.Administration;

namespace ValdeRel
{
    /// <summary>
    /// Keeps the Lens installed in the IIS sites that serve the farm's web applications: a change
    /// to a site's web.config that drops the module is put right on the next round.
    /// </summary>
    public class LensWatcher
    {
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
        private readonly ManualResetEvent _stopped = new ManualResetEvent(false);

        public void DoWork()
        {
            FileLog.WriteDebug(DebugLocation.SPService, "LensWatcher:DoWork", "BEGIN");
            do
            {
                try
                {
                    List<string> ports = GetWebApplicationPorts();
                    FileLog.WriteDebug(DebugLocation.SPService, "LensWatcher:DoWork", "Web application ports: " + string.Join(", ", ports));
                    var serverManager = new CPServerManager();
                    foreach (string port in ports)
                    {
                        serverManager.InstallLens(serverManager.GetWebApplicationByPort(port));
                    }
                }
                catch (Exception ex)
                {
                    FileLog.WriteDebug(DebugLocation.SPService, "LensWatcher:DoWork", ex.ToString());
                }
            } while (!_stopped.WaitOne(Interval));
            FileLog.WriteDebug(DebugLocation.SPService, "LensWatcher:DoWork", "END");
        }

        public void Stop()
        {
            _stopped.Set();
        }

        /// <summary>
        /// The IIS ports of the farm's content web applications.
        /// </summary>
        public static List<string> GetWebApplicationPorts()
        {
            return SPWebService.ContentService.WebApplications
                .Select(w => w.IisSettings[SPUrlZone.Default].ServerBindings[0].Port.ToString())
                .Distinct().ToList();
        }
    }
}
