// Stand-in for the Operations Manager SDK's alerts, written from their callers in this project:
// an alert is read from an Alert element of the store.
using System;
using System.Xml;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public enum ManagementPackAlertSeverity
    {
        Information,
        Warning,
        Error,
        MatchMonitorHealth
    }
}

namespace Microsoft.EnterpriseManagement.Monitoring
{
    public class MonitoringAlert
    {
        internal MonitoringAlert(XmlElement alert)
        {
            Id = new Guid(alert.GetAttribute("Id"));
            Name = alert.GetAttribute("Name");
            Description = alert.HasAttribute("Description") ? alert.GetAttribute("Description") : null;
            PrincipalName = alert.HasAttribute("PrincipalName") ? alert.GetAttribute("PrincipalName") : null;
            Severity = (ManagementPackAlertSeverity)Enum.Parse(typeof(ManagementPackAlertSeverity), alert.GetAttribute("Severity"));
            ResolutionState = byte.Parse(alert.GetAttribute("ResolutionState"));
            TimeRaised = XmlConvert.ToDateTime(alert.GetAttribute("TimeRaised"), XmlDateTimeSerializationMode.Utc);
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public string PrincipalName { get; private set; }
        public ManagementPackAlertSeverity Severity { get; private set; }
        /// <summary>
        /// ResolutionState is read-only in this stub, unlike the Operations Manager SDK, where
        /// callers can set it and save the change with Update.
        /// </summary>
        public byte ResolutionState { get; private set; }
        public DateTime TimeRaised { get; private set; }
    }
}
