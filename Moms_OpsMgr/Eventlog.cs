/*
 * Writes error and information entries to the Windows event log under one fixed event source,
 * registering that source on first use. Other classes create their own instance and call error or
 * info with a message text and an event ID.
 */
namespace Moms_OpsMgr
{
    using System.Diagnostics;

    class Eventlog
    {

        private string sourceName;

        internal Eventlog()
        {
            this.sourceName = "Systemwalker OpsMgr Connector";
        }

        internal void error(string eventMessage, int eventId)
        {
            if(!System.Diagnostics.EventLog.SourceExists(this.sourceName)){
                // An empty log name makes CreateEventSource register the source in the Application
                // log.
                System.Diagnostics.EventLog.CreateEventSource(this.sourceName, "");
            }

            System.Diagnostics.EventLog.WriteEntry(this.sourceName, eventMessage, EventLogEntryType.Error, eventId);
        }

        internal void info(string eventMessage, int eventId)
        {
            if (!System.Diagnostics.EventLog.SourceExists(this.sourceName))
            {
                System.Diagnostics.EventLog.CreateEventSource(this.sourceName, "");
            }

            System.Diagnostics.EventLog.WriteEntry(this.sourceName, eventMessage, EventLogEntryType.Information, eventId);
        }

    }
}
