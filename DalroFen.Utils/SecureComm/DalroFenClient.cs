/*
 * Opens a new TCP connection for each message and writes it length-prefixed in UTF-8. It then
 * blocks until the server writes its reply the same way.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using DalroFen.Utils.Log;

namespace DalroFen.Utils.SecureComm
{
    /// <summary>
    /// Sends one message to a DalroFenServer and returns its reply; an empty reply when the server
    /// cannot be reached.
    /// </summary>
    public class DalroFenClient
    {
        private readonly string _host;
        private readonly int _port;

        public DalroFenClient(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public string WriteTo(string message)
        {
            try
            {
                using (TcpClient client = new TcpClient(_host, _port))
                {
                    NetworkStream stream = client.GetStream();
                    BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
                    // Null is sent as empty because BinaryWriter.Write(string) throws on null.
                    writer.Write(message ?? string.Empty);
                    writer.Flush();
                    return new BinaryReader(stream, Encoding.UTF8).ReadString();
                }
            }
            catch (Exception ex)
            {
                // Connect failures, a connection closed before the reply (EndOfStreamException)
                // and any other error all end here. An empty reply therefore cannot be told apart
                // from a failure.
                FileLog.WriteDebug(DebugLocation.CommonLibraries, "DalroFenClient:WriteTo", _host + ":" + _port + " " + ex.Message);
                return string.Empty;
            }
        }
    }
}
