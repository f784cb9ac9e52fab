namespace VelteRio.Video.Codecs;

/// <summary>
/// Reads an RBSP (a NAL unit payload with its emulation-prevention bytes removed) bit by bit,
/// most significant bit first. Reading past the end throws <see cref="FormatException"/>.
/// </summary>
public struct BitReader
{
    private readonly byte[] _data;
    private long _bit;

    public BitReader(byte[] rbsp)
    {
        _data = rbsp;
        _bit = 0;
    }

    /// <summary>Removes each 0x03 that follows two zero bytes (the NAL emulation-prevention byte).</summary>
    public static byte[] ToRbsp(ReadOnlySpan<byte> nal)
    {
        var result = new byte[nal.Length];
        int n = 0, zeros = 0;
        foreach (var b in nal)
        {
            if (zeros >= 2 && b == 0x03) { zeros = 0; continue; }
            zeros = b == 0 ? zeros + 1 : 0;
            result[n++] = b;
        }
        return result[..n];
    }

    /// <summary>The next <paramref name="bits"/> bits (at most 32) as an unsigned number.</summary>
    public uint U(int bits)
    {
        uint value = 0;
        for (int i = 0; i < bits; i++)
            value = (value << 1) | (Flag() ? 1u : 0u);
        return value;
    }

    /// <summary>An unsigned Exp-Golomb code.</summary>
    public uint Ue()
    {
        int zeros = 0;
        while (!Flag())
            if (++zeros > 31) throw new FormatException("Exp-Golomb code longer than 32 bits.");
        return (uint)((1UL << zeros) - 1 + U(zeros));
    }

    /// <summary>A signed Exp-Golomb code: 1, -1, 2, -2, ... for 1, 2, 3, 4, ...</summary>
    public int Se()
    {
        var k = Ue();
        return (k & 1) == 1 ? (int)((k + 1) / 2) : -(int)(k / 2);
    }

    public bool Flag()
    {
        if (_bit >= (long)_data.Length * 8) throw new FormatException("Read past the end of the RBSP.");
        var set = (_data[_bit >> 3] >> (7 - (int)(_bit & 7)) & 1) == 1;
        _bit++;
        return set;
    }

    public void Skip(long bits)
    {
        if (_bit + bits > (long)_data.Length * 8) throw new FormatException("Skip past the end of the RBSP.");
        _bit += bits;
    }
}
