/*
 * Overwrites a whole buffer with one of the test data patterns, chosen by a DataPattern value. The
 * fixed patterns depend only on each byte's index within this buffer, so they restart at index 0
 * on every call.
 */
using SpeedTest.Models;

namespace SpeedTest.Network;

public static class PatternGenerator
{
    /// <summary>
    /// customByte is used only by Custom. A pattern value not handled here leaves the buffer
    /// unchanged.
    /// </summary>
    public static void FillBuffer(byte[] buffer, DataPattern pattern, byte customByte = 0)
    {
        switch (pattern)
        {
            case DataPattern.Zeros:
                Array.Clear(buffer);
                break;
            case DataPattern.Ones:
                Array.Fill(buffer, (byte)0xFF);
                break;
            case DataPattern.Alt55:
                Array.Fill(buffer, (byte)0x55);
                break;
            case DataPattern.AltAA:
                Array.Fill(buffer, (byte)0xAA);
                break;
            // Draws from the shared unseeded generator, so the bytes differ on every call and a
            // receiver cannot reproduce them.
            case DataPattern.Random:
                Random.Shared.NextBytes(buffer);
                break;
            case DataPattern.Custom:
                Array.Fill(buffer, customByte);
                break;
            case DataPattern.Incrementing:
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    // Index modulo 256: byte 255 is 0xFF and byte 256 wraps back to 0x00.
                    buffer[i] = (byte)(i & 0xFF);
                }
                break;
            }
            case DataPattern.MicrowaveStress:
            {
                // Repeating pattern: 0xCC, 0x33, 0xF0, 0x0F per byte offset
                for (int i = 0; i < buffer.Length; i++)
                {
                    // Four-byte cycle keyed on the index, so byte 5 (5 % 4 = 1) is 0x33.
                    buffer[i] = (i % 4) switch
                    {
                        0 => 0xCC,
                        1 => 0x33,
                        2 => 0xF0,
                        _ => 0x0F
                    };
                }
                break;
            }
            case DataPattern.HighBitToggle:
            {
                // Alternating 0xFF/0x00 pattern
                for (int i = 0; i < buffer.Length; i++)
                {
                    // Even indices get 0xFF and odd indices get 0x00, so the buffer always starts
                    // with 0xFF.
                    buffer[i] = (i % 2 == 0) ? (byte)0xFF : (byte)0x00;
                }
                break;
            }
        }
    }
}
