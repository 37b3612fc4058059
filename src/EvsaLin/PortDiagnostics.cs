using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace EvsaLin;

/// <summary>
/// One destination to check from this PC, to see whether the network lets
/// a call through to it.
/// </summary>
internal sealed class PortCheckTarget
{
    public string Name = "";
    public string Host = "";
    public int Port;
    public string Protocol = "";
    public string Purpose = "";
    public PortCheckKind Kind;

    // Whether a failure here stops calling altogether.
    public bool Critical;

    /// <summary>
    /// Informational targets show only the host. Others show host and port, e.g.
    /// "example.org:5060".
    /// </summary>
    public string Where => Kind == PortCheckKind.Informational ? Host : Host + ":" + Port;
}

internal sealed class PortCheckResult
{
    public PortCheckTarget Target = new();
    public PortCheckState State;
    public string Detail = "";
    public long Milliseconds;
    /// <summary>
    /// Only these three states count as failures. Every other state does not.
    /// </summary>
    public bool IsFailure => State == PortCheckState.Blocked ||
                             State == PortCheckState.NoAnswer ||
                             State == PortCheckState.DnsFailed;
}
