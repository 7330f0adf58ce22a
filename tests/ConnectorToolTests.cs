/*
 * Checks the connector tool by running it as its own mono process through TestEnvironment.RunTool,
 * then reading its printed text, the store through TestEnvironment.Connectors, and the Application
 * event-log counts for the Systemwalker OpsMgr Adapter source. Each test except the built-in
 * connector one works on a connector with a newly made name, so the tests never meet in the shared
 * store.
 */
using System;
using System.Linq;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Xunit;

namespace Tests
{
    /// <summary>The connector tool, run through its Main as "moms_connectorCreater.exe SWITCH NAME".</summary>
    public class ConnectorToolTests
    {
        const string Source = "Systemwalker OpsMgr Adapter";

        public ConnectorToolTests()
        {
            // Calling the empty Ensure makes sure TestEnvironment's static constructor has set up
            // the registry, the event log and the folders before each test body runs.
            TestEnvironment.Ensure();
        }

        static MonitoringConnector Find(string name)
        {
            // Gives null when no connector has the name, which the cleanup test relies on; two
            // connectors with the same name would throw.
            return TestEnvironment.Connectors.GetMonitoringConnectors().SingleOrDefault(connector => connector.Name == name);
        }

        static string NewName()
        {
            return "Tool " + Guid.NewGuid();
        }

        [Fact]
        public void SetupCreatesTheConnectorInitialized()
        {
            string name = NewName();

            string output = TestEnvironment.RunTool("-s", name);

            Assert.Contains("Setup connector \"" + name + "\" ... OK", output);
            // The tool must leave the connector initialized, although the framework's Setup stores
            // Initialized as false.
            Assert.True(Find(name).Initialized);
        }

        [Fact]
        public void ShowPrintsNameIdStateAndAlertCount()
        {
            string name = NewName();
            TestEnvironment.RunTool("-s", name);
            Guid id = Find(name).Id;
            // One unacknowledged alert, so the count line must read 1.
            TestEnvironment.RaiseAlert(id, "Disk full", null, "Error", 0);

            string output = TestEnvironment.RunTool("-n", name);

            Assert.Contains("Connector name  : " + name, output);
            Assert.Contains("Connector id    : " + id, output);
            Assert.Contains("Connector state : Initialized", output);
            Assert.Contains("Alert count     : 1", output);
        }

        [Fact]
        public void UninitializeAndInitializeSwitchTheStateOrSayItIsAlreadySo()
        {
            string name = NewName();
            TestEnvironment.RunTool("-s", name);

            // Each switch reports a change only when the state differs; repeating -u gives the
            // already-so message instead.
            Assert.Contains("changed to \"Uninitialized\"", TestEnvironment.RunTool("-u", name));
            Assert.False(Find(name).Initialized);
            Assert.Contains("alerady \"Uninitialized\"", TestEnvironment.RunTool("-u", name));
            Assert.Contains("changed to \"Initialized\"", TestEnvironment.RunTool("-i", name));
            Assert.True(Find(name).Initialized);
        }

        [Fact]
        public void CleanupDeletesTheConnectorWithItsSubscriptions()
        {
            string name = NewName();
            TestEnvironment.RunTool("-s", name);
            Guid id = Find(name).Id;
            // A subscription for the connector is added by hand, so -c must remove it as well as
            // the connector.
            TestEnvironment.EditStore(root =>
            {
                System.Xml.XmlElement subscription = root.OwnerDocument.CreateElement("Subscription");
                subscription.SetAttribute("Id", Guid.NewGuid().ToString());
                subscription.SetAttribute("ConnectorId", id.ToString());
                root.AppendChild(subscription);
            });

            string output = TestEnvironment.RunTool("-c", name);

            Assert.Contains("Cleanup connector \"" + name + "\" ...OK", output);
            Assert.Null(Find(name));
            Assert.DoesNotContain(TestEnvironment.Connectors.GetConnectorSubscriptions(), subscription => subscription.MonitoringConnectorId == id);
        }

        [Fact]
        public void CleanupRefusesTheBuiltInConnector()
        {
            int before = TestEnvironment.Events(Source, 105);

            // The store must already hold MOM Internal Connector. The tool must leave it in place
            // and log event 105 once.
            TestEnvironment.RunTool("-c", "MOM Internal Connector");

            Assert.NotNull(Find("MOM Internal Connector"));
            Assert.Equal(before + 1, TestEnvironment.Events(Source, 105));
        }

        [Fact]
        public void UnknownSwitchWritesEvent100()
        {
            int before = TestEnvironment.Events(Source, 100);

            // -x is not a known switch, so the tool prints the argument error and logs event 100.
            string output = TestEnvironment.RunTool("-x", NewName());

            Assert.Contains("1st argument is not correct", output);
            Assert.Equal(before + 1, TestEnvironment.Events(Source, 100));
        }
    }
}
