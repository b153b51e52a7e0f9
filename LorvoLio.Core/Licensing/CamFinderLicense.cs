namespace LorvoLio.Core.Licensing;

/// <summary>
/// The data held in a .camlicense file.
/// </summary>
public sealed record CamFinderLicense(
    string Customer,
    string Email,
    string LicenseId,
    DateOnly Issued,
    DateOnly Expires,
    bool VmFlagged = false);
