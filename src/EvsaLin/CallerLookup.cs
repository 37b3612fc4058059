using System.Text.Json.Serialization;

namespace EvsaLin;

/// <summary>
/// Result of a reverse lookup of an incoming caller's number.
/// </summary>
public sealed class CallerLookup
{
    /// <summary>The number as the server normalised it.</summary>
    [JsonPropertyName("phone_number")] public string? PhoneNumber { get; set; }

    /// <summary>
    /// Decides which URL Link returns: ViewUrl when true, UpdateUrl when false. If the field is
    /// absent from the JSON it stays false, so UpdateUrl is opened.
    /// </summary>
    [JsonPropertyName("found")] public bool Found { get; set; }

    /// <summary>
    /// Opened in the browser when <see cref="Found"/>: the page for this number.
    /// </summary>
    [JsonPropertyName("view_url")] public string? ViewUrl { get; set; }

    /// <summary>Opened instead when the caller is unrecorded — where to add them.</summary>
    [JsonPropertyName("update_url")] public string? UpdateUrl { get; set; }

    /// <summary>Seconds.</summary>
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }

    /// <summary>The URL the menu item opens.</summary>
    [JsonIgnore] public string? Link => Found ? ViewUrl : UpdateUrl;
}
