/*
 * Pulls the alerts waiting on an Operations Manager connector, turns each one into a quoted
 * argument string for an external command, starts that command, and acknowledges the alerts that
 * were handled. sendAlertInfo drives a poll. It reads the web console address into a field, then
 * passes each alert to sendOpapost, which builds the message and calls commandOpapost to start the
 * process. The idData store is shared across calls and records which alert ids have had an opening
 * message. The resolution state and that record together decide whether an opening flag, a closing
 * flag or both are sent. setLang must be called before a poll to get Japanese severity labels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;

using System.Diagnostics;
using System.Text.RegularExpressions;

using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Moms_OpsMgr
{
    class AlertSender
    {
        /// <summary>
        /// These two states are compared in sendOpapost. Every other resolution state is handled
        /// like New.
        /// </summary>
        const byte ResolutionStateNew = 0;
        const byte ResolutionStateClosed = 255;

        ManagementGroup mg;
        ConnectorFrameworkAdministration omcf;
        Log log;
        Eventlog elog;
        /// <summary>
        /// Keeps the ids of alerts whose opening message was started. A repeated New alert then
        /// sends nothing, and a later Closed alert sends only the closing flag.
        /// </summary>
        IdData idData;
        String xmlPath;
        /// <summary>
        /// A value of 1 selects the Japanese severity labels. Any other value, including the
        /// default 0, gives English labels.
        /// </summary>
        int lang;
        /// <summary>
        /// Stays empty until sendAlertInfo reads the setting. While it is empty,
        /// getAlertWebConsoleUrl returns "URL not found".
        /// </summary>
        String webConsoleUrl;

        internal AlertSender()
        {
            // Connects at construction, so creating an AlertSender needs a management server
            // reachable as localhost.
            mg = new ManagementGroup("localhost");
            omcf = mg.GetConnectorFrameworkAdministration();
            log = new Log("Alert Send");
            elog = new Eventlog();
            idData = new IdData();
            InstallPath path = new InstallPath("Alert");
            xmlPath = path.returnPath + @"IDdata.xml";
            webConsoleUrl = "";
        }

        /// <summary>
        /// Walks every connector and returns the Id of the first one whose name matches exactly
        /// (ordinal, case-sensitive). Returns null when none matches.
        /// </summary>
        internal string searchConnectorIdByName(string connectorName)
        {
            log.write(DateTime.Now + " SearchConnector: ********** Search connector ********** \r\n");
            ReadOnlyCollection<MonitoringConnector> connectors = omcf.GetMonitoringConnectors();
            foreach (MonitoringConnector monitoringConnector in connectors)
            {
                if (monitoringConnector.Name == connectorName)
                {
                    log.write(DateTime.Now + " SearchConnector: Connector name : " + monitoringConnector.Name +"\r\n");
                    log.write(DateTime.Now + " SearchConnector: Connector id   : " + monitoringConnector.Id.ToString() + "\r\n");
                    return monitoringConnector.Id.ToString();
                }
            }
            return null;
        }

        internal void setLang(int inputLang)
        {
            lang = inputLang;
        }

        internal int readLang()
        {
            return lang;
        }

        internal void sendAlertInfo(Guid connectorId)
        {
            MonitoringConnector monitoringConnector = omcf.GetMonitoringConnector(connectorId);
            ReadOnlyCollection<ConnectorMonitoringAlert> connectorMonitoringAlerts = monitoringConnector.GetMonitoringAlerts();
            // Read once per poll and before the loop, because getAlertWebConsoleUrl reads the
            // field for every alert.
            webConsoleUrl = mg.GetAdministration().Settings.GetDefaultValue(Microsoft.EnterpriseManagement.Administration.Settings.NotificationServer.WebAddresses.WebConsole);
            log.write(DateTime.Now + " GetAlert       : ***** alert info ***** \r\n");
            log.write(DateTime.Now + " GetAlert       : Connector name : " + monitoringConnector.Name + "\r\n");
            log.write(DateTime.Now + " GetAlert       : Connector id   : " + monitoringConnector.Id + "\r\n");
            log.write(DateTime.Now + " GetAlert       : Alert count    : " + connectorMonitoringAlerts.Count + "\r\n");

            // Alerts are acknowledged only after every one has been passed to sendOpapost, so an
            // exception mid-loop leaves the whole batch unacknowledged and it is returned again
            // next poll. An alert whose command could not be started is not acknowledged either.
            if (connectorMonitoringAlerts.Count > 0)
            {
                List<ConnectorMonitoringAlert> sentAlerts = new List<ConnectorMonitoringAlert>();
                for (int i = 0; i < connectorMonitoringAlerts.Count; i++)
                {
                    // sendOpapost returns true on failure, hence the negation. Alerts that it
                    // skipped without sending also count as handled and are acknowledged.
                    if (! sendOpapost(connectorMonitoringAlerts[i])) sentAlerts.Add(connectorMonitoringAlerts[i]);
                }
                log.write(DateTime.Now + " GetAlert       : AcknowledgeMonitoringAlerts " + sentAlerts.Count.ToString() + " alert(s) \r\n");
                // When every alert failed, an empty list is acknowledged.
                monitoringConnector.AcknowledgeMonitoringAlerts(sentAlerts.AsReadOnly());
                log.write(DateTime.Now + " GetAlert       : AcknowledgeMonitoringAlerts ... OK \r\n");
            }
        }

        /// <summary>
        /// Returns true when a command could not be started; the alert's id is then left as it was.
        /// </summary>
        private bool sendOpapost(MonitoringAlert alert)
        {
            OpapostSettings opapostSettings = new OpapostSettings();
            StringBuilder sendMessage = new StringBuilder();
            StringBuilder sendMessageTail = new StringBuilder();
            StringBuilder arguments = new StringBuilder();
            string Severity;
            // The label is placed at the front of the message text. Any severity value not listed
            // falls to Unknown.
            switch (alert.Severity)
            {
                case ManagementPackAlertSeverity.Error:
                    if (lang == 1) Severity = "エラー";
                    else Severity = "Error";
                    break;
                case ManagementPackAlertSeverity.Warning:
                    if (lang == 1) Severity = "警告";
                    else Severity = "Warning";
                    break;
                case ManagementPackAlertSeverity.Information:
                    if (lang == 1) Severity = "情報";
                    else Severity = "Information";
                    break;
                case ManagementPackAlertSeverity.MatchMonitorHealth:
                    if (lang == 1) Severity = "ヘルス";
                    else Severity = "MatchMonitorHealth";
                    break;
                default:
                    if (lang == 1) Severity = "不明";
                    else Severity = "Unknown";
                    break;
            }

            // Uses the alert Guid in its default hyphenated form after the fixed prefix. The
            // opening and closing messages of one alert therefore carry the same key.
            opapostSettings.OpaDomkey = "99" + alert.Id;
            // The node is wrapped in quotes later, so a real name is escaped first. A null name
            // gets a fixed placeholder instead.
            if (null == alert.PrincipalName)
            {
                opapostSettings.OpaNode = "UnknownNode";
            }
            else
            {
                opapostSettings.OpaNode = escapeArgument(alert.PrincipalName);
            }
            string AlertWebConsoleUrl = getAlertWebConsoleUrl(alert);
            log.write(DateTime.Now + " SendAlert      : ******************************************************************** \r\n");
            log.write(DateTime.Now + " SendAlert      :           ***** Alert Info ***** \r\n");
            log.write(DateTime.Now + " SendAlert      :           Alert name           : " + alert.Name + "\r\n");
            log.write(DateTime.Now + " SendAlert      :           Alert timeRaised     : " + alert.TimeRaised.ToLocalTime() + "\r\n");
            log.write(DateTime.Now + " SendAlert      :           Alert severity       : " + alert.Severity + "\r\n");
            log.write(DateTime.Now + " SendAlert      :           Alert id             : " + alert.Id + "\r\n");
            log.write(DateTime.Now + " SendAlert      :           Alert description    : " + alert.Description + "\r\n");
            log.write(DateTime.Now + " SendAlert      :           Alert webconsole URL : " + AlertWebConsoleUrl + "\r\n");
            // Example: "Error" (5) plus a 40-character URL plus 3 gives 48. The text is cut to
            // 2000 characters, and appending " : " and the URL gives 2043. In general the result
            // is at most 2048 minus the label length.
            int suffixLength = Severity.Length + AlertWebConsoleUrl.Length + 3;
            if (null == alert.Description)
            {
                // This is the same quote escaping as the first step of escapeArgument. The name is
                // used only when the alert has no description.
                string alertName = Regex.Replace(alert.Name, "(\\\\*)\"", "$1$1\\\"");
                string alertNameSafetyString = truncate(Severity + " : " + alertName, 2048 - suffixLength);
                opapostSettings.OpaMsgtext = alertNameSafetyString + " : " + AlertWebConsoleUrl;
            }
            else
            {
                string alertDescription = Regex.Replace(alert.Description, "(\\\\*)\"", "$1$1\\\"");
                string alertDescriptionSafetyString = truncate(Severity + " : " + alertDescription, 2048 - suffixLength);
                opapostSettings.OpaMsgtext = alertDescriptionSafetyString + " : " + AlertWebConsoleUrl;
            }
            // Fields are positional and each is quoted and followed by a space. The flag field
            // goes between this head and sendMessageTail.
            sendMessage.Append("\"" + opapostSettings.OpaDatatype + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaNode + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaCategory + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaMsgtext + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaOstype + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaAttribute + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaFilflg + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaReplyid + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaDomnum + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaDomtype + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaSubmsgnum + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaMsgcolor + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaBackcolor + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaVoicenum + "\" ");
            sendMessage.Append("\"" + opapostSettings.OpaBlocknum + "\" ");

            sendMessageTail.Append("\"" + opapostSettings.OpaHappentime + "\" ");
            sendMessageTail.Append("\"" + opapostSettings.OpaDomkey + "\" ");
            sendMessageTail.Append("\"" + opapostSettings.OpaHostflg + "\" ");
            // The raised time goes in local 14-digit form, and the last field is fixed.
            sendMessageTail.Append("\"" + TimeFormConverter(alert.TimeRaised) + "\" ");
            sendMessageTail.Append("\"0.0.0.0\"");
            string idString = alert.Id.ToString();
            string nameString = alert.Name;
            // True only if an earlier opening send for this id succeeded and was recorded.
            bool checkResult = idData.check(idString);
            log.write(DateTime.Now + " SendAlert      :           Id check : " + checkResult + "\r\n");
            log.write(DateTime.Now + " SendAlert      :           ***** Send Alert Info ***** \r\n");
            // New with no record sends the opening flag. A New alert already recorded falls
            // through to return false and is acknowledged without sending.
            if (alert.ResolutionState == ResolutionStateNew)
            {
                if (! checkResult )
                {
                    arguments.Append(sendMessage.ToString());
                    arguments.Append("\"0x0000\" ");
                    arguments.Append(sendMessageTail.ToString());
                    bool resultOpapost = commandOpapost(opapostSettings.OpaPath, arguments.ToString());
                    // The id is recorded only after the process started. On failure the alert
                    // stays unrecorded and unacknowledged, so the next poll retries it as an
                    // opening.
                    if (! resultOpapost) idData.write(idString, nameString, TimeFormConverter(alert.TimeRaised));
                    log.write(DateTime.Now + " SendAlert      :           SendAlert Error : " + resultOpapost + "\r\n");
                    return resultOpapost;
                }
            }
            else if (alert.ResolutionState == ResolutionStateClosed)
            {
                if (checkResult)
                {
                    arguments.Append(sendMessage.ToString());
                    arguments.Append("\"0x8100\" ");
                    arguments.Append(sendMessageTail.ToString());
                    bool resultOpapost = commandOpapost(opapostSettings.OpaPath, arguments.ToString());
                    // The record is cleared once the closing command started, so a repeat of this
                    // Closed alert sends nothing.
                    if (! resultOpapost) idData.remove(idString);
                    log.write(DateTime.Now + " SendAlert      :           SendAlert Error : " + resultOpapost + "\r\n");
                    return resultOpapost;
                }
                else
                {
                    // The alert was closed before any opening was recorded. The opening flag is
                    // sent, then the closing flag, and the id is never stored.
                    arguments.Append(sendMessage.ToString());
                    arguments.Append("\"0x0000\" ");
                    arguments.Append(sendMessageTail.ToString());
                    bool resultOpapost = commandOpapost(opapostSettings.OpaPath, arguments.ToString());
                    log.write(DateTime.Now + " SendAlert      :           SendAlert Error : " + resultOpapost + "\r\n");
                    log.write(DateTime.Now + " SendAlert      :           ********** \r\n");
                    // Waits 500 ms so the closing command starts after the opening one.
                    System.Threading.Thread.Sleep(500);
                    arguments = new StringBuilder();
                    arguments.Append(sendMessage.ToString());
                    arguments.Append("\"0x8100\" ");
                    arguments.Append(sendMessageTail.ToString());
                    // With |=, a failure of either start returns true. The alert is then retried,
                    // and both messages are sent again.
                    resultOpapost |= commandOpapost(opapostSettings.OpaPath, arguments.ToString());
                    log.write(DateTime.Now + " SendAlert      :           SendAlert Error : " + resultOpapost + "\r\n");
                    return resultOpapost;
                }
            }
            else if (alert.ResolutionState != ResolutionStateNew && alert.ResolutionState != ResolutionStateClosed)
            {
                if (! checkResult)
                {
                    arguments.Append(sendMessage.ToString());
                    arguments.Append("\"0x0000\" ");
                    arguments.Append(sendMessageTail.ToString());
                    bool resultOpapost = commandOpapost(opapostSettings.OpaPath, arguments.ToString());
                    if (! resultOpapost) idData.write(idString, nameString, TimeFormConverter(alert.TimeRaised));
                    log.write(DateTime.Now + " SendAlert      :           SendAlert Error : " + resultOpapost + "\r\n");
                    return resultOpapost;
                }
            }
            // Reached when no message was needed. Returning false lets the alert be acknowledged.
            return false;
        }

        /// <summary>
        /// Returns false as soon as the process starts. It does not wait for the process or check
        /// its exit code, and Dispose only releases the handle. A start failure writes event 10 and
        /// returns true.
        /// </summary>
        private bool commandOpapost(string path, string argument)
        {
            bool result = false;
            try
            {
                ProcessStartInfo sendMessageProcessInfo = new ProcessStartInfo(path, argument);
                sendMessageProcessInfo.CreateNoWindow = true;
                sendMessageProcessInfo.UseShellExecute = false;
                sendMessageProcessInfo.RedirectStandardInput = false;
                sendMessageProcessInfo.RedirectStandardOutput = false;
                Process p = Process.Start(sendMessageProcessInfo);
                p.Dispose();
            }
            catch (Exception e)
            {
                log.write(DateTime.Now + " SendAlert      : !! ERROR !! Cannnot send alert \r\n");
                elog.error("OpsMgrアラートの通知中にエラーが発生しました。エラーの詳細は以下のとおりです。\r\n\r\n" + e.Message, 10);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Doubles the backslashes before each quote and escapes the quote, so a\"b becomes a\\\"b.
        /// It then doubles a trailing run of backslashes, so C:\ becomes C:\\ and the closing quote
        /// added later is not escaped.
        /// </summary>
        private static string escapeArgument(string value)
        {
            string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            return Regex.Replace(escaped, "(\\\\+)\\z", "$1$1");
        }

        private string TimeFormConverter(DateTime timeRaised)
        {
            // Gives 14 digits on a 24-hour clock in local time, with no separators.
            return timeRaised.ToLocalTime().ToString("yyyyMMddHHmmss");
        }

        private string getAlertWebConsoleUrl(MonitoringAlert alert)
        {
            string alertWebConsoleUrl;
            if ((null == webConsoleUrl) || (webConsoleUrl.Length <= 0))
            {
                alertWebConsoleUrl = "URL not found";
            }
            else
            {
                // The address fills {0} and is followed by the Guid in its 36-character hyphenated
                // form.
                alertWebConsoleUrl = String.Format("{0}?DisplayMode=Pivot&AlertID=" + alert.Id.ToString("D"), webConsoleUrl);
            }
            return alertWebConsoleUrl;
        }

        /// <summary>
        /// Counts UTF-16 characters. Remove keeps the first maxLength characters, or none when
        /// maxLength is negative, which happens when the URL is longer than 2045 characters. Each
        /// cut writes info event 2.
        /// </summary>
        private string truncate(string message, int maxLength)
        {
            if (message.Length > maxLength)
            {
                message = message.Remove(Math.Max(maxLength, 0));
                elog.info("アラートのメッセージが2048バイトを超えています。", 2);
                return message;
            }
            else
            {
                return message;
            }
        }
    }
}
