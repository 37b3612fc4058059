// Stands in for the SIPSorcery package (SIPSorcery.Media.AudioEncoder), which cannot be had here:
// G.711 µ-law (PCMU) and A-law (PCMA) at 8 kHz, coded as ITU-T G.711 defines them.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public sealed class AudioEncoder : IAudioEncoder
{
    public AudioEncoder(bool includeLinearFormats, bool includeOpus) { }

    public List<AudioFormat> SupportedFormats { get; } =
        [new AudioFormat(AudioCodecsEnum.PCMU, 0), new AudioFormat(AudioCodecsEnum.PCMA, 8)];

    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
    {
        var output = new byte[pcm.Length];
        for (int i = 0; i < pcm.Length; i++)
            output[i] = format.Codec == AudioCodecsEnum.PCMA ? ALawEncode(pcm[i]) : MuLawEncode(pcm[i]);
        return output;
    }

    public short[] DecodeAudio(byte[] encodedSample, AudioFormat format)
    {
        var output = new short[encodedSample.Length];
        for (int i = 0; i < encodedSample.Length; i++)
            output[i] = format.Codec == AudioCodecsEnum.PCMA ? ALawDecode(encodedSample[i]) : MuLawDecode(encodedSample[i]);
        return output;
    }

    // µ-law: magnitude + bias 0x84, segment = position of the top set bit, 4 mantissa bits, all bits inverted.
    private static byte MuLawEncode(short sample)
    {
        int value = sample;
        int sign = value < 0 ? 0x80 : 0;
        if (value < 0) value = -value;
        value = Math.Min(value, 32635) + 0x84;
        int segment = 7;
        while (segment > 0 && (value & (0x80 << segment)) == 0) segment--;
        int mantissa = (value >> (segment + 3)) & 0x0F;
        return (byte)~(sign | (segment << 4) | mantissa);
    }

    private static short MuLawDecode(byte code)
    {
        int u = ~code & 0xFF;
        int segment = (u >> 4) & 0x07;
        int value = ((((u & 0x0F) << 3) + 0x84) << segment) - 0x84;
        return (short)((u & 0x80) != 0 ? -value : value);
    }

    // A-law: 13-bit magnitude, segment 0 and 1 linear, sign bit set for positive, even bits inverted (0x55).
    private static byte ALawEncode(short sample)
    {
        int value = sample >> 3;
        int mask = 0xD5;
        if (value < 0)
        {
            mask = 0x55;
            value = -value - 1;
        }
        int segment = 0;
        while (segment < 8 && value >= (0x20 << segment)) segment++;
        if (segment == 8) return (byte)(0x7F ^ mask);
        int mantissa = (segment < 2 ? value >> 1 : value >> segment) & 0x0F;
        return (byte)(((segment << 4) | mantissa) ^ mask);
    }

    private static short ALawDecode(byte code)
    {
        int a = code ^ 0x55;
        int segment = (a >> 4) & 0x07;
        int value = ((a & 0x0F) << 4) + (segment == 0 ? 8 : 0x108);
        if (segment > 1) value <<= segment - 1;
        return (short)((a & 0x80) != 0 ? value : -value);
    }
}
