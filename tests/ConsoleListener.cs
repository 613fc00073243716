/*
 * Runs a loopback HTTP listener on a free port so that tests can stand in for a machine's console
 * handler. A background task handles one request at a time. Reply is read again for each request,
 * so a test can change it between calls. Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ServiceImp.Tests
{
    /// <summary>
    /// A machine's console handler on 127.0.0.1: records each request as "path?body" and answers with Reply.
    /// </summary>
    internal sealed class ConsoleListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly int Port = FreePort();
        public readonly List<string> Got = new List<string>();
        public string Reply = "";

        public ConsoleListener()
        {
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            Task.Run(() =>
            {
                // Next turns the exception that GetContext throws after Close into null, and that
                // null ends the loop. The loop's step closes each response after the reply is
                // written.
                for (HttpListenerContext c; (c = Next()) != null; c.Response.Close())
                {
                    lock (Got) Got.Add(c.Request.Url.AbsolutePath + "?" + new StreamReader(c.Request.InputStream).ReadToEnd());
                    byte[] reply = Encoding.UTF8.GetBytes(Reply);
                    c.Response.OutputStream.Write(reply, 0, reply.Length);
                }
            });
        }

        private HttpListenerContext Next()
        {
            try { return listener.GetContext(); } catch (Exception) { return null; }
        }

        /// <summary>A local port where nothing listens.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => listener.Close();
    }
}
