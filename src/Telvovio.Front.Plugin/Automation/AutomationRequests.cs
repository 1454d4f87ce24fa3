/*
 * Defines the request bodies the automation API reads, as mutable classes with public get/set
 * properties and no logic. Optional numbers and flags are nullable value types, so a field left
 * out of the JSON stays null and can be told apart from an explicit 0 or false.
 */
using System.Collections.Generic;
using Telvovio.Front.Plugin.Reservations;
using Newtonsoft.Json;

// Request DTOs for the loopback automation API (AutomationServer).
// Plain public properties only.

namespace Telvovio.Front.Plugin.Automation
{
    // ---- requests ----------------------------------------------------------

    public sealed class ReserveRequest
    {
        /// <summary>
        /// Both table fields are optional; nothing in this class requires either one to be set.
        /// </summary>
        public string TableId { get; set; }
        public int? TableNumber { get; set; }
        public string GuestName { get; set; }
        public string Phone { get; set; }
        public int? GuestsCount { get; set; }
        public string Comment { get; set; }
        public string ActivityType { get; set; }
        public int? StartInMinutes { get; set; }
    }

    public sealed class OpenOrderRequest
    {
        public string ReserveId { get; set; }
        public string ExternalNumber { get; set; }
    }

    public sealed class WalkinOrderRequest
    {
        public string TableId { get; set; }
        public int? TableNumber { get; set; }
        public string ExternalNumber { get; set; }
    }

    /// <summary>
    /// One line item; the same shape is used by AddItemsRequest.Items and RunCjmRequest.Items.
    /// </summary>
    public sealed class ItemDto
    {
        public string ProductId { get; set; }
        public decimal? Amount { get; set; }
    }

    public sealed class AddItemsRequest
    {
        public string OrderId { get; set; }
        public List<ItemDto> Items { get; set; }
    }

    public sealed class ExternalNumberRequest
    {
        public string OrderId { get; set; }
        public string ExternalNumber { get; set; }
    }

    public sealed class ApplyDiscountRequest
    {
        public string OrderId { get; set; }
        public bool? DryRun { get; set; }
    }

    public sealed class BillRequest
    {
        public string OrderId { get; set; }
        public int? TapeWidth { get; set; }
    }

    public sealed class PayRequest
    {
        public string OrderId { get; set; }
        public string PaymentTypeId { get; set; }
        public string PaymentKind { get; set; }
    }

    /// <summary>
    /// Every selector is optional; the class itself does not require any of them to be set.
    /// </summary>
    public sealed class CleanupRequest
    {
        public string OrderId { get; set; }
        public string ReserveId { get; set; }
        public string ExternalNumberPrefix { get; set; }
        public bool? TelvovioSweep { get; set; }
        public string CommentMarker { get; set; }
    }

    /// <summary>
    /// Repeats in one body most fields of ReserveRequest, WalkinOrderRequest, ApplyDiscountRequest
    /// and PayRequest, with Bill and Pay flags; items may come as the Items list or as a single
    /// ProductId with Amount, and nothing here stops both from being set.
    /// </summary>
    public sealed class RunCjmRequest
    {
        public string TableId { get; set; }
        public int? TableNumber { get; set; }
        public string GuestName { get; set; }
        public string Phone { get; set; }
        public int? GuestsCount { get; set; }
        public string Comment { get; set; }
        public string ExternalNumber { get; set; }
        public List<ItemDto> Items { get; set; }
        public string ProductId { get; set; }
        public decimal? Amount { get; set; }
        public string DiscountTrigger { get; set; }
        public bool? DryRun { get; set; }
        public bool? Bill { get; set; }
        public bool? Pay { get; set; }
        public string PaymentTypeId { get; set; }
        public string PaymentKind { get; set; }
        public int? StartInMinutes { get; set; }
    }

    /// <summary>
    /// Holds both a single Reservation and a Reservations list; the class does not enforce that
    /// only one of them is used.
    /// </summary>
    public sealed class PutReservationsRequest
    {
        public ReservationTerms Reservation { get; set; }
        public List<ReservationTerms> Reservations { get; set; }
        public bool? ReplaceAll { get; set; }
        /// <summary>The server's revision the client saw.</summary>
        public long? Revision { get; set; }
    }

    public sealed class BackendConfigRequest
    {
        /// <summary>Absolute URL of the POS backend.</summary>
        public string BaseUrl { get; set; }
        public string PosToken { get; set; }
        public bool? ClearMirror { get; set; }
    }
}
