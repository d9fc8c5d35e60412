using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Zalbevel
{
    /// <summary>
    /// The licence: Pro only while the settings folder holds an answer of the licence server whose
    /// Ed25519 signature checks out against the program's public key and that names this device.
    /// The server answers {"payload": base64 JSON {key, owner, device}, "sig": base64} or {"error": code}.
    /// </summary>
    internal static class License
    {
        // The vendor's key is not in the sources. This one was derived from a hash, so nobody holds
        // its private key and no answer verifies against it.
        private static readonly byte[] PublicKey = Convert.FromBase64String("NbOweNqnmV++eS5lOe7WgHJoLE9g0CBemfrKyC8Z6lo=");
        private const string DefaultServer = "https://product.example/api/license";
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>Set only by Load, Activate, Recheck and Deactivate: a plain read for every Settings.S call.</summary>
        public static bool IsPro { get; private set; }
        public static string Owner { get; private set; } = "";

        private static string StoreFile => Path.Combine(Settings.Dir, "license.dat");

        /// <summary>The "licenseServer" setting, else the product's own host.</summary>
        private static string Server => (Settings.Shared.S("licenseServer") ?? DefaultServer).TrimEnd('/');

        /// <summary>This device: a stable id and the name shown in the server's device list.</summary>
        private static string DeviceName => Environment.MachineName;
        private static string DeviceId
        {
            get
            {
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName))).Replace("-", "").ToLowerInvariant();
            }
        }

        public static void Load()
        {
            string stored = null;
            try { if (File.Exists(StoreFile)) stored = File.ReadAllText(StoreFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Accept(stored);
        }

        // Takes the stored answer, "payload\nsig", when it verifies; anything else is the free version.
        private static void Accept(string stored)
        {
            IsPro = Verified(stored, out string owner);
            Owner = owner;
        }

        private static bool Verified(string stored, out string owner)
        {
            bool pro = false; owner = "";
            try
            {
                string[] parts = (stored ?? "").Split('\n');
                if (parts.Length == 2)
                {
                    byte[] payload = Convert.FromBase64String(parts[0].Trim()), sig = Convert.FromBase64String(parts[1].Trim());
                    if (Ed25519.Verify(sig, payload, PublicKey))
                    {
                        var p = Payload(payload);
                        if (p != null && p.TryGetValue("device", out object dev) && dev as string == DeviceId)
                        {
                            pro = true;
                            owner = p.TryGetValue("owner", out object o) ? o as string ?? "" : "";
                        }
                    }
                }
            }
            catch (Exception) { owner = ""; return false; }
            return pro;
        }

        // The JSON of a stored answer's payload; throws when it is not JSON.
        private static Dictionary<string, object> Payload(byte[] payload) =>
            new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));

        private static void Store(string stored)
        {
            try { if (stored == null) File.Delete(StoreFile); else File.WriteAllText(StoreFile, stored); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static string StoredKey()
        {
            try
            {
                var p = Payload(Convert.FromBase64String(File.ReadAllText(StoreFile).Split('\n')[0].Trim()));
                return p != null && p.TryGetValue("key", out object k) ? k as string : null;
            }
            catch { return null; }
        }

        // Posts a JSON body to the server; null when it can't be reached or its answer isn't JSON.
        private static async Task<Dictionary<string, object>> Post(string path, Dictionary<string, object> body)
        {
            try
            {
                var json = new JavaScriptSerializer();
                using (var content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage r = await http.PostAsync(Server + path, content))
                    return json.Deserialize<Dictionary<string, object>>(await r.Content.ReadAsStringAsync());
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Null on success; else "bad_key", "limit:" and the devices, "revoked", or "offline" when
        /// there is no usable answer. A recheck asks about a key that is already stored.
        /// </summary>
        public static async Task<string> Activate(string key, bool recheck)
        {
            key = (key ?? "").Trim();
            var answer = await Post(recheck ? "/check" : "/activate", new Dictionary<string, object> {
                { "key", key }, { "device", DeviceId }, { "name", DeviceName } });
            if (answer == null) return "offline";
            if (answer.TryGetValue("error", out object err))
            {
                string code = err as string ?? "offline";
                if (code == "limit" && answer.TryGetValue("devices", out object devs) && devs is object[] list)
                    return "limit:" + string.Join(", ", Array.ConvertAll(list, d => d as string ?? ""));
                return code;
            }
            string stored = (answer.TryGetValue("payload", out object pl) ? pl as string : null) + "\n" + (answer.TryGetValue("sig", out object sg) ? sg as string : null);
            if (!Verified(stored, out _)) return "offline";
            Store(stored);
            Accept(stored);
            return null;
        }

        /// <summary>Asks the server about the stored key: true when IsPro or Owner changed. A failed request keeps what is stored.</summary>
        public static async Task<bool> Recheck()
        {
            string key = StoredKey();
            if (key == null) return false;
            bool was = IsPro; string owner = Owner;
            string err = await Activate(key, true);
            if (err == "bad_key" || err == "revoked" || (err != null && err.StartsWith("limit")))
            {
                Store(null);
                Accept(null);
            }
            return was != IsPro || owner != Owner;
        }

        /// <summary>Reports this device, the version and the edition; never throws, never waits.</summary>
        public static void StatPing()
        {
            try
            {
                var body = new Dictionary<string, object> { { "device", DeviceId }, { "version", Updates.Current }, { "pro", IsPro } };
                Task.Run(() => Post("/ping", body));
            }
            catch (Exception) { }
        }

        /// <summary>Forgets the key on this device at once and tells the server in the background; never throws.</summary>
        public static void Deactivate()
        {
            try
            {
                string key = StoredKey();
                Store(null);
                Accept(null);
                if (key != null)
                {
                    var body = new Dictionary<string, object> { { "key", key }, { "device", DeviceId } };
                    Task.Run(() => Post("/deactivate", body));
                }
            }
            catch (Exception) { }
        }
    }
}
