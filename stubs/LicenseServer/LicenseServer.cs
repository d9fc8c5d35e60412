// Stand-in licence server for trying the program and for its tests. The vendor's server can't be
// had; this one listens on loopback, speaks the protocol that License uses (JSON posted to
// /activate, /check, /deactivate and /ping) and refuses every activation and every check: it holds
// no signing key, so it could not issue a licence even if it wanted to.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Zalbevel.Stubs
{
    public sealed class LicenseServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Address;
        /// <summary>How many requests came in.</summary>
        public int Requests;

        public LicenseServer(int port)
        {
            Address = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (Exception) { return; }
                Interlocked.Increment(ref Requests);
                using (var r = new StreamReader(c.Request.InputStream)) r.ReadToEnd();
                string path = c.Request.Url.AbsolutePath.TrimEnd('/');
                string answer = path == "/activate" || path == "/check" ? "{\"error\":\"bad_key\"}"
                    : path == "/deactivate" || path == "/ping" ? "{\"ok\":true}" : "{\"error\":\"unknown\"}";
                byte[] body = Encoding.UTF8.GetBytes(answer);
                c.Response.StatusCode = answer.StartsWith("{\"error\":\"unknown") ? 404 : 200;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch (Exception) { } }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            using (var s = new LicenseServer(port))
            {
                Console.WriteLine("Stand-in licence server on " + s.Address + " (refuses every key). Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
