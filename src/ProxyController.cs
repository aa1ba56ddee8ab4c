using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Titanium.Web.Proxy;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Models;

namespace Redirect
{
    public class ProxyController
    {
        public const int Port = 8888;
        private readonly Form1 form;
        private readonly ProxyServer proxyServer = new ProxyServer();
        // The local copies: htdocs/<host>/<path>, in a folder beside the exe
        private readonly string htdocs = Path.Combine(Path.GetDirectoryName(typeof(ProxyController).Assembly.Location), "htdocs");

        public ProxyController(Form1 form)
        {
            this.form = form;
            proxyServer.BeforeRequest += OnRequest;
        }

        /// <summary>
        /// Starts the proxy on 127.0.0.1 and makes it the system proxy. A failure throws with its
        /// reason, which Form1 shows.
        /// </summary>
        public void StartProxy()
        {
            proxyServer.AddEndPoint(new ExplicitProxyEndPoint(IPAddress.Loopback, Port, false));
            proxyServer.Start();
            int errorCode;
            if (!ProxyMethods.SetProxySettings(true, "127.0.0.1:" + Port, "<-loopback>", null, false, out errorCode))
            { throw new Exception("Could not set system proxy settings. Error code: " + errorCode); }
        }

        /// <summary>
        /// Turns the system proxy off as /clear does, then stops the proxy.
        /// </summary>
        public void Stop()
        {
            int errorCode;
            bool res = ProxyMethods.SetProxySettings(false, null, "<-loopback>", null, true, out errorCode);
            proxyServer.Stop();
            if (!res)
            { throw new Exception("Could not clear system proxy settings. Error code: " + errorCode); }
        }

        private Task OnRequest(object sender, SessionEventArgs e)
        {
            string url = e.HttpClient.Request.Url;
            bool caseDiffers;
            string file = FindFile(e.HttpClient.Request.RequestUri, out caseDiffers);
            if (file == null)
            {
                e.GenericResponse("404 Not Found", HttpStatusCode.NotFound);
                form.AddText("(404 Not Found) " + url);
            }
            else
            {
                // Windows finds the file whatever its letter case; a case-sensitive server would not
                if (caseDiffers) { form.AddText("PATHCHECK: " + url + " was found as " + file.Substring(htdocs.Length + 1)); }
                e.Ok(File.ReadAllBytes(file));
                form.AddText("(200 OK) " + url);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Finds htdocs/&lt;host&gt;/&lt;path&gt; one name at a time: the name as written where it is there,
        /// else one that differs only in letter case, which sets caseDiffers. Null when there is none.
        /// </summary>
        private string FindFile(Uri uri, out bool caseDiffers)
        {
            caseDiffers = false;
            string path = htdocs;
            foreach (string name in (uri.Host + uri.LocalPath).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Directory.Exists(path)) return null;
                string[] entries = Directory.GetFileSystemEntries(path).Select(Path.GetFileName).ToArray();
                string match = entries.FirstOrDefault(entry => entry == name) ??
                               entries.FirstOrDefault(entry => String.Equals(entry, name, StringComparison.OrdinalIgnoreCase));
                if (match == null) return null;
                caseDiffers |= match != name;
                path = Path.Combine(path, match);
            }
            return File.Exists(path) ? path : null;
        }
    }
}
