// Stand-in for the Titanium.Web.Proxy library, which this machine's NuGet registry does not serve:
// a small plain-HTTP proxy server with only the members that Redirect.ProxyController calls.
// It reads each proxy request (the absolute URL in the request line), raises BeforeRequest and
// writes back the status and body that the handler set. No HTTPS, no forwarding to a server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Titanium.Web.Proxy.EventArguments;
using Titanium.Web.Proxy.Http;
using Titanium.Web.Proxy.Models;

namespace Titanium.Web.Proxy
{
    public class ProxyServer
    {
        private readonly List<ExplicitProxyEndPoint> endPoints = new List<ExplicitProxyEndPoint>();
        private readonly List<TcpListener> listeners = new List<TcpListener>();

        public event AsyncEventHandler<SessionEventArgs> BeforeRequest;

        public void AddEndPoint(ExplicitProxyEndPoint endPoint) { endPoints.Add(endPoint); }

        public void Start()
        {
            foreach (ExplicitProxyEndPoint endPoint in endPoints)
            {
                var listener = new TcpListener(endPoint.IpAddress, endPoint.Port);
                listener.Start();
                listeners.Add(listener);
                new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Closes the listeners. Requests still being handled finish on their own threads.
        /// </summary>
        public void Stop()
        {
            foreach (TcpListener listener in listeners) listener.Stop();
            listeners.Clear();
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(state => Handle(client));
                }
            }
            catch (SocketException) { } // Stop closed the listener
        }

        private void Handle(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                    while (!String.IsNullOrEmpty(reader.ReadLine())) { } // headers
                    if (requestLine.Length < 3) return;
                    var session = new SessionEventArgs(requestLine[1]);
                    BeforeRequest?.Invoke(this, session).Wait();
                    if (session.ResponseBody == null) return;
                    string reason = Regex.Replace(session.ResponseStatus.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + (int)session.ResponseStatus + " " + reason +
                        "\r\nContent-Length: " + session.ResponseBody.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(session.ResponseBody, 0, session.ResponseBody.Length);
                }
            }
            catch (Exception) { } // a broken connection or a failing handler ends only this request
        }
    }
}

namespace Titanium.Web.Proxy.Models
{
    public class ExplicitProxyEndPoint
    {
        public IPAddress IpAddress { get; }
        public int Port { get; }

        /// <summary>decryptSsl is taken and left unused: this stand-in serves plain HTTP only.</summary>
        public ExplicitProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl = true)
        { IpAddress = ipAddress; Port = port; }
    }
}

namespace Titanium.Web.Proxy.EventArguments
{
    public delegate Task AsyncEventHandler<in TEventArgs>(object sender, TEventArgs e);

    public class SessionEventArgs
    {
        public HttpWebClient HttpClient { get; }
        internal HttpStatusCode ResponseStatus { get; private set; }
        internal byte[] ResponseBody { get; private set; }

        internal SessionEventArgs(string url) { HttpClient = new HttpWebClient(new Request(url)); }

        public void Ok(byte[] result) { Respond(result, HttpStatusCode.OK); }

        public void GenericResponse(string html, HttpStatusCode status) { Respond(Encoding.UTF8.GetBytes(html), status); }

        private void Respond(byte[] body, HttpStatusCode status) { ResponseBody = body; ResponseStatus = status; }
    }
}

namespace Titanium.Web.Proxy.Http
{
    public class HttpWebClient
    {
        public Request Request { get; }

        internal HttpWebClient(Request request) { Request = request; }
    }

    public class Request
    {
        public string Url { get; }
        public Uri RequestUri { get { return new Uri(Url); } }

        internal Request(string url) { Url = url; }
    }
}
