/*
 * Checks received chunks against the data pattern the sender is expected to use, and keeps running
 * totals of chunks and bytes checked and found corrupt. VerifyBuffer picks a verifier by pattern
 * and, on a mismatch, adds the count of bad bytes; the counters are updated with Interlocked.
 * Constant patterns must match exactly, while the incrementing and alternating patterns only need
 * to be consistent within the chunk, which may start anywhere in the cycle. Random compares byte
 * for byte against a seeded stream, which must be consumed in the order the sender produced it.
 */
using System.Threading;
using SpeedTest.Models;

namespace SpeedTest.Network;

public class TcpIntegrityTracker
{
    private readonly DataPattern _pattern;
    private readonly byte _customByte;
    /// <summary>
    /// Set only by the seeded constructor with the Random pattern. When it is null, Random chunks
    /// always pass.
    /// </summary>
    private readonly SeededPatternGenerator? _seededGenerator;

    private long _corruptBytes;
    private long _totalBytesChecked;
    private long _corruptChunks;
    private long _totalChunksChecked;

    /// <summary>
    /// Chunk counts, exposed under packet names.
    /// </summary>
    public long CorruptPackets => _corruptChunks;
    public long TotalPacketsChecked => _totalChunksChecked;

    /// <summary>
    /// Reused scratch space for the expected Random bytes. It only grows, to the size of the
    /// largest chunk seen.
    /// </summary>
    private byte[] _verifyBuffer = Array.Empty<byte>();

    public TcpIntegrityTracker(DataPattern pattern, byte customByte = 0)
    {
        _pattern = pattern;
        _customByte = customByte;
    }

    /// <summary>
    /// The seed must match the sender's so that both generators produce the same stream. For any
    /// pattern other than Random, the seed is ignored.
    /// </summary>
    public TcpIntegrityTracker(DataPattern pattern, int seed, byte customByte = 0) : this(pattern, customByte)
    {
        if (pattern == DataPattern.Random)
            _seededGenerator = new SeededPatternGenerator(seed);
    }

    public bool VerifyBuffer(ReadOnlySpan<byte> data)
    {
        Interlocked.Increment(ref _totalChunksChecked);
        Interlocked.Add(ref _totalBytesChecked, data.Length);

        // Patterns with no verifier pass every chunk.
        bool valid = _pattern switch
        {
            DataPattern.Zeros => VerifyConstant(data, 0),
            DataPattern.Ones => VerifyConstant(data, 255),
            DataPattern.Alt55 => VerifyConstant(data, 0x55),
            DataPattern.AltAA => VerifyConstant(data, 0xAA),
            DataPattern.Custom => VerifyConstant(data, _customByte),
            DataPattern.Incrementing => VerifyIncrementing(data),
            DataPattern.MicrowaveStress => VerifyMicrowave(data),
            DataPattern.HighBitToggle => VerifyHighBitToggle(data),
            DataPattern.Random => VerifyRandom(data),
            _ => true
        };

        if (!valid)
        {
            Interlocked.Increment(ref _corruptChunks);
            // Corrupt bytes are counted only for chunks that failed.
            long corrupt = CountCorruptBytes(data);
            Interlocked.Add(ref _corruptBytes, corrupt);
        }

        return valid;
    }

    private static bool VerifyConstant(ReadOnlySpan<byte> data, byte expected)
    {
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] != expected)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Each byte must be one more than the previous, modulo 256, starting from whatever value the
    /// chunk begins with, e.g. FE FF 00 01 passes. Chunks of 0 or 1 byte pass.
    /// </summary>
    private static bool VerifyIncrementing(ReadOnlySpan<byte> data)
    {
        for (int i = 1; i < data.Length; i++)
        {
            if (data[i] != (byte)((data[i - 1] + 1) & 0xFF))
                return false;
        }
        return true;
    }

    private static bool VerifyMicrowave(ReadOnlySpan<byte> data)
    {
        // Chunks under 4 bytes pass. The first byte fixes the phase: a chunk starting 0xF0 gives
        // offset 2 and must continue 0x0F, 0xCC, 0x33.
        if (data.Length < 4) return true;
        byte[] pattern = { 0xCC, 0x33, 0xF0, 0x0F };
        // Find starting offset: first byte could be any of the 4 pattern values
        int offset = -1;
        for (int i = 0; i < 4; i++)
        {
            if (data[0] == pattern[i]) { offset = i; break; }
        }
        if (offset < 0) return false;
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] != pattern[(offset + i) % 4])
                return false;
        }
        return true;
    }

    private static bool VerifyHighBitToggle(ReadOnlySpan<byte> data)
    {
        // Chunks under 2 bytes pass unchecked.
        if (data.Length < 2) return true;
        // First byte determines the pattern direction
        // data[0] == 0xFF: even indices should be 0xFF, odd indices should be 0x00
        // data[0] == 0x00: even indices should be 0x00, odd indices should be 0xFF
        byte first = data[0];
        if (first != 0xFF && first != 0x00) return false;
        byte expectedEven = first;
        byte expectedOdd = (byte)((first == 0xFF) ? 0x00 : 0xFF);
        for (int i = 1; i < data.Length; i++)
        {
            byte expected = (i % 2 == 0) ? expectedEven : expectedOdd;
            if (data[i] != expected)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Each call takes data.Length bytes from the seeded stream even when the chunk fails. Chunks
    /// must therefore be verified in the order they were sent with none skipped, or every later
    /// chunk will mismatch.
    /// </summary>
    private bool VerifyRandom(ReadOnlySpan<byte> data)
    {
        if (_seededGenerator == null) return true;
        if (_verifyBuffer.Length < data.Length)
            _verifyBuffer = new byte[data.Length];
        _seededGenerator.FillBuffer(_verifyBuffer, 0, data.Length);
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] != _verifyBuffer[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// For constant patterns, counts the bytes that differ from the constant. For every other
    /// pattern the whole chunk counts as corrupt, e.g. one wrong byte in a 1000-byte Random chunk
    /// adds 1000.
    /// </summary>
    private long CountCorruptBytes(ReadOnlySpan<byte> data)
    {
        byte expected = _pattern switch
        {
            DataPattern.Zeros => (byte)0,
            DataPattern.Ones => (byte)255,
            DataPattern.Alt55 => (byte)0x55,
            DataPattern.AltAA => (byte)0xAA,
            DataPattern.Custom => _customByte,
            _ => (byte)0
        };

        bool isConstant = _pattern is DataPattern.Zeros or DataPattern.Ones
            or DataPattern.Alt55 or DataPattern.AltAA or DataPattern.Custom;

        if (isConstant)
        {
            long corrupt = 0;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] != expected) corrupt++;
            }
            return corrupt;
        }

        return data.Length;
    }
}
