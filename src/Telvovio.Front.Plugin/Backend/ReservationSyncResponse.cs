using System.Collections.Generic;
using Telvovio.Front.Plugin.Reservations;
using Newtonsoft.Json;

namespace Telvovio.Front.Plugin.Backend
{
    /// <summary>
    /// Response body of GET /api/v1/integrations/pos/iiko/reservations/sync.
    /// </summary>
    public sealed class ReservationSyncResponse
    {
        /// <summary>Opaque cursor; echo the highest revision seen as next since.</summary>
        [JsonProperty("revision")] public long Revision { get; set; }
        /// <summary>true → since predates the log window: the caller must reset its mirror before applying.</summary>
        [JsonProperty("fullResync")] public bool FullResync { get; set; }
        /// <summary>
        /// True means more changes remain past this page; repeat the call with Revision as since.
        /// </summary>
        [JsonProperty("hasMore")] public bool HasMore { get; set; }
        /// <summary>
        /// Null when the field is absent from the body.
        /// </summary>
        [JsonProperty("reservations")] public List<ReservationTerms> Reservations { get; set; }
    }
}
