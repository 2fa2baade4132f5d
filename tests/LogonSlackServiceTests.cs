/*
 * Runs one LogonSlackService in-process and checks what it posts to a local webhook for entries
 * written into an event log. The static constructor does the setup in order. It points Mono's
 * event log at a fresh temp folder, takes a free loopback port, starts the listener thread, writes
 * that URL beside the service's exe, registers the two sources, and then starts the service. Serve
 * pushes each post's path and JSON "text" into Posts. Each test writes entries and takes results
 * from Posts through NextPost, so every test shares the one service, listener and queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace LogonSlack.Tests
{
    // One class, so one service listens: it is started once, as the Service Control Manager
    // starts it, on a file-backed event log of its own, and posts to this class's listener.
    public class LogonSlackServiceTests
    {
        static readonly string ExeFolder = Path.GetDirectoryName(typeof(LogonSlackService).Assembly.Location);
        static readonly HttpListener Listener = new HttpListener();
        static readonly LogonSlackService Service;
        static readonly string Url;
        /// <summary>
        /// A random folder name gives every run an empty file-backed log.
        /// </summary>
        static readonly string LogFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        static readonly BlockingCollection<(string Path, string Text)> Posts = new BlockingCollection<(string Path, string Text)>();

        static LogonSlackServiceTests()
        {
            // This must be set before any EventLog call. The "local:" prefix makes Mono keep each
            // log as numbered files under LogFolder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + LogFolder);
            // Binding port 0 lets the OS pick a free port. The probe is stopped so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Listener.Prefixes.Add(Url);
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            File.WriteAllText(Beside("WebHook.txt"), Url);
            // Deleting both lists means no leftover from an earlier run changes which users the
            // service posts.
            File.Delete(Beside("IgnoreUserList.txt"));
            File.Delete(Beside("NotifyUserList.txt"));
            EventLog.CreateEventSource("Microsoft-Windows-Security-Auditing", "Security");
            EventLog.CreateEventSource("MSSQLSERVER", "Application");
            Service = new LogonSlackService();
            // OnStart is protected on ServiceBase, so Call invokes it by reflection with an empty
            // argument array.
            Call("OnStart", new object[] { new string[0] });
        }

        static string Beside(string file) => Path.Combine(ExeFolder, file);

        static void Call(string method, object[] args) =>
            typeof(ServiceBase).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(Service, args);

        // Replacement strings as Windows lays out a logon entry: the user at 5, the address at 18 (4624) or 19 (4625).
        static void WriteLogon(long id, string user, string address)
        {
            // A 4624 entry gets 20 strings and a 4625 entry gets 21, all "-". For 4625 the address
            // goes at index 19.
            var strings = Enumerable.Repeat("-", id == 4624 ? 20 : 21).ToArray();
            strings[5] = user;
            strings[id == 4624 ? 18 : 19] = address;
            Write("Microsoft-Windows-Security-Auditing", id, strings);
        }

        static void Write(string source, long id, params string[] strings) =>
            EventLog.WriteEvent(source, new EventInstance(id, 0), strings);

        static (string Path, string Text) NextPost()
        {
            // Blocks for up to 15 seconds. A timeout fails the test with the message instead of
            // hanging.
            Assert.True(Posts.TryTake(out var post, TimeSpan.FromSeconds(15)), "nothing was posted within 15 s");
            return post;
        }

        // Answers every post on a thread of its own, as Slack's webhook server does.
        static void Serve()
        {
            while (true)
            {
                var context = Listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = reader.ReadToEnd();
                // The response is closed before parsing, so the poster gets its reply without
                // waiting on deserialization.
                context.Response.Close();
                var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                // Keeping AbsolutePath lets a test see which URL was used, for example "/changed".
                Posts.Add((context.Request.Url.AbsolutePath, (string)json["text"]));
            }
        }

        /// <summary>
        /// Scans every Application entry for one whose source and message both match exactly.
        /// </summary>
        static bool ApplicationLogHas(string message) =>
            new EventLog("Application").Entries.Cast<EventLogEntry>().Any(e => e.Source == "WindowsService1" && e.Message == message);

        [Fact]
        public void StartAndStopAreLogged()
        {
            Assert.True(ApplicationLogHas("Service started."));
            Call("OnStop", new object[0]);
            Assert.True(ApplicationLogHas("Service stopped."));
        }

        [Fact]
        public void SuccessfulLogonIsPosted()
        {
            WriteLogon(4624, "alice", "192.0.2.5");
            var text = NextPost().Text;
            Assert.StartsWith("SUCCESSFUL LOGON\n\nDate and Time: ", text);
            Assert.Contains("\nComputer Name: " + Environment.MachineName, text);
            Assert.EndsWith("\nTarget Username: alice\nIPv4 Address: 192.0.2.5", text);

            // Windows stamps entries to the second, Mono's file log to the millisecond: a copy of
            // alice's entry under the next number is another logon with the same stamp.
            var security = Path.Combine(LogFolder, "Security");
            // Entry files are named by number, so the highest number is the newest file, which
            // holds alice's entry.
            var last = Directory.GetFiles(security, "*.log").Max(f => int.Parse(Path.GetFileNameWithoutExtension(f)));
            var copy = Path.GetTempFileName();
            File.WriteAllText(copy, File.ReadAllText(Path.Combine(security, last + ".log")).Replace("alice", "amy"));
            // The copy is written under a temp name first, so it appears under the next number
            // only when complete.
            File.Move(copy, Path.Combine(security, (last + 1) + ".log"));
            Assert.Contains("Target Username: amy", NextPost().Text);
        }

        [Fact]
        public void FailedLogonIsPosted()
        {
            WriteLogon(4625, "bob", "192.0.2.6");
            var text = NextPost().Text;
            Assert.StartsWith("FAILED LOGON\n", text);
            Assert.EndsWith("\nTarget Username: bob\nIPv4 Address: 192.0.2.6", text);
        }

        [Fact]
        public void SqlFailedLoginIsPosted()
        {
            Write("MSSQLSERVER", 18456, "sa", "Reason: Password did not match.", "[CLIENT: 192.0.2.7]");
            var text = NextPost().Text;
            Assert.StartsWith("SQL FAILED LOGIN\n", text);
            Assert.EndsWith("\nIPv4 Address: [CLIENT: 192.0.2.7]", text);
        }

        [Fact]
        public void FilesBesideTheExeAreRereadOnEveryEvent()
        {
            try
            {
                // The test expects no post for carol, listed in upper case, or for dave at the
                // three local addresses. That makes erin's the next post.
                File.WriteAllText(Beside("IgnoreUserList.txt"), "CAROL\n");
                WriteLogon(4624, "carol", "192.0.2.8");
                foreach (var local in new[] { "-", "127.0.0.1", "::1" })
                    WriteLogon(4624, "dave", local);
                WriteLogon(4624, "erin", "192.0.2.9");
                Assert.Contains("Target Username: erin", NextPost().Text);

                // Adding "changed" to the URL still matches the listener's prefix, and the post
                // arrives with path /changed.
                File.WriteAllText(Beside("WebHook.txt"), Url + "changed");
                WriteLogon(4625, "frank", "192.0.2.10");
                Assert.Equal("/changed", NextPost().Path);
            }
            finally
            {
                // Restoring the root URL keeps later tests posting where they expect.
                File.WriteAllText(Beside("WebHook.txt"), Url);
                File.Delete(Beside("IgnoreUserList.txt"));
            }
        }

        [Fact]
        public void IgnoredUserStillGetsFailedLogonsInValidJson()
        {
            try
            {
                // A listed name containing a quote. The test expects the failed logon to be posted
                // anyway, and the quote must be escaped for Serve's deserializer to read the body.
                File.WriteAllText(Beside("IgnoreUserList.txt"), "o\"hara\n");
                WriteLogon(4625, "o\"hara", "192.0.2.11");
                Assert.Contains("\nTarget Username: o\"hara\n", NextPost().Text);
            }
            finally
            {
                File.Delete(Beside("IgnoreUserList.txt"));
            }
        }
    }
}
