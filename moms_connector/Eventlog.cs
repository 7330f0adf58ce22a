/*
 * Writes error and information entries to the Windows event log under one fixed source name. If
 * that source does not exist yet, it registers the source before writing; callers supply the
 * message text and numeric event ID.
 */
using System;

using System.Diagnostics;

class Eventlog
{
    private String sourceName;
    public Eventlog()
    {
        sourceName = "Systemwalker OpsMgr Adapter";
    }
    public void error(String eventMessage, int eventId)
    {
        if (!EventLog.SourceExists(sourceName))
        {
            EventLog.CreateEventSource(sourceName, "");
        }
        EventLog.WriteEntry(sourceName, eventMessage, EventLogEntryType.Error, eventId);
    }
    public void info(String eventMessage, int eventId)
    {
        if (!EventLog.SourceExists(sourceName))
        {
            EventLog.CreateEventSource(sourceName, "");
        }
        EventLog.WriteEntry(sourceName, eventMessage, EventLogEntryType.Information, eventId);
    }
}
