/*
 * Runs as a Windows service that watches the local Security and Application event logs and posts a
 * text message to a Slack webhook for successful logons (4624), failed logons (4625) and SQL
 * failed logins (18456). OnStart subscribes one handler to each log, and both handlers route the
 * entry into SendMessageToSlack with a heading. That method re-reads the webhook URL and the two
 * user lists from files beside the executable on every call. It then picks the user and address
 * out of the entry and drops successful logons for ignored users or local addresses. Finally, it
 * posts the escaped JSON payload.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.ServiceProcess;

namespace LogonSlack
{
    public class LogonSlackService : ServiceBase
    {
        private System.Timers.Timer timer;
        private HttpClient httpClient;

        private EventLog appEventLog;
        private bool stopService;

        /// <summary>
        /// Index of the last Security entry that produced a message; set only after a 4624 or 4625
        /// match and compared in EventLog_EntryWritten to drop a repeat of that entry.
        /// </summary>
        int lastEntryIndex = 0;
        string webHookFilename = "WebHook.txt";

        string ignoreUserListFilename = "IgnoreUserList.txt";

        string notifyUserListFilename = "NotifyUserList.txt";

        DateTime lastEventTime = new DateTime(2000, 1, 1);

        EventLog eventLog = null;

        /// <summary>
        /// Replaced by the full text of WebHook.txt on each send when that file exists, used
        /// without trimming; if the file is absent, the last value read is kept.
        /// </summary>
        string slackWebhookUrl = "https://hooks.slack.com/services/YOUR_WEBHOOK_PATH";

        /// <summary>
        /// Both lists hold the lowercased lines of their files and are rebuilt on every send, so
        /// the files can be edited while the service runs.
        /// </summary>
        System.Collections.Generic.List<string> ignoreList = new System.Collections.Generic.List<string>();
        System.Collections.Generic.List<string> notifyList = new System.Collections.Generic.List<string>();

        private System.ComponentModel.IContainer components = null;

        public LogonSlackService()
        {
            // Sets ServiceName before the HTTP client is created.
            InitializeComponent();
            httpClient = new HttpClient();
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added by the later replacements are not
        /// doubled again; for example a"b becomes a\"b, and null becomes an empty string.
        /// </summary>
        private static string JsonEscape(string value)
        {
            if (value == null)
                return string.Empty;
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        // Synchronized: the Security and Application handlers run on separate threads and share
        // the lists and the URL.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void SendMessageToSlack(EventLogEntry el, string EventMsg)
        {
            // Each path is the assembly location with the executable's file name swapped for the
            // config file name, so C:\svc\LogonSlack.exe becomes C:\svc\WebHook.txt.
            var webHookFile = System.Reflection.Assembly.GetCallingAssembly().Location.Replace("LogonSlack.exe", webHookFilename);
            var ignoreFile = System.Reflection.Assembly.GetCallingAssembly().Location.Replace("LogonSlack.exe", ignoreUserListFilename);
            var notifyFile = System.Reflection.Assembly.GetCallingAssembly().Location.Replace("LogonSlack.exe", notifyUserListFilename);

            // Missing list files leave the lists empty, which turns off the user filtering for
            // successful logons.
            ignoreList.Clear();
            notifyList.Clear();
            if (System.IO.File.Exists(webHookFile))
                slackWebhookUrl = System.IO.File.ReadAllText(webHookFile);

            if (System.IO.File.Exists(ignoreFile))
            {
                string[] lines = System.IO.File.ReadAllLines(ignoreFile);

                foreach (string line in lines)
                {
                    ignoreList.Add(line.ToLower());
                }
            }

            if (System.IO.File.Exists(notifyFile))
            {
                string[] lines = System.IO.File.ReadAllLines(notifyFile);

                foreach (string line in lines)
                {
                    notifyList.Add(line.ToLower());
                }
            }

            string slackMessage = EventMsg;
            string targetuser = el.UserName;
            string ip_address = el.Source;

            // Slot 5 of the replacement strings holds the target user when the entry has more than
            // five strings; otherwise UserName is used. The address slot depends on the event: 18
            // for 4624, 19 for 4625, 2 for 18456, and for any other ID Source is kept.
            if (el.ReplacementStrings.Length > 5)
                targetuser = el.ReplacementStrings[5]; // this changes depending on the event logged
            switch (el.EventID)
            {
                case 4624:
                    if (el.ReplacementStrings.Length > 18)
                        ip_address = el.ReplacementStrings[18]; // this changes depending on the event logged
                    break;
                case 4625:
                    if (el.ReplacementStrings.Length > 19)
                        ip_address = el.ReplacementStrings[19]; // this changes depending on the event logged
                    break;
                case 18456: // SQL FAILED LOGIN
                    if (el.ReplacementStrings.Length > 2)
                        ip_address = el.ReplacementStrings[2]; // this changes depending on the event logged
                    break;
            }

            /* ignore successful logons from these addresses */
            if (el.EventID == 4624)
            {
                if (notifyList.Count > 0 && notifyList.IndexOf(targetuser.ToLower()) > -1)
                {
                    if (ignoreList.IndexOf(targetuser.ToLower()) > -1)
                        return;
                    if ((ip_address == "-" || ip_address == "127.0.0.1" || (ip_address.Trim() == "-" || ip_address.Trim() == "127.0.0.1")) || (ip_address.Trim() == "::1"))
                        return;
                }
                else
                {
                    if (ignoreList.IndexOf(targetuser.ToLower()) > -1)
                        return;
                    if ((ip_address == "-" || ip_address == "127.0.0.1" || (ip_address.Trim() == "-" || ip_address.Trim() == "127.0.0.1")) || (ip_address.Trim() == "::1"))
                        return;
                }
            }

            // Each field goes on its own line after a blank line under the heading; the escaping
            // below turns every newline into the two characters \n inside the JSON string.
            slackMessage += string.Format("\n\nDate and Time: {0}", el.TimeGenerated);
            slackMessage += "\nComputer Name: " + el.MachineName;
            slackMessage += "\nTarget Username: " + targetuser;
            slackMessage += "\nIPv4 Address: " + ip_address;

            using (var client = new System.Net.WebClient())
            {
                try
                {
                    client.Headers.Add("Content-Type", "application/json");
                    var payload = "{\"text\":\"" + JsonEscape(slackMessage) + "\"}";
                    var data = System.Text.Encoding.UTF8.GetBytes(payload);
                    // Only WebException is caught and logged; other exception types leave this
                    // method and reach the event handler that called it.
                    client.UploadData(slackWebhookUrl, "POST", data);
                }
                catch (System.Net.WebException ex)
                {
                    WriteLog("Error sending Slack message: " + ex.Message);
                }
            }
        }

        protected override void OnStart(string[] args)
        {
            // The stamp of the last handled entry; an early date until one is handled.
            lastEventTime = new System.DateTime(2000, 1, 1);

            timer = new System.Timers.Timer(10000); // 10 seconds interval
            timer.Elapsed += Timer_Elapsed;

            // EnableRaisingEvents must be true or EntryWritten never fires; the third argument
            // names the source System on the local machine ".".
            eventLog = new EventLog("Security", ".", "System");
            eventLog.EntryWritten += new EntryWrittenEventHandler(EventLog_EntryWritten);
            eventLog.EnableRaisingEvents = true;

            appEventLog = new EventLog("Application", ".", "System");
            appEventLog.EntryWritten += new EntryWrittenEventHandler(AppEventLog_EntryWritten);
            appEventLog.EnableRaisingEvents = true;

            stopService = false;

            timer.Start();

            WriteLog("Service started.");
        }

        /// <summary>
        /// Reacts only to EventID 18456 and, unlike the Security handler, keeps no entry index, so
        /// each matching entry is sent.
        /// </summary>
        private void AppEventLog_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            switch (e.Entry.EventID)
            {
                case 18456: // SQL FAILED LOGIN
                    SendMessageToSlack(e.Entry, "SQL FAILED LOGIN");
                    lastEventTime = e.Entry.TimeGenerated;
                    break;
            }
        }

        /// <summary>
        /// This handler matches on InstanceId, whereas the Application handler matches on EventID.
        /// </summary>
        private void EventLog_EntryWritten(object sender, System.Diagnostics.EntryWrittenEventArgs e)
        {
            // An entry whose index in the Security log equals the last handled one is dropped;
            // other entries pass even when they share its timestamp.
            if (lastEntryIndex != e.Entry.Index)
            {
                switch (e.Entry.InstanceId)
                {
                    case (4624):
                        SendMessageToSlack(e.Entry, "SUCCESSFUL LOGON");
                        lastEventTime = e.Entry.TimeGenerated;
                        lastEntryIndex = e.Entry.Index;
                        break;
                    case (4625):
                        SendMessageToSlack(e.Entry, "FAILED LOGON");
                        lastEventTime = e.Entry.TimeGenerated;
                        lastEntryIndex = e.Entry.Index;
                        break;
                }
            }
        }

        protected override void OnStop()
        {
            stopService = true;
            WriteLog("Service stopped.");
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
        }

        private async void SendSlackMessage(string message)
        {
            try
            {
                string payload = "{ \"text\": \"" + JsonEscape(message) + "\" }";
                var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync(slackWebhookUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    WriteLog("Slack message sent successfully.");
                }
                else
                {
                    WriteLog($"Failed to send Slack message. Status code: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                WriteLog("Error sending Slack message: " + ex.Message);
            }
        }

        private void WriteLog(string message)
        {
            // Writes through the static EventLog.WriteEntry under the source name WindowsService1,
            // which differs from ServiceName.
            EventLog.WriteEntry("WindowsService1", message, EventLogEntryType.Information);
        }

        protected override void Dispose(bool disposing)
        {
            // components is never assigned in the shown code, so in practice only base.Dispose
            // runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service control manager addresses the service by this ServiceName, so it has to
        /// match the name the service was installed under.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Service1";
        }
    }
}
