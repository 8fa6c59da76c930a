namespace SpeedTest.Models;

/// <summary>
/// Records a packet loss event.
/// </summary>
public record PacketLossEvent(DateTime Timestamp, uint SequenceNumber, int StreamId = 0, uint Count = 1);
