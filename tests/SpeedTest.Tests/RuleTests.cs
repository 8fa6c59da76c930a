using SpeedTest.Models;
using SpeedTest.Network;
using Xunit;

namespace SpeedTest.Tests;

public class VerdictTests
{
    static CertThresholds Floor(double mbps) => CertThresholds.FromSettings(new AppSettings { ThroughputFailMbps = mbps });

    /// <summary>
    /// TotalBytes is 1 so that the no-bytes rule does not fail these results, and a cap of 0 leaves
    /// the floor unchanged.
    /// </summary>
    static TestResult Result(TestDirection dir, double mbps, long capBps = 0, long upCapBps = 0) => new()
    {
        Direction = dir,
        TotalBytes = 1,
        AverageBitsPerSecond = mbps * 1e6,
        BandwidthLimitBps = capBps,
        BandwidthLimitUpBps = upCapBps,
    };

    [Fact]
    public void Loss_corruption_and_no_bytes_fail_a_test()
    {
        var t = CertThresholds.FromSettings(new AppSettings()); // loss fail 0.05 %, no corrupt packet allowed
        var r = Result(TestDirection.Download, 10);

        r.PacketLossPercent = 0.054; // rounds to 0.05, at the limit
        Assert.True(CertificationVerdict.IsTestPass(r, t));
        r.PacketLossPercent = 0.056;
        Assert.False(CertificationVerdict.IsTestPass(r, t));

        r.PacketLossPercent = 0;
        r.CorruptPackets = 1;
        Assert.False(CertificationVerdict.IsTestPass(r, t));

        r.CorruptPackets = 0;
        r.TotalBytes = 0;
        Assert.False(CertificationVerdict.IsTestPass(r, t));
        // One failing test fails the whole suite, even when the other test passes.
        Assert.False(CertificationVerdict.IsSuitePass(new[] { Result(TestDirection.Upload, 10), r }, t));
    }

    [Fact]
    public void Throughput_floor_allows_three_percent_in_each_direction_it_exercises()
    {
        var t = Floor(100); // the upload floor falls back to the download floor

        Assert.True(CertificationVerdict.IsTestPass(Result(TestDirection.Download, 97), t));
        // The 3 % allowance puts the floor at 97, so 96.9 fails.
        Assert.False(CertificationVerdict.IsTestPass(Result(TestDirection.Upload, 96.9), t));

        var bidir = Result(TestDirection.Bidirectional, 0);
        bidir.Samples = [new(0.1, 100e6, TestDirection.Download), new(0.1, 50e6, TestDirection.Upload)];
        // Each direction is judged on its own samples. Download at 100 passes and upload at 50
        // fails, and only the failing direction appears in the reason.
        Assert.False(CertificationVerdict.IsTestPass(bidir, t));
        Assert.Equal(" (throughput ↑ 50 < 100 Mbps)", CertificationVerdict.ThroughputFailReason(bidir, t));
    }

    [Fact]
    public void Binding_shaping_cap_lowers_the_floor_to_seventy_percent_without_tolerance()
    {
        var t = Floor(100);

        // 70 % of a 50 Mbit/s cap is below the floor: the floor becomes 35, with no 3 % allowance.
        Assert.True(CertificationVerdict.IsTestPass(Result(TestDirection.Download, 35, capBps: 50_000_000), t));
        // There is no tolerance below 35, so 34.5 fails even though it is within 3 %.
        Assert.False(CertificationVerdict.IsTestPass(Result(TestDirection.Download, 34.5, capBps: 50_000_000), t));
        // The upload direction reads its own cap.
        Assert.True(CertificationVerdict.IsTestPass(Result(TestDirection.Upload, 35, upCapBps: 50_000_000), t));
        // Only the download cap is set, so the upload floor stays at 100.
        Assert.False(CertificationVerdict.IsTestPass(Result(TestDirection.Upload, 35, capBps: 50_000_000), t));
        // A cap whose 70 % clears the floor does not bind.
        Assert.False(CertificationVerdict.IsTestPass(Result(TestDirection.Download, 96, capBps: 200_000_000), t));
    }
}

public class StabilityTests
{
    static IEnumerable<BandwidthSample> Series(TestDirection dir, double start, params double[] bps) =>
        bps.Select((b, i) => new BandwidthSample(start + i * 0.1, b, dir));

    [Fact]
    public void Worst_direction_after_the_omit_window_sets_the_score()
    {
        var samples = Series(TestDirection.Download, 0, 1, 500)                  // inside the omit window
            .Concat(Series(TestDirection.Download, 2, 0, 90, 110, 90, 110, 90, 110, 0)) // zero edges trimmed
            .Concat(Series(TestDirection.Upload, 2, 100, 100, 100, 100, 100, 100))
            .ToList();

        var (score, cov) = BandwidthStability.Compute(samples, omitSeconds: 2, minBps: 0, maxBps: 0);

        // After trimming, download is 90/110 alternating, with a mean of 100 and a population
        // deviation of 10. That CoV of 10 % is worse than the flat upload.
        Assert.Equal(96, score, 6);
        Assert.Equal(10, cov!.Value, 6);
    }

    [Fact]
    public void Too_few_samples_fall_back_to_the_min_max_spread()
    {
        var few = Series(TestDirection.Download, 0, 60, 100, 80).ToList();

        // Three samples give no CoV, so the 60–100 range sets the score. No samples at all score
        // 100.
        Assert.Equal((84, null), Round(BandwidthStability.Compute(few, 0, minBps: 60, maxBps: 100)));
        Assert.Equal((100, null), Round(BandwidthStability.Compute(null, 0, 0, 0)));

        static (double, double?) Round((double s, double? c) x) => (Math.Round(x.s, 6), x.c);
    }
}

public class IntegrityTests
{
    [Theory]
    [InlineData(DataPattern.Incrementing)]
    [InlineData(DataPattern.MicrowaveStress)]
    [InlineData(DataPattern.HighBitToggle)]
    [InlineData(DataPattern.Custom)]
    [InlineData(DataPattern.Random)]
    public void Tracker_passes_clean_chunks_from_any_phase_and_finds_a_changed_byte(DataPattern pattern)
    {
        const int seed = 1234;
        // The tracker and the sender share a seed so that their Random streams match.
        var tracker = new TcpIntegrityTracker(pattern, seed, customByte: 0x5A);
        var sender = new SeededPatternGenerator(seed);
        byte[] Next(int n)
        {
            var b = new byte[n];
            if (pattern == DataPattern.Random) sender.FillBuffer(b);
            else PatternGenerator.FillBuffer(b, pattern, 0x5A);
            return b;
        }

        Assert.True(tracker.VerifyBuffer(Next(4096)));
        // A read may begin anywhere in the pattern; Random stays in step by length.
        Assert.True(tracker.VerifyBuffer(pattern == DataPattern.Random ? Next(1001) : Next(1006).AsSpan(5)));
        var bad = Next(4096);
        bad[2000] ^= 0x01;
        Assert.False(tracker.VerifyBuffer(bad));

        // Each VerifyBuffer call counts once, so three checks with one corrupt buffer.
        Assert.Equal((1, 3), (tracker.CorruptPackets, tracker.TotalPacketsChecked));
    }
}
