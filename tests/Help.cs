using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelroDex {
    /// <summary>
    /// Test helpers: an HTTP server on 127.0.0.1 answered by the test, and a message pump.
    /// </summary>
    static class Help {
        public static string Serve(Func<HttpListenerContext, string> answer) {
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            HttpListener l = new HttpListener();
            l.Prefixes.Add(url + "/");
            l.Start();
            new Thread(() => {
                while (true) {
                    HttpListenerContext c = l.GetContext();
                    byte[] b = Encoding.UTF8.GetBytes(answer(c));
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        public static bool Pump(Func<bool> until, int ms = 10000) {
            Stopwatch w = Stopwatch.StartNew();
            while (!until() && w.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
            return until();
        }
    }
}
