using SIPSorcery.Media;

namespace EvsaLin;

/// <summary>A media session whose RTP goes through a TURN relay.</summary>
internal sealed class TurnRelayMediaSession : VoIPMediaSession
{
    public TurnRelayMediaSession(MediaEndPoints mediaEndPoints, TurnClient turn, Action<string> log) : base(mediaEndPoints) { }

    public void StopRelayBridge() { }
}
