// Stand-in for a DSS surveillance unit, another company's server that cannot be had here. It
// listens on localhost, takes PaxtonWrapper's link, prints every event it gets, and sends the
// requests typed on its console (users, doors, open N, close N), printing the decoded reply.
// Usage: mono DSS.exe [PORT (8026)]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Jalsavex.DSS
{
    /// <summary>
    /// The wire, read from the DSS unit's side: each message is an Int16 code, an Int32 payload
    /// length and the payload, integers big-endian.
    /// </summary>
    public static class Wire
    {
        public const short Event = 1, Users = 2, Doors = 3, Open = 4, Close = 5;

        public static void Send(Stream stream, short code, int address)
        {
            byte[] data = new byte[code < Open ? 6 : 10];
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(code)).CopyTo(data, 0);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data.Length - 6)).CopyTo(data, 2);
            if (code >= Open)
            {
                BitConverter.GetBytes(IPAddress.HostToNetworkOrder(address)).CopyTo(data, 6);
            }
            stream.Write(data, 0, data.Length);
        }

        public static byte[] Receive(Stream stream, out short code)
        {
            byte[] header = Read(stream, 6);
            code = Int16At(header, 0);
            return Read(stream, Int32At(header, 2));
        }

        public static short Int16At(byte[] data, int at)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt16(data, at));
        }

        public static int Int32At(byte[] data, int at)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, at));
        }

        /// <summary>An event as "id type address name".</summary>
        public static string EventText(byte[] p)
        {
            return Int32At(p, 0) + " " + Int16At(p, 4) + " " + Int32At(p, 6) + " " + Encoding.ASCII.GetString(p, 12, Int16At(p, 10));
        }

        /// <summary>A user or door list as "id: name" lines.</summary>
        public static string ListText(byte[] p)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0, at = 2; p.Length > 0 && i < Int16At(p, 0); i++)
            {
                int length = Int16At(p, at + 4);
                text.AppendLine(Int32At(p, at) + ": " + Encoding.ASCII.GetString(p, at + 6, length));
                at += 6 + length;
            }
            return text.ToString();
        }

        static byte[] Read(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int at = 0, read; at < count; at += read)
            {
                if ((read = stream.Read(data, at, count - at)) == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return data;
        }
    }

    static class Program
    {
        static NetworkStream Link;

        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 8026);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    NetworkStream link = listener.AcceptTcpClient().GetStream();
                    Link = link;
                    Console.WriteLine("Wrapper linked");
                    new Thread(() => Print(link)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            Console.WriteLine("DSS stand-in on port {0}", ((IPEndPoint)listener.LocalEndpoint).Port);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] c = line.Split(' ');
                try
                {
                    short code = c[0] == "users" ? Wire.Users : c[0] == "doors" ? Wire.Doors : c[0] == "open" ? Wire.Open : c[0] == "close" ? Wire.Close : throw new ArgumentException(c[0]);
                    Wire.Send(Link, code, code < Wire.Open ? 0 : int.Parse(c[1]));
                }
                catch (Exception)
                {
                    Console.WriteLine("Commands: users | doors | open ADDRESS | close ADDRESS (with the wrapper linked)");
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }

        static void Print(NetworkStream link)
        {
            try
            {
                while (true)
                {
                    short code;
                    byte[] p = Wire.Receive(link, out code);
                    if (code == Wire.Event)
                    {
                        Console.WriteLine("Event " + Wire.EventText(p));
                    }
                    else if (code == Wire.Users || code == Wire.Doors)
                    {
                        Console.Write((code == Wire.Users ? "Users:" : "Doors:") + Environment.NewLine + Wire.ListText(p));
                    }
                    else
                    {
                        Console.WriteLine("Door {0}: {1}", Wire.Int32At(p, 0), p[4] == 1 ? "done" : "refused");
                    }
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Wrapper link closed");
            }
        }
    }
}
