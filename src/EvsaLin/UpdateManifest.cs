using System.Text.Json.Serialization;

namespace EvsaLin;

/// <summary>
/// update.json: the newest version of the product and, for each platform, the installer to fetch.
/// Believed only once <see cref="UpdateKeys"/> has verified its signature.
/// </summary>
internal sealed class UpdateManifest
{
    /// <summary>
    /// Must equal Updater.Product, or the manifest is rejected.
    /// </summary>
    [JsonPropertyName("product")] public string? Product { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }

    /// <summary>Keyed by platform, e.g. <c>mac-arm64</c>, <c>mac-x64</c>.</summary>
    [JsonPropertyName("files")] public Dictionary<string, UpdateFile> Files { get; set; } = new();
}

/// <summary>One platform's installer: where it is, and what it must hash to and weigh.</summary>
internal sealed class UpdateFile
{
    /// <summary>Absolute, or relative to update.json.</summary>
    [JsonPropertyName("url")] public string? Url { get; set; }
    /// <summary>
    /// Updater requires 64 hex characters and compares them case-insensitively.
    /// </summary>
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    /// <summary>
    /// Updater accepts 1 to 400 MiB. A missing size reads as 0 and is rejected.
    /// </summary>
    [JsonPropertyName("size")] public long Size { get; set; }
}
