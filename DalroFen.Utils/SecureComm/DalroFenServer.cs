/*
 * Runs a TCP request/reply server. The constructor starts listening at once and hands accepting to
 * a background thread, which queues each connection to the thread pool. Serve reads one string,
 * lets the MessageReceived handlers fill the reply, writes it back and closes the connection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DalroFen.Utils.Log;

namespace DalroFen.Utils.SecureComm
{
    /// <summary>
    /// reply starts as the empty string. With several handlers, each sees what the previous one
    /// left, and the last value is sent.
    /// </summary>
    public delegate void MessageReceivedHandler(string message, EndPoint remoteEndpoint, ref string reply);

    /// <summary>
    /// Listens on a TCP port; each connection carries one request and its reply, both written as
    /// length-prefixed UTF-8 strings (BinaryWriter.Write(string)).
    /// </summary>
    public class DalroFenServer
    {
        private readonly TcpListener _listener;

        public event MessageReceivedHandler MessageReceived;

        public bool IsStopped { get; private set; }

        public DalroFenServer(int port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
            // A port already in use makes Start throw from the constructor. Connections arriving
            // before a handler subscribes get an empty reply.
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    // Stop closes the listener, which makes this call throw and ends the loop
                    // through the catch.
                    TcpClient client = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(Serve, client);
                }
            }
            catch (Exception ex)
            {
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "DalroFenServer:Listen", ex.Message);
                IsStopped = true;
            }
        }

        private void Serve(object state)
        {
            using (TcpClient client = (TcpClient)state)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    string message = new BinaryReader(stream, Encoding.UTF8).ReadString();
                    string reply = string.Empty;
                    // The local copy keeps a handler that unsubscribes meanwhile from leaving a
                    // null delegate between the check and the call.
                    MessageReceivedHandler handler = MessageReceived;
                    if (handler != null)
                    {
                        handler(message, client.Client.RemoteEndPoint, ref reply);
                    }
                    BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
                    writer.Write(reply ?? string.Empty);
                    writer.Flush();
                }
                catch (Exception ex)
                {
                    // When a handler throws, no reply is written, so the client reads end of
                    // stream and returns empty.
                    FileLog.WriteDebug(DebugLocation.CommonLibraries, "DalroFenServer:Serve", ex.ToString());
                }
            }
        }

        public void Stop()
        {
            IsStopped = true;
            _listener.Stop();
        }
    }
}
