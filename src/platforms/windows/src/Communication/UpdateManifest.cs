using System.Text.Json.Serialization;

namespace EvsaLin;

// placeholder by the lead so the build runs; helper-2 owns and replaces this file
internal sealed class UpdateManifest
{
    [JsonPropertyName("product")] public string? Product { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("files")] public Dictionary<string, UpdateFile> Files { get; set; } = new();
}

internal sealed class UpdateFile
{
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
}
