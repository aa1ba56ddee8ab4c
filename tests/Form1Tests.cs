/*
 * Drives a real Form1 on its own STA thread, as the program does, and clicks its Tools menu by
 * item text. MessageBoxes are answered from a timer on that thread, with their text recorded in a
 * static list. Proxy requests are sent over TCP while the form's messages are pumped, because the
 * proxy logs into the form. Tests run one at a time because they share the static dialog state,
 * the proxy port, the settings file and PATH.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Redirect.Tests
{
    public class Form1Tests
    {
        /// <summary>
        /// Every log entry ends in Environment.NewLine, so expected texts are built with it.
        /// </summary>
        private static readonly string NL = Environment.NewLine;
        // Where the wininet stand-in keeps the system proxy settings
        private static readonly string Settings = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".wininet-proxy-settings");
        /// <summary>
        /// This list is static because the timer handler in Answering records into it. The
        /// constructor runs before each test and clears it.
        /// </summary>
        private static readonly List<string> Dialogs = new List<string>();
        /// <summary>
        /// This is the reply given to every box. Run resets it to Yes before it closes the form
        /// itself.
        /// </summary>
        private static DialogResult answer;

        public Form1Tests() { Dialogs.Clear(); answer = DialogResult.Yes; }

        [Fact]
        public void ProxyServesLocalCopiesAndIsTheSystemProxyWhileTheWindowIsOpen()
        {
            // The folder is "Games" with a capital G, so the lower-case request further on reaches
            // the file only through the case-insensitive lookup.
            string games = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "htdocs", "test.example", "Games");
            Directory.CreateDirectory(games);
            File.WriteAllText(Path.Combine(games, "Game.swf"), "game bytes");
            Run(form =>
            {
                // The first line is 3, that is DIRECT|PROXY. The last line is empty because no
                // auto-config URL is passed.
                Assert.Equal(new[] { "3", "127.0.0.1:" + ProxyController.Port, "<-loopback>", "" }, File.ReadAllLines(Settings));
                // The ?v=1 query is not part of LocalPath, so the lookup ignores it while the log
                // keeps the full URL.
                string found = Fetch("http://test.example/Games/Game.swf?v=1");
                Assert.StartsWith("HTTP/1.1 200 OK", found);
                Assert.EndsWith("\r\n\r\ngame bytes", found);
                Assert.StartsWith("HTTP/1.1 404 Not Found", Fetch("http://test.example/Games/Missing.swf"));
                Assert.EndsWith("\r\n\r\ngame bytes", Fetch("http://test.example/games/GAME.swf"));
                string log = Log(form);
                // The first log line is skipped. The entries after it must come in request order,
                // with PATHCHECK logged before its 200 OK.
                Assert.Equal("(200 OK) http://test.example/Games/Game.swf?v=1" + NL +
                             "(404 Not Found) http://test.example/Games/Missing.swf" + NL +
                             "PATHCHECK: http://test.example/games/GAME.swf was found as test.example/Games/Game.swf" + NL +
                             "(200 OK) http://test.example/games/GAME.swf" + NL, log.Substring(log.IndexOf(NL) + NL.Length));
            });
            // Once the window has closed, the flags are 9, DIRECT|AUTO_DETECT, as Stop writes
            // them.
            Assert.Equal("9", File.ReadLines(Settings).First());
        }

        [Fact]
        public void StartShowsTheProxyErrorWhenThePortIsTaken()
        {
            // Holding the port makes the proxy's listener fail to start, so starting the proxy
            // throws.
            var listener = new TcpListener(IPAddress.Loopback, ProxyController.Port);
            listener.Start();
            try
            {
                Run(form =>
                {
                    Assert.StartsWith("Error with proxy: ", Log(form));
                    Assert.StartsWith("Error with proxy: ", Dialogs.Single());
                });
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void ToolsCopyAndClearWhatWasLogged()
        {
            Run(form =>
            {
                form.AddText("(200 OK) http://a.example/x");
                form.AddText("(404 Not Found) http://a.example/missing");
                form.AddText("PATHCHECK: http://a.example/X was found as a.example/x");
                // Copy all URLs is expected to drop the "(status) " and "PATHCHECK: " prefixes and
                // keep the rest of each line.
                Click(form, "Copy all text");
                Assert.Equal(Log(form), Clipboard.GetText());
                Click(form, "Copy all URLs");
                Assert.Equal("http://a.example/x" + NL + "http://a.example/missing" + NL + "http://a.example/X was found as a.example/x" + NL, Clipboard.GetText());
                Click(form, "Copy all 404 Not Found URLs");
                Assert.Equal("http://a.example/missing" + NL, Clipboard.GetText());
                Click(form, "Copy all PATHCHECK warnings");
                Assert.Equal("http://a.example/X was found as a.example/x" + NL, Clipboard.GetText());
                Click(form, "Clear all text");
                Assert.Equal("", Log(form));
                Click(form, "Copy all URLs");
                Assert.Equal("", Clipboard.GetText());
                // Each tool confirms with one dialog that gives its count, including zero after
                // the log is cleared.
                Assert.Equal(new[] { "Copied all text", "Copied 3 URLs", "Copied 1 404 Not Found URLs", "Copied 1 PATHCHECK warnings", "Copied 0 URLs" }, Dialogs);
                // A proxy thread logs while the UI thread is busy; a Tools click must not wait for that thread
                var proxyThread = new Thread(() => form.AddText("(200 OK) http://a.example/y"));
                proxyThread.Start();
                // The sleep blocks the UI thread, so the proxy thread's AddText is still pending
                // when the click runs.
                Thread.Sleep(200);
                Click(form, "Copy all text");
                while (proxyThread.IsAlive) Application.DoEvents();
                // The log was cleared earlier, so only the y line shows that the pending AddText
                // landed once messages were pumped.
                Assert.Equal("(200 OK) http://a.example/y" + NL, Log(form));
            });
        }

        [Fact]
        public void ClearCacheRunsRundll32OrSaysItCouldNot()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // This is the stubs folder four levels above the test output, put first on PATH so the
            // first click is expected to succeed.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
            try
            {
                Run(form =>
                {
                    Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
                    Click(form, "Clear WinINet cache");
                    // A PATH that names no real folder must make the second click report failure.
                    Environment.SetEnvironmentVariable("PATH", "/nonexistent");
                    Click(form, "Clear WinINet cache");
                    Assert.Equal(new[] { "Cleared WinINet cache", "Could not clear WinINet cache" }, Dialogs);
                });
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void AlwaysOnTopTogglesAndClosingAsksFirst()
        {
            Run(form =>
            {
                Click(form, "Always on top");
                Assert.True(form.TopMost);
                Click(form, "Always on top");
                Assert.False(form.TopMost);
                // Answering No must cancel the close. Run answers Yes again before its own Close.
                answer = DialogResult.No;
                form.Close();
                Assert.False(form.IsDisposed);
                Assert.StartsWith("Are you sure you want to close", Dialogs.Single());
            });
        }

        [Fact]
        public void CloseArgumentClosesTheRunningWindowWithoutAsking()
        {
            Form1 shown = null;
            // Here Run does not close the form, so the Join in Run only returns if Main("/close"),
            // running on another task, closes the window with no dialog.
            Run(form => { shown = form; Task.Run(() => Program.Main(new[] { "/close" })); }, false);
            Assert.True(shown.IsDisposed);
            Assert.Empty(Dialogs);
        }

        [Fact]
        public void ClearArgumentTurnsTheSystemProxyOffOrSaysItCouldNot()
        {
            // The file is written as a running proxy leaves it, with flags 3.
            File.WriteAllText(Settings, "3\n127.0.0.1:" + ProxyController.Port + "\n<-loopback>\n\n");
            Program.Main(new[] { "/clear" });
            Assert.Equal(new[] { "9", "", "<-loopback>", "" }, File.ReadAllLines(Settings));
            File.Delete(Settings);
            // A folder in place of the settings file is expected to make the clearing fail with a
            // nonzero error code.
            Directory.CreateDirectory(Settings);
            // Main shows its error in a MessageBox, which would block without the timer to answer
            // it.
            try { Answering(() => Program.Main(new[] { "/reset" })); }
            finally { Directory.Delete(Settings); }
            Assert.StartsWith("Could not clear system proxy settings. You will need to change settings manually. Error code: ", Dialogs.Single());
            Assert.NotEqual("0", Dialogs.Single().Split(' ').Last());
        }

        /// <summary>
        /// Runs a Form1 on a UI thread of its own, as Program.Main does, and the test once the form is
        /// shown; then closes it, answering Yes, unless close is false.
        /// </summary>
        private static void Run(Action<Form1> test, bool close = true)
        {
            // An exception on the UI thread cannot fail the test by itself, so it is kept here and
            // rethrown after the join.
            Exception error = null;
            var thread = new Thread(() =>
            {
                var form = new Form1();
                form.Shown += (s, e) =>
                {
                    try { test(form); }
                    catch (Exception exception) { error = exception; }
                    answer = DialogResult.Yes;
                    if (close) form.Close();
                };
                // Answering wraps Application.Run so that its timer ticks on this form's message
                // loop.
                Answering(() => Application.Run(form));
            }) { IsBackground = true };
            // WinForms and the clipboard need an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The thread is a background thread, so a window that never closes fails this test
            // without keeping the process alive.
            Assert.True(thread.Join(TimeSpan.FromMinutes(1)), "The window is still open");
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>
        /// Does the action while a timer answers each MessageBox it shows, keeping the box's text in Dialogs.
        /// </summary>
        private static void Answering(Action action)
        {
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    // Boxes are found by their type name. The DialogResult None filter skips boxes
                    // that are already answered, so each box is recorded once.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.DialogResult == DialogResult.None).ToList())
                    {
                        // The box text is read from a private field by reflection, and setting
                        // DialogResult closes the box with the chosen answer.
                        Dialogs.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.DialogResult = answer;
                    }
                };
                timer.Start();
                action();
            }
        }

        private static void Click(Form1 form, string text)
        {
            // The Tools menu is taken to be the first item of the form's only MenuStrip.
            var tools = (ToolStripMenuItem)form.Controls.OfType<MenuStrip>().Single().Items[0];
            tools.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == text).PerformClick();
        }

        private static string Log(Form1 form) { return form.Controls.OfType<TextBox>().Single().Text; }

        /// <summary>
        /// Fetches the URL through the proxy, pumping the form's messages meanwhile: the proxy logs to the form.
        /// </summary>
        private static string Fetch(string url)
        {
            return Pump(() =>
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, ProxyController.Port);
                    // The request line carries the absolute URL, as a proxy receives it. ReadToEnd
                    // returns because the server closes the connection after replying.
                    byte[] request = Encoding.ASCII.GetBytes("GET " + url + " HTTP/1.1\r\nHost: " + new Uri(url).Host + "\r\n\r\n");
                    client.GetStream().Write(request, 0, request.Length);
                    return new StreamReader(client.GetStream()).ReadToEnd();
                }
            });
        }

        private static T Pump<T>(Func<T> work)
        {
            // The work runs on the pool while this thread pumps messages every 10 ms, so the form
            // can take the proxy's AddText calls while the fetch is waiting.
            Task<T> task = Task.Run(work);
            while (!task.Wait(10)) Application.DoEvents();
            return task.Result;
        }
    }
}
