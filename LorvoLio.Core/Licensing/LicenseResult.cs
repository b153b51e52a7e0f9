namespace LorvoLio.Core.Licensing;

/// <summary>
/// The outcome of checking a .camlicense file.
/// </summary>
/// <param name="OnlineTier">
/// How authoritative the online check had to be. Offline callers never need
/// to set it.
/// </param>
public sealed record LicenseResult(
    LicenseStatus Status,
    CamFinderLicense? License,
    string Message,
    OnlineCheckTier OnlineTier = OnlineCheckTier.NotRequired,
    string OnlineMessage = "")
{
    public bool IsValid => Status == LicenseStatus.Valid;

    /// <summary>
    /// Counts whole UTC calendar days. The expiry day itself gives 0 and past expiry goes negative.
    /// Expires on the 10th, checked on the 7th, gives 3.
    /// </summary>
    public int? DaysLeft(DateTimeOffset utcNow) => License is null
        ? null
        : License.Expires.DayNumber - DateOnly.FromDateTime(utcNow.UtcDateTime).DayNumber;
}
