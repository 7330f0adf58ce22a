/*
 * Drives the adapter's own classes and its service process against the XML store that
 * ManagementGroup reads, with the copied opapost2.exe writing each call's arguments to
 * opapost2.log. Each alert test raises alerts on a connector of its own, hands them to AlertSender
 * or to the running service, then reads back the posted arguments, the ids kept in IDdata.xml, the
 * connector's unacknowledged alerts or the event-log counts. The helpers that take away the
 * command or the agent key put them back in finally blocks, because the folder, the registry and
 * the store are shared by every test in the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.Win32;
using Moms_OpsMgr;
using Xunit;

namespace Tests
{
    /// <summary>The service's own classes as moms_adapter joins them, against the SDK stand-in's store.</summary>
    public class AdapterTests
    {
        /// <summary>
        /// NoWebConsoleAddressGivesUrlNotFound shows this address comes from the store's WebConsole
        /// setting; each expected message ends with it followed by the alert id.
        /// </summary>
        const string Url = "http://localhost/OperationsManager/default.aspx?DisplayMode=Pivot&AlertID=";

        /// <summary>
        /// xUnit builds a new instance for each test, so settings.ini is rewritten before every
        /// one. 1001 sits just above the 1000 that IniReaderTests shows falling back to 5000, and
        /// Language=2 gives the English severity words that the expected messages use.
        /// </summary>
        public AdapterTests()
        {
            TestEnvironment.WriteSettings("PoolingInterval=1001", "Language=2");
        }

        /// <summary>
        /// A fresh AlertSender sends the connector's unacknowledged alerts, then Posts waits for
        /// the log to hold that many lines for this alert. Posts counts every line for the alert
        /// since the run began, so asking for 2 after one earlier post waits for just one more.
        /// With posts 0 it returns at once.
        /// </summary>
        static string[][] Forward(MonitoringConnector connector, Guid alertId, int posts, int language = 2)
        {
            AlertSender sender = new AlertSender();
            sender.setLang(language);
            sender.sendAlertInfo(connector.Id);
            return TestEnvironment.Posts(alertId, posts);
        }

        /// <summary>Runs the action with opapost2.exe gone from the agent's folder.</summary>
        static void WithoutCommand(Action action)
        {
            // The command sits in the bin folder under the PathName that SetAgentPath writes,
            // beside its log. It is renamed rather than deleted so that the finally block can
            // restore it for the tests that follow.
            string command = Path.Combine(Path.GetDirectoryName(TestEnvironment.OpapostLog), "opapost2.exe");
            File.Move(command, command + ".away");
            try
            {
                action();
            }
            finally
            {
                File.Move(command + ".away", command);
            }
        }

        /// <summary>Runs the action with no agent key under Wow6432Node, as on a 32-bit system.</summary>
        static void WithoutAgentKey(Action action)
        {
            // This removes the whole Wow6432Node\Pelvitia tree. The finally block writes back only
            // the agent's PathName, the only value TestEnvironment puts there.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node\Pelvitia");
            try
            {
                action();
            }
            finally
            {
                TestEnvironment.SetAgentPath(TestEnvironment.AgentKey);
            }
        }

        /// <summary>
        /// Starts the service as the README does, runs the action once it has polled, and tells
        /// whether the service ended within 30 seconds; else it is killed.
        /// </summary>
        static bool RunService(Action whilePolling)
        {
            // The old log is deleted so that the wait below matches only this run's "Alert count"
            // line.
            string log = TestEnvironment.InstallDir + "OpsMgrAdapterLog.txt";
            File.Delete(log);
            // mono-service keeps its lock file in the run's temporary root and runs in BinDir,
            // where the store file and the built assemblies are.
            ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/mono-service.exe \"-l:" + TestEnvironment.Root
                + "/Systemwalker OpsMgr Adapter.lock\" \"-d:" + TestEnvironment.BinDir + "\" moms_adapter.exe");
            start.UseShellExecute = false;
            using (Process service = Process.Start(start))
            {
                // Waits at most 100 × 100 ms = 10 s for the first poll to be logged. The action
                // runs even if that line never appears.
                for (int wait = 0; wait < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("Alert count")); wait++)
                {
                    Thread.Sleep(100);
                }
                whilePolling();
                // A service still running after 30 s is killed and its lock file deleted, so the
                // next test starts without it. The result then reports false.
                bool ended = service.WaitForExit(30000);
                if (!ended)
                {
                    service.Kill();
                    File.Delete(TestEnvironment.Root + "/Systemwalker OpsMgr Adapter.lock");
                }
                return ended;
            }
        }

        [Fact]
        public void NewAlertIsRaisedOnceAndItsIdKeptUntilItIsClosed()
        {
            MonitoringConnector connector = TestEnvironment.NewConnector();
            // Resolution state 0 is OpsMgr's New state.
            Guid id = TestEnvironment.RaiseAlert(connector.Id, "Disk full", "Disk C: is full", "Error", 0);

            string[][] posts = Forward(connector, id, 1);

            // Field 3 holds the severity word, the description and the address with the id. Field
            // 17 is "99" plus the id, which Posts matches on. Field 19 is the raise time in local
            // time, because DateTime.Parse turns the UTC string into local time: 08:00Z reads
            // 20261214170000 on a UTC+9 machine.
            Assert.Equal(new[] { "0", "UnknownNode", "OpsMgr", "Error : Disk C: is full : " + Url + id, "0xffff", "2", "0", "0", "0", "7", "0",
                "0xff", "0xff", "0", "0", "0x0000", "1", "99" + id, "0", DateTime.Parse("2026-12-14T08:00:00Z").ToString("yyyyMMddHHmmss"), "0.0.0.0" }, posts[0]);
            // A posted new alert has its id kept in IDdata.xml and is acknowledged, so the
            // connector hands out nothing more.
            Assert.True(TestEnvironment.IdKept(id));
            Assert.Empty(connector.GetMonitoringAlerts());

            // When the alert is handed over again still new, the kept id stops a second post.
            // Posts waits its full 5 s for a second line that never comes.
            TestEnvironment.Reforward(id, 0);
            Assert.Single(Forward(connector, id, 2));

            // State 255, OpsMgr's Closed, posts once more with 0x8100 in field 15 and drops the
            // kept id.
            TestEnvironment.Reforward(id, 255);
            posts = Forward(connector, id, 2);
            Assert.Equal("0x8100", posts[1][15]);
            Assert.False(TestEnvironment.IdKept(id));
        }

        [Fact]
        public void AlertWhoseCommandCannotStartIsLeftForTheNextPoll()
        {
            MonitoringConnector connector = TestEnvironment.NewConnector();
            Guid id = TestEnvironment.RaiseAlert(connector.Id, "Disk full", null, "Error", 0);

            // With the command gone, Forward asks for 0 posts, so it returns as soon as sending
            // ends.
            WithoutCommand(() => Forward(connector, id, 0));

            // A post that cannot start keeps neither the id nor the acknowledgement, so the next
            // poll sends the alert again.
            Assert.False(TestEnvironment.IdKept(id));
            Assert.Single(connector.GetMonitoringAlerts());
            Assert.Single(Forward(connector, id, 1));
            Assert.True(TestEnvironment.IdKept(id));

            // A closing post that fails leaves the id kept, so the retry still posts the close as
            // the alert's second line.
            TestEnvironment.Reforward(id, 255);
            WithoutCommand(() => Forward(connector, id, 0));

            Assert.True(TestEnvironment.IdKept(id));
            Assert.Equal("0x8100", Forward(connector, id, 2)[1][15]);
            Assert.False(TestEnvironment.IdKept(id));
        }

        [Fact]
        public void AgentKeyIsFoundUnderSoftwareOnA32BitSystem()
        {
            MonitoringConnector connector = TestEnvironment.NewConnector();
            Guid id = TestEnvironment.RaiseAlert(connector.Id, "Disk full", null, "Error", 0);

            WithoutAgentKey(() =>
            {
                // From here on, only the key without Wow6432Node holds the agent's path.
                TestEnvironment.SetAgentPath(@"SOFTWARE\Pelvitia\MpWalker\CurrentVersion\MpOpagt\");
                try
                {
                    Assert.Single(Forward(connector, id, 1));
                }
                finally
                {
                    // Only MpWalker is deleted, because SOFTWARE\Pelvitia also holds the
                    // OpsMgr_Path that TestEnvironment set up for the whole run.
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Pelvitia\MpWalker");
                }
            });
        }

        [Fact]
        public void ClosedAlertNeverSeenIsRaisedThenClosed()
        {
            MonitoringConnector connector = TestEnvironment.NewConnector();
            Guid id = TestEnvironment.RaiseAlert(connector.Id, "Disk full", null, "Error", 255);

            string[][] posts = Forward(connector, id, 2);

            // An alert first seen in state 255 gets an opening post (0x0000) and then a closing
            // one (0x8100), and its id is not left kept.
            Assert.Equal(new[] { "0x0000", "0x8100" }, new[] { posts[0][15], posts[1][15] });
            Assert.False(TestEnvironment.IdKept(id));
        }

        [Fact]
        public void AlertInAnotherStateIsRaisedOnce()
        {
            MonitoringConnector connector = TestEnvironment.NewConnector();
            Guid id = TestEnvironment.RaiseAlert(connector.Id, "Disk full", null, "Warning", 249);

            // State 249 is neither 0 nor 255. The alert posts once with 0x0000 and its id is kept,
            // and handing it over again in the same state posts nothing.
            Assert.Equal("0x0000", Forward(connector, id, 1)[0][15]);
            TestEnvironment.Reforward(id, 249);
            Assert.Single(Forward(connector, id, 2));
            Assert.True(TestEnvironment.IdKept(id));
        }

        [Fact]
        public void MessageCarriesTheSeverityWordAndTheTextAsOneArgumentCutTo2048()
        {
            MonitoringConnector connector = TestEnvironment.NewConnector();
            // All three alerts sit on one connector and go out in the single Forward below. Only
            // the long one's post is awaited there; the other two are awaited by Posts afterwards.
            Guid named = TestEnvironment.RaiseAlert(connector.Id, "CPU \"busy\"", null, "Warning", 0);
            Guid quoted = TestEnvironment.RaiseAlert(connector.Id, "Disk full", "say \"hi\" \\\"there\\\" C:\\", "Information", 0);
            Guid longText = TestEnvironment.RaiseAlert(connector.Id, "Disk full", new string('x', 3000), "Error", 0);

            // Language 1 switches the severity words to Japanese.
            Forward(connector, longText, 1, 1);

            // With no description, the name goes into the message. Quotes and backslashes come
            // through as typed, and field 3 holds the whole message, so it reached opapost2 as one
            // argument.
            Assert.Equal("警告 : CPU \"busy\" : " + Url + named, TestEnvironment.Posts(named, 1)[0][3]);
            Assert.Equal("情報 : say \"hi\" \\\"there\\\" C:\\ : " + Url + quoted, TestEnvironment.Posts(quoted, 1)[0][3]);
            string cut = TestEnvironment.Posts(longText, 1)[0][3];
            // The 3000 characters of text must be cut so that the whole argument, severity word
            // and address included, ends up between 2000 and 2048 characters. The cut is taken
            // from the text, not from the address.
            Assert.InRange(cut.Length, 2000, 2048);
            Assert.StartsWith("エラー : xxx", cut);
            Assert.EndsWith("x : " + Url + longText, cut);
        }

        [Fact]
        public void NoWebConsoleAddressGivesUrlNotFound()
        {
            MonitoringConnector connector = TestEnvironment.NewConnector();
            Guid id = TestEnvironment.RaiseAlert(connector.Id, "Disk full", null, "Error", 0);
            string address = null;
            // The address is saved first so that the finally block can put the root attribute back
            // for later tests.
            TestEnvironment.EditStore(root => { address = root.GetAttribute("WebConsole"); root.RemoveAttribute("WebConsole"); });
            try
            {
                // The message uses the name, since there is no description, and "URL not found" in
                // place of the address.
                Assert.Equal("Error : Disk full : URL not found", Forward(connector, id, 1)[0][3]);
            }
            finally
            {
                TestEnvironment.EditStore(root => root.SetAttribute("WebConsole", address));
            }
        }

        [Fact]
        public void LogTurnsIntoBakPast1024000Bytes()
        {
            string log = TestEnvironment.InstallDir + "OpsMgrAdapterLog.txt";
            // A log of exactly 1024000 bytes already counts as past the limit. The next write
            // moves it to .bak and leaves an empty log, and only the write after that lands in the
            // new one.
            File.WriteAllText(log, new string('x', 1024000));
            new Log("Test").write("first\r\n");
            Assert.True(File.Exists(log + ".bak"));
            Assert.Equal(0, new FileInfo(log).Length);

            new Log("Test").write("second\r\n");
            Assert.Equal("second\r\n", File.ReadAllText(log));
        }

        [Fact]
        public void SwitchOffEndsThePollingLoop()
        {
            TestEnvironment.EnsureAdapterConnector();
            Monitoring monitoring = new Monitoring();
            monitoring.switchOn();
            Thread loop = new Thread(monitoring.start);
            loop.Start();
            // Waits up to 10 s for servEndFlag to go false, which marks start as running its loop.
            for (int wait = 0; wait < 100 && monitoring.getServEndFlag(); wait++)
            {
                Thread.Sleep(100);
            }
            Assert.False(monitoring.getServEndFlag());

            // switchOff must end start within 5 s and set servEndFlag back to true.
            monitoring.switchOff();

            Assert.True(loop.Join(5000));
            Assert.True(monitoring.getServEndFlag());
        }

        [Fact]
        public void SwitchOffDuringTheConnectorLookupEndsItWithoutPolling()
        {
            TestEnvironment.EnsureAdapterConnector();
            // With the adapter's connector removed, start is left looking for it. The -s that
            // brings the connector back comes only after switchOff, and the loop must then end
            // within 15 s with the switch still off rather than go on to poll.
            TestEnvironment.RunTool("-c", TestEnvironment.ConnectorName);
            Monitoring monitoring = new Monitoring();
            monitoring.switchOn();
            Thread loop = new Thread(monitoring.start);
            loop.Start();
            Thread.Sleep(1000);

            monitoring.switchOff();
            TestEnvironment.RunTool("-s", TestEnvironment.ConnectorName);

            Assert.True(loop.Join(15000));
            Assert.False(monitoring.getSwitch());
        }

        [Fact]
        public void ServiceStopsItselfWithEvent8WhenItsConnectorIsUninitialized()
        {
            TestEnvironment.EnsureAdapterConnector();
            int before = TestEnvironment.Events("Systemwalker OpsMgr Connector", 8);

            // Uninitializing the service's own connector from the tool while it polls must make
            // the service end by itself within 30 s and log event 8 once.
            Assert.True(RunService(() => TestEnvironment.RunTool("-u", TestEnvironment.ConnectorName)));
            Assert.Equal(before + 1, TestEnvironment.Events("Systemwalker OpsMgr Connector", 8));
        }

        [Fact]
        public void ServiceStopsItselfWithEvent99OnAnUnknownError()
        {
            TestEnvironment.EnsureAdapterConnector();
            // An alert on the service's own connector, with no agent key to find opapost2 by,
            // makes forwarding fail. The service must then end by itself and log event 99 once.
            TestEnvironment.RaiseAlert(TestEnvironment.Connectors.GetMonitoringConnectors().Single(connector => connector.Name == TestEnvironment.ConnectorName).Id,
                "Disk full", null, "Error", 0);
            int before = TestEnvironment.Events("Systemwalker OpsMgr Connector", 99);

            WithoutAgentKey(() => Assert.True(RunService(() => { })));
            Assert.Equal(before + 1, TestEnvironment.Events("Systemwalker OpsMgr Connector", 99));
        }

        [Fact]
        public void StopDuringAnSdkOutageEndsTheServiceAtOnce()
        {
            TestEnvironment.EnsureAdapterConnector();
            string away = TestEnvironment.StorePath + ".away";

            bool ended;
            try
            {
                ended = RunService(() =>
                {
                    // With the store moved away, every store read throws
                    // SdkServiceNotInitializedException. After 2.5 s of this, a NET STOP must
                    // still end the service within RunService's 30 s.
                    File.Move(TestEnvironment.StorePath, away);
                    Thread.Sleep(2500);
                    // The NET process is disposed at once; only the service's ending is awaited.
                    Process.Start("NET", "STOP \"Systemwalker OpsMgr Adapter\"").Dispose();
                });
            }
            finally
            {
                // The store goes back even if RunService throws, since every later test reads it.
                File.Move(away, TestEnvironment.StorePath);
            }
            Assert.True(ended);
        }
    }
}
