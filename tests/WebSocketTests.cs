/*
 * Tests the WebSocket task end to end: each test starts the service and opens clients, then sends
 * registration or request text over a socket or publishes to a RabbitMQ queue. Assertions check
 * what each client receives, what reaches a broker queue through Consume, or what was logged.
 * Which client gets a message depends on the KEY=value or hex text it registered with.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Swarco.Mizar.TC.Libs.DataModels.Protobuf;

using System;
using System.Text;
using System.Threading;

using Xunit;

namespace OmniaWCMService.Tests
{
    public class WebSocketTests : ServiceTest
    {
        [Fact]
        public void UnreadablePortLogsErrorAndServesPingOnDefaultPort()
        {
            // An empty port setting is expected to fall back to port 8082 rather than stop the
            // task.
            Start("WS_TCP_PORT=");
            Connect(port: 8082);
            Assert.Contains("ERROR [WebSocket Communications] Unable to read WS port", Log.ToString());
        }

        [Fact]
        public void StoppedTaskListensAgainWhenStarted()
        {
            Start();
            Connect();
            // Stopping and restarting the same task must bring its listener back, so the second
            // Connect succeeds.
            Service.taskWebSockets.Stop();
            Service.taskWebSockets.Start();
            Connect();
        }

        [Fact]
        public void ConnectionsInfoCountsClients()
        {
            Start();
            Connect();
            Assert.Equal("1 client", Service.taskWebSockets.ConnectionsInfo);
            Connect();
            Assert.Equal("2 clients", Service.taskWebSockets.ConnectionsInfo);
        }

        [Fact]
        public void EmergencyReachesOnlyMapDataSessionsOfItsUser()
        {
            Start();
            var map = Connect();
            var desktop = Connect();
            var notANumber = Connect();
            map.SendAndWait("MAPDATA=7");
            desktop.SendAndWait("DESKTOP=7");
            // This session first registers user 7 for map data and then sends a non-numeric id,
            // and it must then receive nothing, so the earlier registration must not stay in
            // effect.
            notANumber.SendAndWait("MAPDATA=7");
            notANumber.SendAndWait("MAPDATA=x");

            // An empty exchange name is RabbitMQ's default exchange, which routes straight to the
            // queue named by the routing key.
            Broker.Value.BasicPublish(string.Empty, "emergency", null, new EmergencyStatus { UserId = 7, Notification = "fire at 12" }.ToByteArray());

            Assert.Equal("fire at 12", map.Receive());
            // A Receive with a timeout is expected to give null when nothing arrives, so a desktop
            // session of the same user gets no emergency.
            Assert.Null(desktop.Receive(500));
            Assert.Null(notANumber.Receive(500));
        }

        [Fact]
        public void NotificationWaitsForItsUserToConnect()
        {
            Start();
            var notifications = new NotificationCollection();
            notifications.Items.Add(new Notification { UsersId = { 8 } });
            // The notification is published before any client exists, so it must be held and then
            // sent once a desktop session for user 8 registers.
            Broker.Value.BasicPublish(string.Empty, "notification", null, notifications.ToByteArray());

            var desktop = Connect();
            desktop.Send("DESKTOP=8");

            Assert.Equal(8, (int)JObject.Parse(desktop.Receive())["UsersId"][0]);
        }

        [Fact]
        public void SignalGroupRequestGoesToBrokerAndItsDataReachesOnlyThatClient()
        {
            Start();
            var subscribed = Connect();
            var other = Connect();
            // The last eight hex digits, 0000002A, are 42, which must appear as idSender in the
            // request forwarded to sgdrequest.
            subscribed.SendAndWait("00010000002A");
            Assert.Equal(@"{""idSender"":42,""IsRequestActive"":true}", Consume("sgdrequest"));

            Broker.Value.BasicPublish(string.Empty, "sgd", null, SignalGroupData(3, 5).ToByteArray());

            var data = JObject.Parse(subscribed.Receive());
            Assert.Equal(2, (int)data["MessageId"]);
            // Body starts with 0000002A, the owner 42, and the states 3 and 5 appear as 03 and 05
            // in publish order.
            Assert.Equal("0000002A02010305" + "0000FF0000000000", (string)data["Body"]);
            Assert.Null(other.Receive(500));
        }

        [Fact]
        public void SignalGroupRequestNotRenewedFor70SecondsIsDropped()
        {
            Start();
            var subscribed = Connect();
            subscribed.SendAndWait("00010000002A");
            // The sleep of 95 seconds runs past the 70-second limit in the test name, so this test
            // alone takes over a minute and a half.
            Thread.Sleep(95000);

            Broker.Value.BasicPublish(string.Empty, "sgd", null, SignalGroupData(3).ToByteArray());

            Assert.Null(subscribed.Receive(1000));
        }

        /// <summary>
        /// Builds one measurement per state, each with a single SignalGroupState sample from owner
        /// "42" that holds the state packed as AnyInteger, stamped with the current UTC time.
        /// </summary>
        private static MeasurementCollection SignalGroupData(params int[] states)
        {
            var collection = new MeasurementCollection();
            foreach (var state in states)
            {
                var measurement = new Measurement { MeasurementTime = Timestamp.FromDateTime(DateTime.UtcNow) };
                measurement.Samples.Add(new Sample
                {
                    Origin = new Origin { Owner = "42" },
                    Type = new SampleTypeInfo { Type = SampleType.SignalGroupState },
                    Value = Any.Pack(new AnyInteger { Value = state })
                });
                collection.Items.Add(measurement);
            }
            return collection;
        }

        [Fact]
        public void DiagnosticStatusReachesEveryClient()
        {
            Start();
            var clients = new[] { Connect(), Connect() };

            // The diagnostic payload is plain UTF-8 text, not protobuf, and every client must get
            // it wrapped in JSON with a fixed Header.
            Broker.Value.BasicPublish(string.Empty, "diagnostic", null, Encoding.UTF8.GetBytes("controller 5 offline"));

            foreach (var client in clients)
            {
                var status = JObject.Parse(client.Receive());
                Assert.Equal("Diagnostic status message", (string)status["Header"]);
                Assert.Equal("controller 5 offline", (string)status["Body"]);
            }
        }

        [Fact]
        public void WorkOrderGoesToBroker()
        {
            Start();
            var client = Connect();
            client.Send(@"WORKORDER={""Id"":3,""ControllerId"":42,""UserId"":7,""Description"":""lamp out""}");
            // The JSON after WORKORDER= must reach the workorder queue unchanged.
            Assert.Equal(@"{""Id"":3,""ControllerId"":42,""UserId"":7,""Description"":""lamp out""}", Consume("workorder"));
        }

        [Fact]
        public void TextThatIsNotHexLogsWarningAndSessionGoesOn()
        {
            Start();
            var client = Connect();
            client.SendAndWait("not hex");
            Assert.Contains("WARNING [WebSocket Communications] Unable to parse new message", Log.ToString());
        }
    }
}
