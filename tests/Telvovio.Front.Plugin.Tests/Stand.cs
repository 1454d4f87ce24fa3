/*
 * Test harness that runs the plugin against an in-memory front and drives it over HTTP. Stand
 * builds the settings and swaps them into the configuration system through TestConfig. It then
 * installs the front with a log and constructs FrontPlugin. Dispose unloads the plugin and deletes
 * the test's temp folder. BackendStand runs BackendServer on its own loopback port and supplies
 * the settings that point a Stand at it, while Http.Send is the one blocking request path both
 * use. Because the settings live in one static collection, stands must run one at a time, as the
 * assembly attribute below enforces.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Backend;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

// The plugin and the front are process-wide (PluginContext, appSettings): one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Telvovio.Front.Plugin.Tests
{
    /// <summary>
    /// The plugin as FrontHost runs it: the in-memory front filled from the shipped front.json, the plugin's
    /// settings ("key=value", over a test's own folders and a free loopback port), FrontPlugin created by the
    /// host; a test talks to it over HTTP as its users do.
    /// </summary>
    internal sealed class Stand : IDisposable
    {
        /// <summary>
        /// Ids that tests send in requests: SeededReserve is the default reserve for OpenOrder and
        /// Borscht is the product it adds.
        /// </summary>
        public const string SeededReserve = "4b000000-0000-4000-8000-000000000001";
        public const string SeededRef = "e5000000-0000-4000-8000-000000000001";
        public const string Borscht = "9d000000-0000-4000-8000-000000000001"; // 450.00

        /// <summary>
        /// A fresh folder per stand, under which the mirror store and check spool are placed;
        /// Dispose removes it.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "telvovio-tests-" + Guid.NewGuid().ToString("N"));
        public readonly InMemoryFront Front = InMemoryFront.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "front.json"));
        public readonly FrontLog Log = new FrontLog();
        /// <summary>
        /// The port is taken once at construction, so Url and the listen prefix given to the plugin
        /// agree, and Reload keeps the same address.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort();
        public FrontPlugin Plugin;

        /// <summary>
        /// Settings are "key=value" strings applied after the defaults, so a test can override any
        /// default or add a key. The split keeps everything after the first '=' as the value, and a
        /// string with no '=' throws IndexOutOfRangeException.
        /// </summary>
        public Stand(params string[] settings)
        {
            var values = new Dictionary<string, string>
            {
                ["automation.enabled"] = "true",
                ["automation.listenPrefix"] = Url + "/",
                ["dryRun"] = "false",
                ["mirror.storeDir"] = Path.Combine(Dir, "mirror"),
                ["checkPush.spoolDir"] = Path.Combine(Dir, "checks"),
                ["checkPush.retryIntervalSeconds"] = "3600",
                ["checkPush.sweepIntervalSeconds"] = "3600",
            };
            foreach (var setting in settings)
            {
                var kv = setting.Split(new[] { '=' }, 2);
                values[kv[0]] = kv[1];
            }
            // The settings are stored before Front.Install and before the plugin is constructed,
            // so the plugin starts with this test's values.
            UseSettings(values);
            Front.Install(Log);
            Plugin = new FrontPlugin();
        }

        /// <summary>Unloads the plugin, lets the front go on without it, then loads it again with the same settings.</summary>
        public void Reload(Action whileUnloaded)
        {
            Plugin.Dispose();
            whileUnloaded();
            // The appSettings collection is left as it was, so the new plugin sees the same
            // values; whileUnloaded runs with no plugin attached, for example to stop a backend.
            Plugin = new FrontPlugin();
        }

        /// <summary>
        /// Only the parsed body is returned and the status code is dropped, so a 4xx or 5xx reply
        /// with a JSON body looks like any other; only transport failures throw.
        /// </summary>
        public JToken Get(string path) => Http.Send(Url + path, HttpMethod.Get).body;
        public JToken Post(string path, object body = null) => Http.Send(Url + path, HttpMethod.Post, body).body;

        /// <summary>Opens an order from a reserve (the seeded one by default) and adds borscht to it.</summary>
        public string OpenOrder(string reserveId = SeededReserve, string externalNumber = null, int borscht = 2)
        {
            string id = (string)Post("/order/open", new { reserveId, externalNumber })["id"];
            // A borscht count of 0 or less leaves the order empty; with the default 2 at 450.00
            // each, the order holds 900.00.
            if (borscht > 0) Post("/order/items", new { orderId = id, items = new[] { new { productId = Borscht, amount = borscht } } });
            return id;
        }

        /// <summary>A new reserve on table 2, with no ExternalId: only the external number links its order.</summary>
        public string NewReserve(string comment = null) => (string)Post("/reserve", new { tableNumber = 2, comment })["id"];

        public IOrder Order(string id) => Front.GetOrderById(Guid.Parse(id));

        public void PutTerms(params object[] reservations) => Post("/reservations/put", new { reservations });

        public IOrder Bill(string id) => Front.CashierBill(Guid.Parse(id));

        /// <summary>
        /// Substring match over every line logged so far, so a message logged by an earlier step of
        /// the same test also counts.
        /// </summary>
        public bool Logged(string text) => Log.Lines.Any(l => l.Contains(text));

        public void Dispose()
        {
            Plugin.Dispose();
            // DirectoryNotFoundException derives from IOException, so a folder that was never
            // created is ignored; other failures, such as access errors, still throw.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so the caller
            // can bind that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void Eventually(Func<bool> condition, int seconds = 5)
        {
            // Polls every 50 ms and checks the condition before the deadline, so a condition that
            // is already true returns at once, and TimeoutException comes only after the time has
            // run out with it still false.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in " + seconds + "s");
                Thread.Sleep(50);
            }
        }

        /// <summary>Puts the values in place of the appSettings that PluginConfig.Load reads.</summary>
        private static void UseSettings(Dictionary<string, string> values)
        {
            // Clearing first keeps keys from an earlier stand in this process out of this one; the
            // first touch of TestConfig here also runs its static constructor, which installs it.
            TestConfig.AppSettings.Clear();
            foreach (var kv in values) TestConfig.AppSettings[kv.Key] = kv.Value;
        }

        /// <summary>The configuration system with its appSettings section replaced by a test's own.</summary>
        private sealed class TestConfig : IInternalConfigSystem
        {
            public static readonly NameValueCollection AppSettings = new NameValueCollection();
            private readonly IInternalConfigSystem _inner;

            static TestConfig()
            {
                // Reading AppSettings first makes ConfigurationManager initialise its
                // configuration system, so the field read below holds the real one to wrap.
                _ = ConfigurationManager.AppSettings;
                // Single throws unless exactly one private static field of type
                // IInternalConfigSystem exists; that field is replaced by a TestConfig wrapping
                // the original.
                var field = typeof(ConfigurationManager).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Single(f => f.FieldType == typeof(IInternalConfigSystem));
                field.SetValue(null, new TestConfig((IInternalConfigSystem)field.GetValue(null)));
            }

            private TestConfig(IInternalConfigSystem inner)
            {
                _inner = inner;
            }

            /// <summary>
            /// Only the appSettings section is redirected; every other section and call goes to the
            /// wrapped system.
            /// </summary>
            public object GetSection(string name) => name == "appSettings" ? AppSettings : _inner.GetSection(name);
            public void RefreshConfig(string name) => _inner.RefreshConfig(name);
            public bool SupportsUserConfig => _inner.SupportsUserConfig;
        }
    }

    /// <summary>The Backend stand-in in-process, on a free loopback port.</summary>
    internal sealed class BackendStand : IDisposable
    {
        public const string Token = "pos-token";
        public readonly string Url = "http://127.0.0.1:" + Stand.FreePort();
        public readonly BackendServer Server;

        public BackendStand(bool start = true)
        {
            // The server gets the same token that clients must send; with start set to false it is
            // built but not started.
            Server = new BackendServer(Url + "/", Token);
            if (start) Server.Start();
        }

        /// <summary>The settings that point the plugin here.</summary>
        public string[] Settings(params string[] more) => new[] { "backendBaseUrl=" + Url, "posToken=" + Token }.Concat(more).ToArray();

        /// <summary>
        /// Backend requests carry the token in the X-Pos-Token header.
        /// </summary>
        public JToken Post(string path, object body) => Http.Send(Url + path, HttpMethod.Post, body, Token).body;
        /// <summary>
        /// Returns one named array from the server's State(); the cast throws if that entry is not
        /// an array.
        /// </summary>
        public JArray Kept(string what) => (JArray)Server.State()[what];

        public void Dispose() => Server.Dispose();
    }

    internal static class Http
    {
        private static readonly HttpClient Client = new HttpClient();

        public static (int status, JToken body) Send(string url, HttpMethod method, object body = null, string posToken = null, string automationToken = null, string origin = null)
        {
            using (var msg = new HttpRequestMessage(method, url))
            {
                // A string body is sent as-is, so a test can send raw JSON; any other object is
                // serialised with Json.NET.
                if (body != null) msg.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                if (posToken != null) msg.Headers.Add("X-Pos-Token", posToken);
                if (automationToken != null) msg.Headers.Add("X-Automation-Token", automationToken);
                if (origin != null) msg.Headers.Add("Origin", origin);
                // Blocks on the async API; one HttpClient is shared by all requests.
                using (var resp = Client.SendAsync(msg).GetAwaiter().GetResult())
                {
                    string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // An empty response gives a null body, and non-empty text that is not JSON
                    // makes JToken.Parse throw.
                    return ((int)resp.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
                }
            }
        }
    }
}
