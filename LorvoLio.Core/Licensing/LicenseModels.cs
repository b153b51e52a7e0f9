namespace LorvoLio.Core.Licensing;

/// <summary>
/// GP-19 bootstrap slice: file presence + signed-blob checks + product + expiry +
/// the P2-07 locked-file path behind the product override. GP-20 adds the optional
/// user-only PC-bound relock. A valid license only unlocks the local cache
/// list-updates (ADR 0001 §6); it never grants camera data, and no third-party
/// camera feed (e.g. FL511, HTTP 429) is ever treated as licensed.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Members take implicit values starting at 0 here. Inserting one shifts every later number, so
    /// append new states at the end if any value is stored as an integer.
    /// </summary>
    Valid,             // signed (REV-1 or the override branch), product matches, not expired, clock sane
    Missing,           // no CamFinder.lic and no override dir → browse + search only (ships live)
    Invalid,           // present but signature verification failed (or a malformed/tampered locked file)
    WrongProduct,      // valid signature, wrong Product (a Sweep/Gridline key never unlocks Listings)
    Expired,           // valid signature + current product, past Expires + grace
    ClockBehind,       // device clock before Issued — fail closed
    NotLocked,         // P2-07: override present but the signed CamFinder.lic fails the product →
                       //   identical to Missing (a self-owner cannot unlock over a lockout)
    WrongPc,           // GP-20: valid license but this PC is not in its BoundPCs, or the trusted
                       //   timestamp is unavailable (all Missing) → unlock refused. ONLY produced
                       //   by LicenseService.TryVerifyAtStartup's AD-5 Missing→relock edge.
    OnlineLimited      // AD-12: last online check was a DEFINITIVE not_licensed/revoked >= 7 days ago →
                       //   paid list/source fetch refused until a re-check succeeds. ONLY produced by
                       //   ListGate's online-tier overlay on Valid — a pure Verify can never yield this.
}

/// <summary>
/// AD-12 (G2): the aged online-verification tier fused INTO the one
/// <see cref="LicenseStatus"/> (no conflicting third state, no second value the
/// "Invalid is failed" invariant must not learn). Top-level so the LicenseGeneratorTest twin can pin
/// it exactly like the GP-23 pin block copies.
/// </summary>
public enum OnlineCheckTier
{
    NotRequired,       // non-Network service modes (ADR 0007) or locked — brief File-B gap tolerated, not this record
    Ok,                // last check licensed (Valid), OR an unprovable/undefinitive outcome inside the window (the AD-18 grace spirit)
    Warning,           // 3→14 day window, or an UNDEFINITIVE outcome 7→14d — Home "reconnect to keep using paid lists" chip
    /// <summary>
    /// Only this tier maps onto a LicenseStatus member (OnlineLimited). The other tiers add no
    /// status of their own. For example, a definitive not-licensed result on day 7 is Limited,
    /// while an undefinitive one on day 7 through 14 stays Warning.
    /// </summary>
    Limited            // DefinitiveNotCurrent >= 7d → OnlineLimited (exactly "6 days licensed, 7 days limited")
}
