using System.Runtime.CompilerServices;

namespace SpeedTest.Network;

/// <summary>
/// CRC32 (IEEE 802.3) computation and verification.
/// Polynomial 0xEDB88320 (reflected) with lookup table.
/// </summary>
public static class Crc32
{
    private static readonly uint[] Table = GenerateTable();

    private static uint[] GenerateTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            // Bitwise reflected CRC step run on each byte value once, so Compute can then process
            // a whole byte per lookup.
            uint crc = i;
            for (int j = 0; j < 8; j++)
            {
                if ((crc & 1) != 0)
                    crc = (crc >> 1) ^ 0xEDB88320;
                else
                    crc >>= 1;
            }
            table[i] = crc;
        }
        return table;
    }

    /// <summary>
    /// Computes CRC32 over two spans as if they were concatenated (header + payload).
    /// Pass default for data2 to compute over just data1.
    /// </summary>
    public static uint Compute(ReadOnlySpan<byte> data1, ReadOnlySpan<byte> data2 = default)
    {
        // Starting at all ones and inverting at the end follows the IEEE CRC32 convention; both
        // spans feed one running value, so header and payload give the same result as one joined
        // buffer.
        uint crc = 0xFFFFFFFF;
        for (int i = 0; i < data1.Length; i++)
            crc = Table[(crc ^ data1[i]) & 0xFF] ^ (crc >> 8);
        for (int i = 0; i < data2.Length; i++)
            crc = Table[(crc ^ data2[i]) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }

    /// <summary>Verifies data against a known CRC32 value.</summary>
    public static bool Verify(ReadOnlySpan<byte> data1, ReadOnlySpan<byte> data2, uint expected)
        => Compute(data1, data2) == expected;
}
