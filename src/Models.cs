/*
 * Plain data holders: a WebSocket session paired with per-client settings, a numbered message
 * split into header, body and log text, and a work order that links a controller to a user.
 */
using SuperWebSocket;

namespace OmniaWCMService.Models
{
    public class WS
    {
        public WebSocketSession Session { get; set; }
        public bool EmergencyEnabled { get; set; }
        /// <summary>
        /// Starts at -1, so a session that has not been given a user is not mistaken for user 0.
        /// </summary>
        public int UserID { get; set; } = -1;
    }

    public class OmniaWebSocketData
    {
        public int MessageId { get; set; }
        public string Header { get; set; }
        public string Body { get; set; }
        public string LogMsg { get; set; }
    }

    public class WorkOrder
    {
        public int Id { get; set; }
        public int ControllerId { get; set; }
        public int UserId { get; set; }
        public string Description { get; set; }
    }
}
