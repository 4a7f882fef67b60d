using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Jalsavex.DSS;
using Microsoft.Win32;
using Xunit;

namespace Jalsavex.Paxton.PaxtonWrapper.Tests
{
    /// <summary>
    /// Runs the wrapper as a service under mono-service and drives it with Unix signals.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void Service_forwards_pauses_continues_and_stops()
        {
            Site.Settings();
            using (Site site = new Site())
            {
                long from = Site.LogLength;
                // A new lock file path on each run keeps this service's lock apart from any other
                // run.
                string lockFile = Path.Combine(Path.GetTempPath(), "paxton-" + Guid.NewGuid().ToString("N") + ".lock");
                Process service = Process.Start(new ProcessStartInfo("mono-service", "--debug -l:" + lockFile + " PaxtonWrapperService.exe") { WorkingDirectory = Site.Folder, UseShellExecute = false });
                try
                {
                    // The service links to DSS on its own, and 20 seconds leaves room for the
                    // process to start.
                    site.AcceptDSS(20);
                    // Registration for ACU #1003 in the log is taken as the sign that the Net2
                    // side is ready for events.
                    Assert.True(Site.Logged(from, "Register for events and status updates for ACU #1003", 10));
                    site.Fire("event 1001 20", "Event 1:");
                    Assert.Equal("1 20 1001 Front door", site.NextEvent());

                    // USR1 pauses the service: the log shows a disconnect, and an event fired
                    // meanwhile must not be queued within 3 seconds.
                    Signal(service, "USR1");
                    Assert.True(Site.Logged(from, "Disconnecting...", 10));
                    site.Fire("event 1002 21", "Event 2:");
                    Assert.False(Site.Logged(from, "Queueing event 2", 3));

                    // USR2 resumes the service: it links to DSS again, so AcceptDSS must take the
                    // new link, and the event fired during the pause then arrives.
                    Signal(service, "USR2");
                    site.AcceptDSS(10);
                    Assert.Equal("2 21 1002 Back door", site.NextEvent());

                    // TERM must end the process within 10 seconds.
                    Signal(service, "TERM");
                    Assert.True(service.WaitForExit(10000));
                }
                finally
                {
                    // After a failed assertion the service may still be running, and killing it
                    // frees the ports for later tests.
                    if (!service.HasExited)
                    {
                        service.Kill();
                    }
                }
            }
        }

        static void Signal(Process process, string signal)
        {
            // Waiting for kill to exit means the signal has been sent before the next step.
            Process.Start("kill", "-" + signal + " " + process.Id).WaitForExit();
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void Getters_apply_defaults_and_bounds_and_skip_bad_codes()
        {
            Site.Settings();
            PaxtonWrapper wrapper = new PaxtonWrapper();
            // The key without the value reads 30; no key at all reads 300.
            Assert.Equal(30, wrapper.ConnectionCheckInterval);
            // With the whole tree deleted, every getter falls back to its default.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Jalsavex");
            Assert.Equal(300, wrapper.ConnectionCheckInterval);
            Assert.Equal(120, wrapper.Net2HeartbeatReconnectInterval);
            Assert.Equal(30, wrapper.RepeatEventInterval);
            Assert.Equal(8025, wrapper.Net2Port);
            Assert.Equal("localhost", wrapper.Net2Server);
            Assert.False(wrapper.RepeatEventsEnabled);
            Assert.Equal(new List<short> { 92, 93 }, wrapper.RepeatEventCodes);
            Assert.Equal(new List<short> { 29 }, wrapper.RepeatEventStopCodes);
            Assert.Empty(wrapper.DSSTargets);

            // Out-of-range values are bounded: check interval 5 reads 10, heartbeat 10 reads 30,
            // repeat interval 0 reads 1. Port 0 and an empty server fall back to defaults, "abc"
            // is skipped in the code list, and a stop list with no valid code falls back to 29.
            Site.Settings("ConnectionCheckInterval", 5, "HeartbeatFailureInterval", 10, "RepeatInterval", 0, "Net2Port", 0,
                "Net2Server", "", "EnableRepeatEvents", 2, "RepeatCodes", "92,abc,93", "StopCodes", "x");
            // The wrapper was built before these settings were written, so the getters read the
            // registry on each call.
            Assert.Equal(10, wrapper.ConnectionCheckInterval);
            Assert.Equal(30, wrapper.Net2HeartbeatReconnectInterval);
            Assert.Equal(1, wrapper.RepeatEventInterval);
            Assert.Equal(8025, wrapper.Net2Port);
            Assert.Equal("localhost", wrapper.Net2Server);
            Assert.True(wrapper.RepeatEventsEnabled);
            Assert.Equal(new List<short> { 92, 93 }, wrapper.RepeatEventCodes);
            Assert.Equal(new List<short> { 29 }, wrapper.RepeatEventStopCodes);
            // Site.Settings always adds localhost at DSSPort under DSS Connections.
            Assert.Equal(new Dictionary<string, int> { { "localhost", Site.DSSPort } }, wrapper.DSSTargets);
        }
    }

