/*
 * Reads the plugin's settings from the application's appSettings into one object, once, in Load.
 * Each key falls back to a default when it is missing or blank, and a bool or int key also falls
 * back when it will not parse. A value that is present is trimmed. Int settings go through
 * ParseInt, which rejects negatives and allows zero only for the keys marked allowZero. Data
 * directories default to per-plugin folders under the ApplicationData folder. Setters are private,
 * so values change only through Load.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;

namespace Telvovio.Front.Plugin.Config
{
    public sealed class PluginConfig
    {
        /// <summary>
        /// UseBackend compares this to "backend" ignoring case. Any other value, including the
        /// default "mirror", makes UseBackend false.
        /// </summary>
        public string ResolverMode { get; private set; }
        public string BackendBaseUrl { get; private set; }
        public string PosToken { get; private set; }
        public string DiscountTypeName { get; private set; }
        public string ApplyMode { get; private set; }
        /// <summary>
        /// Defaults to true when the key is missing or does not parse as a bool.
        /// </summary>
        public bool DryRun { get; private set; }
        public string ApiVersion { get; private set; }
        public string LogLevel { get; private set; }

        // Crash telemetry and log shipping.
        public string SentryDsn { get; private set; }
        public string SentryEnvironment { get; private set; }
        public bool LogShipEnabled { get; private set; }

        // Operator automation endpoint (disabled by default).
        public bool AutomationEnabled { get; private set; }
        public string AutomationListenPrefix { get; private set; }
        public string AutomationToken { get; private set; }
        public string AutomationPin { get; private set; }

        // Closed-check export: spool closed orders and push them to the backend.
        public bool CheckPushEnabled { get; private set; }
        public string CheckPushSpoolDir { get; private set; }
        public string AgentStateDir { get; private set; }
        /// <summary>
        /// After Load this is always positive, because zero and negative values fall back to 60.
        /// </summary>
        public int CheckPushRetrySeconds { get; private set; }
        public int CheckPushSweepSeconds { get; private set; }

        // Cached reservation mirror synced from the backend.
        public int MirrorSyncSeconds { get; private set; }
        public string MirrorStoreDir { get; private set; }
        public int MirrorPageSize { get; private set; }
        public bool MirrorBackendFallback { get; private set; }
        /// <summary>
        /// Zero is allowed here and is also the default. A negative value falls back to 0.
        /// </summary>
        public int MirrorMaxStalenessMinutes { get; private set; }

        /// <summary>
        /// Zero is allowed here; a negative value falls back to 30.
        /// </summary>
        public int MirrorWindowGraceMinutes { get; private set; }

        /// <summary>
        /// Zero is rejected here, so the value is always at least 1.
        /// </summary>
        public int MirrorRetentionDays { get; private set; }

        /// <summary>
        /// Zero is allowed here; a negative value falls back to 6.
        /// </summary>
        public int MirrorFullResyncHours { get; private set; }

        public bool UseBackend => string.Equals(ResolverMode, "backend", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// After Load both strings are non-null, because Get returns a trimmed value or the
        /// non-null fallback "". So Length is safe and blank settings count as not configured.
        /// </summary>
        public bool BackendConfigured => BackendBaseUrl.Length > 0 && PosToken.Length > 0;

        public static PluginConfig Load()
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            return new PluginConfig
            {
                ResolverMode = Get(settings, "resolverMode", "mirror"),
                BackendBaseUrl = Get(settings, "backendBaseUrl", ""),
                PosToken = Get(settings, "posToken", ""),
                DiscountTypeName = Get(settings, "discountTypeName", "Скидка Брони"),
                ApplyMode = Get(settings, "applyMode", "flexibleSum"),
                DryRun = ParseBool(Get(settings, "dryRun", "true"), true),
                ApiVersion = Get(settings, "apiVersion", "V9"),
                LogLevel = Get(settings, "logLevel", "Info"),
                SentryDsn = Get(settings, "sentry.dsn", ""),
                SentryEnvironment = Get(settings, "sentry.environment", "production"),
                LogShipEnabled = ParseBool(Get(settings, "logShip.enabled", "true"), true),
                AutomationEnabled = ParseBool(Get(settings, "automation.enabled", "false"), false),
                AutomationListenPrefix = Get(settings, "automation.listenPrefix", "http://127.0.0.1:9099/"),
                AutomationToken = Get(settings, "automation.token", ""),
                AutomationPin = Get(settings, "automation.pin", ""),
                CheckPushEnabled = ParseBool(Get(settings, "checkPush.enabled", "true"), true),
                CheckPushSpoolDir = ResolveDataDir(Get(settings, "checkPush.spoolDir", ""), "checks"),
                AgentStateDir = ResolveDataDir(Get(settings, "agent.stateDir", ""), "agent"),
                CheckPushRetrySeconds = ParseInt(Get(settings, "checkPush.retryIntervalSeconds", "60"), 60, false),
                CheckPushSweepSeconds = ParseInt(Get(settings, "checkPush.sweepIntervalSeconds", "300"), 300, false),
                MirrorSyncSeconds = ParseInt(Get(settings, "mirror.syncIntervalSeconds", "60"), 60, false),
                MirrorStoreDir = ResolveDataDir(Get(settings, "mirror.storeDir", ""), "reservations"),
                MirrorPageSize = ParseInt(Get(settings, "mirror.pageSize", "500"), 500, false),
                MirrorBackendFallback = ParseBool(Get(settings, "mirror.backendFallback", "true"), true),
                MirrorMaxStalenessMinutes = ParseInt(Get(settings, "mirror.maxStalenessMinutes", "0"), 0, true),
                MirrorWindowGraceMinutes = ParseInt(Get(settings, "mirror.windowGraceMinutes", "30"), 30, true),
                MirrorRetentionDays = ParseInt(Get(settings, "mirror.retentionDays", "7"), 7, false),
                MirrorFullResyncHours = ParseInt(Get(settings, "mirror.fullResyncHours", "6"), 6, true),
            };
        }

        /// <summary>
        /// A configured path is returned as Get trimmed it, with nothing appended. For example, a
        /// blank checkPush.spoolDir gives the ApplicationData folder combined with
        /// Telvovio.Front.Plugin and checks.
        /// </summary>
        private static string ResolveDataDir(string configured, string leaf)
        {
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return configured;
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telvovio.Front.Plugin", leaf);
        }

        /// <summary>
        /// Any value that fails to parse, or is negative, returns the fallback. Zero is kept only
        /// when allowZero is true. For example, "0" with allowZero false returns the fallback, "0"
        /// with allowZero true returns 0, and "-5" always returns the fallback.
        /// </summary>
        private static int ParseInt(string v, int fallback, bool allowZero = false)
        {
            if (!int.TryParse(v, out int value) || (value <= 0 && !(allowZero && value == 0)))
            {
                return fallback;
            }
            return value;
        }

        private static string Get(NameValueCollection settings, string key, string fallback)
        {
            // The null-conditional index tolerates a missing settings collection and returns the
            // fallback.
            string? value = settings?[key];
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value!.Trim();
            }
            return fallback;
        }

        /// <summary>
        /// bool.TryParse accepts only "true" or "false", in any letter case. Values such as "1" or
        /// "yes" give the fallback.
        /// </summary>
        private static bool ParseBool(string v, bool fallback)
        {
            if (!bool.TryParse(v, out bool value))
            {
                return fallback;
            }
            return value;
        }
    }
}
