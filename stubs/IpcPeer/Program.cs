// Stand-in for the WCM end of the IPC link, which can't be had here. It listens on 127.0.0.1 at the port given as
// its argument (default 8083), prints each packet it reads as hex and sends it straight back, and sends each hex
// line typed on its standard input to the connected program as one packet. Byte 7 of a packet holds its length.
using OmniaWCMService;

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace IpcPeer
{
    public static class Program
    {
        private static readonly object _lockStream = new object();
        private static NetworkStream _stream;

        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 8083);
            listener.Start();
            Task.Run(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    Send(StringUtils.HexStringToByteArray(line.Trim()));
            });

            while (true)
            {
                var client = listener.AcceptTcpClient();
                Console.WriteLine("Connected: " + client.Client.RemoteEndPoint);
                _stream = client.GetStream();
                try
                {
                    var header = new byte[8];
                    while (Read(header, 0) > 0)
                    {
                        var packet = new byte[header[7]];
                        Array.Copy(header, packet, 8);
                        Read(packet, 8);
                        Console.WriteLine(StringUtils.ByteArrayToHexString(packet));
                        Send(packet);
                    }
                }
                catch (IOException)
                {
                }
                Console.WriteLine("Disconnected");
            }
        }

        private static int Read(byte[] buffer, int offset)
        {
            int read;
            while (offset < buffer.Length && (read = _stream.Read(buffer, offset, buffer.Length - offset)) > 0)
                offset += read;
            return offset < buffer.Length ? 0 : offset;
        }

        private static void Send(byte[] packet)
        {
            lock (_lockStream)
            {
                _stream?.Write(packet, 0, packet.Length);
            }
        }
    }
}
