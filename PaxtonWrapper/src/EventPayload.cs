using System;
using System.Net;
using System.Text;
using Paxton.Net2.OemClientLibrary;

namespace Jalsavex.Paxton.PaxtonWrapper
{
    /// <summary>
    /// One access event or door status update (EventID 0) as it goes to a DSS unit. Size and
    /// GetBytes follow UserListPayload: Int32 EventID, Int16 EventType, Int32 Address, Int16
    /// length of Device, then Device in ASCII, integers big-endian.
    /// </summary>
    public class EventPayload
    {
        public Int32 EventID;
        public Int16 EventType;
        public Int32 Address;
        public String Device;

        public EventPayload(IEventView e)
        {
            EventID = e.EventId;
            EventType = (Int16)e.EventType;
            Address = e.Address;
            Device = e.DeviceName;
        }

        public Int32 Size
        {
            get { return 4 + 2 + 4 + 2 + Device.Length; }
        }

        public byte[] GetBytes()
        {
            byte[] data = new byte[Size];
            Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(EventID)), 0, data, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(EventType)), 0, data, 4, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(Address)), 0, data, 6, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)Device.Length)), 0, data, 10, 2);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(Device), 0, data, 12, Device.Length);
            return (data);
        }

        /// <summary>
        /// Equal on EventID, EventType and Address, so a missed event fetched twice is queued once,
        /// while status updates (EventID 0) of different doors stay apart.
        /// </summary>
        public override bool Equals(object obj)
        {
            EventPayload other = obj as EventPayload;
            return other != null && other.EventID == EventID && other.EventType == EventType && other.Address == Address;
        }

        public override int GetHashCode()
        {
            return EventID ^ (EventType << 16) ^ Address;
        }
    }
}