    public class Net2Tests
    {
        [Fact]
        public void Refused_logon_is_logged_and_nothing_is_forwarded()
        {
            string siteFile = Path.Combine(Path.GetTempPath(), "paxton-test-site.txt");
            File.WriteAllText(siteFile, File.ReadAllText(Path.Combine(Site.Folder, "site.txt")).Replace("OEM_CLIENT_PASSWORD", "another"));
            Site.Settings();
            long from = Site.LogLength;
            using (Site site = new Site(siteFile))
            {
                site.Connect();
                // Connect still succeeds in taking the DSS link, so the refusal shows only in the
                // log.
                Assert.True(Site.Logged(from, "User OEM Client authentication failed!", 1));
                site.Fire("event 1001 20", "Event 1:");
                // With no Net2 logon, the fired event must not reach DSS within 3 seconds.
                Assert.Null(site.NextEvent(3));
            }
        }

        [Fact]
        public void Missed_events_go_first_in_order_above_LastEventIDSent()
        {
            // LastEventIDSent 1 counts event 1 as already sent.
            Site.Settings("LastEventIDSent", 1);
            using (Site site = new Site())
            {
                // Events 1 to 3 happen before the wrapper connects. On connect, 2 and 3 go out
                // before live event 4, and 1 is not sent again.
                site.Fire("event 1001 20", "Event 1:");
                site.Fire("event 1002 21", "Event 2:");
                site.Fire("event 1003 22", "Event 3:");
                site.Connect();
                site.Fire("event 1001 23", "Event 4:");
                Assert.Equal("2 21 1002 Back door", site.NextEvent());
                Assert.Equal("3 22 1003 Store room", site.NextEvent());
                Assert.Equal("4 23 1001 Front door", site.NextEvent());
            }
        }

        [Fact]
        public void Door_status_changes_reach_DSS_as_event_0()
        {
            Site.Settings();
            using (Site site = new Site())
            {
                site.Connect();
                // Two doors' updates queued together are both sent: they are not the same event.
                site.Fire("status 1002 5", "Status of Back door");
                site.Fire("status 1003 5", "Status of Store room");
                // Status updates use id 0, followed by the status, door address and door name.
                Assert.Equal("0 5 1002 Back door", site.NextEvent());
                Assert.Equal("0 5 1003 Store room", site.NextEvent());
            }
        }

        [Fact]
        public void Wrapper_recovers_from_dropped_links_and_a_restarted_server()
        {
            Site.Settings("ConnectionCheckInterval", 10);
            using (Site site = new Site())
            {
                site.Connect();
                long from = Site.LogLength;
                site.Fire("drop", "Dropped");
                Assert.True(Site.Logged(from, "The net2 Server has reconnected.", 10));
                site.Fire("event 1001 20", "Event 1:");
                Assert.Equal("1 20 1001 Front door", site.NextEvent());

                from = Site.LogLength;
                site.StopNet2();
                site.StartNet2();
                Assert.True(Site.Logged(from, "Register for events and status updates for ACU #1003", 30));
                site.Fire("event 1002 21", "Event 1:");
                Assert.Equal("1 21 1002 Back door", site.NextEvent());
            }
        }
    }

