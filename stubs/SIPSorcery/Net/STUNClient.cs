// Stands in for the SIPSorcery package (SIPSorcery.Net), which cannot be had here.
using System.Net;

namespace SIPSorcery.Net;

public static class STUNClient
{
    public static IPAddress? GetPublicIPAddress(string stunServer, int port = 3478) => throw new NotSupportedException();
}
