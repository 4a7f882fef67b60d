// Stand-in for a Paxton Net2 server, which commands the door controllers (ACUs) and cannot be had
// here. It serves the OEM client library stand-in (its wire is told at the top of
// stubs/OemClientLibrary/OemClient.cs) on localhost, loads its site from a text file, keeps its
// event log in memory, and takes commands typed on its console:
//   event ADDRESS TYPE [USER]   an access event at a door
//   status ADDRESS STATUS       the door's status changes (held open sets 1, closed 0)
//   drop                        closes every client link; logons are kept
// Usage: mono Net2Server.exe [PORT (8025)] [SITE FILE (site.txt beside it)]
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Paxton.Net2.Server
{
    // A client's logon and monitored doors, kept while its link drops.
    class Session
    {
        public int Operator;
        public HashSet<int> Access = new HashSet<int>(), Status = new HashSet<int>();
    }

    class Link
    {
        public TcpClient Client;
        public StreamWriter Writer;
        public Session Session;
    }

    static class Program
    {
        static readonly object Lock = new object();
        static readonly Dictionary<int, string[]> Operators = new Dictionary<int, string[]>();
        static readonly Dictionary<int, string> Doors = new Dictionary<int, string>();
        static readonly Dictionary<int, int> DoorStatus = new Dictionary<int, int>();
        static readonly Dictionary<int, string[]> Users = new Dictionary<int, string[]>();
        static readonly DataTable Events = new DataTable();
        static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        static readonly List<Link> Links = new List<Link>();

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8025;
            string site = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.txt");
            foreach (string line in File.ReadAllLines(site))
            {
                string[] f = line.Split('|');
                if (f[0] == "operator")
                {
                    Operators[int.Parse(f[1])] = new[] { f[2], f[3] };
                }
                else if (f[0] == "door")
                {
                    Doors[int.Parse(f[1])] = f[2];
                    DoorStatus[int.Parse(f[1])] = 0;
                }
                else if (f[0] == "user")
                {
                    Users[int.Parse(f[1])] = new[] { f[2], f[3] };
                }
            }
            Events.Columns.Add("eventId", typeof(int));
            Events.Columns.Add("eventType", typeof(int));
            Events.Columns.Add("address", typeof(int));
            Events.Columns.Add("deviceName", typeof(string));
            Events.Columns.Add("acuStatus", typeof(int));
            Events.Columns.Add("userId", typeof(int));

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            Console.WriteLine("Net2 server stand-in on port {0}: {1} operators, {2} doors, {3} users", port, Operators.Count, Doors.Count, Users.Count);

            string command;
            while ((command = Console.ReadLine()) != null)
            {
                lock (Lock)
                {
                    try
                    {
                        Console.WriteLine(Type(command.Split(' ')));
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Commands: event ADDRESS TYPE [USER] | status ADDRESS STATUS | drop");
                    }
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }

        static string Type(string[] c)
        {
            if (c[0] == "drop")
            {
                Links.ForEach(l => l.Client.Close());
                return "Dropped " + Links.Count + " client links";
            }
            int address = int.Parse(c[1]);
            string door = Doors[address];
            if (c[0] == "event")
            {
                DataRow row = Events.Rows.Add(Events.Rows.Count + 1, int.Parse(c[2]), address, door, DoorStatus[address], c.Length > 3 ? int.Parse(c[3]) : 0);
                Push("ACCESS", s => s.Access, row.ItemArray.Take(5));
                return "Event " + row[0] + ": type " + c[2] + " at " + door + (c.Length > 3 ? " by user " + c[3] : "");
            }
            if (c[0] == "status")
            {
                DoorStatus[address] = int.Parse(c[2]);
                Push("STATUS", s => s.Status, new object[] { 0, c[2], address, door, c[2] });
                return "Status of " + door + ": " + c[2];
            }
            throw new ArgumentException(c[0]);
        }

        // Sends an event to the links whose session monitors its door.
        static void Push(string kind, Func<Session, HashSet<int>> monitored, IEnumerable<object> e)
        {
            object[] fields = e.ToArray();
            foreach (Link link in Links.Where(l => l.Session != null && monitored(l.Session).Contains((int)fields[2])))
            {
                try
                {
                    link.Writer.WriteLine(kind + "|" + String.Join("|", fields));
                }
                catch (Exception)
                {
                }
            }
        }

        static void Serve(TcpClient client)
        {
            Link link = new Link { Client = client, Writer = new StreamWriter(client.GetStream()) { AutoFlush = true } };
            lock (Lock)
            {
                Links.Add(link);
            }
            try
            {
                StreamReader reader = new StreamReader(client.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] f = line.Split('|');
                    lock (Lock)
                    {
                        string answer;
                        try
                        {
                            answer = "OK" + Answer(link, f);
                        }
                        catch (Exception ex)
                        {
                            answer = "ERR|" + ex.Message;
                        }
                        link.Writer.WriteLine(f[0] + "|" + answer);
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (Lock)
            {
                Links.Remove(link);
            }
            client.Close();
        }

        static string Join<T>(IEnumerable<T> items)
        {
            return String.Concat(items.Select(i => "|" + i));
        }

        static string Answer(Link link, string[] f)
        {
            switch (f[1])
            {
                case "HELLO":
                    if (!Sessions.TryGetValue(f[2], out link.Session))
                    {
                        Sessions[f[2]] = link.Session = new Session();
                    }
                    return "|" + (link.Session.Operator != 0 ? 1 : 0);
                case "PING":
                    return "";
                case "OPERATORS":
                    return Join(Operators.Select(o => o.Key + "|" + o.Value[0]));
                case "LOGON":
                    string[] op;
                    if (!Operators.TryGetValue(int.Parse(f[2]), out op) || op[1] != f[3])
                    {
                        throw new UnauthorizedAccessException("Wrong operator or password.");
                    }
                    link.Session.Operator = int.Parse(f[2]);
                    return Join(new[] { "DOORS", "USERS", "EVENTS", "MONITOR", "OPEN", "CLOSE" });
            }
            if (link.Session == null || link.Session.Operator == 0)
            {
                throw new UnauthorizedAccessException("No operator is logged on.");
            }
            switch (f[1])
            {
                case "DOORS":
                    return Join(Doors.Select(d => d.Key + "|" + d.Value));
                case "USERS":
                    return Join(Users.Select(u => u.Key + "|" + u.Value[0] + "|" + u.Value[1]));
                case "EVENTS":
                    return Join(Events.Select(f[3], f[4]).Take(int.Parse(f[2])).Select(r => String.Join("|", r.ItemArray.Take(5))));
            }
            int address = int.Parse(f[2]);
            if (!Doors.ContainsKey(address))
            {
                throw new ArgumentException("No door at ACU " + address + ".");
            }
            switch (f[1])
            {
                case "MONITOR": link.Session.Access.Add(address); break;
                case "UNMONITOR": link.Session.Access.Remove(address); break;
                case "MONITORSTATUS": link.Session.Status.Add(address); break;
                case "UNMONITORSTATUS": link.Session.Status.Remove(address); break;
                case "OPEN":
                case "CLOSE":
                    DoorStatus[address] = f[1] == "OPEN" ? 1 : 0;
                    Console.WriteLine("Door {0} ({1}) {2}", address, Doors[address], f[1] == "OPEN" ? "held open" : "closed");
                    break;
                default:
                    throw new ArgumentException("Unknown command " + f[1] + ".");
            }
            return "";
        }
    }
}
