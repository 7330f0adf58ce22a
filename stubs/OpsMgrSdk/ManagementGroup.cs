// Stand-in for the Operations Manager SDK's management group, written from its callers in this
// project. The management group is one XML file named after the server, beside this assembly,
// read and written on every call, so the service and the tool share it.
using System;
using System.IO;
using System.Xml;
using Microsoft.EnterpriseManagement.Administration;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;

namespace Microsoft.EnterpriseManagement
{
    public class ManagementGroup
    {
        readonly Store store;

        public ManagementGroup(string serverName)
        {
            store = new Store(serverName);
        }

        public ConnectorFrameworkAdministration GetConnectorFrameworkAdministration()
        {
            return new ConnectorFrameworkAdministration(store);
        }

        public ManagementGroupAdministration GetAdministration()
        {
            return new ManagementGroupAdministration(store);
        }
    }

    /// <summary>
    /// The store file: root element ManagementGroup (web console address as an attribute), with
    /// Connector, Subscription and Alert elements keyed by their Id attribute.
    /// </summary>
    internal class Store
    {
        readonly string path;

        internal Store(string serverName)
        {
            path = Path.Combine(Path.GetDirectoryName(typeof(Store).Assembly.Location), serverName + ".xml");
        }

        internal XmlDocument Load()
        {
            // No store file means the SDK service has not come up.
            if (!File.Exists(path))
            {
                throw new SdkServiceNotInitializedException("The SDK service is not initialized: " + path + " does not exist.");
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        internal void Save(XmlDocument doc)
        {
            // Written beside the store and renamed over it, so another process never reads half a file.
            string temp = path + "." + System.Diagnostics.Process.GetCurrentProcess().Id + ".tmp";
            doc.Save(temp);
            File.Replace(temp, path, null);
        }

        internal static XmlElement Find(XmlDocument doc, string kind, Guid id)
        {
            XmlElement element = (XmlElement)doc.DocumentElement.SelectSingleNode(kind + "[@Id='" + id + "']");
            if (element == null)
            {
                throw new ObjectNotFoundException(kind + " " + id + " is not found.");
            }
            return element;
        }
    }
}
