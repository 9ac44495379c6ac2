// Stand-in for the SuperSocket and SuperWebSocket libraries, which no registry here serves: a small working
// WebSocket server with only the types and members that TaskWebSockets uses. The framing is handed to
// System.Net.WebSockets.WebSocketProtocol.
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using SuperWebSocket.Protocol;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SuperSocket.SocketBase
{
    public delegate void SessionHandler<TSession>(TSession session);
    public delegate void SessionHandler<TSession, TParam>(TSession session, TParam value);

    public enum SocketMode { Tcp }
    public enum CloseReason { ClientClosing, SocketError }

    public interface IWorkItem
    {
        void Start();
        void Stop();
    }

    public interface IBootstrap
    {
        void Start();
        void Stop();
    }

    public interface ISocketServerFactory { }
    public interface IConnectionFilter { }
}

namespace SuperSocket.SocketBase.Command
{
    public interface ICommandLoader { }
}

namespace SuperSocket.SocketBase.Logging
{
    public interface ILogFactory { }
}

namespace SuperSocket.SocketBase.Protocol
{
    public interface IReceiveFilterFactory { }
}

namespace SuperSocket.SocketBase.Config
{
    public class RootConfig
    {
        public bool DisablePerformanceDataCollector { get; set; }
    }

    public class CertificateConfig
    {
        public string FilePath { get; set; }
        public string Password { get; set; }
    }

    public class ServerConfig
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public SocketMode Mode { get; set; }
        public string Security { get; set; }
        /// <summary>
        /// Never read in this stub, so connections are not limited; SuperSocket turns away
        /// connections beyond this number.
        /// </summary>
        public int MaxConnectionNumber { get; set; }
        public int KeepAliveInterval { get; set; }
        public CertificateConfig Certificate { get; set; }
    }
}

namespace SuperSocket.SocketEngine
{
    public class DefaultBootstrap : IBootstrap
    {
        private readonly List<IWorkItem> _workItems;

        public DefaultBootstrap(RootConfig rootConfig, List<IWorkItem> workItems)
        {
            _workItems = workItems;
        }

        public void Start()
        {
            _workItems.ForEach(x => x.Start());
        }

        public void Stop()
        {
            _workItems.ForEach(x => x.Stop());
        }
    }
}

namespace SuperWebSocket.Protocol
{
    internal static class WebSocketHandshake
    {
        public static void Accept(Stream stream)
        {
            var request = new StringBuilder();
            while (request.Length < 4 || request.ToString(request.Length - 4, 4) != "\r\n\r\n")
            {
                var b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("Connection closed during the handshake");
                request.Append((char)b);
            }

            var key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
        }
    }
}

namespace SuperWebSocket
{
    public class WebSocketSession
    {
        private readonly object _lockSend = new object();

        internal WebSocketSession(WebSocket socket, IPEndPoint remoteEndPoint)
        {
            Socket = socket;
            RemoteEndPoint = remoteEndPoint;
        }

        internal WebSocket Socket { get; }
        public IPEndPoint RemoteEndPoint { get; }

        public void Send(string message)
        {
            lock (_lockSend)
            {
                Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
        }
    }

    public class WebSocketServer : IWorkItem
    {
        private ServerConfig _config;
        private TcpListener _listener;

        public event SessionHandler<WebSocketSession> NewSessionConnected;
        public event SessionHandler<WebSocketSession, string> NewMessageReceived;
        public event SessionHandler<WebSocketSession, CloseReason> SessionClosed;

        /// <summary>
        /// Keeps only the config and returns true with no checks in this stub; SuperSocket's Setup
        /// validates the configuration and returns false when it cannot set the server up.
        /// </summary>
        public bool Setup(RootConfig rootConfig, ServerConfig config, ISocketServerFactory socketServerFactory, IReceiveFilterFactory receiveFilterFactory,
            ILogFactory logFactory, IEnumerable<IConnectionFilter> connectionFilters, IEnumerable<ICommandLoader> commandLoaders)
        {
            _config = config;
            return true;
        }

        public void Start()
        {
            _listener = new TcpListener(_config.Ip == "Any" ? IPAddress.Any : IPAddress.Parse(_config.Ip), _config.Port);
            _listener.Start();
            Task.Run(AcceptClients);
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private async Task AcceptClients()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch
                {
                    return;
                }
                var serving = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                WebSocketSession session;
                try
                {
                    Stream stream = client.GetStream();
                    if (_config.Security == "Tls")
                    {
                        var sslStream = new SslStream(stream);
                        await sslStream.AuthenticateAsServerAsync(new X509Certificate2(_config.Certificate.FilePath, _config.Certificate.Password), false, SslProtocols.Tls12, false);
                        stream = sslStream;
                    }
                    WebSocketHandshake.Accept(stream);
                    var socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(_config.KeepAliveInterval));
                    session = new WebSocketSession(socket, (IPEndPoint)client.Client.RemoteEndPoint);
                }
                catch
                {
                    return;
                }

                NewSessionConnected?.Invoke(session);
                var reason = CloseReason.ClientClosing;
                try
                {
                    var buffer = new byte[4096];
                    var message = new MemoryStream();
                    while (true)
                    {
                        var result = await session.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await session.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                            break;
                        }
                        message.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage)
                        {
                            // Binary messages are dropped in this stub; SuperWebSocket hands them
                            // to its NewDataReceived event.
                            if (result.MessageType == WebSocketMessageType.Text)
                                NewMessageReceived?.Invoke(session, Encoding.UTF8.GetString(message.ToArray()));
                            message.SetLength(0);
                        }
                    }
                }
                catch
                {
                    reason = CloseReason.SocketError;
                }
                SessionClosed?.Invoke(session, reason);
            }
        }
    }
}
