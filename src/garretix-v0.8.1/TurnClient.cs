namespace EvsaLin;

/// <summary>TURN (RFC 5766) client over UDP for relayed call media.</summary>
internal sealed class TurnClient : IDisposable
{
    public TurnClient(string server, int port, string username, string password, Action<string> log) { }

    public Task<bool> AllocateAsync() => Task.FromResult(false);

    public void Dispose() { }
}
