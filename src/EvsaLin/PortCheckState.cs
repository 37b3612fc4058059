/*
 * Enumerates port-check kinds and the results a single check can end in.
 */
namespace EvsaLin;

internal enum PortCheckKind
{
    Tcp = 0,
    SipUdp = 1,
    Stun = 2,
    Informational = 3,
}

internal enum PortCheckState
{
    Pending = 0,
    Running = 1,
    Open = 2,
    Blocked = 3,
    NoAnswer = 4,
    DnsFailed = 5,
    NotTested = 6,
}
