/*
 * Fetches the server topology as XML over a DalroFenClient connection on a thread-pool thread and
 * saves it to FilePath. It then raises LoadTopologyCompleted back on the caller's synchronisation
 * context. Control runs from LoadTopology through BeginInvoke to the worker, then to the
 * completion callback. That callback ends the call and posts OnTopologyLoadComplete through the
 * AsyncOperation captured at start. The worker reads SPMasterIP, Port and FilePath, so they must
 * be set before LoadTopology is called.
 */
using System;
using System.ComponentModel;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Xml;
using DalroFen.Utils;
using DalroFen.Utils.Log;
using DalroFen.Utils.Resources;
using DalroFen.Utils.SecureComm;
using DalroFen.Utils.XmlServices;

namespace VelsaLin.Model
{
    public class Topology
    {
        public string SPMasterIP { get; set; }
        public int Port { get; set; }
        public string FilePath { get; set; }

        public event AsyncCompletedEventHandler LoadTopologyCompleted;

        public void LoadTopology(bool loadFullTopo)
        {
            LoadTopologyWorkerDelegate worker = LoadTopologyWorker;
            AsyncCallback completedCallback = LoadTopologyCompletedCallback;

            // The lock covers only creating the operation and starting the call; the workers
            // themselves are not serialised, so overlapping calls run side by side.
            lock (this._syncRoot)
            {
                // Captures the current SynchronizationContext, so the completion is posted to the
                // thread that started the load, such as a UI thread.
                AsyncOperation async = AsyncOperationManager.CreateOperation(null);
                worker.BeginInvoke(loadFullTopo, completedCallback, async);
            }
        }

        private void LoadTopologyCompletedCallback(IAsyncResult ar)
        {
            // Delegate BeginInvoke returns a remoting AsyncResult, whose AsyncDelegate is the same
            // worker delegate needed for EndInvoke.
            LoadTopologyWorkerDelegate worker = (LoadTopologyWorkerDelegate)((AsyncResult)ar).AsyncDelegate;
            AsyncOperation async = (AsyncOperation)ar.AsyncState;

            // EndInvoke must be called to release the call; an exception from the worker is
            // rethrown here on the pool thread and handed to the completion as its error.
            Exception error = null;
            try
            {
                worker.EndInvoke(ar);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // Finish the asynchronous operation.
            AsyncCompletedEventArgs completedArgs = new AsyncCompletedEventArgs(error, false, null);
            // Completion is never reported as cancelled. An empty reply is reported with no error,
            // and the existing file is kept.
            async.PostOperationCompleted(e => OnTopologyLoadComplete((AsyncCompletedEventArgs)e), completedArgs);
        }

        private void OnTopologyLoadComplete(AsyncCompletedEventArgs e)
        {
            // With no subscribers the completion is dropped silently.
            if (LoadTopologyCompleted != null)
            {
                LoadTopologyCompleted(this, e);
            }
        }

        private readonly object _syncRoot = new object();

        private delegate void LoadTopologyWorkerDelegate(bool loadFullTopo);

        private void LoadTopologyWorker(bool loadFullTopo)
        {
            DalroFenClient client = new DalroFenClient(SPMasterIP, Port);
            string message = "";
            if (loadFullTopo)
            {
                // A full request is sent when loadFullTopo is true, otherwise a partial one; the
                // reply is the XML text to be saved.
                message = client.WriteTo(new CPMessage { Command = CPCommand.RequestTopo }.Serialize2String());
            }
            else
            {
                message = client.WriteTo(new CPMessage() { Command = CPCommand.RequestPartialTopo }.Serialize2String());
            }

            // Only null or "" counts as empty; whitespace goes on to parsing and fails there.
            if (string.IsNullOrEmpty(message))
            {
                new LogService().Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Critical.ToString(), DateTime.Now,
                    string.Format("The Topo is empty. Please check your network connection and your SharePoint server."));
                return;
            }

            var stillLocked = true;
            var attempts = 0;
            Exception lastError = null;
            const int maxAttempts = 5;
            // Trace: each failure sleeps 500 ms and the loop re-enters. After the fifth failure
            // attempts is 5, so the next pass logs and throws, which gives five tries and about
            // 2.5 seconds of waiting.
            while (stillLocked == true)
            {
                if (attempts >= maxAttempts)
                {
                    new LogService().Insert(KMResource.ProductName, "Application", KMResource.ConsoleName, Severity.Critical.ToString(), DateTime.Now,
                        string.Format("Cannot save the topo to the file. Please verify that you have rights to read/write to your installed folder."));
                    throw lastError;
                }
                attempts++;
                // Parsing is inside the retry too, so malformed XML from the server also uses all
                // 5 attempts, logs the file-rights message and fails with the last error.
                try
                {
                    using (var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(message)))
                    {
                        var newXmlDoc = new XmlDocument();
                        newXmlDoc.Load(stream);
                        newXmlDoc.Save(FilePath);
                    }
                    stillLocked = false;
                }
                catch (System.Exception ex)
                {
                    lastError = ex;
                    System.Threading.Thread.Sleep(500);
                }
            }
        }
    }
}