    public class DSSTests
    {
        [Fact]
        public void Live_event_reaches_DSS_with_door_name_and_sets_LastEventIDSent()
        {
            Site.Settings();
            using (Site site = new Site())
            {
                site.Connect();
                site.Fire("event 1002 20 1", "Event 1:");
                Assert.Equal("1 20 1002 Back door", site.NextEvent());
                // The pause gives the wrapper time to store LastEventIDSent after sending.
                Thread.Sleep(500);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Jalsavex\PaxtonWrapper"))
                {
                    Assert.Equal(1, key.GetValue("LastEventIDSent"));
                }
            }
        }

        [Fact]
        public void Events_are_held_while_DSS_is_down_and_sent_in_order_after()
        {
            Site.Settings("ConnectionCheckInterval", 10);
            using (Site site = new Site())
            {
                site.Connect();
                // With the DSS side closed and not listening, both events must be held.
                // AcceptDSS(15) then waits for the wrapper to link again.
                site.DropDSS();
                site.Fire("event 1001 20", "Event 1:");
                site.Fire("event 1002 21", "Event 2:");
                site.AcceptDSS(15);
                Assert.Equal("1 20 1001 Front door", site.NextEvent());
                Assert.Equal("2 21 1002 Back door", site.NextEvent());
            }
        }

        [Fact]
        public void Users_and_doors_requests_answer_from_the_site()
        {
            Site.Settings();
            using (Site site = new Site())
            {
                site.Connect();
                // ListText gives one "id: name" line per entry.
                Assert.Equal("1: Smith, Ann\n2: Jones, Bob\n", Wire.ListText(site.Request(Wire.Users)));
                Assert.Equal("1001: Front door\n1002: Back door\n1003: Store room\n", Wire.ListText(site.Request(Wire.Doors)));
            }
        }

        [Fact]
        public void Open_and_close_set_the_door_and_reply_whether_done()
        {
            Site.Settings();
            using (Site site = new Site())
            {
                site.Connect();
                // The first four bytes are the door address, most significant first (3,233 is 1001
                // and 3,235 is 1003). The last byte is 1 when the action was done and 0 for door
                // 7, which is not on the site.
                Assert.Equal(new byte[] { 0, 0, 3, 233, 1 }, site.Request(Wire.Open, 1001));
                site.Net2Says("Door 1001 (Front door) held open");
                Assert.Equal(new byte[] { 0, 0, 3, 235, 1 }, site.Request(Wire.Close, 1003));
                site.Net2Says("Door 1003 (Store room) closed");
                Assert.Equal(new byte[] { 0, 0, 0, 7, 0 }, site.Request(Wire.Open, 7));
            }
        }

        [Fact]
        public void Start_code_event_repeats_each_interval_until_a_stop_code()
        {
            // Code 92 is among the default repeat codes, and with a 1-second interval three copies
            // arrive quickly.
            Site.Settings("EnableRepeatEvents", 1, "RepeatInterval", 1);
            using (Site site = new Site())
            {
                site.Connect();
                site.Fire("event 1001 92", "Event 1:");
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal("1 92 1001 Front door", site.NextEvent());
                }
                site.Fire("event 1001 29", "Event 2:");
                string e;
                // Repeats already in flight may arrive after the stop code is fired, so they are
                // skipped. The next event must be the stop event 29, and after it nothing more may
                // come within 3 seconds.
                while ((e = site.NextEvent()) == "1 92 1001 Front door")
                {
                }
                Assert.Equal("2 29 1001 Front door", e);
                Assert.Null(site.NextEvent(3));
            }
        }
    }
}
