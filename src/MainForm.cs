using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Redirect
{
    public class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wparam, IntPtr lparam);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern uint RegisterWindowMessage(string message);

        /// <summary>
        /// The mutex is created with initial ownership, so the first process already owns it.
        /// WaitOne(TimeSpan.Zero) in Main then succeeds only in that process, and a second launch
        /// exits without opening a window. It is a static field so it lives for the whole process,
        /// and ownership is held until the process ends.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "{D6F595AA-BB26-4DC6-1181-F214210859AE}");
        private const int HWND_BROADCAST = 0xffff;
        /// <summary>
        /// RegisterWindowMessage returns the same id in every process for the same string. This
        /// lets separate instances agree on the close message without a shared constant.
        /// </summary>
        public static uint WM_REDIRECTCLOSE = RegisterWindowMessage("WM_REDIRECTCLOSE");

        [STAThread]
        public static void Main(string[] args)
        {
            // Only the first argument is checked, case-insensitively. Any other argument, or no
            // argument at all, falls through to the single-instance launch.
            if (args.Length > 0 && args[0].ToLower() == "/close")
            {
                // HWND_BROADCAST sends the registered message to every top-level window.
                // Form1.WndProc in any running instance reacts to it by closing itself without the
                // confirmation prompt.
                PostMessage((IntPtr)HWND_BROADCAST, WM_REDIRECTCLOSE, IntPtr.Zero, IntPtr.Zero);
            }
            else if (args.Length > 0 && (args[0].ToLower() == "/clear" || args[0].ToLower() == "/reset"))
            {
                // http://stackoverflow.com/questions/1355685/how-to-programmatically-set-the-proxy-setting-of-internet-explorer
                int errorCode;
                // This turns the system proxy off with a bypass list of "<-loopback>". A nonzero
                // error code is reported to the user instead of being retried.
                bool res = ProxyMethods.SetProxySettings(false, null, "<-loopback>", null, true, out errorCode);
                if (!res)
                {
                    MessageBox.Show("Could not clear system proxy settings. You will need to change settings manually. Error code: " + errorCode, 
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
        }
    }

    public class Form1 : Form
    {
        private ProxyController controller;
        private TextBox textBox;
        private readonly Object _lock = new Object();
        private bool ignoreCloseMessage = false;
        private bool alwaysOnTop = false;
        private string version = "4.0";

        public Form1()
        {
            this.Text = "Flashpoint Redirector v" + version;
            this.Size = new Size(600, 400);
            this.WindowState = FormWindowState.Minimized;
            try // Running from a single exe output by Costura.Fody causes Icon to throw an exception, which is bad with strict JIT debugging
            { this.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
            catch { }

            // TextBox
            textBox = new TextBox();
            textBox.MaxLength = int.MaxValue;
            textBox.Multiline = true;
            textBox.ReadOnly = true;
            textBox.ScrollBars = ScrollBars.Both;
            textBox.Font = new Font(textBox.Font.FontFamily, 12);
            textBox.Dock = DockStyle.Fill;
            textBox.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(textBox);

            // Menu
            MenuStrip strip = new MenuStrip();
            var tools = new ToolStripMenuItem("Tools");
            tools.DropDownItems.Add(new ToolStripMenuItem("Copy all text", null, new EventHandler((object o, EventArgs e) => { CopyAllText(); })));
            tools.DropDownItems.Add(new ToolStripMenuItem("Copy all URLs", null, new EventHandler((object o, EventArgs e) => { CopyAllUrls(); })));
            tools.DropDownItems.Add(new ToolStripMenuItem("Copy all 404 Not Found URLs", null, new EventHandler((object o, EventArgs e) => { Copy404NotFoundUrls(); })));
            tools.DropDownItems.Add(new ToolStripMenuItem("Copy all PATHCHECK warnings", null, new EventHandler((object o, EventArgs e) => { CopyPathcheckWarnings(); })));
            tools.DropDownItems.Add(new ToolStripSeparator());
            tools.DropDownItems.Add(new ToolStripMenuItem("Clear all text", null, new EventHandler((object o, EventArgs e) => { ClearText(); })));
            tools.DropDownItems.Add(new ToolStripMenuItem("Clear WinINet cache", null, new EventHandler((object o, EventArgs e) => { ClearCache(); })));
            tools.DropDownItems.Add(new ToolStripSeparator());
            tools.DropDownItems.Add(new ToolStripMenuItem("Always on top", null, new EventHandler((object o, EventArgs e) => { AlwaysOnTop(o); })));
            strip.Items.Add(tools);
            this.Controls.Add(strip);
        }

        protected override void OnLoad(EventArgs e)
        {
            AddText("Flashpoint Redirector v" + version);
            string permError = "";
            // Check for write permission to registry
            try { Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true).Close(); }
            catch (SecurityException) { permError = "Could not write to registry. Make sure you have registry write permission."; }

            // The proxy is never started when the permission check failed, so controller stays
            // null.
            if (permError != "")
            {
                // Permissions error (if run as non-admin, etc.)
                ShowOnTop(); // Show window and move back, to get around strict JIT validation error of setting to normal directly
                string str = "Error with permissions: " + permError + Environment.NewLine + Environment.NewLine +
                             "Games may not work until the error is fixed. Close Flashpoint and open it again once the error is fixed.";
                textBox.Clear(); textBox.AppendText(str);
                MessageBox.Show(this, str, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                // Start proxy
                try
                {
                    controller = new ProxyController(this);
                    // Any failure while starting is shown in the log box and a dialog. The form
                    // stays open so the user can read it.
                    controller.StartProxy();
                }
                catch (Exception exception)
                {
                    ShowOnTop(); // Show window and move back, to get around strict JIT validation error of setting to normal directly
                    string err = "Error with proxy: " + exception.Message + Environment.NewLine + Environment.NewLine +
                                 "Games may not work until the error is fixed. Close Flashpoint and open it again once the error is fixed.";
                    textBox.Clear(); textBox.AppendText(err);
                    MessageBox.Show(this, err, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Program.WM_REDIRECTCLOSE)
            {
                // Set before Close so that OnFormClosing skips the "are you sure" prompt when
                // another instance asked this one to close.
                ignoreCloseMessage = true;
                this.Close();
            }
            else
            { base.WndProc(ref m); }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user-initiated closes are confirmed. Windows shutdown, task manager and the
            // broadcast close still stop the proxy without asking.
            if (e.CloseReason == CloseReason.UserClosing && !ignoreCloseMessage)
            {
                if (MessageBox.Show("Are you sure you want to close Flashpoint Redirector?" + Environment.NewLine + Environment.NewLine + "Games may not work if Flashpoint Redirector is closed.", 
                    "Flashpoint Redirector", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                { e.Cancel = true; return; }
            }
            // controller is null when the registry check failed or the proxy constructor threw, so
            // there is nothing to stop.
            if (controller != null)
            {
                try
                { controller.Stop(); }
                catch (Exception exception)
                {
                    ShowOnTop(); // Show window and move back, to get around strict JIT validation error of setting to normal directly
                    string str = "Error stopping proxy: " + Environment.NewLine + exception.Message;
                    MessageBox.Show(this, str, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void CopyAllText()
        {
            // _lock serialises log edits with AddText, which can be called from proxy threads.
            // Invoke runs the body on the UI thread, so the lock is held until that finishes.
            // Calling these from the UI thread itself is fine because Invoke runs inline there.
            lock (_lock)
            { Invoke((MethodInvoker)(() => {
                // Clipboard.SetText throws on an empty string, so an empty log clears the
                // clipboard instead.
                if (!String.IsNullOrEmpty(textBox.Text)) { Clipboard.SetText(textBox.Text); }
                else { Clipboard.Clear(); }
            })); }
            MessageBox.Show(this, "Copied all text");
        }

        private void CopyAllUrls()
        {
            int amount = 0;
            lock (_lock)
            { Invoke((MethodInvoker)(() => {
                // Log lines are separated by Environment.NewLine as written by AddText. Blank
                // lines are dropped.
                String[] lines = textBox.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                String result = "";
                foreach (String line in lines)
                {
                    int index = line.ToLower().IndexOf("http://");
                    if (index != -1) { result += line.Substring(index) + Environment.NewLine; amount++; }
                }
                if (!String.IsNullOrEmpty(result)) { Clipboard.SetText(result); }
                else { Clipboard.Clear(); }
            })); }
            // amount is written inside the Invoke delegate, but Invoke blocks until the delegate
            // has run, so the count is final here.
            MessageBox.Show(this, "Copied " + amount + " URLs");
        }

        private void Copy404NotFoundUrls()
        {
            int amount = 0;
            lock (_lock)
            { Invoke((MethodInvoker)(() => {
                String[] lines = textBox.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                String result = "";
                foreach (String line in lines)
                {
                    // Only lines beginning with "(404" count, so a 404 mentioned mid-line is
                    // ignored.
                    if (line.ToLower().StartsWith("(404"))
                    {
                        int index = line.ToLower().IndexOf("http://");
                        if (index != -1) { result += line.Substring(index) + Environment.NewLine; amount++; }
                    }
                }
                if (!String.IsNullOrEmpty(result)) { Clipboard.SetText(result); }
                else { Clipboard.Clear(); }
            })); }
            MessageBox.Show(this, "Copied " + amount + " 404 Not Found URLs");
        }

        private void CopyPathcheckWarnings()
        {
            int amount = 0;
            lock (_lock)
            { Invoke((MethodInvoker)(() => {
                String[] lines = textBox.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                String result = "";
                foreach (String line in lines)
                {
                    // The prefix "pathcheck:" is 10 characters, so Substring(11) also drops the
                    // one character after the colon (usually a space). A matching line that is
                    // exactly "pathcheck:" throws here, because index 11 is past its end.
                    if (line.ToLower().StartsWith("pathcheck:")) { result += line.Substring(11) + Environment.NewLine; amount++; }
                }
                if (!String.IsNullOrEmpty(result)) { Clipboard.SetText(result); }
                else { Clipboard.Clear(); }
            })); }
            MessageBox.Show(this, "Copied " + amount + " PATHCHECK warnings");
        }

        private void ClearText()
        {
            lock (_lock)
            { Invoke((MethodInvoker)(() => textBox.Clear())); }
        }

        private void ClearCache()
        {
            Process process = null;
            try
            {
                /* http://stackoverflow.com/questions/4830396/how-can-i-clear-the-internet-cache-in-c-net-application
                 * RunDll32  com.microsoft  c  InetCpl.cpl  ,ClearMyTracksByProcess  /d 1 8
                 * 
                 ** used to delete all files
                 ;   255 FFh     All of the below combined.

                ** individual controls
                ;     1 1h     Delete temporary Internet files
                ;     2 2h     Reset File Types
                ;     4 4h     Reset all settings [in IE6, it may no longer be any different than "2 delete email" ]
                ;     8 8h     Delete cookies
                ;    16 10h    Delete history folder
                ;    32 20h    Delete password cache
                ;    64 40h    Delete form auto-fill
                ;   255 FFh    Delete files + Reset types + Reset settings + Delete cookies + Delete History + Delete passwords + Delete Form/search entries
                ;  4351 10FFh  Above + ActiveX Filtering Data
                ;
                ;  15     0Fh  Files/all + types/all + settings/all  
                ;  24     18h  History/folder + cookies
                ;  33     21h  Files/all + passwords/cache
                ;  48     30h  History/folder + Passwords/cache
                ;  25     19h  History/folder + cookies + files/all
                ;  34     22h  Passwords/cache + cookies
                ;  49     31h  Passwords/cache + History/folder + files/all
                ;  57     39h  Passwords/cache + History/folder + cookies + files/all
                ;  40     28h  cookies + passwords/cache
                ;  56     38h  Passwords/cache + History/folder + cookies
                ;  280    118h History/folder + additional data
                ;  288    120h additional data
                ;  296    128h History/folder + cookies + files/all + additional data
                ;  304    130h Passwords/cache + History/folder + files/all + additional data
                ;  312    138h Passwords/cache + History/folder + cookies + files/all + additional data
                 */
                try
                { process = Process.Start("rundll32.exe", "inetcpl.cpl,ClearMyTracksByProcess 8"); }
                catch
                {
                    MessageBox.Show(this, "Could not clear WinINet cache", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            finally { if (process != null) process.Dispose(); }
            MessageBox.Show(this, "Cleared WinINet cache");
        }

        private void AlwaysOnTop(object sender)
        {
            lock (_lock)
            { Invoke((MethodInvoker)(() => {
                // The sender is always the "Always on top" menu item, because only that handler
                // passes it in.
                ToolStripMenuItem mi = (ToolStripMenuItem)sender;
                mi.Checked = !mi.Checked;
                alwaysOnTop = mi.Checked;
                this.TopMost = mi.Checked;
            })); }
        }

        /// <summary>
        /// This can be called from any thread. Invoke marshals to the UI thread and blocks the
        /// caller until the text is appended, and the caret is then moved to the end so the log
        /// follows the newest line. The lock is taken on the UI thread, so a proxy thread never
        /// holds it while it waits for a Tools action that needs it.
        /// </summary>
        public void AddText(string text)
        {
            Invoke((MethodInvoker)(() => { lock (_lock) {
                textBox.AppendText(text + Environment.NewLine);
                textBox.SelectionStart = textBox.Text.Length;
            } }));
        }

        public void ShowOnTop()
        {
            // ShowOnTop takes no lock. It only touches window state, not the log text.
            Invoke((MethodInvoker)(() => {
                this.WindowState = FormWindowState.Normal;
                // Setting TopMost on and then off brings the window to the front without leaving
                // it pinned. It is left pinned only when "Always on top" is checked.
                this.TopMost = true;
                this.TopMost = false;
                if (alwaysOnTop) this.TopMost = true; // In this case we actually do want to set TopMost maybe
            }));
        }
    }
}
