/*
 * Data shapes exchanged with the license service: license state, results of checks and actions,
 * order and payment details, plan offerings, and the customer data sent when placing an order.
 * Most are records or init-only classes, so a result is built once and then only read.
 * OrderRequest alone has settable properties and can be filled in after construction.
 */
using System;
using System.Collections.Generic;

namespace AlreDex.Desktop.Services
{
    /// <summary>
    /// String properties start non-null, either empty or "trial" for Plan, so readers need not
    /// null-check them. Only ExpiresAtUtc and Reason are nullable.
    /// </summary>
    public sealed class LicenseInfo
    {
        public LicenseStatus Status { get; init; }
        public bool CanUse { get; init; }
        public string Plan { get; init; } = "trial";
        public DateTime? ExpiresAtUtc { get; init; }
        public int DaysLeft { get; init; }
        public int TrialDays { get; init; }
        public string LicenseKey { get; init; } = "";
        public string CustomerEmail { get; init; } = "";
        public string? Reason { get; init; }
        public string SupportEmail { get; init; } = "support@vendor.example";
        public int DeviceNo { get; init; }
        public DateTime ServerTimeUtc { get; init; }
    }

    public sealed record LicenseCheckResult(LicenseCheckOutcome Outcome, LicenseInfo? Info = null, string? Error = null)
    {
        /// <summary>
        /// True only when the outcome is Ok and Info is present, so an Ok outcome that carries no
        /// Info still reads as not OK.
        /// </summary>
        public bool IsOk => Outcome == LicenseCheckOutcome.Ok && Info is not null;
    }

    public sealed record LicenseActionResult(bool Ok, string? Error = null, LicenseInfo? Info = null);

    public sealed class LicenseOrder
    {
        public string OrderCode { get; init; } = "";
        public string Plan { get; init; } = "";
        public string Amount { get; init; } = "";
        public string Currency { get; init; } = "";
        public string Status { get; init; } = "";
        public string Email { get; init; } = "";
        public string BankName { get; init; } = "";
        public string AccountHolder { get; init; } = "";
        public string Iban { get; init; } = "";
        public string Swift { get; init; } = "";
        public DateTime? NotifiedAtUtc { get; init; }
        public DateTime? ExpiresAtUtc { get; init; }
    }

    public sealed record LicensePlan(string Name, string Amount, string Currency, int Days, int MaxDevices);

    /// <summary>
    /// Plans is declared non-nullable, unlike Error and Order, which may be null.
    /// </summary>
    public sealed record OrderStatusResult(
        bool Ok,
        string? Error,
        LicenseOrder? Order,
        IReadOnlyList<LicensePlan> Plans,
        bool SalesOpen);

    public sealed class OrderRequest
    {
        public string Plan { get; set; } = "";
        public string Email { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Company { get; set; } = "";
        public string TaxOffice { get; set; } = "";
        public string TaxNumber { get; set; } = "";
        public string Address { get; set; } = "";
        public string Phone { get; set; } = "";
    }
}
