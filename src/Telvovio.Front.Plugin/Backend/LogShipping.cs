using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvovio.Front.Plugin.Backend
{
    // POST /api/v1/integrations/pos/iiko/logs — agent log shipping.

    /// <summary>
    /// One shipped log record.
    /// </summary>
    public sealed class LogShipRecord
    {
        /// <summary>
        /// Kept as a string, so the timestamp is sent in whatever format the sender produced; no
        /// date parsing happens here.
        /// </summary>
        [JsonProperty("ts")] public string Ts { get; set; }
        [JsonProperty("level")] public string Level { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
        /// <summary>
        /// Logger and Fields are left out of the JSON when null, rather than sent as null.
        /// </summary>
        [JsonProperty("logger", NullValueHandling = NullValueHandling.Ignore)] public string Logger { get; set; }
        [JsonProperty("fields", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, string> Fields { get; set; }
    }

    public sealed class LogShipRequest
    {
        [JsonProperty("agentVersion")] public string AgentVersion { get; set; }
        [JsonProperty("records")] public List<LogShipRecord> Records { get; set; }
    }

    /// <summary>
    /// Response of the log shipping route, including the live log config
    /// (enabled flag, effective level, batch and interval limits).
    /// </summary>
    public sealed class LogShipResponse
    {
        /// <summary>
        /// Accepted and Dropped count records from the request just sent; the other fields carry
        /// the current log config for later batches.
        /// </summary>
        [JsonProperty("accepted")] public int Accepted { get; set; }
        [JsonProperty("dropped")] public int Dropped { get; set; }
        [JsonProperty("enabled")] public bool Enabled { get; set; }
        [JsonProperty("effectiveLevel")] public string EffectiveLevel { get; set; }
        [JsonProperty("maxBatchRecords")] public int MaxBatchRecords { get; set; }
        [JsonProperty("minIntervalSeconds")] public int MinIntervalSeconds { get; set; }
    }

    // POST /api/v1/integrations/pos/iiko/agent/checkin — agent checkin.

    /// <summary>
    /// What this POS (and its agent) currently hold, reported on every
    /// checkin.
    /// </summary>
    public sealed class AgentCheckinRequest
    {
        [JsonProperty("agentVersion")] public string AgentVersion { get; set; }
        [JsonProperty("configRevision")] public long ConfigRevision { get; set; }
        /// <summary>ISO8601 instant the agent process started, UTC.</summary>
        [JsonProperty("startedAt")] public string StartedAt { get; set; }
        [JsonProperty("pos")] public AgentCashStatus Pos { get; set; }
        [JsonProperty("stats")] public AgentStats Stats { get; set; }
        [JsonProperty("host")] public AgentHost Host { get; set; }
    }

    public sealed class AgentCashStatus
    {
        /// <summary>
        /// Status is free text on the wire; "OK" is the only value named here.
        /// </summary>
        public const string StatusOk = "OK";

        [JsonProperty("status")] public string Status { get; set; }
        /// <summary>
        /// Server version and last-OK time are left out of the JSON when null.
        /// </summary>
        [JsonProperty("serverVersion", NullValueHandling = NullValueHandling.Ignore)] public string ServerVersion { get; set; }
        [JsonProperty("lastOkAt", NullValueHandling = NullValueHandling.Ignore)] public string LastOkAt { get; set; }
    }

    public sealed class AgentStats
    {
        [JsonProperty("spoolPending")] public int SpoolPending { get; set; }
        [JsonProperty("spoolDead")] public int SpoolDead { get; set; }
    }

    /// <summary>
    /// "host" is three fields only: hostname (no OS username), os, clock.
    /// </summary>
    public sealed class AgentHost
    {
        [JsonProperty("hostname")] public string Hostname { get; set; }
        [JsonProperty("os")] public string Os { get; set; }
        [JsonProperty("clock")] public string Clock { get; set; }
    }

    public sealed class AgentCheckinResponse
    {
        /// <summary>
        /// Stays null, not an empty list, when the response has no "commands" field.
        /// </summary>
        [JsonProperty("commands")] public List<AgentCommand> Commands { get; set; }
        /// <summary>
        /// Config documents, kept fully dynamic as a JObject rather than a
        /// typed DTO.
        /// </summary>
        [JsonProperty("config")] public JObject Config { get; set; }
        [JsonProperty("directives")] public AgentDirectives Directives { get; set; }
    }

    public sealed class AgentCommand
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("issuedAt")] public string IssuedAt { get; set; }
        [JsonProperty("payload")] public JToken Payload { get; set; }
    }

    /// <summary>
    /// What one agent command handler returned: one of the three outcomes
    /// (OK / RETRYABLE / FAILED) plus an optional error and payload.
    /// </summary>
    public sealed class AgentCommandResult
    {
        public const string OutcomeOk = "OK";
        public const string OutcomeRetryable = "RETRYABLE";
        public const string OutcomeFailed = "FAILED";

        /// <summary>
        /// Expected to hold one of the three outcome constants above, but the property accepts any
        /// string.
        /// </summary>
        [JsonProperty("outcome")] public string Outcome { get; set; }
        /// <summary>
        /// Error and Payload are left out of the JSON when null, so an OK result can carry just the
        /// outcome.
        /// </summary>
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)] public string Error { get; set; }
        [JsonProperty("payload", NullValueHandling = NullValueHandling.Ignore)] public JToken Payload { get; set; }
    }

    public sealed class AgentDirectives
    {
        /// <summary>
        /// Plain int, so an absent field deserializes as 0.
        /// </summary>
        [JsonProperty("checkinIntervalSeconds")] public int CheckinIntervalSeconds { get; set; }
        [JsonProperty("minSupportedVersion")] public string MinSupportedVersion { get; set; }
    }
}
