using System.Text.RegularExpressions;
using SpeedTest.Models;
using SpeedTest.Reporting;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Xunit;

namespace SpeedTest.Tests;

/// <summary>
/// The Save Report and Certify jobs end in PdfReportGenerator.Generate / GenerateCertification.
/// These tests run them on results shaped like the test clients make them and read the PDF back.
/// </summary>
public class PdfReportTests
{
    /// <summary>
    /// One shared folder under the temp path; each test overwrites its own file on every run.
    /// </summary>
    private static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SpeedTest.Tests.Reports")).FullName;

    // As TcpTestClient/TestServer fill a result, with one BandwidthTracker sample a second.
    private static (TestResult, TestConfig) Run(TestProtocol protocol, TestDirection direction, double mbps, int seconds, double lossPercent = 0)
    {
        var start = new DateTime(2026, 3, 2, 10, 0, 0);
        var samples = new List<BandwidthSample>();
        for (int s = 0; s < seconds; s++)
        {
            foreach (var dir in direction == TestDirection.Bidirectional ? [TestDirection.Upload, TestDirection.Download] : new[] { direction })
                samples.Add(new BandwidthSample(s, mbps * 1e6 + (s % 3) * 10_000, dir, 2.0 + s % 2, protocol == TestProtocol.UDP ? 0.4 : 0, 1.5, start.AddSeconds(s), 0L));
        }
        var result = new TestResult
        {
            Protocol = protocol,
            Direction = direction,
            DataPattern = DataPattern.Zeros,
            AverageBitsPerSecond = samples.Average(x => x.BitsPerSecond),
            MinBitsPerSecond = samples.Min(x => x.BitsPerSecond),
            MaxBitsPerSecond = samples.Max(x => x.BitsPerSecond),
            TotalBytes = (long)(mbps * 1e6 / 8 * seconds),
            IdleLatencyMs = 1.5,
            PostIdleLatencyMs = 1.6,
            AverageLatencyMs = 2.5,
            JitterMs = protocol == TestProtocol.UDP ? 0.4 : 0,
            PacketLossPercent = lossPercent,
            TotalPacketsChecked = 50_000,
            Duration = TimeSpan.FromSeconds(seconds),
            SourceAddress = "127.0.0.1",
            NetworkQualityScore = 92,
            NetworkQualityGrade = "A",
            Samples = samples,
        };
        if (lossPercent > 0)
            result.PacketLossEvents.Add(new PacketLossEvent(start.AddSeconds(3), 1200, 0, 500));
        var config = new TestConfig { Host = "127.0.0.1", Protocol = protocol, Direction = direction, Duration = TimeSpan.FromSeconds(seconds) };
        return (result, config);
    }

    private static List<string> PageTexts(string path)
    {
        using var pdf = PdfDocument.Open(path);
        // Words are joined with spaces so multi-word phrases can be matched however the PDF splits
        // its text.
        return pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
    }

    [Fact]
    public void Generate_WritesTheTestsProtocolDirectionFiguresAndVerdict()
    {
        var (result, config) = Run(TestProtocol.TCP, TestDirection.Download, 94.12, 30);
        string path = Path.Combine(Folder, "generate.pdf");

        PdfReportGenerator.Generate([result], [config], path);

        string text = string.Join("\n", PageTexts(path));
        Assert.Contains("TCP THROUGHPUT RESULTS", text);
        Assert.Contains("TCP Download", text);
        // Averaging in the 0/10,000/20,000 bps steps makes this 94,130,000 bps, written as "94.13
        // Mbps".
        Assert.Contains(FormatMbps(result.AverageBitsPerSecond), text);
        Assert.Contains("OVERALL: PASS", text);
    }

    [Fact]
    public void GenerateCertification_SixTestsWithALossyUdpRun_Fails()
    {
        var runs = new[]
        {
            Run(TestProtocol.TCP, TestDirection.Download, 90, 10),
            Run(TestProtocol.TCP, TestDirection.Upload, 80, 10),
            Run(TestProtocol.TCP, TestDirection.Bidirectional, 70, 10),
            Run(TestProtocol.UDP, TestDirection.Download, 60, 10, lossPercent: 1.0),
            Run(TestProtocol.UDP, TestDirection.Upload, 50, 10),
            Run(TestProtocol.UDP, TestDirection.Bidirectional, 40, 10),
        };
        string path = Path.Combine(Folder, "certification.pdf");

        PdfReportGenerator.GenerateCertification(runs.Select(r => r.Item1).ToList(), runs.Select(r => r.Item2).ToList(), path);

        var pages = PageTexts(path);
        Assert.Contains("OVERALL: FAIL", pages[0]);
        // Only the UDP Download run with 1 % loss is expected to fail; the other five are
        // lossless.
        Assert.Contains("1/6 test(s) below certification thresholds", pages[0]);
        Assert.Contains(pages, p => p.Contains("TEST 4/6: UDP Download") && p.Contains("1.00%"));
        Assert.Contains(pages, p => p.Contains("TEST 2/6: TCP Upload") && p.Contains(FormatMbps(runs[1].Item1.AverageBitsPerSecond)));
        Assert.Contains(pages, p => p.Contains("PUNCH LIST") && p.Contains("FAIL Packet loss within threshold"));
    }

    [Fact]
    public void Generate_LongTest_SampleTableRunsOverPagesWithItsHeaderOnEach()
    {
        // 15 minutes at one sample a second: 10 s buckets, 90 table rows.
        var (result, config) = Run(TestProtocol.TCP, TestDirection.Upload, 50, 900);
        string path = Path.Combine(Folder, "long.pdf");

        PdfReportGenerator.Generate([result], [config], path);

        // Matches a row's clock time and then its elapsed time, as in "10:01:30 1m30s" or
        // "10:00:10 10s".
        var rowLabel = new Regex(@"\d\d:\d\d:\d\d (\d+m)?\d+s");
        var tablePages = PageTexts(path).Where(p => rowLabel.IsMatch(p)).ToList();
        Assert.True(tablePages.Count >= 2, $"sample table on {tablePages.Count} page(s)");
        Assert.All(tablePages, p => Assert.Contains("Timestamp Avg Throughput", p));
        // 900 s in 10 s buckets gives 90 rows, none lost or repeated at page breaks.
        Assert.Equal(90, tablePages.Sum(p => rowLabel.Matches(p).Count));
    }

    [Fact]
    public void ReportDetails_KeepTheFirstLineAndCollapseTheRestOntoTheSecond()
    {
        var (result, config) = Run(TestProtocol.TCP, TestDirection.Download, 20, 5);
        string path = Path.Combine(Folder, "details.pdf");

        PdfReportGenerator.Generate([result], [config], path, "Site A\nRack 4\r\nPort 7");

        using var pdf = PdfDocument.Open(path);
        var words = pdf.GetPage(1).GetWords().ToList();
        // The last match is taken so any earlier use of the same word on the page is passed over.
        double Baseline(string w) => words.Last(x => x.Text == w).BoundingBox.Bottom;
        Assert.NotEqual(Baseline("Site"), Baseline("Rack"), 1);
        // A tolerance of 1 point; the \r\n break must join Port onto Rack's line just as \n does.
        Assert.Equal(Baseline("Rack"), Baseline("Port"), 1);
    }

    /// <summary>
    /// F2 over millions, as in 94,130,000 bps → "94.13 Mbps".
    /// </summary>
    private static string FormatMbps(double bps) => $"{bps / 1_000_000:F2} Mbps";
}
