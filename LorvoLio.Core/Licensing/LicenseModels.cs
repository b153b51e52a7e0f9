namespace LorvoLio.Core.Licensing;

/// <summary>
/// File presence + signed-blob checks + product + expiry +
/// the locked-file path behind the product override, and the optional
/// user-only PC-bound relock. A valid license only unlocks the local cache
/// list-updates; it never grants camera data, and no third-party
/// camera feed (e.g. FL511, HTTP 429) is ever treated as licensed.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Members take implicit values starting at 0 here. Inserting one shifts every later number, so
    /// append new states at the end if any value is stored as an integer.
    /// </summary>
    Valid,             // signed (or the override branch), product matches, not expired, clock sane
    Missing,           // no CamFinder.lic and no override dir → browse + search only (ships live)
    Invalid,           // present but signature verification failed (or a malformed/tampered locked file)
    WrongProduct,      // valid signature, wrong Product (a Sweep/Gridline key never unlocks Listings)
    Expired,           // valid signature + current product, past Expires + grace
    ClockBehind,       // device clock before Issued — fail closed
    NotLocked,         // override present but the signed CamFinder.lic fails the product →
                       //   identical to Missing (a self-owner cannot unlock over a lockout)
    WrongPc,           // valid license but this PC is not in its BoundPCs, or the trusted
                       //   timestamp is unavailable (all Missing) → unlock refused. ONLY produced
                       //   by LicenseService.TryVerifyAtStartup's Missing→relock edge.
    OnlineLimited      // last online check was a DEFINITIVE not_licensed/revoked >= 7 days ago →
                       //   paid list/source fetch refused until a re-check succeeds. ONLY produced by
                       //   ListGate's online-tier overlay on Valid — a pure Verify can never yield this.
}

/// <summary>
/// The aged online-verification tier fused INTO the one
/// <see cref="LicenseStatus"/> (no conflicting third state, no second value the
/// "Invalid is failed" invariant must not learn). Top-level so the LicenseGeneratorTest twin can pin
/// it exactly.
/// </summary>
public enum OnlineCheckTier
{
    NotRequired,       // non-Network service modes or locked — brief File-B gap tolerated, not this record
    Ok,                // last check licensed (Valid), OR an unprovable/undefinitive outcome inside the grace window
    Warning,           // 3→14 day window, or an UNDEFINITIVE outcome 7→14d — Home "reconnect to keep using paid lists" chip
    /// <summary>
    /// Only this tier maps onto a LicenseStatus member (OnlineLimited). The other tiers add no
    /// status of their own. For example, a definitive not-licensed result on day 7 is Limited,
    /// while an undefinitive one on day 7 through 14 stays Warning.
    /// </summary>
    Limited            // DefinitiveNotCurrent >= 7d → OnlineLimited (exactly "6 days licensed, 7 days limited")
}
