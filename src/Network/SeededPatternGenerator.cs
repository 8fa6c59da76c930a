namespace SpeedTest.Network;

/// <summary>
/// Deterministic seeded PRNG for random pattern nonce verification.
/// Two instances seeded identically produce identical byte streams,
/// enabling byte-exact random data verification.
/// </summary>
public class SeededPatternGenerator
{
    /// <summary>
    /// A lock keeps each fill and its position update together, so callers sharing one generator
    /// never see interleaved streams.
    /// </summary>
    private readonly System.Random _random;
    private long _position;
    private readonly object _lock = new();

    public SeededPatternGenerator(int seed)
    {
        _random = new System.Random(seed);
        _position = 0;
    }

    /// <summary>
    /// Fills buffer with next bytes from the seeded stream, advancing the position.
    /// </summary>
    public void FillBuffer(byte[] buffer, int offset, int count)
    {
        lock (_lock)
        {
            // The sender and the verifier must ask for the same chunk sizes in the same order to
            // get matching bytes.
            _random.NextBytes(buffer.AsSpan(offset, count));
            _position += count;
        }
    }

    /// <summary>
    /// Fills entire buffer with next bytes from the seeded stream.
    /// </summary>
    public void FillBuffer(byte[] buffer)
    {
        lock (_lock)
        {
            _random.NextBytes(buffer);
            _position += buffer.Length;
        }
    }

    /// <summary>
    /// Current position in the byte stream (total bytes generated).
    /// </summary>
    public long Position
    {
        get { lock (_lock) return _position; }
    }
}
