// Stand-in for the Operations Manager SDK's connector framework, written from its callers in this
// project: connectors, their subscriptions and the alerts forwarded to them live in the store.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement.ConnectorFramework
{
    public class ConnectorInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }

    public class ConnectorFrameworkAdministration
    {
        readonly Store store;

        internal ConnectorFrameworkAdministration(Store store)
        {
            this.store = store;
        }

        public ReadOnlyCollection<MonitoringConnector> GetMonitoringConnectors()
        {
            List<MonitoringConnector> connectors = new List<MonitoringConnector>();
            foreach (XmlElement connector in store.Load().DocumentElement.SelectNodes("Connector"))
            {
                connectors.Add(new MonitoringConnector(store, connector));
            }
            return connectors.AsReadOnly();
        }

        public MonitoringConnector GetMonitoringConnector(Guid id)
        {
            return new MonitoringConnector(store, Store.Find(store.Load(), "Connector", id));
        }

        /// <summary>Adds an uninitialized connector under the id given.</summary>
        public MonitoringConnector Setup(ConnectorInfo info, Guid id)
        {
            XmlDocument doc = store.Load();
            foreach (XmlElement existing in doc.DocumentElement.SelectNodes("Connector"))
            {
                if (existing.GetAttribute("Name") == info.Name)
                {
                    throw new ConnectorAlreadyExistsException("Connector \"" + info.Name + "\" already exists.");
                }
            }
            XmlElement connector = doc.CreateElement("Connector");
            connector.SetAttribute("Id", id.ToString());
            connector.SetAttribute("Name", info.Name);
            connector.SetAttribute("DisplayName", info.DisplayName);
            connector.SetAttribute("Description", info.Description);
            connector.SetAttribute("Initialized", "false");
            doc.DocumentElement.AppendChild(connector);
            store.Save(doc);
            return new MonitoringConnector(store, connector);
        }

        public void Cleanup(MonitoringConnector connector)
        {
            XmlDocument doc = store.Load();
            doc.DocumentElement.RemoveChild(Store.Find(doc, "Connector", connector.Id));
            store.Save(doc);
        }

        public ReadOnlyCollection<MonitoringConnectorSubscription> GetConnectorSubscriptions()
        {
            List<MonitoringConnectorSubscription> subscriptions = new List<MonitoringConnectorSubscription>();
            foreach (XmlElement subscription in store.Load().DocumentElement.SelectNodes("Subscription"))
            {
                subscriptions.Add(new MonitoringConnectorSubscription(subscription));
            }
            return subscriptions.AsReadOnly();
        }

        public void DeleteConnectorSubscription(MonitoringConnectorSubscription subscription)
        {
            XmlDocument doc = store.Load();
            doc.DocumentElement.RemoveChild(Store.Find(doc, "Subscription", subscription.Id));
            store.Save(doc);
        }
    }

    public class MonitoringConnector
    {
        readonly Store store;

        internal MonitoringConnector(Store store, XmlElement connector)
        {
            this.store = store;
            Id = new Guid(connector.GetAttribute("Id"));
            Name = connector.GetAttribute("Name");
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }

        public bool Initialized
        {
            get { return isInitialized(store.Load()); }
        }

        public void Initialize()
        {
            setInitialized(true);
        }

        public void Uninitialize()
        {
            setInitialized(false);
        }

        /// <summary>The alerts forwarded to this connector and not yet acknowledged.</summary>
        public ReadOnlyCollection<ConnectorMonitoringAlert> GetMonitoringAlerts()
        {
            List<ConnectorMonitoringAlert> alerts = new List<ConnectorMonitoringAlert>();
            foreach (XmlElement alert in initializedAlerts(store.Load()))
            {
                if (alert.GetAttribute("Acknowledged") != "true")
                {
                    alerts.Add(new ConnectorMonitoringAlert(alert));
                }
            }
            return alerts.AsReadOnly();
        }

        public void AcknowledgeMonitoringAlerts(IEnumerable<ConnectorMonitoringAlert> acknowledged)
        {
            XmlDocument doc = store.Load();
            XmlNodeList alerts = initializedAlerts(doc);
            foreach (ConnectorMonitoringAlert alert in acknowledged)
            {
                foreach (XmlElement element in alerts)
                {
                    if (new Guid(element.GetAttribute("Id")) == alert.Id)
                    {
                        element.SetAttribute("Acknowledged", "true");
                    }
                }
            }
            store.Save(doc);
        }

        XmlNodeList initializedAlerts(XmlDocument doc)
        {
            if (!isInitialized(doc))
            {
                throw new ConnectorInvalidException("Connector \"" + Name + "\" is not initialized.");
            }
            return doc.DocumentElement.SelectNodes("Alert[@ConnectorId='" + Id + "']");
        }

        bool isInitialized(XmlDocument doc)
        {
            return XmlConvert.ToBoolean(Store.Find(doc, "Connector", Id).GetAttribute("Initialized"));
        }

        void setInitialized(bool initialized)
        {
            XmlDocument doc = store.Load();
            Store.Find(doc, "Connector", Id).SetAttribute("Initialized", XmlConvert.ToString(initialized));
            store.Save(doc);
        }
    }

    public class MonitoringConnectorSubscription
    {
        internal MonitoringConnectorSubscription(XmlElement subscription)
        {
            Id = new Guid(subscription.GetAttribute("Id"));
            MonitoringConnectorId = new Guid(subscription.GetAttribute("ConnectorId"));
        }

        public Guid Id { get; private set; }
        public Guid MonitoringConnectorId { get; private set; }
    }

    public class ConnectorMonitoringAlert : MonitoringAlert
    {
        internal ConnectorMonitoringAlert(XmlElement alert) : base(alert) { }
    }
}
