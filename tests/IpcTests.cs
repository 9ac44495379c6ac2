/*
 * Checks the IPC path end to end. The test plays the IPC peer on a loopback listener whose port is
 * written to the registry, then drives the service through WebSocket clients. One test sends a
 * command from a client, reads the packet the service forwards and echoes it back, then expects
 * only that client to get the answer. The other writes an event packet and expects every client to
 * see it only when EVENTS is 1.
 */
using Newtonsoft.Json.Linq;

using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using Xunit;

namespace OmniaWCMService.Tests
{
    public class IpcTests : ServiceTest
    {
        /// <summary>
        /// Port 0 lets the system pick a free port.
        /// </summary>
        private readonly TcpListener _peer = new TcpListener(IPAddress.Loopback, 0);

        private NetworkStream StartWithPeer(string events)
        {
            _peer.Start();
            // The listener is already started, so TaskWCM's first connect in OnStart succeeds.
            Start("EVENTS=" + events, "IPC_HOST=127.0.0.1", "IPC_TCP_PORT=" + ((IPEndPoint)_peer.LocalEndpoint).Port);
            var accepting = _peer.AcceptTcpClientAsync();
            // Fails the test if the service has not connected within 5 s.
            Assert.True(accepting.Wait(5000));
            return accepting.Result.GetStream();
        }

        [Fact]
        public void CommandGoesOverIpcAndTheAnswerReachesOnlyItsClient()
        {
            var ipc = StartWithPeer("0");
            var sender = Connect();
            var other = Connect();
            sender.Send("0A0B");

            // The timeout makes a service that stays silent fail the read instead of hanging the
            // test.
            ipc.ReadTimeout = 3000;
            var packet = new BinaryReader(ipc).ReadBytes(20);
            Assert.Equal(new byte[] { 1, 127, 0, 0, 1 }, packet.Take(5));
            // Byte 7 is the total length: 18 header bytes plus the 2 bytes of "0A0B" make 20.
            Assert.Equal(20, packet[7]);
            ipc.Write(packet, 0, packet.Length);

            var answer = JObject.Parse(sender.Receive());
            Assert.Equal(1, (int)answer["MessageId"]);
            // The answer's Header is the first 18 packet bytes in hex, and the Body is the rest.
            Assert.Equal(StringUtils.ByteArrayToHexString(packet.Take(18).ToArray()), (string)answer["Header"]);
            Assert.Equal("0A0B", (string)answer["Body"]);
            // The second client must receive nothing within 500 ms.
            Assert.Null(other.Receive(500));
        }

        [Theory]
        [InlineData("1")]
        [InlineData("0")]
        public void EventPacketReachesEveryClientWhenEventsAreOn(string events)
        {
            var ipc = StartWithPeer(events);
            var clients = new[] { Connect(), Connect() };
            var packet = StringUtils.HexStringToByteArray("0D00000000000020000000000000000000000000000104044D617279446F6F72");
            ipc.Write(packet, 0, packet.Length);

            foreach (var client in clients)
            {
                // Waits less when no message is expected, so the negative case stays short.
                var received = client.Receive(events == "1" ? 3000 : 500);
                if (events == "1")
                    Assert.Equal(@"{""MessageId"":13,""id"":1,""title"":""Mary"",""description"":""Door""}", received);
                else
                    Assert.Null(received);
            }
        }

        /// <summary>
        /// Stops the service before the peer listener.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _peer.Stop();
        }
    }
}
