// Stand-in for Paxton's Net2 OEM client library, which no package registry serves. It holds only
// the members PaxtonWrapper calls and talks to the Net2 server stand-in (stubs/Net2Server) over
// TCP, one text line a request and one a reply, fields split by '|': "<seq>|<command>|<args>" is
// answered by "<seq>|OK|<data>" or "<seq>|ERR|<reason>". The server pushes "ACCESS|<event>" and
// "STATUS|<event>" lines for the doors this client monitors; an event is
// "<id>|<type>|<address>|<door name>|<door status>".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Paxton.Net2.OemClientLibrary
{
    public interface IOperators
    {
        Dictionary<int, string> UsersDictionary();
    }

    public interface IDoors
    {
        Dictionary<int, string> DoorsDictionary();
    }

    public interface IUsers
    {
        Dictionary<int, IUserView> UsersList();
    }

    public interface IEvents
    {
        Dictionary<int, IEventView> EventsList();
    }

    public interface IUserView
    {
        int UserId { get; }
        string FirstName { get; }
        string Surname { get; }
    }

    public interface IEventView
    {
        int EventId { get; }
        int EventType { get; }
        int Address { get; }
        string DeviceName { get; }
        int AcuStatus { get; }
    }

    public class Net2OemDisconnectedEventArgs : EventArgs
    {
    }

    public class Net2OemReconnectedEventArgs : EventArgs
    {
        public Net2OemReconnectedEventArgs(bool reAuthenticationRequired)
        {
            ReAuthenticationRequired = reAuthenticationRequired;
        }

        public bool ReAuthenticationRequired { get; private set; }
    }

    class NameList : IOperators, IDoors
    {
        readonly Dictionary<int, string> d_names = new Dictionary<int, string>();

        public NameList(string[] answer)
        {
            for (int i = 2; i + 1 < answer.Length; i += 2)
            {
                d_names[int.Parse(answer[i])] = answer[i + 1];
            }
        }

        public Dictionary<int, string> UsersDictionary() { return d_names; }

        public Dictionary<int, string> DoorsDictionary() { return d_names; }
    }

    class UserView : IUserView
    {
        public int UserId { get; set; }
        public string FirstName { get; set; }
        public string Surname { get; set; }
    }

    class UserList : IUsers
    {
        readonly Dictionary<int, IUserView> d_users = new Dictionary<int, IUserView>();

        public UserList(string[] answer)
        {
            for (int i = 2; i + 2 < answer.Length; i += 3)
            {
                d_users[int.Parse(answer[i])] = new UserView { UserId = int.Parse(answer[i]), FirstName = answer[i + 1], Surname = answer[i + 2] };
            }
        }

        public Dictionary<int, IUserView> UsersList() { return d_users; }
    }

    class EventView : IEventView
    {
        public EventView(string[] fields, int at)
        {
            EventId = int.Parse(fields[at]);
            EventType = int.Parse(fields[at + 1]);
            Address = int.Parse(fields[at + 2]);
            DeviceName = fields[at + 3];
            AcuStatus = int.Parse(fields[at + 4]);
        }

        public int EventId { get; private set; }
        public int EventType { get; private set; }
        public int Address { get; private set; }
        public string DeviceName { get; private set; }
        public int AcuStatus { get; private set; }
    }

    class EventList : IEvents
    {
        readonly Dictionary<int, IEventView> d_events = new Dictionary<int, IEventView>();

        public EventList(string[] answer)
        {
            for (int i = 2; i + 4 < answer.Length; i += 5)
            {
                EventView e = new EventView(answer, i);
                d_events[e.EventId] = e;
            }
        }

        public Dictionary<int, IEventView> EventsList() { return d_events; }
    }

    public class OemClient : IDisposable
    {
        public delegate void Net2AcuEventHandler(object sender, IEventView e);
        public delegate void Net2ServerDisconnectedHandler(object sender, Net2OemDisconnectedEventArgs e);
        public delegate void Net2ServerReconnectedHandler(object sender, Net2OemReconnectedEventArgs e);

        public event Net2AcuEventHandler Net2AccessEvent;
        public event Net2AcuEventHandler Net2DoorStatusChangedEvent;
        public event Net2ServerDisconnectedHandler Net2ServerDisconnected;
        public event Net2ServerReconnectedHandler Net2ServerReconnected;

        // How long a call waits for its answer, and how often the server is checked or, while the
        // link is down, linked again.
        const int AnswerTimeout = 5000;
        const int CheckInterval = 3000;

        readonly string d_host;
        readonly int d_port;
        readonly object d_request = new object();
        readonly object d_lock = new object();
        // Pushed events and link changes are raised in order on a thread of their own, so that a
        // handler can call the server while the reader goes on taking answers.
        readonly BlockingCollection<Action> d_raise = new BlockingCollection<Action>();
        readonly Timer d_check;
        TcpClient d_link;
        StreamWriter d_writer;
        int d_seq;
        string[] d_answer;
        volatile bool d_linked, d_disposed;

        public OemClient(string host, int port)
        {
            d_host = host;
            d_port = port;
            ClientSessionName = Guid.NewGuid().ToString("N");
            if (Link() == null)
            {
                throw new IOException("No net2 server answers at " + host + ":" + port + ". " + LastErrorMessage);
            }
            new Thread(RaiseEvents) { IsBackground = true }.Start();
            d_check = new Timer(Check, null, CheckInterval, Timeout.Infinite);
        }

        public bool CanAuthenticate { get { return d_linked; } }
        public bool IsOperatorLoggedOn { get { return d_linked && CurrentUserID != 0; } }
        public int CurrentUserID { get; private set; }
        public string ClientSessionName { get; private set; }
        public string LastErrorMessage { get; private set; }
        public DateTime ServerLastChecked { get; private set; }

        public IOperators GetListOfOperators()
        {
            string[] answer = Request("OPERATORS");
            return answer == null ? null : new NameList(answer);
        }

        /// <summary>The methods the server grants, or null when it refuses the logon.</summary>
        public Dictionary<string, int> AuthenticateUser(int operatorId, string password)
        {
            string[] answer = Request("LOGON", operatorId, password);
            if (answer == null)
            {
                return null;
            }
            CurrentUserID = operatorId;
            Dictionary<string, int> methods = new Dictionary<string, int>();
            for (int i = 2; i < answer.Length; i++)
            {
                methods[answer[i]] = i - 1;
            }
            return methods;
        }

        public IDoors ViewDoors()
        {
            string[] answer = Request("DOORS");
            return answer == null ? null : new NameList(answer);
        }

        public IUsers ViewUserRecords()
        {
            string[] answer = Request("USERS");
            return answer == null ? null : new UserList(answer);
        }

        public IEvents ViewEvents(int maxRows, string where, string orderBy)
        {
            string[] answer = Request("EVENTS", maxRows, where, orderBy);
            return answer == null ? null : new EventList(answer);
        }

        public bool MonitorAcu(int address) { return Request("MONITOR", address) != null; }

        public bool StopMonitoringAcu(int address) { return Request("UNMONITOR", address) != null; }

        public bool MonitorAcuStatus(int address) { return Request("MONITORSTATUS", address) != null; }

        public bool StopMonitoringAcuStatus(int address) { return Request("UNMONITORSTATUS", address) != null; }

        public bool HoldDoorOpen(int address) { return Request("OPEN", address) != null; }

        public bool CloseDoor(int address) { return Request("CLOSE", address) != null; }

        public void Dispose()
        {
            lock (d_lock)
            {
                d_disposed = true;
                d_check.Dispose();
                d_raise.CompleteAdding();
            }
            Unlink(d_link);
        }

        // Links to the server under this client's session name. The answer says whether the
        // server still holds the session's logon; null when it does not answer.
        string[] Link()
        {
            TcpClient link = new TcpClient();
            try
            {
                if (!link.ConnectAsync(d_host, d_port).Wait(AnswerTimeout))
                {
                    throw new TimeoutException("Connecting timed out.");
                }
                lock (d_lock)
                {
                    d_link = link;
                    d_writer = new StreamWriter(link.GetStream()) { AutoFlush = true };
                }
                new Thread(() => Read(link)) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                link.Close();
                LastErrorMessage = ex.GetBaseException().Message;
                return null;
            }
            string[] answer = Request("HELLO", ClientSessionName);
            if (answer == null)
            {
                Unlink(link);
            }
            else
            {
                d_linked = true;
            }
            return answer;
        }

        // True when this link was up and announced, so that its loss is raised once.
        bool Unlink(TcpClient link)
        {
            lock (d_lock)
            {
                if (link == null || link != d_link)
                {
                    return false;
                }
                link.Close();
                d_link = null;
                d_writer = null;
                bool linked = d_linked;
                d_linked = false;
                return linked;
            }
        }

        string[] Request(params object[] args)
        {
            lock (d_request)
            {
                lock (d_lock)
                {
                    if (d_writer == null)
                    {
                        LastErrorMessage = "Not linked to the net2 server.";
                        return null;
                    }
                    d_answer = null;
                    try
                    {
                        d_writer.WriteLine(++d_seq + "|" + String.Join("|", args));
                    }
                    catch (Exception ex)
                    {
                        LastErrorMessage = ex.Message;
                        return null;
                    }
                    DateTime until = DateTime.Now.AddMilliseconds(AnswerTimeout);
                    while (d_answer == null)
                    {
                        TimeSpan left = until - DateTime.Now;
                        if (left <= TimeSpan.Zero || !Monitor.Wait(d_lock, left))
                        {
                            LastErrorMessage = "The net2 server did not answer.";
                            return null;
                        }
                    }
                    if (d_answer[1] != "OK")
                    {
                        LastErrorMessage = d_answer[2];
                        return null;
                    }
                    return d_answer;
                }
            }
        }

        void Read(TcpClient link)
        {
            try
            {
                StreamReader reader = new StreamReader(link.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split('|');
                    ServerLastChecked = DateTime.Now;
                    if (fields[0] == "ACCESS" || fields[0] == "STATUS")
                    {
                        IEventView e = new EventView(fields, 1);
                        bool access = fields[0] == "ACCESS";
                        Raise(() => (access ? Net2AccessEvent : Net2DoorStatusChangedEvent)?.Invoke(this, e));
                        continue;
                    }
                    lock (d_lock)
                    {
                        if (link == d_link && int.Parse(fields[0]) == d_seq)
                        {
                            d_answer = fields;
                            Monitor.PulseAll(d_lock);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            if (Unlink(link))
            {
                Raise(() => Net2ServerDisconnected?.Invoke(this, new Net2OemDisconnectedEventArgs()));
            }
        }

        // Checks the server while linked; links again while not, and says whether the server
        // still holds the logon.
        void Check(object state)
        {
            if (d_linked)
            {
                Request("PING");
            }
            else if (!d_disposed)
            {
                string[] answer = Link();
                if (answer != null)
                {
                    bool held = answer[2] == "1";
                    if (!held)
                    {
                        CurrentUserID = 0;
                    }
                    Raise(() => Net2ServerReconnected?.Invoke(this, new Net2OemReconnectedEventArgs(!held)));
                }
            }
            lock (d_lock)
            {
                if (!d_disposed)
                {
                    d_check.Change(CheckInterval, Timeout.Infinite);
                }
            }
        }

        void Raise(Action raise)
        {
            lock (d_lock)
            {
                if (!d_disposed)
                {
                    d_raise.Add(raise);
                }
            }
        }

        // A handler that throws does not end the client: the reason is kept as the last error.
        void RaiseEvents()
        {
            foreach (Action raise in d_raise.GetConsumingEnumerable())
            {
                try
                {
                    if (!d_disposed)
                    {
                        raise();
                    }
                }
                catch (Exception ex)
                {
                    LastErrorMessage = ex.Message;
                }
            }
        }
    }
}
