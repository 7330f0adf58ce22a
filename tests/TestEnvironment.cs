using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// Lays out one machine for the whole run in a fresh temporary folder: Mono's registry with the
    /// values the installer writes, the event log, the install folder with IDdata.xml and
    /// settings.ini, and the opapost2 stand-in. The SDK stand-in's store is the one beside the test
    /// assembly, reset by every build.
    /// </summary>
    static class TestEnvironment
    {
        internal const string ConnectorName = "Systemwalker OpsMgr Connector";
        internal const string AgentKey = @"SOFTWARE\Wow6432Node\Pelvitia\MpWalker\CurrentVersion\MpOpagt\";
        internal static readonly string BinDir = Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location);
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "moms-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly string InstallDir = Path.Combine(Root, "install") + "/";
        internal static readonly string OpapostLog = Path.Combine(Root, "opagt", "bin", "opapost2.log");
        internal static readonly string StorePath = Path.Combine(BinDir, "localhost.xml");
        internal static readonly ConnectorFrameworkAdministration Connectors;

        static TestEnvironment()
        {
            Directory.CreateDirectory(InstallDir);
            Directory.CreateDirectory(Path.GetDirectoryName(OpapostLog));
            File.Copy(Path.Combine(BinDir, "IDdata.xml"), InstallDir + "IDdata.xml");
            File.Copy(Path.Combine(BinDir, "opapost2.exe"), Path.Combine(Root, "opagt", "bin", "opapost2.exe"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
            Environment.SetEnvironmentVariable("NET_LOCK_DIR", Root);
            Environment.SetEnvironmentVariable("PATH", BinDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Pelvitia\"))
            {
                key.SetValue("OpsMgr_Path", InstallDir + "<END>");
            }
            SetAgentPath(AgentKey);
            Connectors = new ManagementGroup("localhost").GetConnectorFrameworkAdministration();
        }

        internal static void Ensure() { }

        /// <summary>Writes the opapost2 agent's install folder under the key, as the agent's setup does.</summary>
        internal static void SetAgentPath(string key)
        {
            using (RegistryKey agent = Registry.LocalMachine.CreateSubKey(key))
            {
                agent.SetValue("PathName", Path.Combine(Root, "opagt"));
            }
        }

        internal static void WriteSettings(params string[] lines)
        {
            File.WriteAllLines(InstallDir + "settings.ini", new[] { "[OpsMgr Adapter]" }.Concat(lines));
        }

        /// <summary>A new initialized connector under a name of its own, as the tool's -s makes it.</summary>
        internal static MonitoringConnector NewConnector()
        {
            MonitoringConnector connector = Connectors.Setup(new ConnectorInfo { Name = "Test " + Guid.NewGuid() }, Guid.NewGuid());
            connector.Initialize();
            return connector;
        }

        /// <summary>The service's own connector, there and initialized, as the tool's -s leaves it.</summary>
        internal static void EnsureAdapterConnector()
        {
            if (!Connectors.GetMonitoringConnectors().Any(connector => connector.Name == ConnectorName))
            {
                RunTool("-s", ConnectorName);
            }
            RunTool("-i", ConnectorName);
        }

        /// <summary>Changes the SDK stand-in's store as a user does by hand.</summary>
        internal static void EditStore(Action<XmlElement> edit)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(StorePath);
            edit(doc.DocumentElement);
            doc.Save(StorePath);
        }

        /// <summary>Raises an alert in the store for the connector; returns its id.</summary>
        internal static Guid RaiseAlert(Guid connectorId, string name, string description, string severity, int resolutionState)
        {
            Guid id = Guid.NewGuid();
            EditStore(root =>
            {
                XmlElement alert = root.OwnerDocument.CreateElement("Alert");
                alert.SetAttribute("Id", id.ToString());
                alert.SetAttribute("Name", name);
                if (description != null)
                {
                    alert.SetAttribute("Description", description);
                }
                alert.SetAttribute("Severity", severity);
                alert.SetAttribute("ResolutionState", resolutionState.ToString());
                alert.SetAttribute("TimeRaised", "2026-12-14T08:00:00Z");
                alert.SetAttribute("ConnectorId", connectorId.ToString());
                root.AppendChild(alert);
            });
            return id;
        }

        /// <summary>Sets an alert's resolution state and hands it to its connector again.</summary>
        internal static void Reforward(Guid alertId, int resolutionState)
        {
            EditStore(root =>
            {
                XmlElement alert = (XmlElement)root.SelectSingleNode("Alert[@Id='" + alertId + "']");
                alert.SetAttribute("ResolutionState", resolutionState.ToString());
                alert.RemoveAttribute("Acknowledged");
            });
        }

        /// <summary>The opapost2 calls for the alert, each as its arguments, once count of them have come.</summary>
        internal static string[][] Posts(Guid alertId, int count)
        {
            string[][] posts = new string[0][];
            for (int wait = 0; wait < 50 && posts.Length < count; wait++)
            {
                Thread.Sleep(100);
                posts = File.Exists(OpapostLog)
                    ? File.ReadAllLines(OpapostLog).Where(line => line.Contains("\t99" + alertId + "\t")).Select(line => line.Split('\t')).ToArray()
                    : posts;
            }
            return posts;
        }

        internal static bool IdKept(Guid alertId)
        {
            return File.ReadAllText(InstallDir + "IDdata.xml").Contains(alertId.ToString());
        }

        /// <summary>How many event-log entries the source has written with the id.</summary>
        internal static int Events(string source, long id)
        {
            return !EventLog.Exists("Application") ? 0 : new EventLog("Application").Entries.Cast<EventLogEntry>().Count(entry => entry.Source == source && entry.InstanceId == id);
        }

        /// <summary>Runs the tool from the build as the command line does; returns what it printed.</summary>
        internal static string RunTool(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, "moms_connectorCreater.exe") + "\" " + args[0] + " \"" + args[1] + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process tool = Process.Start(start))
            {
                string output = tool.StandardOutput.ReadToEnd();
                tool.WaitForExit();
                return output;
            }
        }
    }
}
