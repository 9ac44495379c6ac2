using Microsoft.Win32;

using System;
using System.IO;
using System.Net;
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
        protected static readonly StringWriter Log = new StringWriter();
        protected readonly int Port = FreePort();
        protected OmniaWCMService Service;

        static ServiceTest()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "omniawcmservice-tests-registry"));
            Console.SetOut(TextWriter.Synchronized(Log));
        }

        protected void Start(params string[] settings)
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\OmniaWCMService\WcmService", false);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OmniaWCMService\WcmService"))
            {
                key.SetValue("WS_TCP_PORT", Port.ToString());
                foreach (var setting in settings)
                    key.SetValue(setting.Split('=')[0], setting.Substring(setting.IndexOf('=') + 1));
            }
            Log.GetStringBuilder().Clear();
            Service = new OmniaWCMService();
            Service.Start();
        }

        protected TestClient Connect(string scheme = "ws", int? port = null)
        {
            for (var attempt = 0; ; attempt++)
            {
                var socket = new ClientWebSocket();
                try
                {
                    socket.ConnectAsync(new Uri($"{scheme}://127.0.0.1:{port ?? Port}"), CancellationToken.None).Wait();
                    var client = new TestClient(socket);
                    client.Send("##ping##");
                    Assert.Equal("##pong##", client.Receive());
                    return client;
                }
                catch (AggregateException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        protected static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public virtual void Dispose()
        {
            Service?.Stop();
        }
    }

    public class TestClient
    {
        private readonly ClientWebSocket _socket;
        private readonly byte[] _buffer = new byte[8192];
        private Task<WebSocketReceiveResult> _receiving;

        public TestClient(ClientWebSocket socket)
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
            Send("##ping##");
            Assert.Equal("##pong##", Receive());
        }

        public string Receive(int timeoutMs = 3000)
        {
            _receiving = _receiving ?? _socket.ReceiveAsync(new ArraySegment<byte>(_buffer), CancellationToken.None);
            if (!_receiving.Wait(timeoutMs))
                return null;
            var text = Encoding.UTF8.GetString(_buffer, 0, _receiving.Result.Count);
            _receiving = null;
            return text;
        }
    }
}
