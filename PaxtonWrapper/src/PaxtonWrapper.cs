/*
 * Bridges a net2 access-control server to a set of DSS connections. It logs on to net2 through
 * OemClient, subscribes to ACU access events and door status changes, turns each one into an
 * EventPayload and queues it, and timers drain that queue to the DSS connections in arrival order.
 * The id of the newest event delivered is stored in the registry, so after a restart or a net2
 * reconnect the events above it are fetched again and queued ahead of live ones. A periodic check
 * rebuilds the net2 client, refreshes ACU monitoring and retries DSS connections, and events with
 * configured codes are resent per ACU until a stop code arrives.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Paxton.Net2.OemClientLibrary;
using System.Timers;
using System.Net;
using System.Threading;
using Microsoft.Win32;

namespace Jalsavex.Paxton.PaxtonWrapper
{
	/// <summary>
	/// Owns the net2 client, the DSS connection list, the pending-event queue and three timers;
	/// callers construct it, call connect once, and call disconnect to stop all timers and release
	/// both sides.
	/// </summary>
	public class PaxtonWrapper
	{
		/// <summary>
		/// The net2 client; null means it must be rebuilt, and the connection check takes the
		/// rebuild branch whenever it finds null here.
		/// </summary>
		private OemClient d_net2;
        /// <summary>
        /// Receives every forwarded event through handleEvent and is told to connect, retry and
        /// disconnect by this class.
        /// </summary>
        private DSSConnectionList d_connections;
        /// <summary>
        /// Drives the self-healing check: net2 reconnect, heartbeat test, ACU re-registration and
        /// DSS retries.
        /// </summary>
        private System.Timers.Timer d_connection_check_timer;
        /// <summary>
        /// Drains the event queue each second, but only while net2 is valid and at least one DSS
        /// connection is up.
        /// </summary>
        private System.Timers.Timer d_eventforward_timer;
        /// <summary>
        /// Flushes the queue and then resends the stored repeat events; it is stopped whenever net2
        /// drops and restarted by enableACUMonitoring.
        /// </summary>
        private System.Timers.Timer d_repeat_timer;
        /// <summary>
        /// Events waiting to be delivered, oldest at the head; an event leaves only after a
        /// successful send, so a failure keeps the order intact.
        /// </summary>
        private Queue<EventPayload> d_eventqueue = new Queue<EventPayload>();
        /// <summary>
        /// Latest repeating event per ACU address, so each ACU has at most one event being repeated
        /// at a time.
        /// </summary>
        private Dictionary<int, EventPayload> d_repeatevents = new Dictionary<int, EventPayload>();
        /// <summary>
        /// True only after a successful logon or a reconnect that needed no re-authentication;
        /// every net2 call below checks it first.
        /// </summary>
        private bool d_valid_net2_connection = false;

        /// <summary>
        /// Reads the three interval settings once here, so later registry changes to those
        /// intervals need a new instance to take effect.
        /// </summary>
        public PaxtonWrapper()
        {
            Logger.Log("Wrapper startup...");
            this.ForwardingFromQueue = false;
            this.UpdatingMissedEvents = false;
            d_connections = new DSSConnectionList(this);

            // Settings are in seconds and Timer wants milliseconds, so the default 300 becomes
            // 300000 ms.
            d_connection_check_timer = new System.Timers.Timer(ConnectionCheckInterval * 1000);
            d_connection_check_timer.Elapsed += new ElapsedEventHandler(d_connection_check_timer_Elapsed);
            Logger.Log(String.Format("Connection check interval: {0} seconds", ConnectionCheckInterval));

            d_repeat_timer = new System.Timers.Timer(RepeatEventInterval * 1000);
            d_repeat_timer.Elapsed += new ElapsedEventHandler(d_repeat_timer_Elapsed);
            Logger.Log(String.Format("Repeat event interval: {0} seconds", RepeatEventInterval));

            // Forwarding runs every second regardless of settings; the timer is only started
            // later, once both sides are connected.
            d_eventforward_timer = new System.Timers.Timer(1000);
            d_eventforward_timer.Elapsed += new ElapsedEventHandler(d_eventforward_timer_Elapsed);
            Logger.Log("Queued events forwarded every 1 seconds");
        }

        /// <summary>
        /// Runs disconnect when the object is finalized, so timers and the net2 client are released
        /// even if the caller never disconnects.
        /// </summary>
        ~PaxtonWrapper()
        {
            this.disconnect();
        }

        /// <summary>
        /// Connects net2 first and the DSS side second, then fetches missed events before
        /// subscribing so the backlog sits in the queue ahead of live events.
        /// </summary>
        public void connect()
        {
            Logger.Log("Connecting...");
            this.connectToNet2();
            this.connectToDSSTargets();
			if (d_valid_net2_connection)
			{
				this.GetMissedEvents();
				this.enableACUMonitoring();
				if (d_connections.AtLeastOneConnected)
				{
					// Forwarding starts only when a DSS connection exists; otherwise the
					// connection check starts it on a later tick.
					d_eventforward_timer.Start();
				}
			}
			// Started even when net2 failed, since its ticks are what retry the net2 logon.
			d_connection_check_timer.Start();
        }

        /// <summary>
        /// Stops the timers before disposing the client so a late tick does not run against a
        /// disposed or null client; pending and repeating events are discarded.
        /// </summary>
        public void disconnect()
        {
            Logger.Log("Disconnecting...");
            d_eventforward_timer.Stop();
            d_repeat_timer.Stop();
            d_connection_check_timer.Stop();
            d_repeatevents.Clear();
            d_eventqueue.Clear();
            if (d_net2 != null)
            {
                d_net2.Dispose();
                d_net2 = null;
            }
            d_connections.disconnect();
        }

        // ====================================================
        //   Handlers
        //

        private bool connectToNet2()
        {
            // Every attempt drops pending and repeating events; unsent ones are recovered because
            // GetMissedEvents re-queries from the stored LastEventIDSent.
            d_valid_net2_connection = false;
            d_repeatevents.Clear();
            d_eventqueue.Clear();
			try
			{
                Logger.Log(LogLevel.Info, "Connecting to net2 service...");
                // An existing client is reused, which is the path taken after a server disconnect
                // that left d_net2 in place.
                if (d_net2 == null)
				{
					d_net2 = new OemClient(this.Net2Server, this.Net2Port);
				}
				// A client that still has an operator logged on counts as valid without logging on
				// again.
				if (d_net2.IsOperatorLoggedOn)
				{
                    Logger.Log(LogLevel.Info, "Already authenticated with net2 system.");
                    d_valid_net2_connection = true;
                    return true;
				}
                if (!d_net2.CanAuthenticate)
                {
                    Logger.Log(LogLevel.Warning, "Cannot authenticate with net2 server!");
					return false;
                }
                if (!AuthenticateUser())
                {
                    Logger.Log(LogLevel.Error, "Authentication with net2 server failed!");
					return false;
                }
                Logger.Log(LogLevel.Info, "Connected to net2 service...");
                d_valid_net2_connection = true;
                return true;
			}
			catch (Exception ex)
			{
                Logger.Log(LogLevel.Error, "net2 Connection failure! " + ex.ToString());
				// Dropping the client makes the next connection check take the null branch and
				// build a new one.
				d_net2 = null;
                d_valid_net2_connection = false;
                return false;
			}
        }

        /// <summary>
        /// Called after each successful connectToNet2; it hooks the client's event handlers,
        /// registers every ACU and restarts the repeat timer stopped during an outage.
        /// </summary>
        private void enableACUMonitoring()
        {
            if (!d_valid_net2_connection)
                return;

            d_net2.Net2AccessEvent += new OemClient.Net2AcuEventHandler(OnACUEvent);
            d_net2.Net2DoorStatusChangedEvent += new OemClient.Net2AcuEventHandler(OnACUStatusChange);
            d_net2.Net2ServerDisconnected += new OemClient.Net2ServerDisconnectedHandler(OnNet2ServerDisconnect);
            d_net2.Net2ServerReconnected += new OemClient.Net2ServerReconnectedHandler(OnNet2ServerReconnect);
            monitorDoors();
            d_repeat_timer.Start();
        }
		
		/// <summary>
		/// A reconnect that needs re-authentication throws the client away so the next check
		/// rebuilds it; otherwise the existing session is marked usable again.
		/// </summary>
		private void OnNet2ServerReconnect(object sender, Net2OemReconnectedEventArgs e)
		{
			Logger.Log("net2 Reconnect ");
			if(d_net2 == null)
			{
				return;
			}
			Logger.Log("The net2 Server has reconnected.");
			if (e.ReAuthenticationRequired)
			{
				Logger.Log(LogLevel.Warning, "The net2 Server requires re-authentication...");
				d_net2.Dispose();
                d_net2 = null;
			}
            else
            {
                d_valid_net2_connection = true;
            }
		}
		
		/// <summary>
		/// Clearing the flag sends the next connection check into its last branch, which retries
		/// the logon on the existing client; the repeat timer stops so no repeats go out during the
		/// outage.
		/// </summary>
		private void OnNet2ServerDisconnect(object sender, Net2OemDisconnectedEventArgs e)
		{
            d_valid_net2_connection = false;
			Logger.Log("net2 Disconnect ");
            Logger.Log(LogLevel.Warning, "net2.CanAuthenticate: " + d_net2.CanAuthenticate);
            Logger.Log(LogLevel.Warning, "net2.ClientSessionName: " + d_net2.ClientSessionName);
            Logger.Log(LogLevel.Warning, "net2.CurrentUserID: " + d_net2.CurrentUserID);
            Logger.Log(LogLevel.Warning, "net2.IsOperatorLoggedOn: " + d_net2.IsOperatorLoggedOn);
            Logger.Log(LogLevel.Warning, "net2.LastErrorMessage: " + d_net2.LastErrorMessage);

            Logger.Log(LogLevel.Warning, "The net2 Server has disconnected it'self...");

            d_repeat_timer.Stop();
        }

        /// <summary>
        /// Returns true only when the connect call succeeds and at least one target is up; a total
        /// failure also stops forwarding.
        /// </summary>
        private bool connectToDSSTargets()
        {
            if (!d_connections.connect(this.DSSTargets))
            {
                Logger.Log(LogLevel.Warning, "DSS connections failed!");
                d_eventforward_timer.Stop();
                return false; // no DSS targets connected :-(
            }
            return d_connections.AtLeastOneConnected;
        }

        /// <summary>
        /// Runs on a thread-pool thread. Three net2 cases are handled: no client (rebuild), valid
        /// session (heartbeat test and ACU refresh) and client present but invalid (retry logon).
        /// The DSS side is then retried, and forwarding is enabled only when both sides are usable.
        /// </summary>
        private void d_connection_check_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Logger.Log("Connection validation...");
            if (d_net2 == null)
            {
				Logger.Log(LogLevel.Warning, "net2 connection failure! Attempting reconnect...");
                if (connectToNet2())
                {
                    this.GetMissedEvents();
                    this.enableACUMonitoring();
                }
            }
            else if (d_valid_net2_connection)
            {
                // While missed events are being fetched the heartbeat test is skipped, so a long
                // backlog fetch does not tear the client down mid-read.
                if (!UpdatingMissedEvents) // Are we waiting for missed events to be received?
                {
                    // With the default 120 s, a server last checked 121 s ago is older than now
                    // minus 120 s and triggers a full rebuild of the client.
                    if (d_net2.ServerLastChecked < DateTime.Now.Subtract(TimeSpan.FromSeconds(Net2HeartbeatReconnectInterval))) // need to reconnect to net2
                    {
                        Logger.Log(LogLevel.Warning, "net2 service heartbeat failure. Attempting reconnect...");
                        d_repeat_timer.Stop();
                        d_net2.Dispose();
                        d_net2 = null;
                        if (connectToNet2())
                        {
                            this.GetMissedEvents();
                            this.enableACUMonitoring();
                        }
                    }
                    else
                    {
                        // Re-registering on each tick also picks up doors added since the last
                        // check.
                        monitorDoors();
                    }
                }
                else
                {
                    monitorDoors();
                }
            }
			else
			{
                Logger.Log(LogLevel.Warning, "Waiting for net2 service to reconnect with wrapper...");
                if (connectToNet2())
                {
                    this.GetMissedEvents();
                    this.enableACUMonitoring();
                }
			}
			
            if (!d_connections.AllConnected)
            {
                Logger.Log(LogLevel.Warning, "Some DSS connections have failed!");
                d_connections.retryConnections();
            }
            // Forwarding needs both sides; if either is down the queue keeps growing until a later
            // tick finds both up again.
            if (d_connections.AtLeastOneConnected && d_valid_net2_connection)
            {
                d_eventforward_timer.Start();
            }
            else
            {
                d_eventforward_timer.Stop();
                Logger.Log(LogLevel.Warning, "No connection to any DSS unit!");
            }
        }

        /// <summary>
        /// The queue is flushed first so backlog events go out before the repeats.
        /// </summary>
        private void d_repeat_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Logger.Log("Repeat timer...");
            forwardQueuedEvents();
            if (this.RepeatEventsEnabled)
            {
                // Repeats are sent directly rather than queued, so a failed repeat is not retried
                // until the next tick.
                foreach (EventPayload ev in d_repeatevents.Values)
                {
                    forwardEventToDSS(ev);
                }
            }
        }

        private void d_eventforward_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Logger.Log("Forward queued events timer...");
            forwardQueuedEvents();
        }

        // ====================================================
        //   net2 comms
        //

        private bool AuthenticateUser()
        {
            try
            {
                IOperators OperatorList = d_net2.GetListOfOperators();
                if (OperatorList == null)
                {
                    Logger.Log(LogLevel.Error, "net2 Operator list is empty!!");
                    return false;
                }
                Dictionary<int, string> Users = OperatorList.UsersDictionary();
                foreach (int UserID in Users.Keys)
                {
                    if (Users[UserID] == "OEM Client")
                    {
                        if (d_net2.AuthenticateUser(UserID, "OEM_CLIENT_PASSWORD") != null)
                        {
                            return true;
                        }
                        else
                        {
                            Logger.Log(LogLevel.Warning, "User OEM Client authentication failed!");
                            return false;
                        }
                    }
                }
                return false;
            }
            catch (Exception)
            {
                Logger.Log(LogLevel.Error, "net2 Authentication failure! " + d_net2.LastErrorMessage);
                return false;
            }
        }

		/// <summary>
		/// Handles a live access event: records its id in the registry, fills in the door name from
		/// the current door list, updates the per-ACU repeat table and queues the event.
		/// </summary>
		private void OnACUEvent(object sender, IEventView e)
        {
            Logger.Log("Received net2 ACU event: " + e.EventId);
            Logger.Log("Address: " + e.Address);
            Logger.Log("DeviceName: " + e.DeviceName);
            
			// Received an event from net2. Get details and pass to DSS
            if (d_net2 == null)
            {
                return;
            }
			if (!d_valid_net2_connection)
			{
				return;
			}
			// Written to the registry on every event, not only on successful delivery.
			LastEventIDReceived = e.EventId; // remember last event seen for checking for offline events later

            IDoors doors = d_net2.ViewDoors();
            Dictionary<int, string> DoorsDictionary = doors.DoorsDictionary();
            EventPayload ev = new EventPayload(e);
            ev.Device = DoorsDictionary[ev.Address];

            if (RepeatEventsEnabled)
            {
                // repeat logic
                if (RepeatEventCodes.Contains(ev.EventType))
                {
                    // A start code replaces any earlier repeating event for that address; for
                    // example, code 92 on ACU 5 is stored here and later removed by code 29 on ACU
                    // 5.
                    d_repeatevents[ev.Address] = ev;
                }
                else if (RepeatEventStopCodes.Contains(ev.EventType))
                {
                    d_repeatevents.Remove(ev.Address);
                }
            }
            this.queueEvent(ev);
        }

        /// <summary>
        /// Same flow as OnACUEvent, except that no door name is set and the last-received id is not
        /// written.
        /// </summary>
        private void OnACUStatusChange(object sender, IEventView e)
        {
            Logger.Log("Received net2 ACU status update: " + e.AcuStatus);
            Logger.Log("Address: " + e.Address);
            Logger.Log("DeviceName: " + e.DeviceName);

            // Received status update from net2. Get details and pass to DSS
            if (d_net2 == null)
            {
                return;
            }
			if (!d_valid_net2_connection)
			{
				return;
			}

            IDoors doors = d_net2.ViewDoors();
            Dictionary<int, string> DoorsDictionary = doors.DoorsDictionary();
            EventPayload ev = new EventPayload(e);
            if (RepeatEventsEnabled)
            {
                // repeat logic
                if (RepeatEventCodes.Contains(ev.EventType))
                {
                    d_repeatevents[ev.Address] = ev;
                }
                else if (RepeatEventStopCodes.Contains(ev.EventType))
                {
                    d_repeatevents.Remove(ev.Address);
                }
            }
            this.queueEvent(ev);
        }

        /// <summary>
        /// Returns null when net2 is not usable or the read fails, so callers must check for null.
        /// </summary>
        internal UserListPayload requestUsers()
        {
			if (!d_valid_net2_connection)
            {
                return null;
            }
            Logger.Log("Requesting Users...");
            try
            {
                IUsers users = d_net2.ViewUserRecords();
                return new UserListPayload(users);
            }
            catch (Exception)
            {
                Logger.Log(LogLevel.Warning, "Error requesting list of net2 users. " + d_net2.LastErrorMessage);
                return null;
            }
        }

        /// <summary>
        /// Returns null when net2 is not usable or the read fails, so callers must check for null.
        /// </summary>
        internal DoorListPayload requestDoors()
        {
            if (!d_valid_net2_connection)
            {
                return null;
            }
            Logger.Log("Requesting doors...");
            try
            {
                IDoors doors = d_net2.ViewDoors();
                return new DoorListPayload(doors);
            }
            catch (Exception)
            {
                Logger.Log(LogLevel.Warning, "Error requesting list of doors. " + d_net2.LastErrorMessage);
                return null;
            }
        }

        /// <summary>
        /// Re-reads events newer than the last one delivered and queues them; with LastEventIDSent
        /// 500 the filter is "eventId &gt; 500", and at most 1000 events are fetched per call.
        /// </summary>
        private void GetMissedEvents()
        {
            if (!d_valid_net2_connection)
            {
                return;
            }
            Logger.Log("Checking for missed events...");
            // Zero means nothing has been delivered yet or the registry value is missing, so there
            // is no starting point to query from.
            if (LastEventIDSent == 0)
            {
                Logger.Log("First run so no knowledge of missed events.");
                return;
            }
            // Suppresses the heartbeat test in the connection check while this fetch runs.
            UpdatingMissedEvents = true;
            IEvents events = d_net2.ViewEvents(1000, "eventId > " + LastEventIDSent, "eventId asc");
            if (events == null || events.EventsList().Count == 0)
            {
                Logger.Log("No missed events." + d_net2.LastErrorMessage);
                UpdatingMissedEvents = false;
                return;
            }
            foreach (IEventView e in events.EventsList().Values)
            {
                EventPayload ev = new EventPayload(e);
                // Any events beyond the first 1000 are not lost: LastEventIDSent only advances on
                // delivery, so the next call asks for them again.
                LastEventIDReceived = ev.EventID;
                this.queueEvent(ev);
            }
            UpdatingMissedEvents = false;
            Logger.Log("Received all missed events.");
        }

        /// <summary>
        /// Registers event and status monitoring for every door address the server reports;
        /// monitoring is stopped first so repeated calls from the check timer do not stack
        /// registrations.
        /// </summary>
        private void monitorDoors()
        {
            if (!d_valid_net2_connection)
            {
                return;
            }

            Logger.Log(LogLevel.Info, "Registering for ACU events and status updates");

            try
            {
                IDoors doors = d_net2.ViewDoors();
                Dictionary<int, string> DoorsDictionary = doors.DoorsDictionary();
                foreach (int i in DoorsDictionary.Keys)
                {
                    Logger.Log("Register for events and status updates for ACU #" + i);
                    d_net2.StopMonitoringAcu(i);
                    d_net2.StopMonitoringAcuStatus(i);
                    // A refused event registration is only logged, and the loop carries on with
                    // the remaining ACUs.
                    if (!d_net2.MonitorAcu(i))
                    {
                        Logger.Log(LogLevel.Warning, "Unable to monitor events from ACU " + DoorsDictionary[i]);
                    }
                    d_net2.MonitorAcuStatus(i);
                }
            }
            catch (Exception)
            {
                Logger.Log(LogLevel.Warning, "Error retrieving list of ACU addresses for net2 event updates. " + d_net2.LastErrorMessage);
            }
        }

        /// <summary>
        /// Returns false without contacting net2 when the session is not valid, and false on any
        /// exception.
        /// </summary>
        internal bool OpenDoor(int acu)
        {
			if (!d_valid_net2_connection)
            {
                return false;
            }
            Logger.Log("Opening Door " + acu);
            try
            {
                return (d_net2.HoldDoorOpen(acu));
            }
            catch (Exception)
            {
                Logger.Log(LogLevel.Warning, "Error opening ACU #" + acu + ". " + d_net2.LastErrorMessage);
                return false;
            }
        }

        /// <summary>
        /// Returns false without contacting net2 when the session is not valid, and false on any
        /// exception.
        /// </summary>
        internal bool CloseDoor(int acu)
        {
            if (!d_valid_net2_connection)
            {
                return false;
            }
			Logger.Log("Closing Door " + acu);
            try
            {
                return (d_net2.CloseDoor(acu));
            }
            catch (Exception)
            {
                Logger.Log(LogLevel.Warning, "Error closing ACU #" + acu + ". " + d_net2.LastErrorMessage);
                return false;
            }
        }

        // ====================================================
        //

        public bool ForwardingFromQueue { get; set; }
        /// <summary>
        /// Set by GetMissedEvents while the backlog is read; the connection check skips its
        /// heartbeat test while it is true.
        /// </summary>
        public bool UpdatingMissedEvents { get; set; }

        /// <summary>
        /// ForwardingFromQueue makes a second caller return at once while a pass runs. Each event
        /// is sent from the head and removed only when sent, so with [101, 102, 103] and 102
        /// failing, 101 goes and 102 and 103 wait for the next tick.
        /// </summary>
        private void forwardQueuedEvents()
        {
            if (this.ForwardingFromQueue)
            {
                return; // in case of wobbly internet connection :-)
            }
            this.ForwardingFromQueue = true;
            while (d_eventqueue.Count > 0)
            {
                EventPayload ev = d_eventqueue.Peek();
                Logger.Log("Sending queued event " + ev.EventID);
                if (this.forwardEventToDSS(ev))
                {
                    d_eventqueue.Dequeue(); //remove sucessfully sent event from queue
                }
                else
                {
                    Logger.Log(LogLevel.Warning, "Cannot forward queued events!");
                    this.ForwardingFromQueue = false;
                    return;
                }
            }
            this.ForwardingFromQueue = false;
        }

        /// <summary>
        /// A payload with EventID 0 is treated as a status update and always reports success, so it
        /// can never hold up the queue. A real event reports failure when no DSS connection took
        /// it.
        /// </summary>
        private bool forwardEventToDSS(EventPayload ev)
        {
            if (ev.EventID == 0)
            {
                if (d_connections.handleEvent(ev))
                {
                    Logger.Log("Sent status update for ACU " + ev.Address);
                }
                return true;
                // Status updates are not neccessarily events, we don't care if this is unsuccessfull.
            }
            if (!d_connections.handleEvent(ev))
            {
                return false; // no connected DSS unit or send failed.
            }
            // update last event sent to DSS.
            if (this.LastEventIDSent < ev.EventID)
            {
                this.LastEventIDSent = ev.EventID;
            }
            Logger.Log("Sent event " + ev.EventID);
            return true;
        }

        /// <summary>
        /// The duplicate check covers the case where the missed-event fetch returns an event that
        /// is still queued; it relies on EventPayload equality.
        /// </summary>
        private void queueEvent(EventPayload ev)
        {
            Logger.Log("Queueing event " + ev.EventID + " for later transmission...");
            if (!d_eventqueue.Contains(ev)) // in case a missed ev is re-requested (NV does some funny things)
            {
                d_eventqueue.Enqueue(ev);
            }
        }

        // ====================================================
        //   Registery settings retrieval
        //

        public int RepeatEventInterval
        {
            // Reads the wrapper's registry key on each access; a missing key, a missing parent key
            // (which makes the chained OpenSubKey throw) or a non-DWORD value all give 30.
            get
            {
                try
                {
                    const Int32 DEFAULT = 30;
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Jalsavex").OpenSubKey("PaxtonWrapper"))
                    {
                        if (key != null)
                        {
                            Int32 i = ((Int32)key.GetValue("RepeatInterval", DEFAULT));
                            // A stored 0 or negative value becomes 1 second.
                            if (i < 1)
                            {
                                i = 1;
                            }
                            return i;
                        } 
                        return DEFAULT;
                    }
                }
                catch (Exception)
                {
                    return 30;
                }
            }
        }

        public List<short> RepeatEventStopCodes
        {   /**
            * Codes that stop a repeating of events - default is ACU off. 
            * Set in the registry key HKEY_LOCAL_MACHINE/SOFTWARE/Jalsavex/PaxtonWrapper
            * This should be a comma seperated list "29" if empty the wrapper MUST default to [29]
            **/
            get
            {
                // Re-read on every event. Each comma-separated piece is parsed on its own and
                // unparsable pieces are skipped, so "29,x,31" gives [29, 31], and an empty string
                // gives no codes and falls back to [29].
                List<short> codes = new List<short>();
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Jalsavex").OpenSubKey("PaxtonWrapper"))
                    {
                        if (key != null)
                        {
                            string[] tmp = ((string)key.GetValue("StopCodes", "29")).Split(',');
                            foreach (string t in tmp)
                            {
                                try
                                {
                                    codes.Add(Int16.Parse(t));
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                            if (codes.Count < 1)
                            {
                                codes.Add(29);
                            }
                            return codes;
                        }
                        else
                        {
                            codes.Add(29);
                            return codes;
                        }
                    }
                }
                catch (Exception ex)
                {
                    codes.Add(29);
                    return codes;
                }
            }
        }

        public List<short> RepeatEventCodes
        {   /**
            * Events that cause repeating to start - default is ACU Access Denied / Granted. 
            * Set in the registry key HKEY_LOCAL_MACHINE/SOFTWARE/Jalsavex/PaxtonWrapper
            * This should be a comma seperated list "92,93" if empty the wrapper MUST default to [92,93]
            **/
            get
            {
                // Parsed the same way as RepeatEventStopCodes: bad pieces are dropped, and an
                // empty result falls back to [92, 93].
                List<short> codes = new List<short>();
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Jalsavex").OpenSubKey("PaxtonWrapper"))
                    {
                        if (key != null)
                        {
                            string[] tmp = ((string)key.GetValue("RepeatCodes", "92,93")).Split(',');
                            foreach (string t in tmp)
                            {
                                try
                                {
                                    codes.Add(Int16.Parse(t));
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                            if (codes.Count < 1)
                            {
                                codes.Add(92);
                                codes.Add(93);
                            }
                            return codes;
                        }
                        else
                        {
                            codes.Add(92);
                            codes.Add(93);
                            return codes;
                        }
                    }
                }
                catch (Exception)
                {
                    codes.Add(92);
                    codes.Add(93);
                    return codes;
                }
            }
        }

        public bool RepeatEventsEnabled
        {   /** Change in the registry to enable support for forwarding and repeating events **/
            // Any nonzero DWORD enables repeating; a missing key or a non-DWORD value disables it.
            // It is read on every event and every repeat tick, so changes apply without a restart.
            get
            {
                try
                {
                    const Int32 DEFAULT = 0;
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Jalsavex").OpenSubKey("PaxtonWrapper"))
                    {
                        if (key != null)
                        {
                            Int32 i = ((Int32)key.GetValue("EnableRepeatEvents", DEFAULT));
                            if (i != 0)
                            {
                                return true;
                            }
                            return false;
                        }
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public int ConnectionCheckInterval
        {
            // Gives two defaults: 30 when the key exists without the value, and 300 when the key
            // or a parent is missing or the value is not a DWORD.
            get
            {
                try
                {
                    const Int32 DEFAULT = 300;
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Jalsavex").OpenSubKey("PaxtonWrapper"))
                    {
                        if (key != null)
                        {
                            Int32 i = ((Int32)key.GetValue("ConnectionCheckInterval", 30));
                            // A lower bound of 10 seconds stops the check from running back to
                            // back.
                            if (i < 10)
                            {
                                i = 10;
                            }
                            return i;
                        }
                        return DEFAULT;
                    }
                }
                catch (Exception)
                {
                    return 300;
                }
            }
        }

        public int Net2HeartbeatReconnectInterval
        {   /** This intervals is used to elapse back to back heartbeats. **/
            // The heartbeat age, in seconds, after which the connection check rebuilds the net2
            // client; it is read on each check.
            get
            {
                try
                {
                    const Int32 DEFAULT = 120;
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Jalsavex").OpenSubKey("PaxtonWrapper"))
                    {
                        if (key != null)
                        {
                            Int32 i = ((Int32)key.GetValue("HeartbeatFailureInterval", DEFAULT));
                            // A lower bound of 30 seconds, so a stored 5 becomes 30.
                            if (i < 30)
                            {
                                i = 30;
                            }
                            return i;
                        }
                        return DEFAULT;
                    }
                }
                catch (Exception)
                {
                    return 120;
                }
            }
        }

        /// <summary>
        /// Persisted id of the newest live or missed event seen; values below 1 read as 0.
        /// </summary>
        private int LastEventIDReceived
        {
            get
            {
                try
                {
                    const Int32 DEFAULT = 0;
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Jalsavex").OpenSubKey("PaxtonWrapper"))
                    {
                        if (key != null)
                        {
                            Int32 i = ((Int32)key.GetValue("LastEventIDReceived", DEFAULT));
                            if (i < 1)
                            {
                                i = 0;
                            }
                            return i;
                        }
                        return DEFAULT;
                    }
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            set
            {
                // Unlike the getter, the setter creates any missing keys along the path and has no
                // try block, so a registry error reaches the caller.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE").CreateSubKey("Jalsavex").CreateSubKey("PaxtonWrapper"))
                {
                    key.SetValue("LastEventIDReceived", value);
                }
            }
        }

        /// <summary>
        /// Persisted high-water mark of delivered event ids, the starting point for
        /// GetMissedEvents; values below 1 read as 0 and disable the missed-event fetch.
        /// </summary>
        private int LastEventIDSent
        {
            get
            {
                try
                {
                    const Int32 DEFAULT = 0;
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Jalsavex").OpenSubKey("PaxtonWrapper"))
                    {
                        if (key != null)
                        {
                            Int32 i = ((Int32)key.GetValue("LastEventIDSent", DEFAULT));
                            if (i < 1)
                            {
                                i = 0;
                            }
                            return i;
                        }
                        return DEFAULT;
                    }
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            set
            {
                // Creates the key path if needed; it runs after every delivered event with a
                // higher id.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE").CreateSubKey("Jalsavex").CreateSubKey("PaxtonWrapper"))
                {
                    key.SetValue("LastEventIDSent", value);
                }
            }
        }

        /// <summary>
        /// A stored value below 1 falls back to 8025, the same default used when the key is
        /// missing.
        /// </summary>
        public int Net2Port
        {
            get
            {
                try
                {
                    const Int32 DEFAULT = 8025;
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Jalsavex").OpenSubKey("PaxtonWrapper"))
                    {
                        if (key != null)
                        {
                            Int32 i = ((Int32)key.GetValue("Net2Port", DEFAULT));
                            if (i < 1)
                            {
                                i = DEFAULT;
                            }
                            return i;
                        }
                        return DEFAULT;
                    }
                }
                catch (Exception)
                {
                    return 8025;
                }
            }
        }

        /// <summary>
        /// An empty stored string falls back to "localhost", as does a missing key or a non-string
        /// value.
        /// </summary>
        public string Net2Server
        {   /** Hostname or IP Address  **/
            get
            {
                try
                {
                    const string DEFAULT = "localhost";
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Jalsavex").OpenSubKey("PaxtonWrapper"))
                    {
                        if (key != null)
                        {
                            String s = ((String)key.GetValue("Net2Server", DEFAULT));
                            if (s.Length == 0)
                            {
                                s = DEFAULT;
                            }
                            return s;
                        }
                        return DEFAULT;
                    }
                }
                catch (Exception)
                {
                    return "localhost";
                }
            }
        }

        /// <summary>
        /// Maps each value name under the "DSS Connections" subkey to its DWORD. A missing subkey
        /// gives an empty map, and a non-DWORD value ends the read, returning only the entries
        /// added before it.
        /// </summary>
        public Dictionary<string, Int32> DSSTargets
        {
            get
            {
                Dictionary<String, Int32> DSSArray = new Dictionary<string, Int32>();
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE").OpenSubKey("Jalsavex").OpenSubKey("PaxtonWrapper").OpenSubKey("DSS Connections"))
                    {
                        foreach (string s in key.GetValueNames())
                        {
                            DSSArray.Add(s, ((Int32)key.GetValue(s)));
                        }
                        if (DSSArray.Count < 1)
                        {
                            Logger.Log(LogLevel.Error, "No DSS targets specified!");
                        }
                        return (DSSArray);
                    }
                }
                catch (Exception)
                {
                    return DSSArray;
                }
            }
        }
    }

    /// <summary>
    /// Turns a net2 user list into id and "Surname, FirstName" pairs, tracking in Size the byte
    /// count the packed form needs.
    /// </summary>
    public class UserListPayload
    {
        public struct UserInfo
        {
            public Int32 UserId;
            public String Name;
        }
        /// <summary>
        /// Starts at 2 for the count header and grows by 6 plus the name length per user; a
        /// 6-character name such as "Ab, Cd" adds 12.
        /// </summary>
        public Int32 Size;
        public List<UserInfo> d_users = new List<UserInfo>();
        /// <summary>
        /// Lets a derived type start empty, with only the 2-byte header counted.
        /// </summary>
        protected UserListPayload()
        {
            Size = 2;
        }
        public UserListPayload(IUsers data)
        {
            Size = 2;
            Dictionary<int, IUserView> users = data.UsersList();
            foreach (KeyValuePair<int, IUserView> x in users)
            {
                UserInfo user = new UserInfo();
                user.UserId = x.Value.UserId;
                user.Name = x.Value.Surname + ", " + x.Value.FirstName;
                Size += 4 + 2 + user.Name.Length;
                d_users.Add(user);
            }
        }
        /// <summary>
        /// Packs a 2-byte user count, then per user a 4-byte id, a 2-byte name length and the ASCII
        /// name, all integers big-endian. The array is Count * 256 bytes, so the tail after the
        /// last name stays zero, and an empty list returns null.
        /// </summary>
        public byte[] GetBytes()
        {
            byte[] data = null;
            if (d_users.Count > 0)
            {
                data = new byte[d_users.Count * 256];
                int offset = 0;
                // HostToNetworkOrder turns the count into big-endian, so one user is written as
                // bytes 00 01.
                Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)d_users.Count)), 0, data, offset, 2);
                offset += 2;
                foreach (UserInfo userinfo in d_users)
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(userinfo.UserId)), 0, data, offset, 4);
                    offset += 4;
                    Buffer.BlockCopy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)userinfo.Name.Length)), 0, data, offset, 2);
                    offset += 2;
                    // Name.Length counts characters, and ASCII gives one byte per character, so
                    // the stored length matches the bytes written.
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(userinfo.Name), 0, data, offset, userinfo.Name.Length);
                    offset += userinfo.Name.Length;
                }
            }
            return (data);
        }
    }

    /// <summary>
    /// Severity passed to Logger.Log; calls without a level use the Logger's own default.
    /// </summary>
    public enum LogLevel
    {
        Info = 1,
        Warning = 3,
        Error = 4
    }
}
