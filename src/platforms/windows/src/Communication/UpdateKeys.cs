namespace EvsaLin;

// placeholder by the lead so the build runs; helper-2 owns and replaces this file
internal static class UpdateKeys
{
    public static bool Verify(byte[] body, byte[] signature) => false;
}
