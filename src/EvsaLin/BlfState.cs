namespace EvsaLin;

internal enum BlfState
{
    /// <summary>
    /// Unknown, and any unlisted value, paints a muted dot and a dash.
    /// </summary>
    Unknown = 0,
    Idle = 1,
    Ringing = 2,
    Busy = 3,
}

/// <summary>One monitored extension and its live state on the Lines page.</summary>
internal sealed class BlfLine
{
    public string Extension { get; set; } = "";
    public string Label { get; set; } = "";
    public BlfState State { get; set; }
}
