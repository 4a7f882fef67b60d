using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Jalsavex.DSS;
using Microsoft.Win32;
using Xunit;

// The registry and the ports are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalsavex.Paxton.PaxtonWrapper.Tests
{
    /// <summary>
    /// What a test runs the wrapper against: the settings under a temporary MONO_REGISTRY_PATH,
    /// the Net2 server stand-in as a process of its own, and the DSS unit's side over localhost.
    /// </summary>
    public sealed class Site : IDisposable
    {
        public const int Net2Port = 18025, DSSPort = 18026;
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Log = Path.Combine(Folder, "PaxtonWrapper.log");
        readonly BlockingCollection<string> Net2Output = new BlockingCollection<string>();
        PaxtonWrapper Wrapper;
        Process d_net2;
        TcpListener d_listener;
        NetworkStream d_dss;

        static Site()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "paxton-registry-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>Settings pointing at this site, with the given names and values beside them.</summary>
        public static void Settings(params object[] nameValues)
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Jalsavex", false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Jalsavex\PaxtonWrapper"))
            {
                key.SetValue("Net2Port", Net2Port);
                for (int i = 0; i < nameValues.Length; i += 2)
                {
                    key.SetValue((string)nameValues[i], nameValues[i + 1]);
                }
                using (RegistryKey dss = key.CreateSubKey("DSS Connections"))
                {
                    dss.SetValue("localhost", DSSPort);
                }
            }
        }

        public Site(string siteFile = "site.txt")
        {
            StartNet2(siteFile);
            d_listener = new TcpListener(IPAddress.Loopback, DSSPort);
            d_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            d_listener.Start();
        }

        public void StartNet2(string siteFile = "site.txt")
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "Net2Server.exe " + Net2Port + " \"" + siteFile + "\"")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            d_net2 = Process.Start(start);
            d_net2.OutputDataReceived += (s, e) => { if (e.Data != null) Net2Output.Add(e.Data); };
            d_net2.BeginOutputReadLine();
            Net2Says("Net2 server stand-in on port");
        }

        public void StopNet2()
        {
            d_net2.Kill();
            d_net2.WaitForExit();
        }

        /// <summary>Types a command at the Net2 server stand-in and waits for its answer.</summary>
        public void Fire(string command, string answer)
        {
            d_net2.StandardInput.WriteLine(command);
            Net2Says(answer);
        }

        public void Net2Says(string text)
        {
            string line;
            while (Net2Output.TryTake(out line, 10000))
            {
                if (line.Contains(text))
                {
                    return;
                }
            }
            throw new TimeoutException("The Net2 stand-in did not say " + text);
        }

        public void Connect()
        {
            Wrapper = new PaxtonWrapper();
            Wrapper.connect();
            AcceptDSS(5);
        }

        /// <summary>Takes the wrapper's link to the DSS unit.</summary>
        public void AcceptDSS(int seconds)
        {
            d_listener.Start();
            Task<TcpClient> accept = d_listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(seconds * 1000), "The wrapper did not link to the DSS side");
            d_dss = accept.Result.GetStream();
        }

        /// <summary>The DSS side closes its link and stops listening until AcceptDSS.</summary>
        public void DropDSS()
        {
            d_dss.Close();
            d_listener.Stop();
        }

        /// <summary>The next event the DSS side gets, as "id type address name"; null when none comes in time.</summary>
        public string NextEvent(int seconds = 5)
        {
            short code;
            byte[] payload = Next(seconds, out code);
            return payload == null ? null : Wire.EventText(payload);
        }

        /// <summary>Sends a request as a DSS unit and returns the reply's payload.</summary>
        public byte[] Request(short code, int address = 0)
        {
            Wire.Send(d_dss, code, address);
            short replyCode;
            byte[] reply;
            while ((reply = Next(5, out replyCode)) != null && replyCode != code)
            {
            }
            return reply;
        }

        byte[] Next(int seconds, out short code)
        {
            d_dss.ReadTimeout = seconds * 1000;
            try
            {
                return Wire.Receive(d_dss, out code);
            }
            catch (IOException)
            {
                code = 0;
                return null;
            }
        }

        public static long LogLength
        {
            get { return File.Exists(Log) ? new FileInfo(Log).Length : 0; }
        }

        /// <summary>Waits until the wrapper's log, from the given length on, holds the text.</summary>
        public static bool Logged(long from, string text, int seconds)
        {
            for (DateTime until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(200))
            {
                if (File.ReadAllText(Log).Substring((int)from).Contains(text))
                {
                    return true;
                }
            }
            return false;
        }

        public void Dispose()
        {
            if (Wrapper != null)
            {
                Wrapper.disconnect();
            }
            StopNet2();
            d_dss?.Close();
            d_listener.Stop();
        }
    }
}
