using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace Zalbevel
{
    // Polls the release feed and listens on a socket for nudges. A release is told
    // apart by its id, version plus build, so a rebuild under the same version
    // number is still noticed.
    internal static class Updates
    {
        private const string Feed = "https://product.example/version.json";

        // Fallback for when the feed carries no accepted address of its own.
        public const string Site = "https://product.example/#key";

        private static readonly HttpClient http;
        private static CancellationTokenSource listener;
        private static DispatcherTimer timer;
        private static Action notify;
        private static bool checking;
        private static bool pending;

        public static event Action Changed;

        public static string Available = "";
        public static string Notes = "";
        public static string Link = Site;

        /// <summary>
        /// Empty when nothing is on offer; otherwise the version and build joined by a slash.
        /// </summary>
        public static string ReleaseId { get; private set; } = "";

        static Updates()
        {
            // Adds TLS 1.2 to the protocols already enabled, leaving the others on, so the https
            // feed is reachable where the default omits it.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // One client serves the whole process. The 15-second timeout bounds each check, and a
            // timeout surfaces as an exception that Check logs.
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        }

        public static string Current
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                if (v == null) return "0";
                return v.Build > 0
                    ? string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build)
                    : string.Format("{0}.{1}", v.Major, v.Minor);
            }
        }

        /// <summary>
        /// True only if a is strictly higher. Parts compare as numbers, and missing or unparsable
        /// parts count as 0: "1.10" beats "1.9", while "1.2" and "1.2.0" are equal.
        /// </summary>
        public static bool IsNewer(string a, string b)
        {
            string[] x = a.Split('.');
            string[] y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int n = 0, m = 0;
                if (i < x.Length) int.TryParse(x[i], out n);
                if (i < y.Length) int.TryParse(y[i], out m);
                if (n != m) return n > m;
            }
            return false;
        }

        // Both paths are always running: the timer is the floor, the socket the fast path.
        public static void Start(Dispatcher dispatcher, Action onAvailable)
        {
            notify = onAvailable;
            // This constructor overload starts the timer itself, so no Start call follows.
            timer = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background,
                (s, e) => RequestCheck(), dispatcher);
            Resume();
        }

        // Reconnects the listener right away and closes the gap with a check.
        public static void Resume()
        {
            // A null timer means not started or already stopped, so nothing happens.
            if (timer == null) return;
            // Cancelling the old source ends its loop, which then disposes that source itself.
            if (listener != null) listener.Cancel();
            listener = new CancellationTokenSource();
            Listen(listener);
            RequestCheck();
        }

        public static void Stop()
        {
            if (timer != null) timer.Stop();
            // Clearing the timer is what stops a check already in flight from notifying or
            // repeating.
            timer = null;
            if (listener != null) listener.Cancel();
            listener = null;
        }

        // The backoff resets only when a check message actually arrives.
        private static async Task Listen(CancellationTokenSource source)
        {
            CancellationToken token = source.Token;
            Random random = new Random();
            // Seconds before reconnecting: 2, 4, 8, 16, 32, then 60, each plus 0 to 2 of jitter.
            int delay = 2;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    using (ClientWebSocket socket = new ClientWebSocket())
                    {
                        try
                        {
                            await socket.ConnectAsync(new Uri(
                                "wss://product.example/api/release-events"), token);
                            // The only message acted on is five bytes. Longer text fills this
                            // buffer and drops the connection below.
                            byte[] bytes = new byte[32];
                            while (socket.State == WebSocketState.Open)
                            {
                                int count = 0;
                                WebSocketReceiveResult message;
                                do
                                {
                                    message = await socket.ReceiveAsync(
                                        new ArraySegment<byte>(bytes, count, bytes.Length - count), token);
                                    count += message.Count;
                                }
                                while (!message.EndOfMessage && count < bytes.Length);
                                // A close or binary frame, or text longer than the buffer, ends
                                // this connection, and the outer loop reconnects after a backoff.
                                if (message.MessageType != WebSocketMessageType.Text || !message.EndOfMessage) break;
                                // Any other text is ignored and leaves the backoff as it is.
                                if (Encoding.UTF8.GetString(bytes, 0, count) != "check") continue;
                                delay = 2;
                                RequestCheck();
                            }
                        }
                        catch (WebSocketException) { }
                        catch (HttpRequestException) { }
                    }
                    // Jittered so a relaunched fleet does not reconnect in one pulse;
                    // doubling to a minute holds load down during an outage.
                    await Task.Delay(TimeSpan.FromSeconds(delay + random.Next(3)), token);
                    delay = Math.Min(delay * 2, 60);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            finally { source.Dispose(); }
        }

        // One in flight at a time; an event arriving meantime collapses into a further
        // check, which also covers a release published mid-way through the fetch.
        private static async void RequestCheck()
        {
            if (checking) { pending = true; return; }
            checking = true;
            try
            {
                do
                {
                    pending = false;
                    // Check reports any release on offer, not only a new one, so notify runs on
                    // every such check while started. Changed is the event raised only on change.
                    if (await Check() && timer != null) notify();
                }
                while (pending && timer != null);
            }
            catch (Exception ex) { App.Log(ex); }
            finally { checking = false; }
        }

        private static async Task<bool> Check()
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Feed))
                {
                    // No-cache keeps an intermediate cache from handing back an older feed.
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    using (HttpResponseMessage response = await http.SendAsync(request))
                    {
                        // A failed fetch returns without calling Apply, so the last known release
                        // stays.
                        if (!response.IsSuccessStatusCode) return false;
                        return Apply(await response.Content.ReadAsStringAsync());
                    }
                }
            }
            catch (Exception ex) { App.Log(ex); return false; }
        }

        // The payload is validated here before anything is taken from it.
        internal static bool Apply(string text)
        {
            Dictionary<string, object> root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            object node;
            Dictionary<string, object> w;
            if (root == null || !root.TryGetValue("windows", out node) || (w = node as Dictionary<string, object>) == null) return false;

            // The regex alone lets through a part too large for int, such as 99999999999; the
            // parse check rejects it.
            object raw;
            string latest;
            // The version must be one to four purely numeric parts.
            if (!w.TryGetValue("version", out raw) || (latest = raw as string) == null
                || !Regex.IsMatch(latest, @"\A[0-9]+(\.[0-9]+){0,3}\z")
                || Array.Exists(latest.Split('.'), p => { int n; return !int.TryParse(p, out n); })) return false;
            // Build is optional and defaults to 0. Any value that does not arrive as a
            // non-negative int, such as "5" as a string or 2.5, rejects the whole payload.
            int build = 0;
            if (w.TryGetValue("build", out raw))
            {
                if (!(raw is int) || (int)raw < 0) return false;
                build = (int)raw;
            }

            bool higher = IsNewer(latest, Current);
            int mine = Assembly.GetExecutingAssembly().GetName().Version.Revision;
            // A rebuild needs the versions equal in both directions, so a feed older than the
            // running app offers nothing.
            bool rebuild = !higher && !IsNewer(Current, latest) && build > mine;

            // The id carries the build too, so a rebuild counts as a release of its own.
            string id = higher || rebuild ? latest + "/" + build : "";
            string shown = higher ? latest : rebuild ? latest + " (" + build + ")" : "";

            string described = "";
            // Notes follow the UI language. A missing entry leaves them empty rather than keeping
            // earlier notes.
            if (w.TryGetValue("notes", out node) && node is Dictionary<string, object> notes
                && notes.TryGetValue(Lang.Ru ? "ru" : "en", out raw)) described = raw as string ?? "";

            // Only an https address on the product's own hosts replaces the fallback.
            string address = Site;
            Uri adr;
            if (w.TryGetValue("url", out raw) && Uri.TryCreate(raw as string, UriKind.Absolute, out adr)
                && adr.Scheme == "https" && (adr.Host == "product.example" || adr.Host == "product-alt.example"))
                address = adr.AbsoluteUri;

            // Notes and Link are not compared, so a change to them alone raises no Changed.
            bool changed = id != ReleaseId || shown != Available;
            // State is written even when nothing is on offer, so an offer withdrawn from the feed
            // clears ReleaseId and Available to empty.
            ReleaseId = id;
            Available = shown;
            Notes = described;
            Link = address;
            if (changed && Changed != null) Changed();
            // True when there is a release to tell the user about.
            return id.Length > 0;
        }

        public static string Telegram
        {
            get { return Lang.Ru ? "https://t.me/example_channel" : "https://t.me/example_channelEN"; }
        }

        public static void OpenTelegram()
        {
            // Shell execute hands the address to the system's default handler. A failure is
            // logged, never thrown.
            try { Process.Start(new ProcessStartInfo(Telegram) { UseShellExecute = true }); }
            catch (Exception ex) { App.Log(ex); }
        }

        public static void Open()
        {
            try { Process.Start(new ProcessStartInfo(Link) { UseShellExecute = true }); }
            catch (Exception ex) { App.Log(ex); }
        }
    }
}
