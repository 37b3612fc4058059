// Stands in for the SIPSorcery package (SIPSorcery.Net.STUNClient), which cannot be had here:
// an RFC 5389 binding request over UDP, answered with the mapped address.
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.Net;

public static class STUNClient
{
    /// <summary>The address the server saw the request come from; null when no answer comes (3 tries, 1 s each).</summary>
    public static IPAddress? GetPublicIPAddress(string stunServer, int port = 3478)
    {
        var server = Dns.GetHostAddresses(stunServer).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
        using var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 1000 };
        socket.Connect(server, port);
        var request = new STUNMessage(STUNMessage.BindingRequest);
        var buffer = new byte[1500];
        for (int attempt = 0; attempt < 3; attempt++)
        {
            socket.Send(request.ToBytes());
            try
            {
                while (true)
                {
                    var response = STUNMessage.Parse(buffer, socket.Receive(buffer));
                    if (response == null || !response.TransactionId.SequenceEqual(request.TransactionId)) continue;
                    var mapped = response.GetXorAddress(STUNMessage.XorMappedAddress) ?? response.GetAddress(STUNMessage.MappedAddress);
                    return mapped?.Address;
                }
            }
            catch (SocketException) { }
        }
        return null;
    }
}
