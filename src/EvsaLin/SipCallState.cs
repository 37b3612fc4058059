/*
 * Lists the states a call moves through, from idle to failed.
 */
namespace EvsaLin;

internal enum SipCallState
{
    Idle = 0,
    Calling = 1,
    Ringing = 2,
    Connected = 3,
    Incoming = 4,
    Failed = 5,
}
