/*
 * Keeps one TCP link to each DSS unit, sends access events out over them and answers the units'
 * requests. DSSConnectionList builds a DSSConnection for each host and port pair in connect, keeps
 * failed ones in its list so retryConnections can link them later, and sends each event to every
 * linked unit through handleEvent. Each DSSConnection holds one TcpClient at a time, with a
 * background reader thread tied to that client. The reader decodes framed requests, calls the
 * wrapper for user lists, door lists and door commands, and replies through the same send that
 * events use. send serialises writes with a lock, and close clears the shared client field by
 * compare-and-swap, so only the first failure on a given client closes and logs it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Jalsavex.Paxton.PaxtonWrapper
{
    /// <summary>
    /// The links to the DSS units named under "DSS Connections", one DSSConnection a target.
    /// </summary>
    public class DSSConnectionList
    {
        private PaxtonWrapper d_wrapper;
        /// <summary>
        /// connect replaces this list whole, while disconnect closes the links but keeps the
        /// entries, so retryConnections can link them again later.
        /// </summary>
        private List<DSSConnection> d_connections = new List<DSSConnection>();

        public DSSConnectionList(PaxtonWrapper wrapper)
        {
            d_wrapper = wrapper;
        }

        /// <summary>
        /// Drops any earlier links, as connect runs again on continue after a pause, and links to
        /// every target. True when at least one linked.
        /// </summary>
        public bool connect(Dictionary<string, int> targets)
        {
            disconnect();
            List<DSSConnection> connections = new List<DSSConnection>();
            foreach (KeyValuePair<string, int> target in targets)
            {
                DSSConnection connection = new DSSConnection(d_wrapper, target.Key, target.Value);
                // The result is ignored: a target that fails to link stays in the list unlinked,
                // and retryConnections tries it again.
                connection.connect();
                connections.Add(connection);
            }
            d_connections = connections;
            return AtLeastOneConnected;
        }

        public bool AtLeastOneConnected
        {
            // Exists on an empty list is false, so connect with no targets returns false.
            get { return d_connections.Exists(c => c.Connected); }
        }

        public bool AllConnected
        {
            // TrueForAll on an empty list is true, so this is true when there are no targets.
            get { return d_connections.TrueForAll(c => c.Connected); }
        }

        public void retryConnections()
        {
            foreach (DSSConnection connection in d_connections)
            {
                if (!connection.Connected)
                {
                    connection.connect();
                }
            }
        }

        /// <summary>
        /// Sends the event to every linked unit; a unit whose send fails counts as down until the
        /// connection check links it again. True when at least one unit took it.
        /// </summary>
        public bool handleEvent(EventPayload ev)
        {
            bool sent = false;
            // The event is encoded once, and the same bytes go to every unit.
            byte[] data = ev.GetBytes();
            foreach (DSSConnection connection in d_connections)
            {
                if (connection.Connected && connection.send(DSSConnection.EVENT, data, data.Length))
                {
                    sent = true;
                }
            }
            return sent;
        }

        public void disconnect()
        {
            foreach (DSSConnection connection in d_connections)
            {
                connection.disconnect();
            }
        }
    }

    /// <summary>
    /// A TCP link to one DSS unit. Each message is an Int16 code, an Int32 payload length and the
    /// payload, integers big-endian. The wrapper sends events; a reader thread answers the unit's
    /// requests for users, doors and door commands through the wrapper.
    /// </summary>
    internal class DSSConnection
    {
        public const Int16 EVENT = 1, USERS = 2, DOORS = 3, OPEN_DOOR = 4, CLOSE_DOOR = 5;

        private PaxtonWrapper d_wrapper;
        private string d_host;
        private int d_port;
        private TcpClient d_client;
        private object d_sendlock = new object();

        public DSSConnection(PaxtonWrapper wrapper, string host, int port)
        {
            d_wrapper = wrapper;
            d_host = host;
            d_port = port;
        }

        public bool Connected
        {
            // A link counts as up from a successful Connect until close clears the field; a unit
            // that has dropped still shows as connected until the reader or a send fails on it.
            get { return d_client != null; }
        }

        public bool connect()
        {
            // Any current link is closed first, so its reader thread ends and cannot clear the new
            // link.
            disconnect();
            try
            {
                TcpClient client = new TcpClient();
                client.Connect(d_host, d_port);
                d_client = client;
                // The reader gets this client rather than the field, so when it fails it can only
                // close its own link.
                new Thread(() => read(client)) { IsBackground = true }.Start();
                Logger.Log("Connected to DSS unit " + d_host + ":" + d_port);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Warning, "Cannot connect to DSS unit " + d_host + ":" + d_port + ". " + ex.Message);
                return false;
            }
        }

        public void disconnect()
        {
            close(d_client);
        }

        /// <summary>
        /// Sends one message; the forward and repeat timers and the reader do not interleave.
        /// </summary>
        public bool send(Int16 code, byte[] payload, int length)
        {
            lock (d_sendlock)
            {
                // This is a snapshot of the field. If it is null, the call on it below throws, the
                // error is caught, and send returns false without closing anything.
                TcpClient client = d_client;
                try
                {
                    // Example: code EVENT with length 20 gives 26 bytes: 00 01, then 00 00 00 14,
                    // then the first 20 payload bytes. length may be less than payload.Length, as
                    // for a list sent with its Size.
                    byte[] data = new byte[6 + length];
                    Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(code)), 0, data, 0, 2);
                    Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(length)), 0, data, 2, 4);
                    Buffer.BlockCopy(payload, 0, data, 6, length);
                    client.GetStream().Write(data, 0, data.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Log(LogLevel.Warning, "Send to DSS unit " + d_host + ":" + d_port + " failed. " + ex.Message);
                    close(client);
                    return false;
                }
            }
        }

        private void close(TcpClient client)
        {
            // Only the caller whose client is still current clears and closes it. A second failure
            // on the same link, or a reader of an older link, neither closes a newer link nor logs
            // twice.
            if (client != null && Interlocked.CompareExchange(ref d_client, null, client) == client)
            {
                client.Close();
                Logger.Log(LogLevel.Warning, "Link to DSS unit " + d_host + ":" + d_port + " closed.");
            }
        }

        private void read(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    byte[] header = readFully(stream, 6);
                    Int16 code = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(header, 0));
                    // Payloads of other codes are read as well and then dropped, which keeps the
                    // stream on a frame boundary.
                    byte[] payload = readFully(stream, IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 2)));
                    if (code == USERS || code == DOORS)
                    {
                        UserListPayload list = code == USERS ? d_wrapper.requestUsers() : d_wrapper.requestDoors();
                        byte[] data = list == null ? null : list.GetBytes();
                        // When the wrapper gives no list, the reply is an empty payload under the
                        // same code.
                        send(code, data ?? new byte[0], data == null ? 0 : list.Size);
                    }
                    else if (code == OPEN_DOOR || code == CLOSE_DOOR)
                    {
                        // An open or close payload starts with the ACU address; a payload shorter
                        // than 4 bytes throws and ends the link.
                        int acu = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(payload, 0));
                        bool done = code == OPEN_DOOR ? d_wrapper.OpenDoor(acu) : d_wrapper.CloseDoor(acu);
                        byte[] reply = new byte[5];
                        // The reply echoes the address bytes as received, followed by 1 for done
                        // or 0 for refused.
                        Buffer.BlockCopy(payload, 0, reply, 0, 4);
                        reply[4] = (byte)(done ? 1 : 0);
                        send(code, reply, 5);
                    }
                }
            }
            catch (Exception)
            {
                // Reached on end of stream, on a socket error after close, or on a malformed
                // message; each of these ends this reader and its link.
                close(client);
            }
        }

        private static byte[] readFully(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int offset = 0; offset < count; )
            {
                // Read may return fewer bytes than asked for, so this loops; a read of 0 means the
                // unit closed the link.
                int read = stream.Read(data, offset, count - offset);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return data;
        }
    }
}
