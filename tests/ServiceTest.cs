/*
 * Shared base for service tests. Start writes settings into a private registry, starts a new
 * service and waits for the broker link. Connect opens WebSocket clients that show they are ready
 * through a ping-pong exchange. All console output is captured in one StringWriter, and parallel
 * test runs are turned off because the registry, the console and the broker queues are shared.
 * TestClient wraps a WebSocket in blocking send and receive calls that keep one pending receive
 * across timeouts.
 */
using Microsoft.Win32;
using RabbitMQ.Client;

using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OmniaWCMService.Tests
{
    public abstract class ServiceTest : IDisposable
    {
        /// <summary>
        /// Static and shared by all tests; Start clears it so each test sees only its own output.
        /// </summary>
        protected static readonly StringWriter Log = new StringWriter();
        protected readonly int Port = FreePort();
        /// <summary>
        /// One broker channel, opened on first use with the default ConnectionFactory settings
        /// (localhost).
        /// </summary>
        protected static readonly Lazy<IModel> Broker = new Lazy<IModel>(() => new ConnectionFactory().CreateConnection().CreateModel());
        protected OmniaWCMService Service;

        static ServiceTest()
        {
            // Set in the static constructor, before any registry access, so that Mono's registry
            // emulation keeps its data under the temp folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "omniawcmservice-tests-registry"));
            // Wrapped as synchronized because several task threads write at once.
            Console.SetOut(TextWriter.Synchronized(Log));
        }

        protected void Start(params string[] settings)
        {
            // Removes settings left by an earlier test. Passing false means a missing key is not
            // an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\OmniaWCMService\WcmService", false);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OmniaWCMService\WcmService"))
            {
                // Always written first, so a WS_TCP_PORT entry in settings overrides it.
                key.SetValue("WS_TCP_PORT", Port.ToString());
                foreach (var setting in settings)
                    key.SetValue(setting.Split('=')[0], setting.Substring(setting.IndexOf('=') + 1));
            }
            Log.GetStringBuilder().Clear();
            Service = new OmniaWCMService();
            Service.Start();
            // Waits at most 100 × 50 ms = 5 s for the broker link, then carries on regardless.
            for (var attempt = 0; Service.taskMessaging.ConnectionsInfo != "connected" && attempt < 100; attempt++)
                Thread.Sleep(50);
            // Runs after the service has connected and declared the queues, so old messages from
            // earlier tests cannot satisfy Consume.
            Broker.Value.QueuePurge("workorder");
            Broker.Value.QueuePurge("sgdrequest");
        }

        /// <summary>
        /// Polls up to 50 times, 100 ms apart, for about 5 s. Auto-ack removes the message it
        /// returns, and null means nothing arrived.
        /// </summary>
        protected static string Consume(string queue)
        {
            for (var attempt = 0; attempt < 50; attempt++)
            {
                var result = Broker.Value.BasicGet(queue, true);
                if (result != null)
                    return Encoding.UTF8.GetString(result.Body.ToArray());
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>
        /// Retries a failed attempt up to 50 times, 100 ms apart, and the 51st failure propagates.
        /// A client counts as ready only once the service answers ##ping## with ##pong##.
        /// </summary>
        protected TestClient Connect(bool secure = false, int? port = null)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    var client = new TestClient(secure ? ConnectSecure(port ?? Port) : ConnectPlain(port ?? Port));
                    client.Send("##ping##");
                    Assert.Equal("##pong##", client.Receive());
                    return client;
                }
                catch (Exception) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static WebSocket ConnectPlain(int port)
        {
            var socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), CancellationToken.None).Wait();
            return socket;
        }

        private static WebSocket ConnectSecure(int port)
        {
            // Accepts any server certificate so that a test certificate works, then performs the
            // WebSocket upgrade by hand with a fixed key.
            var stream = new SslStream(new TcpClient("127.0.0.1", port).GetStream(), false, (sender, certificate, chain, errors) => true);
            stream.AuthenticateAsClient("localhost");
            var request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: localhost\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n");
            stream.Write(request, 0, request.Length);
            var response = new byte[1024];
            // Assumes the whole upgrade response arrives in one read.
            Assert.Contains("101 Switching Protocols", Encoding.ASCII.GetString(response, 0, stream.Read(response, 0, response.Length)));
            // false marks this end as the client, so its frames are masked.
            return WebSocketProtocol.CreateFromStream(stream, false, null, TimeSpan.FromSeconds(30));
        }

        private static int FreePort()
        {
            // Port 0 gets a free port from the system, which is released straight away for the
            // service to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public virtual void Dispose()
        {
            // Service is null when Start never ran.
            Service?.Stop();
        }
    }

    public class TestClient
    {
        private readonly WebSocket _socket;
        private readonly byte[] _buffer = new byte[8192];
        /// <summary>
        /// Keeps a receive that timed out, so the next call continues it rather than starting a
        /// second concurrent receive on the socket.
        /// </summary>
        private Task<WebSocketReceiveResult> _receiving;

        public TestClient(WebSocket socket)
        {
            _socket = socket;
        }

        public void Send(string text)
        {
            _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        public void SendAndWait(string text)
        {
            Send(text);
            // The pong shows that the service has got past the text sent before it.
            Send("##ping##");
            Assert.Equal("##pong##", Receive());
        }

        public string Receive(int timeoutMs = 3000)
        {
            _receiving = _receiving ?? _socket.ReceiveAsync(new ArraySegment<byte>(_buffer), CancellationToken.None);
            if (!_receiving.Wait(timeoutMs))
                return null;
            // Decodes only what this one receive returned. A message larger than 8192 bytes, or
            // one split into frames, yields only its first part.
            var text = Encoding.UTF8.GetString(_buffer, 0, _receiving.Result.Count);
            _receiving = null;
            return text;
        }
    }
}
