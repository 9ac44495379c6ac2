/*
 * Runs a WebSocket server that connects remote clients to the service's internal task inboxes.
 * Work drains this task's inbox and passes each message class to a sender that serialises it and
 * pushes it to the connected sessions. The receive handler turns client text into session
 * settings, work-order commands, or hex packets forwarded to the WCM and messaging tasks. Sessions
 * live in a map keyed by remote address and port, and a second map records which sessions have
 * asked for signal group data from which controller. Both maps are touched only under their own
 * locks, and senders copy them before sending. OnStart must run first because it builds and starts
 * the server.
 */
using Google.Protobuf;
using Newtonsoft.Json;
using Swarco.Mizar.TC.Libs.DataModels.Protobuf;
using OmniaWCMService.Models;

using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase.Logging;
using SuperSocket.SocketBase.Protocol;
using SuperSocket.SocketEngine;

using SuperWebSocket;
using SuperWebSocket.Protocol;

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OmniaWCMService
{
    public class TaskWebSockets : OmniaWCMServiceCoreTask
    {
        /// <summary>
        /// Default listening port, kept when the registry value is missing or is not an integer.
        /// </summary>
        private int _wsPort = 8082;
        /// <summary>
        /// Turned on only when the registry USE_SSL value is exactly "1" and the certificate
        /// settings can be read; any read failure sets it back to false.
        /// </summary>
        private bool _useSSL = false;
        /// <summary>
        /// Gates the broadcast of packets whose first byte is 13 in SendIPCMessageToClients; stays
        /// false unless the EVENTS registry value is exactly "1".
        /// </summary>
        private bool _enableEvents = false;
        private string _SSLCertificateName;
        private string _SSLPassword;

        /// <summary>
        /// Non-null while the server is running. OnStart builds a server only when this is null,
        /// and OnStop clears it, so a stop followed by a start creates a fresh server.
        /// </summary>
        private IBootstrap _bootstrap;
        private Dictionary<string, WS> _sessions = new Dictionary<string, WS>();
        private object _lockSessions = new object();
        /// <summary>
        /// For each message key, the controller IDs that have an active signal group data request,
        /// each with the time the request was last received; guarded by _lockSignalGroupClients.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, DateTime>> _signalGroupClients = new Dictionary<string, Dictionary<int, DateTime>>();
        private readonly object _lockSignalGroupClients = new object();

        private DateTime _now;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first Work call always runs CheckSGDTimeouts.
        /// </summary>
        private DateTime _lastExecutedCheckSGDCommand;

        public TaskWebSockets(OmniaWCMService ows) : base(ows)
        {
        }

        #region Public Override Methods

        public override string TaskName { get { return "WebSocket Communications"; } }
        /// <summary>
        /// Pluralises by count: 1 gives "1 client", while 0 or 3 give "0 clients" and "3 clients".
        /// </summary>
        public override string ConnectionsInfo { get { return _sessions.Count.ToString() + " client" + (_sessions.Count == 1 ? string.Empty : "s"); } }

        /// <summary>
        /// Empties the inbox on each call and dispatches by bClass; messages with classes other
        /// than 1, 2, 3, 4 and 6 are read and dropped without any action.
        /// </summary>
        public override void Work()
        {
            OmniaMsgHeader omniaMsg;
            while ((omniaMsg = ReadInbox()) != null)
            {
                // Received message from IPC that must be sent to WS Clients
                if (omniaMsg.bClass == 1)
                {
                    var msg = (OmniaMsg)omniaMsg;

                    // Sending runs on a pool task so Work can keep draining the inbox; each branch
                    // captures its own local msg, so every task keeps its own packet.
                    Task.Run(() =>
                    {
                        SendIPCMessageToClients(msg.PacketBytes);
                    });
                }
                else if (omniaMsg.bClass == 2)
                {
                    var msg = (BrokerEmergencyMsg)omniaMsg;

                    Task.Run(() =>
                    {
                        SendEmergencyToClients(msg);
                    });
                }
                else if (omniaMsg.bClass == 3)
                {
                    var msg = (BrokerSgdMsg)omniaMsg;

                    Task.Run(() =>
                    {
                        SendSignalGroupDataToClients(msg.Data);
                    });
                }
                else if (omniaMsg.bClass == 4)
                {
                    var msg = (OmniaMsg)omniaMsg;

                    Task.Run(() =>
                    {
                        SendDiagnosticStatusMessageToClients(msg.PacketBytes);
                    });
                }
                else if (omniaMsg.bClass == 6)
                {
                    var msg = (BrokerNotification)omniaMsg;

                    // here do not create a new thread, because we need to handle statuses
                    SendNotificationsToClients(msg);
                }
            }


            // The timeout check runs at most once every 30 seconds and only when Work is called,
            // so with entries expiring after 70 seconds a stale request can last up to roughly 100
            // seconds.
            _now = DateTime.Now;
            if ((_now - _lastExecutedCheckSGDCommand).TotalSeconds > 30d)
            {
                _lastExecutedCheckSGDCommand = _now;
                CheckSGDTimeouts();
            }
        }

        /// <summary>
        /// Reads port, events and SSL settings from the registry, wires the three session event
        /// handlers, and starts the server through a bootstrap; does nothing if a server already
        /// exists.
        /// </summary>
        protected override void OnStart()
        {
            if (_bootstrap == null)
            {
                try
                {
                    // A missing key or a non-numeric value throws here, is logged, and leaves the
                    // current port value in place.
                    _wsPort = int.Parse(WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "WS_TCP_PORT").ToString());
                }
                catch (Exception exc)
                {
                    Error("Unable to read WS port, ex: " + exc.Message);
                }
                try
                {
                    // Any failure, including a missing key, is swallowed and leaves events as they
                    // were.
                    _enableEvents = (string)WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "EVENTS") == "1";
                }
                catch
                { }
                try
                {
                    _useSSL = (string)WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "USE_SSL") == "1";
                    if (_useSSL)
                    {
                        _SSLCertificateName = WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "SSL_CERTIFICATE_NAME").ToString();
                        // The stored certificate password goes through Security.Decrypt before
                        // use; a failure in either read lands in the catch below and disables SSL.
                        _SSLPassword = Security.Decrypt(WindowsRegistry.Instance.GetKey(WindowsRegistrySections.WcmService, "SSL_CERTIFICATE_PWD").ToString());
                    }
                }
                catch (Exception exc)
                {
                    Error("Unable to read SSL Section, ex: " + exc.Message);
                    _useSSL = false;
                }

                var rootConfig = new RootConfig()
                {
                    DisablePerformanceDataCollector = true
                };

                var socketServer = new WebSocketServer();
                // These three handlers maintain _sessions and route client text. They can run at
                // the same time as Work's sender tasks, which is why they take the locks.
                socketServer.NewMessageReceived += socketServer_NewMessageReceived;
                socketServer.NewSessionConnected += socketServer_NewSessionConnected;
                socketServer.SessionClosed += socketServer_SessionClosed;

                // Plain TCP configuration, used unless SSL is on and both the certificate name and
                // the password are non-empty.
                var serverConfig = new ServerConfig()
                {
                    Name = "WCM",
                    Ip = "Any",
                    Port = _wsPort,
                    Mode = SocketMode.Tcp,
                    MaxConnectionNumber = 1000,
                    KeepAliveInterval = 5
                };

                if (_useSSL)
                {
                    if (!string.IsNullOrEmpty(_SSLCertificateName) && !string.IsNullOrEmpty(_SSLPassword))
                    {
                        // The TLS configuration replaces the plain one entirely. It repeats the
                        // name, address, port, mode and connection limit, but sets no
                        // KeepAliveInterval.
                        serverConfig = new ServerConfig
                        {
                            Name = "WCM",
                            Ip = "Any",
                            Port = _wsPort,
                            Mode = SocketMode.Tcp,
                            Security = "Tls",
                            MaxConnectionNumber = 1000,
                            Certificate = new CertificateConfig
                            {
                                FilePath = _SSLCertificateName,
                                Password = _SSLPassword
                            }
                        };
                    }
                    else
                        Error("Invalid SSL Configuration, SSL will not be enabled, check settings page.");
                }

                socketServer.Setup(
                    rootConfig: rootConfig,
                    config: serverConfig,
                    socketServerFactory: null,
                    receiveFilterFactory: null,
                    logFactory: null,
                    connectionFilters: null,
                    commandLoaders: null);

                // The bootstrap gets its own RootConfig instance and holds the configured server
                // as its only work item; Start below begins listening on _wsPort.
                _bootstrap = new DefaultBootstrap(new RootConfig()
                {
                    DisablePerformanceDataCollector = true
                }, new List<IWorkItem> { socketServer });

                _bootstrap.Start();

                Info($"Start listening to port: {_wsPort}{(_useSSL ? " - SSL enabled" : "")}");
            }
        }
        /// <summary>
        /// Stop errors are logged, not thrown. In that case _bootstrap stays set, so a later
        /// OnStart will not rebuild the server.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                _bootstrap?.Stop();
                _bootstrap = null;
            }
            catch (Exception exc)
            {
                Error("Unable to stop WebSocket server, ex: " + exc.Message);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Handles one text frame from a client. Empty text is ignored, prefixed commands update
        /// session state or forward work orders, and any other text is taken as a hex packet.
        /// Exceptions from any branch reach the outer catch and are logged as a warning.
        /// </summary>
        private void socketServer_NewMessageReceived(WebSocketSession session, string value)
        {
            try
            {
                if (string.IsNullOrEmpty(value))
                    return;

                // The ping reply is sent directly and no further parsing happens.
                if (value.StartsWith("##ping##"))
                {
                    session.Send("##pong##");
                    return;
                }

                // MAPDATA=<n> sets the session's user ID and enables emergency delivery only for n
                // >= 0. For example, "MAPDATA=12" gives UserID 12 and EmergencyEnabled true, while
                // "MAPDATA=x" fails to parse, leaves -1 and disables it. A frame from a session
                // not in _sessions is ignored.
                if (value.StartsWith("MAPDATA="))
                {
                    lock (_lockSessions)
                    {
                        var key = string.Concat(session.RemoteEndPoint.Address.ToString(), "-", session.RemoteEndPoint.Port.ToString());
                        if (_sessions.ContainsKey(key))
                        {
                            var userID = -1;
                            try
                            {
                                userID = int.Parse(value.Substring(value.IndexOf("=") + 1));
                            }
                            catch
                            { }
                            _sessions[key].UserID = userID;
                            if (userID > -1)
                                _sessions[key].EmergencyEnabled = true;
                            else
                                _sessions[key].EmergencyEnabled = false;

                            Debug("received mapdata for {0} - EmergencyEnabled={1}, TIUD={2}", null, key, _sessions[key].EmergencyEnabled, userID);
                        }
                    }
                }
                else if (value.StartsWith("WORKORDER="))
                {
                    try
                    {
                        // Substring(10) skips the ten characters of "WORKORDER=". JSON that fails
                        // to parse is logged as a warning, and a null result or a missing
                        // messaging task drops the order silently.
                        var workOrder = JsonConvert.DeserializeObject<WorkOrder>(value.Substring(10));
                        if (workOrder != null)
                        {
                            ClientWorkOrderCommand msg = new ClientWorkOrderCommand();
                            msg.Data = workOrder;
                            if (_father.taskMessaging != null)
                                _father.taskMessaging.AppendToInbox(msg);
                        }
                    }
                    catch (Exception exc)
                    {
                        Warning("Unable to parse work order, ex: " + exc.Message);
                    }
                }
                else if (value.StartsWith("DESKTOP="))
                {
                    // DESKTOP=<n> only sets the user ID, using -1 on a parse failure. It leaves
                    // EmergencyEnabled unchanged, so emergencies follow whatever an earlier
                    // MAPDATA set, matched against the new user ID.
                    lock (_lockSessions)
                    {
                        var key = string.Concat(session.RemoteEndPoint.Address.ToString(), "-", session.RemoteEndPoint.Port.ToString());
                        if (_sessions.ContainsKey(key))
                        {
                            var userID = -1;
                            try
                            {
                                userID = int.Parse(value.Substring(value.IndexOf("=") + 1));
                            }
                            catch
                            { }
                            _sessions[key].UserID = userID;
                            Debug("received desktop for {0} TIUD={1}", null, key, userID);
                        }
                    }
                }
                else
                {
                    // Any other text is decoded as hex and placed after an 18-byte header. Byte 0
                    // is 1, bytes 1 to 4 hold the IPv4 address, the port goes at offset 5, byte 7
                    // holds the total length, a zero integer sits at 8, and the timestamp runs
                    // from 12 up to the body at 18.
                    byte[] vRec = StringUtils.HexStringToByteArray(value);

                    byte[] pkt = new byte[vRec.Length + 18];
                    pkt[0] = 1;
                    byte[] ep = session.RemoteEndPoint.Address.GetAddressBytes();
                    // Only a 4-byte (IPv4) address is copied; for an IPv6 client, bytes 1 to 4
                    // stay zero.
                    if (ep.Length == 4)
                    {
                        pkt[1] = ep[0];
                        pkt[2] = ep[1];
                        pkt[3] = ep[2];
                        pkt[4] = ep[3];
                    }
                    short iClientPort = (short)session.RemoteEndPoint.Port;
                    OmniaMsgHeader.ShortToByteArray(pkt, 5, iClientPort);
                    // Header plus body, so a 10-byte decoded body gives 28.
                    pkt[7] = (byte)pkt.Length; // Len
                    OmniaMsgHeader.IntToByteArray(pkt, 8, 0); //IPCMessageID;
                    DateTime dt = DateTime.Now;
                    OmniaMsgHeader.PutTimestamp(pkt, 12, dt);
                    for (var i = 0; i < vRec.Length; i++)
                        pkt[i + 18] = vRec[i];

                    OmniaMsg newOmniaMsg = new OmniaMsg();
                    newOmniaMsg.timestamp = dt;
                    newOmniaMsg.PacketBytes = pkt;
                    newOmniaMsg.bClass = 1;
                    newOmniaMsg.bType = 3;

                    if (_father.taskWCM != null)
                    {
                        try
                        {
                            // The packet goes to the WCM task first; a failure there is swallowed
                            // so the request bookkeeping below still runs.
                            _father.taskWCM.AppendToInbox(newOmniaMsg);
                        }
                        catch { }
                    }

                    var idSender = -1;
                    var isActive = false;
                    // Byte 19 (the second body byte) is the active flag, and the integer at 20 is
                    // the controller ID. An active request adds or refreshes that controller's
                    // time under the packet's key, and an inactive one removes it.
                    // SendSignalGroupDataToClients reaches a client only if this key equals its
                    // _sessions key.
                    lock (_lockSignalGroupClients)
                    {
                        var key = OmniaMsgHeader.GetMessageKey(pkt);
                        if (!string.IsNullOrEmpty(key))
                        {
                            idSender = OmniaMsgHeader.ByteArrayToInt(pkt, 20);
                            isActive = pkt[19] == 1;

                            if (_signalGroupClients.ContainsKey(key))
                            {
                                if (isActive)
                                {
                                    if (_signalGroupClients[key].ContainsKey(idSender))
                                        _signalGroupClients[key][idSender] = dt;
                                    else
                                        _signalGroupClients[key].Add(idSender, dt);
                                }
                                else
                                {
                                    // Removing leaves the key's inner map in place even when it
                                    // becomes empty; an empty map matches no controller when data
                                    // is sent.
                                    if (_signalGroupClients[key].ContainsKey(idSender))
                                        _signalGroupClients[key].Remove(idSender);
                                }
                            }
                            else if (isActive)
                            {
                                _signalGroupClients.Add(key, new Dictionary<int, DateTime>());
                                _signalGroupClients[key].Add(idSender, dt);

                                Info($"new SGD request: ctrlID {idSender} - received from ip: " + session.RemoteEndPoint.Address.ToString() + " port: " + session.RemoteEndPoint.Port.ToString());
                            }
                        }
                        else
                            Warning("unable to manage new SGD request from ip: " + session.RemoteEndPoint.Address.ToString() + " port: " + session.RemoteEndPoint.Port.ToString());
                    }
                    // The messaging task is told about every parsed request, active or not,
                    // including repeats that only refresh a time; when no key was found, idSender
                    // stays -1 and nothing is sent.
                    if (idSender > -1)
                    {
                        try
                        {
                            ClientSgdCommand msg = new ClientSgdCommand();
                            msg.idSender = idSender;
                            msg.IsRequestActive = isActive;
                            if (_father.taskMessaging != null)
                                _father.taskMessaging.AppendToInbox(msg);
                        }
                        catch
                        { }
                    }
                }
            }
            catch (Exception exc)
            {
                Warning($"Unable to parse new message, ex: {exc.Message}");
            }
        }
        /// <summary>
        /// Registers the session under its address-port key; a second connect with the same key
        /// keeps the existing entry. Emergencies start off until a MAPDATA frame with a
        /// non-negative ID arrives.
        /// </summary>
        private void socketServer_NewSessionConnected(WebSocketSession session)
        {
            lock (_lockSessions)
            {
                var key = string.Concat(session.RemoteEndPoint.Address.ToString(), "-", session.RemoteEndPoint.Port.ToString());

                if (!_sessions.ContainsKey(key))
                {
                    _sessions.Add(key, new WS()
                    {
                        Session = session,
                        EmergencyEnabled = false,
                    });

                    Info("New WebSocket client, ip: " + session.RemoteEndPoint.Address.ToString() + " port: " + session.RemoteEndPoint.Port.ToString());
                }
            }
        }
        /// <summary>
        /// Removes the session by its key. _signalGroupClients is not touched here, so requests
        /// recorded for that client are removed only by CheckSGDTimeouts.
        /// </summary>
        private void socketServer_SessionClosed(WebSocketSession session, CloseReason reason)
        {
            Info("WebSocket client with ip: " + session.RemoteEndPoint.Address.ToString() + " and port: " + session.RemoteEndPoint.Port.ToString() + " has closed by this reason: " + reason.ToString());

            lock (_lockSessions)
            {
                var key = string.Concat(session.RemoteEndPoint.Address.ToString(), "-", session.RemoteEndPoint.Port.ToString());
                if (_sessions.ContainsKey(key))
                    _sessions.Remove(key);
            }
        }

        /// <summary>
        /// A packet whose first byte is not 13 goes to the one session whose key equals the
        /// packet's message key, as JSON with header and body as hex strings. A packet whose first
        /// byte is 13 is broadcast to all sessions as an event, but only when _enableEvents is set.
        /// </summary>
        private void SendIPCMessageToClients(byte[] vRec)
        {
            Dictionary<string, WS> sessionDictionary;

            // The map is copied under the lock and sends use the copy, so the connect and close
            // handlers are not held up by network writes.
            lock (_lockSessions)
            {
                sessionDictionary = new Dictionary<string, WS>(_sessions);
            }

            try
            {
                if (vRec[0] != 13)
                {
                    var key = OmniaMsgHeader.GetMessageKey(vRec);
                    if (!string.IsNullOrEmpty(key))
                    {
                        if (sessionDictionary.ContainsKey(key))
                        {
                            var ws = sessionDictionary[key];

                            var omniaData = new OmniaWebSocketData { MessageId = vRec[0] };
                            var header = new byte[18];
                            // The body is the packet length minus 18, so a 30-byte packet yields a
                            // 12-byte body; a packet shorter than 18 bytes throws and is logged by
                            // the catch.
                            var bodyLenght = vRec.Length - 18;
                            var body = new byte[bodyLenght];
                            Array.Copy(vRec, 0, header, 0, 18);
                            Array.Copy(vRec, 18, body, 0, bodyLenght);
                            omniaData.Header = StringUtils.ByteArrayToHexString(header);
                            omniaData.Body = StringUtils.ByteArrayToHexString(body);
                            omniaData.LogMsg = string.Empty;

                            var json = JsonConvert.SerializeObject(omniaData);

                            ws.Session.Send(json);
                        }
                    }
                }
                else if (_enableEvents)
                {
                    // Event layout: an integer ID at offset 18, the title length at 22, the
                    // description length at 23, and the ASCII texts back to back from 24. With
                    // lengths 5 and 3, the title is bytes 24 to 28 and the description bytes 29 to
                    // 31.
                    dynamic omniaData = new ExpandoObject();
                    omniaData.MessageId = vRec[0];
                    omniaData.id = OmniaMsgHeader.ByteArrayToInt(vRec, 18);
                    omniaData.title = Encoding.ASCII.GetString(vRec, 24, vRec[22]);
                    omniaData.description = Encoding.ASCII.GetString(vRec, 24 + vRec[22], vRec[23]);

                    string jsonString = JsonConvert.SerializeObject(omniaData);

                    // A send that throws ends this loop, so later sessions in the copy miss the
                    // event.
                    foreach (var ws in sessionDictionary.Values)
                    {
                        ws.Session.Send(jsonString);
                    }
                }
            }
            catch (Exception exc)
            {
                Error("Unable to send IPC message to clients, ex: " + exc.Message);
            }
        }

        /// <summary>
        /// Builds one signal group data packet per controller found in a broker measurement
        /// collection and sends it to every session with a recorded request for that controller. An
        /// empty collection or no recorded requests returns early.
        /// </summary>
        private void SendSignalGroupDataToClients(MeasurementCollection collection)
        {
            Dictionary<string, Dictionary<int, DateTime>> signalGroupClients;
            Dictionary<string, WS> sessionDictionary;

            if (collection.Items.Count == 0)
                return;

            lock (_lockSessions)
            {
                sessionDictionary = new Dictionary<string, WS>(_sessions);
            }
            lock (_lockSignalGroupClients)
            {
                // Inner maps are copied too, so the parallel branches read a snapshot while the
                // receive handler and CheckSGDTimeouts keep changing the live map.
                signalGroupClients = _signalGroupClients.ToDictionary(x => x.Key, x => new Dictionary<int, DateTime>(x.Value));
            }

            if (signalGroupClients == null)
                return;

            if (!signalGroupClients.Any())
                return;

            try
            {
                // One timestamp, taken from the first measurement and converted to local time, is
                // used for every controller's packet.
                var timestamp = collection.Items[0].MeasurementTime.ToDateTime();
                timestamp = timestamp.ToLocalTime();

                // Measurements are grouped by the owner of their first sample; each group is
                // treated as one controller and handled on its own parallel branch.
                var grouppedValues = collection.Items.GroupBy(x => x.Samples[0].Origin.Owner);
                if (grouppedValues != null)
                {
                    Parallel.ForEach(grouppedValues, (value) =>
                    {
                        int? controllerId = null;
                        try
                        {
                            // A non-numeric owner is logged and that group is skipped; other
                            // groups are unaffected.
                            controllerId = int.Parse(value.First().Samples[0].Origin.Owner);
                        }
                        catch
                        {
                            Warning("unable to read controller id from signal group data received from message broker");
                        }

                        if (controllerId == null)
                            return;

                        // Selects every key whose request map contains this controller ID.
                        var clients = signalGroupClients.Where(x => x.Value.ContainsKey(controllerId.Value));
                        if (clients == null)
                            return;

                        if (!clients.Any())
                            return;

                        var signalGroups = value.Where(x => x.Samples.Any(a => a.Type.Type == SampleType.SignalGroupState));

                        // Each of the four scalar fields is taken only when exactly one
                        // measurement in the group carries that sample type and its value is in
                        // 0..254. Otherwise it keeps its default: 0, except currTiud, which
                        // defaults to 255.
                        byte tiud = 0;
                        var demands = value.Where(x => x.Samples.Any(a => a.Type.Type == SampleType.CurrentDemands));
                        if (demands != null && demands.Count() == 1)
                        {
                            var val = demands.First().Samples.Where(s => s.Type.Type == SampleType.CurrentDemands).First().Value.Unpack<AnyInteger>().Value;
                            if (val >= 0 && val < 255)
                                tiud = (byte)val;
                        }

                        byte states = 0;
                        var phases = value.Where(x => x.Samples.Any(a => a.Type.Type == SampleType.PhaseStates));
                        if (phases != null && phases.Count() == 1)
                        {
                            var val = phases.First().Samples.Where(s => s.Type.Type == SampleType.PhaseStates).First().Value.Unpack<AnyInteger>().Value;
                            if (val >= 0 && val < 255)
                                states = (byte)val;
                        }

                        byte currTiud = 255;
                        var currPhases = value.Where(x => x.Samples.Any(a => a.Type.Type == SampleType.CurrentPhases));
                        if (currPhases != null && currPhases.Count() == 1)
                        {
                            var val = currPhases.First().Samples.Where(s => s.Type.Type == SampleType.CurrentPhases).First().Value.Unpack<AnyInteger>().Value;
                            if (val >= 0 && val < 255)
                                currTiud = (byte)val;
                        }

                        var plansCycles = value.Where(x => x.Samples.Any(a => a.Type.Type == SampleType.PatternCycle));
                        byte plan = 0;
                        if (plansCycles != null && plansCycles.Count() == 1)
                        {
                            var val = plansCycles.First().Samples.Where(s => s.Type.Type == SampleType.PatternCycle).First().Value.Unpack<AnyInteger>().Value;
                            if (val >= 0 && val < 255)
                                plan = (byte)val;
                        }

                        var signalGroupCount = signalGroups.Count();

                        // Size is 24 leading bytes, one byte per signal group, and 8 trailing
                        // bytes. With 3 signal groups the array is 35 bytes, offset runs from 22
                        // to 35, byte 7 becomes 35, and the body after the 18-byte header is 17
                        // bytes.
                        byte[] sgdData = new byte[24 + signalGroupCount + 8];
                        sgdData[0] = 2;
                        //Set milliseconds
                        sgdData[8] = (byte)(timestamp.Millisecond / 10);
                        OmniaMsgHeader.PutTimestamp(sgdData, 12, timestamp);
                        // The controller ID goes at 18, right after the header; the signal group
                        // count and a constant 1 follow at 22 and 23.
                        OmniaMsgHeader.IntToByteArray(sgdData, 18, controllerId.Value);

                        var offset = 22;

                        sgdData[offset++] = (byte)signalGroupCount;
                        sgdData[offset++] = 1;

                        foreach (var measurement in signalGroups)
                        {
                            // Writes the first sample value of each measurement that has a
                            // SignalGroupState sample, as a byte, in the group's order.
                            sgdData[offset++] = (byte)measurement.Samples[0].Value.Unpack<AnyInteger>().Value;
                        }

                        // Trailer order is tiud, states, currTiud, four zero bytes, then plan.
                        sgdData[offset++] = tiud;
                        sgdData[offset++] = states;
                        sgdData[offset++] = currTiud;
                        sgdData[offset++] = 0;
                        sgdData[offset++] = 0;
                        sgdData[offset++] = 0;
                        sgdData[offset++] = 0;
                        sgdData[offset++] = plan;

                        sgdData[7] = (byte)offset;  //total lenght

                        var omniaData = new OmniaWebSocketData 
                        {
                            MessageId = sgdData[0]
                        };
                        var header = new byte[18];
                        var bodyLenght = sgdData.Length - 18;
                        var body = new byte[bodyLenght];
                        Array.Copy(sgdData, 0, header, 0, 18);
                        Array.Copy(sgdData, 18, body, 0, bodyLenght);

                        omniaData.Header = StringUtils.ByteArrayToHexString(header);
                        omniaData.Body = StringUtils.ByteArrayToHexString(body);
                        omniaData.LogMsg = string.Empty;

                        var json = JsonConvert.SerializeObject(omniaData);

                        // Only keys still present in the session snapshot get the packet; requests
                        // left by closed sessions are skipped.
                        foreach (var session in clients)
                        {
                            if (sessionDictionary.ContainsKey(session.Key))
                            {
                                sessionDictionary[session.Key].Session.Send(json);
                            }
                        }
                    });
                }
            }
            catch (Exception exc)
            {
                // Exceptions thrown inside Parallel.ForEach arrive wrapped in an
                // AggregateException, so the base exception's message is the one logged.
                Error("Unable to send signal group data to clients, ex: " + exc.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Sends the data, decoded as UTF-8 text under a fixed header string, to every session; any
        /// exception, including a failed send, silently ends the broadcast.
        /// </summary>
        private void SendDiagnosticStatusMessageToClients(byte[] data)
        {
            Dictionary<string, WS> sessionDictionary;

            lock (_lockSessions)
            {
                sessionDictionary = new Dictionary<string, WS>(_sessions);
            }

            try
            {
                var omniaData = new OmniaWebSocketData();
                omniaData.Header = "Diagnostic status message";
                omniaData.Body = Encoding.UTF8.GetString(data);
                omniaData.LogMsg = string.Empty;

                var json = JsonConvert.SerializeObject(omniaData);

                foreach (var ws in sessionDictionary.Values)
                {
                    ws.Session.Send(json);
                }

            }
            catch { }
        }

        /// <summary>
        /// Sends the notification text only to sessions with EmergencyEnabled whose UserID equals
        /// the message's user. ToList runs the filter inside the lock, and each send has its own
        /// catch so one failing session does not stop the rest.
        /// </summary>
        private void SendEmergencyToClients(BrokerEmergencyMsg message)
        {
            IEnumerable<KeyValuePair<string, WS>> sessions = null;
            lock (_lockSessions)
            {
                sessions = _sessions.Where(x => x.Value.EmergencyEnabled && x.Value.UserID == message.EmergencyStatus.UserId).ToList();
            }

            if (sessions != null)
            {
                foreach (var session in sessions)
                {
                    try
                    {
                        session.Value.Session.Send(message.EmergencyStatus.Notification);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Each notification gets its own task because SendNotificationToClients can wait about a
        /// minute for its receivers.
        /// </summary>
        private void SendNotificationsToClients(BrokerNotification message)
        {
            foreach (var notification in message.Notifications.Items)
            {
                Task.Run(() => SendNotificationToClients(notification));
            }
        }

        /// <summary>
        /// Delivers one notification to each listed user, retrying once a second for users not yet
        /// connected; a notification with a null or empty user list is dropped.
        /// </summary>
        private void SendNotificationToClients(Notification notification)
        {
            IEnumerable<KeyValuePair<string, WS>> sessions = null;

            if (notification.UsersId == null || notification.UsersId.Any() == false)
                return;

            var sendedUserIds = new List<int>();
            var cnt = 0;
            var timeout = 60;
            var stringNotification = JsonConvert.SerializeObject(notification);
            // At most 61 passes (cnt 0 to 60) with a one-second sleep after each; the loop stops
            // early once the sent list is as long as the user list.
            while (sendedUserIds.Count < notification.UsersId.Count && cnt <= timeout)
            {
                lock (_lockSessions)
                {
                    // The copy is taken under the lock, but the filter is lazy and runs during the
                    // foreach. Because it rereads sendedUserIds, a second session with an
                    // already-served user ID in the same pass is skipped. A failed send leaves the
                    // ID open for another session or pass.
                    sessions = _sessions.ToList().Where(x => notification.UsersId.Contains(x.Value.UserID) && !sendedUserIds.Contains(x.Value.UserID));
                }

                foreach (var session in sessions)
                {
                    try
                    {
                        session.Value.Session.Send(stringNotification);
                        sendedUserIds.Add(session.Value.UserID);
                    }
                    catch (Exception ex)
                    {
                        Error($"Error sending notification {stringNotification} to client {session.Value.UserID} \n {ex}");
                    }
                }
                cnt++;
                Thread.Sleep(1000);
            }

            // After the retries, a shortfall is logged with the IDs that were reached and the IDs
            // that were expected.
            if (sendedUserIds.Count < notification.UsersId.Count)
            {
                Error($"Sended notification {stringNotification} {string.Join(",", sendedUserIds)} but expected receivers are {string.Join(",", notification.UsersId)}");
            }
        }

        /// <summary>
        /// Drops each controller request whose last refresh is more than 70 seconds old; a client
        /// keeps its request alive by resending an active request, which updates the time in the
        /// receive handler.
        /// </summary>
        private void CheckSGDTimeouts()
        {
            var currentTime = DateTime.Now;
            lock (_lockSignalGroupClients)
            {
                // Both levels are iterated over copies so entries can be removed from the live
                // maps during the loop; keys whose maps become empty stay in place.
                foreach (var signalGroup in _signalGroupClients.ToList())
                {
                    foreach (var client in new Dictionary<int, DateTime>(signalGroup.Value))
                    {
                        if ((currentTime - client.Value).TotalSeconds > 70)
                        {
                            _signalGroupClients[signalGroup.Key].Remove(client.Key);
                        }
                    }
                }
            }
        }
        #endregion
    }
}
