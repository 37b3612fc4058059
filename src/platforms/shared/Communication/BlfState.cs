namespace EvsaLin;

internal enum BlfState
{
    Unknown = 0,
    Idle = 1,
    Ringing = 2,
    Busy = 3,
}
