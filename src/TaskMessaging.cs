/*
 * Links the service to an AMQP broker through RabbitMQ. On start it reads the broker URI from the
 * registry, connects, declares six queues and consumes four of them. Each body received from those
 * queues becomes a message object in the WebSocket task's inbox. In the other direction, Work
 * drains this task's own inbox and publishes work-order and SGD-request commands as JSON. While
 * the channel is closed, Work retries the connection at most once every 30 seconds.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Swarco.Mizar.TC.Libs.DataModels.Protobuf;

using System;
using System.Text;

namespace OmniaWCMService
{
    public class TaskMessaging : OmniaWCMServiceCoreTask
    {
        /// <summary>
        /// Stays in use when the registry value cannot be read.
        /// </summary>
        private string _brokerUri = "amqp://localhost";

        private IConnection _connection;
        private IModel _channel;
        /// <summary>
        /// Connect sets this before each attempt, so the 30-second gap in Work counts from the
        /// start of the last try.
        /// </summary>
        private DateTime _lastConnectionAttempt;

        public TaskMessaging(OmniaWCMService ows) : base(ows)
        {
        }

        #region Public Override Methods

        public override string TaskName { get { return "Message Broker Communications"; } }
        /// <summary>
        /// Comparing with true makes a null channel count as disconnected.
        /// </summary>
        public override string ConnectionsInfo { get { return _channel?.IsOpen == true ? "connected" : "disconnected"; } }

        public override void Work()
        {
            // The inbox is left alone while disconnected, so commands wait and are published after
            // a reconnect.
            if (_channel?.IsOpen != true)
            {
                if ((DateTime.Now - _lastConnectionAttempt).TotalSeconds > 30d)
                    Connect();
                return;
            }

            OmniaMsgHeader omniaMsg;
            while ((omniaMsg = ReadInbox()) != null)
            {
                // Any other message type is dequeued and dropped.
                if (omniaMsg is ClientWorkOrderCommand workOrderCommand)
                    Publish("workorder", workOrderCommand.Data);
                else if (omniaMsg is ClientSgdCommand sgdCommand)
                    Publish("sgdrequest", new { sgdCommand.idSender, sgdCommand.IsRequestActive });
            }
        }

        protected override void OnStart()
        {
            try
            {
                // A missing key makes GetKey return null, so ToString throws and the default URI
                // is kept.
                _brokerUri = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "BROKER_URI").ToString();
            }
            catch (Exception exc)
            {
                Error("Unable to read broker URI, ex: " + exc.Message);
            }
            Connect();
        }
        protected override void OnStop()
        {
            try
            {
                // Errors while closing are ignored so that shutdown carries on.
                _connection?.Close();
            }
            catch
            {
            }
        }
        #endregion

        #region Private Methods
        private void Connect()
        {
            _lastConnectionAttempt = DateTime.Now;
            try
            {
                _connection = new ConnectionFactory { Uri = new Uri(_brokerUri) }.CreateConnection();
                _channel = _connection.CreateModel();
                // Declares each queue as non-durable, non-exclusive and not auto-deleted before
                // consuming or publishing. Re-declaring an existing queue with the same settings
                // changes nothing.
                foreach (var queue in new[] { "emergency", "sgd", "notification", "diagnostic", "workorder", "sgdrequest" })
                    _channel.QueueDeclare(queue, false, false, false, null);

                // These callbacks run on the RabbitMQ client's dispatch thread, not on this task's
                // thread, which is why the target inbox is concurrent.
                Consume("emergency", body => new BrokerEmergencyMsg { EmergencyStatus = EmergencyStatus.Parser.ParseFrom(body) });
                Consume("sgd", body => new BrokerSgdMsg { Data = MeasurementCollection.Parser.ParseFrom(body) });
                Consume("notification", body => new BrokerNotification { Notifications = NotificationCollection.Parser.ParseFrom(body) });
                // Diagnostic bodies are passed on unparsed with class byte 4.
                Consume("diagnostic", body => new OmniaMsg { bClass = 4, PacketBytes = body });
                Info("Connected to message broker " + _brokerUri);
            }
            catch (Exception exc)
            {
                Error($"Unable to connect to message broker {_brokerUri}, ex: " + exc.Message);
            }
        }

        private void Consume(string queue, Func<byte[], OmniaMsgHeader> toMessage)
        {
            var consumer = new EventingBasicConsumer(_channel);
            consumer.Received += (sender, e) =>
            {
                try
                {
                    // Copies the body out before the handler returns. A parse failure is logged
                    // and the message dropped; with auto-ack it is not redelivered.
                    _father.taskWebSockets.AppendToInbox(toMessage(e.Body.ToArray()));
                }
                catch (Exception exc)
                {
                    Error($"Unable to read message from queue {queue}, ex: " + exc.Message);
                }
            };
            // The second argument turns auto-ack on, so each delivery counts as acknowledged as
            // soon as it is handed over.
            _channel.BasicConsume(queue, true, consumer);
        }

        private void Publish(string queue, object data)
        {
            // The default exchange routes by queue name. A failure here ends the Work step, and
            // the messages still in the inbox wait for the next step.
            _channel.BasicPublish(string.Empty, queue, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data)));
        }
        #endregion
    }
}
