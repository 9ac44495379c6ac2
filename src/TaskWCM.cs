/*
 * Keeps a TCP link to the IPC peer, whose host and port come from the registry. Each Work step
 * checks the socket, reads every complete packet that is available and passes each one to the
 * WebSocket task's inbox as a class-1 OmniaMsg. It then writes each packet queued in its own inbox
 * to the peer. Any failure closes and drops the client, and Work then reconnects at most once
 * every 30 seconds. Packets start with an 8-byte header whose byte 7 gives the whole packet
 * length, header included.
 */
using System;
using System.Net.Sockets;

namespace OmniaWCMService
{
    public class TaskWCM : OmniaWCMServiceCoreTask
    {
        private string _ipcHost = "localhost";
        /// <summary>
        /// These defaults stay in use when the registry values are missing or cannot be parsed.
        /// </summary>
        private int _ipcPort = 8083;

        private TcpClient _client;
        private DateTime _lastConnectionAttempt;

        public TaskWCM(OmniaWCMService ows) : base(ows)
        {
        }

        #region Public Override Methods

        public override string TaskName { get { return "IPC Communications"; } }
        /// <summary>
        /// "Connected" only means a client object exists, not that the peer still answers.
        /// </summary>
        public override string ConnectionsInfo { get { return _client != null ? "connected" : "disconnected"; } }

        public override void Work()
        {
            if (_client == null)
            {
                if ((DateTime.Now - _lastConnectionAttempt).TotalSeconds > 30d)
                    Connect();
                return;
            }

            try
            {
                // A socket that polls as readable with no data means the peer closed the
                // connection. It is treated as a reset, so the catch drops the client.
                if (_client.Client.Poll(0, SelectMode.SelectRead) && _client.Available == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);

                var stream = _client.GetStream();
                // Reads only while bytes are buffered. A packet that has only partly arrived still
                // blocks until it completes, or until the 5 s receive timeout throws.
                while (_client.Available > 0)
                {
                    var header = Read(stream, new byte[8], 0);
                    // The length includes the header: a value of 20 means 12 more bytes read from
                    // offset 8. A value below 8 makes Array.Copy throw, which drops the
                    // connection.
                    var packet = new byte[header[7]];
                    Array.Copy(header, packet, 8);
                    _father.taskWebSockets.AppendToInbox(new OmniaMsg { bClass = 1, PacketBytes = Read(stream, packet, 8), timestamp = DateTime.Now });
                }

                OmniaMsgHeader omniaMsg;
                while ((omniaMsg = ReadInbox()) != null)
                {
                    // Only OmniaMsg objects may be queued here. Any other type fails the cast and
                    // ends the connection.
                    var packet = ((OmniaMsg)omniaMsg).PacketBytes;
                    stream.Write(packet, 0, packet.Length);
                }
            }
            catch (Exception exc)
            {
                Error("IPC connection lost, ex: " + exc.Message);
                // Setting the field to null sends the next Work step into the reconnect branch.
                _client.Close();
                _client = null;
            }
        }

        protected override void OnStart()
        {
            try
            {
                _ipcHost = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "IPC_HOST").ToString();
            }
            catch (Exception exc)
            {
                Error("Unable to read IPC host, ex: " + exc.Message);
            }
            try
            {
                _ipcPort = int.Parse(WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "IPC_TCP_PORT").ToString());
            }
            catch (Exception exc)
            {
                Error("Unable to read IPC port, ex: " + exc.Message);
            }
            Connect();
        }
        protected override void OnStop()
        {
            _client?.Close();
        }
        #endregion

        #region Private Methods
        private void Connect()
        {
            _lastConnectionAttempt = DateTime.Now;
            try
            {
                // Connects synchronously and blocks this task's thread while it does. The receive
                // timeout turns a stalled read into an exception after 5 s.
                _client = new TcpClient(_ipcHost, _ipcPort) { ReceiveTimeout = 5000 };
                Info($"Connected to IPC {_ipcHost}:{_ipcPort}");
            }
            catch (Exception exc)
            {
                Error($"Unable to connect to IPC {_ipcHost}:{_ipcPort}, ex: " + exc.Message);
            }
        }

        /// <summary>
        /// Loops because one stream read can return fewer bytes than asked. A read of 0 means the
        /// peer closed, and it is reported as a reset.
        /// </summary>
        private static byte[] Read(NetworkStream stream, byte[] buffer, int offset)
        {
            while (offset < buffer.Length)
            {
                var read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
                offset += read;
            }
            return buffer;
        }
        #endregion
    }
}
