using SpeedTest.Network;
using Xunit;

namespace SpeedTest.Tests;

public class ShapingSmokeTests
{
    [Fact]
    public void Limiter_Constructs()
    {
        using var l = new BandwidthLimiter(10_000_000);
    }
}
