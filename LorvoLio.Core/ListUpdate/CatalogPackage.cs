/*
 * Data shapes for a camera-list update package. CatalogInfo holds the manifest fields.
 * CatalogPackage pairs that info with the parsed camera list and a free-form string metadata map.
 */
using System;
using System.Collections.Generic;

namespace LorvoLio.Core.ListUpdate;

/// <summary>
/// Catalog package: manifest info plus the camera list.
/// </summary>
public sealed record CatalogInfo(
    string Label,
    long Sequence,
    DateTimeOffset GeneratedUtc,
    int CameraCount,
    IReadOnlyDictionary<string, int> SourceCounts,
    string ContentSha256,
    long ContentBytes,
    string MinAppVersion,
    string File,
    long Size,
    string Sha256);

public sealed class CatalogPackage
{
    public required CatalogInfo Info { get; init; }

    public required IReadOnlyList<Camera> Cameras { get; init; }
    public required IReadOnlyDictionary<string, string> Meta { get; init; }
}
