/*
 * Defines the message objects that the tasks pass between their inboxes. Each one derives from
 * OmniaMsgHeader, which carries a class byte, a type byte and a timestamp. The broker messages set
 * their class byte in the constructor (2, 3 or 6), and TaskMessaging and TaskWCM set 4 and 1 on
 * OmniaMsg. The static helpers write and read big-endian integers and a six-byte timestamp in raw
 * packet buffers.
 */
using OmniaWCMService.Models;
using Swarco.Mizar.TC.Libs.DataModels.Protobuf;

using System;

namespace OmniaWCMService
{
    public class OmniaMsgHeader
    {
        public byte bClass;
        public byte bType;
        public DateTime timestamp;

        /// <summary>
        /// Writes the high byte first, so 0x1234 becomes 0x12 followed by 0x34.
        /// </summary>
        public static void ShortToByteArray(byte[] buffer, int offset, short value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }

        /// <summary>
        /// Writes big-endian with shifts of 24, 16, 8 and 0, so 0x01020304 becomes 01 02 03 04.
        /// </summary>
        public static void IntToByteArray(byte[] buffer, int offset, int value)
        {
            for (var i = 0; i < 4; i++)
                buffer[offset + i] = (byte)(value >> (24 - 8 * i));
        }

        /// <summary>
        /// Reverses IntToByteArray. A first byte of 0x80 or more gives a negative int.
        /// </summary>
        public static int ByteArrayToInt(byte[] buffer, int offset)
        {
            return buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3];
        }

        /// <summary>
        /// Uses one byte per field and stores the year as an offset from 2000. Years outside
        /// 2000–2255 wrap in the byte cast.
        /// </summary>
        public static void PutTimestamp(byte[] buffer, int offset, DateTime time)
        {
            buffer[offset] = (byte)(time.Year - 2000);
            buffer[offset + 1] = (byte)time.Month;
            buffer[offset + 2] = (byte)time.Day;
            buffer[offset + 3] = (byte)time.Hour;
            buffer[offset + 4] = (byte)time.Minute;
            buffer[offset + 5] = (byte)time.Second;
        }

        public static string GetMessageKey(byte[] packet)
        {
            if (packet.Length < 18)
                return string.Empty;
            return $"{packet[1]}.{packet[2]}.{packet[3]}.{packet[4]}-{packet[5] << 8 | packet[6]}";
        }
    }

    public class OmniaMsg : OmniaMsgHeader
    {
        /// <summary>
        /// Holds the raw packet, header included, exactly as it was read or will be written.
        /// </summary>
        public byte[] PacketBytes;
    }

    public class BrokerEmergencyMsg : OmniaMsgHeader
    {
        public EmergencyStatus EmergencyStatus;

        public BrokerEmergencyMsg()
        {
            bClass = 2;
        }
    }

    public class BrokerSgdMsg : OmniaMsgHeader
    {
        public MeasurementCollection Data;

        public BrokerSgdMsg()
        {
            bClass = 3;
        }
    }

    public class BrokerNotification : OmniaMsgHeader
    {
        public NotificationCollection Notifications;

        public BrokerNotification()
        {
            bClass = 6;
        }
    }

    public class ClientWorkOrderCommand : OmniaMsgHeader
    {
        public WorkOrder Data;
    }

    public class ClientSgdCommand : OmniaMsgHeader
    {
        public int idSender;
        public bool IsRequestActive;
    }
}
