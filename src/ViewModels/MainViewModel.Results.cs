/*
 * Post-test handling for the main view model: trimming warm-up samples from a finished result,
 * grading it, exporting runs to JSON or CSV, resetting the dashboard, reloading settings, saving
 * reports with folder fallbacks, and formatting and chart-theme helpers. ApplyOmitFilter rewrites
 * a result's summary fields from the samples past the omit window. CalculateQualityScore then
 * grades that result against the threshold fields that ReloadThresholds and ReloadAllSettings fill
 * from AppSettings. Both exporters read the same _lastTestResults pairs of result and config.
 * SaveReportWithFallback takes a generator callback and keeps trying folders until one write
 * succeeds, marshalling every log and result-line update through the WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using SpeedTest.Models;
using SpeedTest.Network;
using SpeedTest.Services;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Replaces the result's average, min and max throughput, latency, jitter and packet loss with
    /// values computed only from samples at or after omitSeconds. Samples itself is left unchanged,
    /// so charts and exports still see every sample.
    /// </summary>
    private void ApplyOmitFilter(TestResult result, int omitSeconds)
    {
        // Zero or a negative window means no trimming, and the result keeps its original
        // statistics.
        if (omitSeconds <= 0)
            return;

        // A sample taken exactly at the cutoff is kept. For example, omitSeconds = 2 keeps samples
        // at 2.0s, 2.5s and later and drops 0.5s and 1.5s.
        var keeper = result.Samples.Where(s => s.ElapsedSeconds >= omitSeconds).ToList();
        if (keeper.Count == 0)
        {
            // Every sample fell inside the omit window (test shorter than window) —
            // show the FULL series rather than an empty chart and a misleading
            // "0 bps" peak.
            result.Warnings.Add(
                $"Omit window ({omitSeconds}s) covered the entire test ({result.Duration.TotalSeconds:F1}s) — filter not applied; statistics reflect the full test window.");
            return;
        }

        // Throughput is re-aggregated from the kept samples only, so a slow ramp-up no longer
        // drags the average or sets the minimum.
        var kept = keeper.Select(s => s.BitsPerSecond).ToList();
        result.AverageBitsPerSecond = kept.Average();
        result.MinBitsPerSecond = kept.Min();
        result.MaxBitsPerSecond = kept.Max();

        // Recompute latency / jitter averages from the kept window.
        var latAll = keeper.Where(s => s.LatencyMs >= 0).Select(s => s.LatencyMs).ToList();
        if (latAll.Count > 0)
            result.AverageLatencyMs = latAll.Average();

        // Same rule for jitter: negative means not measured, and with no valid samples the
        // previous JitterMs stays.
        var jitterAll = keeper.Where(s => s.JitterMs >= 0).Select(s => s.JitterMs).ToList();
        if (jitterAll.Count > 0)
            result.JitterMs = jitterAll.Average();

        // Recompute packet loss proportionally based on events inside the kept window.
        if (result.PacketLossEvents.Count > 0)
        {
            // Find the adjusted test start: earliest sample minus elapsed = windowStart at t=0
            var firstStampedSample = result.Samples.FirstOrDefault(s => s.Timestamp != null);
            if (firstStampedSample != null)
            {
                // Timestamp minus elapsed time rebuilds the test start. For example, a sample
                // stamped 10:00:05 at 5s elapsed gives a start of 10:00:00, and with omitSeconds =
                // 2 the cutoff becomes 10:00:02.
                var originalStart = firstStampedSample.Timestamp!.Value
                    - TimeSpan.FromSeconds(firstStampedSample.ElapsedSeconds);
                var omitCutoff = originalStart + TimeSpan.FromSeconds(omitSeconds);

                // Filter events that start at or after the omit cutoff
                var totalLostBeforeFilter = result.PacketLossEvents.Sum(e => e.Count);
                // The event list is replaced, so later readers see only the loss events inside the
                // kept window.
                result.PacketLossEvents = result.PacketLossEvents
                    .Where(e => e.Timestamp >= omitCutoff)
                    .ToList();

                var totalActualLostAfterFilter = result.PacketLossEvents.Sum(e => e.Count);

                // Proportion retained based on events within kept window
                // This is an approximation — exact per-packet timing isn't available.
                if (totalActualLostAfterFilter == 0)
                {
                    // No loss events remain after the cutoff, so all recorded loss happened during
                    // warm-up and reported loss becomes exactly zero.
                    result.PacketLossPercent = 0;
                }
                else if (totalLostBeforeFilter > 0)
                {
                    // The percentage is scaled by the share of lost packets that survived the
                    // filter. For example, 10 lost before and 4 after turns 5% into 5 × 4/10 = 2%.
                    result.PacketLossPercent *= (double)totalActualLostAfterFilter / totalLostBeforeFilter;
                }
            }
        }

        // Bandwidth stability and the quality score are computed at grading
        // time (CalculateQualityScore below), which applies the omit window itself.
    }

    /// <summary>
    /// Computes a quality score (0-100) and letter grade (A-F) based on test results.
    /// Score components: bandwidth stability (35%), latency (30%), jitter (15%), packet loss (10%), integrity (10%).
    /// </summary>
    private (double score, string grade) CalculateQualityScore(TestResult result)
    {
        // Quadratic falloff: 100 at zero, 0 once the value reaches the threshold.
        static double QuadraticScore(double value, double threshold)
        {
            // A zero or negative threshold, or a zero or negative value, scores full marks. For
            // example, value 0.5 with threshold 1 gives 100 × (1 − 0.25) = 75.
            if (threshold <= 0 || value <= 0)
                return 100;
            return Math.Max(0, 100 * (1 - Math.Pow(value / threshold, 2)));
        }

        // Full marks up to the warn level, 60 at the fail level, reaching 0 one
        // warn-to-fail band beyond the fail level.
        static double ThresholdScore(double value, double warn, double fail)
        {
            // Zero or negative input scores full marks, so a missing measurement never costs
            // points.
            if (fail <= 0 || value <= 0)
                return 100;
            // With no usable warn level, the score falls back to the same quadratic curve measured
            // against the fail level.
            if (warn <= 0)
                return Math.Max(0, 100 * (1 - Math.Pow(value / fail, 2)));
            if (value <= warn)
                return 100;
            // Warn and fail are equal here, because callers cap warn at fail. Any value past that
            // single level scores 0.
            if (fail <= warn)
                return 0;
            // Linear from 100 at warn down to 60 at fail. For example, with warn 50 and fail 100,
            // a value of 75 gives 100 − 40 × 25/50 = 80.
            if (value <= fail)
                return 100 - 40 * (value - warn) / (fail - warn);
            // Past fail the score keeps dropping at 60 points per warn-to-fail band. With warn 50
            // and fail 100, a value of 125 gives 30 and 150 or more gives 0.
            return Math.Max(0, 60 - 60 * (value - fail) / (fail - warn));
        }

        // If key metrics are zero, all tests failed — show worst grade
        if (result.TotalBytes == 0 || result.AverageBitsPerSecond <= 0)
            return (0, "F");

        // Score = clamp(bandwidthStability*0.35 + latency*0.30 + jitter*0.15 + packetLoss*0.10 + integrity*0.10, 0, 100)
        // Grades: A>=90, B>=75, C>=60, D>=40, F<40
        var latencyFailMs = _latencyThresholdMs > 0 ? _latencyThresholdMs : 100.0;
        // The warn level is capped at the fail level, so a warn setting above the configured fail
        // limit can't invert the curve.
        var latencyWarnMs = Math.Min(_certThresholds.LatencyWarnMs, latencyFailMs);
        // A latency threshold of 0, which ReloadThresholds produces from a negative setting, means
        // the 100 ms default is used as the fail level.
        var latencyScore = ThresholdScore(result.AverageLatencyMs, latencyWarnMs, latencyFailMs);

        // The jitter fail level falls back to 10 ms when the configured threshold is 0.
        var jitterFailMs = _jitterThresholdMs > 0 ? _jitterThresholdMs : 10.0;
        var jitterWarnMs = Math.Min(_certThresholds.JitterWarnMs, jitterFailMs);
        var jitterScore = ThresholdScore(result.JitterMs, jitterWarnMs, jitterFailMs);

        // A packet-loss threshold of 0 falls back to 1%, so 0.5% loss scores 75 and 1% or more
        // scores 0.
        var packetLossLimit = _packetLossThreshold > 0 ? _packetLossThreshold : 1.0;
        var packetLossScore = QuadraticScore(result.PacketLossPercent, packetLossLimit);

        // Integrity is a normalized 0-100 score, never a raw packet count.
        var integrityLimit = _integrityThreshold > 0 ? _integrityThreshold : 1.0;
        // With the default limit of 1, a single corrupt packet already gives 100 × (1 − 1) = 0 for
        // this component.
        var integrityScore = QuadraticScore(result.CorruptPackets, integrityLimit);

        // Stability uses the OmitSeconds property rather than a parameter, plus the result's
        // current min and max. Those min and max values are already trimmed when ApplyOmitFilter
        // ran first.
        var (stability, variation) = BandwidthStability.Compute(result.Samples, OmitSeconds, result.MinBitsPerSecond, result.MaxBitsPerSecond);
        // Grading writes these two fields back onto the result. The early F return above leaves
        // them untouched.
        result.BandwidthStabilityScore = stability;
        result.BandwidthVariationPercent = variation;

        // The weights sum to 1.0. For example, stability 80, latency 80, jitter 100, loss 75 and
        // integrity 100 give 28 + 24 + 15 + 7.5 + 10 = 84.5, which is grade B.
        double overall = stability * 0.35 + latencyScore * 0.30 + jitterScore * 0.15 + packetLossScore * 0.10 + integrityScore * 0.10;

        overall = Math.Clamp(overall, 0, 100);

        string grade = overall >= 90 ? "A" :
                       overall >= 75 ? "B" :
                       overall >= 60 ? "C" :
                       overall >= 40 ? "D" : "F";

        return (overall, grade);
    }

    #region Export / Import

    /// <summary>
    /// Flat serialization shape for one run. Throughput fields are in Mbps, while the result stores
    /// bits per second.
    /// </summary>
    private record JsonResult(
        TestProtocol Protocol,
        TestDirection Direction,
        double AverageMbps,
        double MinMbps,
        double MaxMbps,
        long TotalBytes,
        double IdleLatencyMs,
        double AverageLatencyMs,
        double JitterMs,
        double PacketLossPercent,
        long CorruptPackets,
        long TcpRetransmits,
        double TcpConnectionTimeMs,
        string NetworkQualityGrade,
        double NetworkQualityScore,
        double? BandwidthStabilityScore,
        double? BandwidthVariationPercent,
        double DurationSeconds,
        JsonConfig Config,
        IEnumerable<JsonSample> Samples);

    /// <summary>
    /// Subset of the run's TestConfig written alongside each result, with Duration given in
    /// seconds.
    /// </summary>
    private record JsonConfig(
        string Host,
        int Port,
        int Streams,
        int PacketSize,
        DataPattern DataPattern,
        double Duration);

    /// <summary>
    /// One chart point: elapsed seconds, throughput in Mbps, and the per-sample latency, jitter and
    /// retransmit values.
    /// </summary>
    private record JsonSample(
        double Time,
        double Mbps,
        TestDirection Direction,
        double LatencyMs,
        double JitterMs,
        long TcpRetransmits);

    /// <summary>
    /// Writes every run in _lastTestResults as an indented JSON array, overwriting any existing
    /// file at filePath.
    /// </summary>
    private void ExportJson(string filePath)
    {
        // Each bits-per-second value is divided by 1,000,000, so 250,000,000 bps is written as
        // 250.0.
        var results = _lastTestResults.Select(r => new JsonResult(
            r.Result.Protocol,
            r.Result.Direction,
            r.Result.AverageBitsPerSecond / 1_000_000.0,
            r.Result.MinBitsPerSecond / 1_000_000.0,
            r.Result.MaxBitsPerSecond / 1_000_000.0,
            r.Result.TotalBytes,
            r.Result.IdleLatencyMs,
            r.Result.AverageLatencyMs,
            r.Result.JitterMs,
            r.Result.PacketLossPercent,
            r.Result.CorruptPackets,
            r.Result.TcpRetransmits,
            r.Result.TcpConnectionTimeMs,
            r.Result.NetworkQualityGrade,
            r.Result.NetworkQualityScore,
            r.Result.BandwidthStabilityScore,
            r.Result.BandwidthVariationPercent,
            r.Result.Duration.TotalSeconds,
            new JsonConfig(
                r.Config.Host, r.Config.Port, r.Config.Streams, r.Config.PacketSize,
                r.Config.DataPattern, r.Config.Duration.TotalSeconds),
            r.Result.Samples.Select(s => new JsonSample(
                s.ElapsedSeconds, s.BitsPerSecond / 1_000_000.0, s.Direction,
                s.LatencyMs, s.JitterMs, s.TcpRetransmits))
        )).ToList();

        var json = System.Text.Json.JsonSerializer.Serialize(results,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // Any I/O exception from the write propagates to the caller.
        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// Flattens all runs into a single CSV with one row per sample. Protocol is repeated on each
    /// row, so rows from different runs stay distinguishable.
    /// </summary>
    private void ExportCsv(string filePath)
    {
        var lines = new List<string> { "Timestamp,ElapsedSeconds,BitsPerSecond,Direction,Protocol,LatencyMs,JitterMs,TcpRetransmits" };
        foreach (var (result, config) in _lastTestResults)
        {
            foreach (var s in result.Samples)
            {
                // Timestamp uses the round-trip "o" format. A sample without a timestamp leaves
                // that column empty. Throughput is written as whole bits per second.
                lines.Add($"{s.Timestamp:o},{s.ElapsedSeconds:F3},{s.BitsPerSecond:F0},{s.Direction},{result.Protocol},{s.LatencyMs:F2},{s.JitterMs:F4},{s.TcpRetransmits}");
            }
        }
        File.WriteAllLines(filePath, lines);
    }


    #endregion

    #region Helpers

    /// <summary>
    /// Resets the chart, result list, metric cards, progress display and live readouts to their
    /// idle state, ready for the next test.
    /// </summary>
    public void ClearAll()
    {
        PlotModel.Series.Clear();
        PlotModel.Annotations.Clear();
        _allSeries.Clear();
        // Restarting the counter makes the next run's numbering begin again.
        _testRunNumber = 0;
        // updateData is true because the series collection changed, not only its styling.
        PlotModel.InvalidatePlot(updateData: true);

        ResultLines.Clear();
        ResultText = "";
        HasResults = false;
        UnreadResultCount = 0;
        LatencyCardState = "Idle";
        LatencyCardValue = "--";
        JitterCardState = "Idle";
        JitterCardValue = "--";
        PacketLossCardState = "Idle";
        PacketLossCardValue = "--";
        IntegrityCardState = "Idle";
        IntegrityCardValue = "--";
        ClearMetricCharts();
        BandwidthCardState = "Idle";
        BufferbloatCardState = "Idle";
        BufferbloatCardValue = "--";
        RetransCardState = "Idle";
        RetransCardValue = "--";
        RetransBarFraction = 0;
        PacketLossBarFraction = 0;
        ProgressPercent = 0;
        ProgressBarWidth = 0;
        ProgressText = "";
        ShowOpenReportLink = false;
        ShowSaveReportLink = false;

        // The live readouts are reset along with the bound Current* values, so a stale figure
        // can't reappear on the next update.
        _downloadReadout.Reset();
        _uploadReadout.Reset();
        CurrentBps = 0;
        CurrentDownloadBps = 0;
        CurrentUploadBps = 0;
        IsBidirectional = false;
        CurrentIdleLatencyMs = 0;
        CurrentLatencyMs = 0;
        CurrentJitterMs = 0;
    }

    /// <summary>
    /// Rereads only the grading thresholds, certification levels, logging flags and the server port
    /// range, leaving the other settings as they are.
    /// </summary>
    public void ReloadThresholds()
    {
        var settings = AppSettings.Load();
        // Negative settings are clamped to 0, and CalculateQualityScore treats 0 as "use the
        // built-in default".
        _latencyThresholdMs = Math.Max(0, settings.LatencyThresholdMs);
        _jitterThresholdMs = Math.Max(0, settings.JitterThresholdMs);
        _packetLossThreshold = Math.Max(0, settings.PacketLossThreshold);
        _integrityThreshold = Math.Max(0, settings.IntegrityThreshold);
        _certThresholds = CertThresholds.FromSettings(settings);
        UpdateMetricThresholdLines();
        UpdateShapingThresholdNote();
        LogResults = settings.LogResults;
        LogActivity = settings.LogActivity;
        LogChat = settings.LogChat;

        // Push the port range to a running server.
        var server = Volatile.Read(ref _activeServer);
        if (server != null)
        {
            server.PortRangeStart = settings.PortRangeStart;
            server.PortRangeEnd = settings.PortRangeEnd;
        }
    }

    /// <summary>
    /// Pushes every persisted setting back into the bound properties, applying fallbacks for empty
    /// or out-of-range values.
    /// </summary>
    private void ReloadAllSettings()
    {
        var settings = AppSettings.Load();
        IsServerMode = settings.IsServerMode;
        Host = settings.Host;
        Port = settings.Port;
        ServerPort = settings.ServerPort;
        SelectedProtocol = settings.SelectedProtocol;
        SelectedDirection = settings.SelectedDirection;
        SelectedPattern = settings.SelectedPattern;
        CustomByte = settings.CustomByte;
        DurationValue = settings.DurationValue;
        SelectedDurationUnit = settings.SelectedDurationUnit;
        // A stored stream count of zero or less becomes 1.
        Streams = settings.Streams > 0 ? settings.Streams : 1;
        // A packet size below 68 falls back to 1400, and anything larger is capped at 65535. For
        // example, 50 becomes 1400 and 70000 becomes 65535.
        PacketSize = settings.PacketSize >= 68 ? Math.Clamp(settings.PacketSize, 68, 65535) : 1400;
        DontFragment = settings.DontFragment;
        SaveResults = settings.SaveResults;
        // An empty path defaults to the LitmusReports folder under the user's Documents.
        SaveResultsPath = !string.IsNullOrEmpty(settings.SaveResultsPath) ? settings.SaveResultsPath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LitmusReports");
        ReportDetails = settings.ReportDetails ?? "";
        _latencyThresholdMs = Math.Max(0, settings.LatencyThresholdMs);
        _jitterThresholdMs = Math.Max(0, settings.JitterThresholdMs);
        _packetLossThreshold = Math.Max(0, settings.PacketLossThreshold);
        _integrityThreshold = Math.Max(0, settings.IntegrityThreshold);
        _certThresholds = CertThresholds.FromSettings(settings);
        UpdateMetricThresholdLines();
        ShapingValue = settings.ShapingValue;
        UploadShapingValue = settings.UploadShapingValue;
        SelectedShapingUnit = string.IsNullOrEmpty(settings.SelectedShapingUnit) ? "Mbit" : settings.SelectedShapingUnit;
        UpdateShapingThresholdNote();
        SelectedChartStyle = settings.ChartStyle;
        AdvancedExpanded = settings.AdvancedExpanded;
        OmitSeconds = settings.OmitSeconds;
        DscpValue = settings.DscpValue;
        SocketBufferSizeKB = settings.SocketBufferSizeKB;
        SelectedTerminationMode = (TerminationMode)settings.SelectedTerminationMode;
        TerminationBytesValue = settings.TerminationBytesValue;
        SelectedTerminationBytesUnit = string.IsNullOrEmpty(settings.TerminationBytesUnit) ? "MB" : settings.TerminationBytesUnit;
        TerminationPackets = settings.TerminationPackets;
        BindAddress = string.IsNullOrEmpty(settings.BindAddress) ? "All Interfaces" : settings.BindAddress;
        // The UDP ramp-up is held within 0–2000 ms, whatever is stored.
        UdpRampUpMs = Math.Clamp(settings.UdpRampUpMs, 0, 2000);
        AutoExportResults = settings.AutoExportResults;
        SelectedExportFormat = string.IsNullOrEmpty(settings.SelectedExportFormat) ? "JSON" : settings.SelectedExportFormat;
        LogResults = settings.LogResults;
        LogActivity = settings.LogActivity;
        LogChat = settings.LogChat;
        AutoStartServer = settings.AutoStartServer;

        StatusText = "Settings reset to defaults";
    }

    /// <summary>
    /// Tries the configured report folder; when that folder can't be created or
    /// written, falls back through documents -> local app data -> temp, and only
    /// then (when allowed) asks the user via a save dialog. Every failure and
    /// fallback is announced in the activity log.
    /// Returns the saved path, or null when every location failed.
    /// </summary>
    private string SaveReportWithFallback(string originalFileName, Action<string> generate, bool allowDialog)
    {
        // Candidate folders are tried in order: the configured path, then Documents, local app
        // data and temp.
        var dirs = new[]
        {
            SaveResultsPath,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LitmusReports"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Litmus", "Reports"),
            Path.Combine(Path.GetTempPath(), "LitmusReports"),
        };
        string? firstError = null;
        // The case-insensitive Distinct skips a second attempt when the configured path equals the
        // Documents default.
        foreach (var dir in dirs.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A blank configured path is skipped rather than being treated as a relative folder.
            if (string.IsNullOrWhiteSpace(dir)) continue;
            try
            {
                Directory.CreateDirectory(dir);
                // UniquePath keeps an earlier report from being overwritten in the chosen folder.
                var path = UniquePath(Path.Combine(dir, originalFileName));
                generate(path);
                // A save that needed a fallback is announced with the first failure's message,
                // which usually explains why the configured folder failed.
                if (firstError != null)
                {
                    var detail = firstError;
                    var p = path;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AddLog($"Report folder '{SaveResultsPath}' was unwritable ({detail}); saved to {p}", "Warning");
                        ResultLines.Add(new ResultLine { Text = "  Report saved to fallback location: " + p, ColorKey = "Warning" });
                    });
                }
                return path;
            }
            catch (Exception ex)
            {
                // Only the first error is kept for the summary warning, while every failure is
                // still logged individually below.
                firstError ??= ex.Message;
                Application.Current.Dispatcher.Invoke(() => AddLog($"Could not save report to {dir}: {ex.Message}", "Warning"));
            }
        }
        // All silent locations failed — for an explicit user action, let them pick.
        if (allowDialog)
        {
            string? chosen = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = originalFileName,
                    Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
                    DefaultExt = Path.GetExtension(originalFileName),
                    Title = "All automatic report locations failed — choose where to save"
                };
                // ShowDialog returns a nullable bool, so a cancel or close leaves chosen null and
                // falls through to the not-saved message.
                if (dlg.ShowDialog() == true) chosen = dlg.FileName;
            });
            if (chosen != null)
            {
                // A failure writing to the user-chosen path is logged and also ends in the
                // not-saved message.
                try { generate(chosen); return chosen; }
                catch (Exception ex)
                {
                    Application.Current.Dispatcher.Invoke(() => AddLog($"Could not save report to {chosen}: {ex.Message}", "Warning"));
                }
            }
        }
        // Reached whenever no attempt returned a path, whether the dialog was refused, canceled or
        // its write failed.
        Application.Current.Dispatcher.Invoke(() =>
            ResultLines.Add(new ResultLine { Text = "  REPORT NOT SAVED — every location failed. Results are kept in memory; use 'Save Report' to retry.", ColorKey = "Error" }));
        return null;
    }

    /// <summary>New path with _2, _3 suffix when the target exists.</summary>
    private static string UniquePath(string path)
    {
        // For example, if report.pdf exists this returns report_2.pdf, or report_3.pdf if that one
        // exists too. The loop runs until a free name is found.
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int i = 2; ; i++)
        {
            var candidate = Path.Combine(dir, $"{name}_{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Builds a placeholder result for a run that couldn't complete: 100% loss, zero duration, and
    /// the reason kept as a warning prefixed with "Test error: ".
    /// </summary>
    private static TestResult MakeFailedResult(TestProtocol protocol, TestDirection direction,
        TestConfig config, string reason)
    {
        return new TestResult
        {
            Protocol = protocol,
            Direction = direction,
            DataPattern = config.DataPattern,
            PacketLossPercent = 100.0,
            Duration = TimeSpan.Zero,
            Warnings = new List<string> { "Test error: " + reason }
        };
    }

    /// <summary>
    /// Writes the results, activity and chat logs, each one gated by its own enabled flag.
    /// </summary>
    private void WriteLogFiles()
    {
        // One timestamp is shared, so the three log files from a single call carry the same stamp.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

        // Surface an unusable log folder once rather than as three mystery failures below.
        string? dirError = null;
        // If the folder can't be created, each enabled log goes to the fallback folder and its
        // log line names that error.
        try { Directory.CreateDirectory(SaveResultsPath); }
        catch (Exception ex) { dirError = ex.Message; }

        WriteTextLog(dirError, timestamp, LogResults, "Results", ResultLineTexts, ResultLines.Count);
        WriteTextLog(dirError, timestamp, LogActivity, "Activity", LogMessageTexts, LogMessages.Count);
        WriteTextLog(dirError, timestamp, LogChat, "Chat", ChatMessageTexts, Chat.Messages.Count);
    }

    #endregion

    #region Formatting helpers

    // Format an elapsed duration as mm:ss, h:mm:ss, or Nd h:mm:ss (day overflow)
    private static string FormatClock(TimeSpan t)
    {
        // For example, 90 s gives "1:30", 3725 s gives "1:02:05", and 26 h gives "1d 2:00:00". The
        // h specifier shows only the hours left after whole days.
        if (t.TotalDays >= 1.0)
            return $"{(int)t.TotalDays}d {t:h\\:mm\\:ss}";
        if (t.TotalHours >= 1.0)
            return $"{t:h\\:mm\\:ss}";
        return $"{t:m\\:ss}";
    }

    // Actual elapsed test duration after START->COMPLETE or START->FAIL.
    private static string FormatTestDuration(TimeSpan d)
    {
        // Hours are zero-padded and tenths are shown below one day. For example, 65.3 s gives
        // "00:01:05.3", while 26 h gives "1d 02:00:00" without tenths.
        if (d.TotalDays >= 1.0)
            return $"{(int)d.TotalDays}d {d:hh\\:mm\\:ss}";
        return $"{d:hh\\:mm\\:ss\\.f}";
    }

    /// <summary>
    /// Uses decimal (1000-based) units. For example, 1,500,000 gives "1.50 Mbps" and 999 gives "999
    /// bps".
    /// </summary>
    private static string FormatBps(double bps)
    {
        if (bps >= 1_000_000_000) return $"{bps / 1_000_000_000:F2} Gbps";
        if (bps >= 1_000_000) return $"{bps / 1_000_000:F2} Mbps";
        if (bps >= 1_000) return $"{bps / 1_000:F2} Kbps";
        return $"{bps:F0} bps";
    }

    /// <summary>
    /// Loss percentages render with two decimals so the 1%/5%/10% certification
    /// thresholds are distinguishable (one decimal rounds 1.04/0.96 both to 1%
    /// and showed cert failures as healthy-looking values). A nonzero loss that
    /// rounds to zero prints <c>&lt;0.01%</c> rather than a misleading 0%.
    /// </summary>
    private static string FormatLoss(double pct)
    {
        // Only an exact zero prints "0%". A value such as 0.004 prints "<0.01%".
        if (pct == 0) return "0%";
        if (pct < 0.01) return "<0.01%";
        return $"{pct:F2}%";
    }

    /// <summary>
    /// Refreshes the theme-derived properties (ThemeIcon, ThemeTooltip) from the current theme state.
    /// </summary>
    public void RefreshThemeProperties()
    {
        // ThemeService supplies both values together, so the icon and tooltip always come from the
        // same theme state.
        var (icon, tip) = ThemeService.Instance.GetThemeIconAndTooltip();
        ThemeIcon = icon;
        ThemeTooltip = tip;
    }

    private void OnThemeChanged(bool isDark)
    {
        // Handler can fire from a background thread; PlotModel is owned by the UI.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Refresh theme-derived properties (ThemeIcon, ThemeTooltip)
            RefreshThemeProperties();

            // Update OxyPlot chart theme
            ApplyOxyPlotTheme(isDark);
        });
    }

    /// <summary>
    /// Recolors the plot frame and axes for the given theme, then redraws without recomputing data.
    /// </summary>
    private void ApplyOxyPlotTheme(bool isDark)
    {
        if (isDark)
        {
            PlotModel.PlotAreaBorderColor = OxyColor.FromRgb(0x44, 0x44, 0x44);
            PlotModel.Background = OxyColors.Transparent;

            // The X axis may not exist for every chart style, so it is styled only when present.
            // The Y axis is assumed to always exist.
            if (_xAxis is not null)
            {
                _xAxis.TextColor = OxyColor.FromRgb(0xE4, 0xE4, 0xE4);
                _xAxis.TitleColor = OxyColor.FromRgb(0xE4, 0xE4, 0xE4);
                _xAxis.TicklineColor = OxyColor.FromRgb(0xB0, 0xB0, 0xB0);
                _xAxis.MajorGridlineColor = OxyColor.FromRgb(0x3A, 0x3A, 0x3A);
                _xAxis.MinorGridlineColor = OxyColor.FromRgb(0x2D, 0x2D, 0x2D);
                _xAxis.AxislineColor = OxyColor.FromRgb(0xB0, 0xB0, 0xB0);
            }
            _yAxis.TextColor = OxyColor.FromRgb(0xE4, 0xE4, 0xE4);
            _yAxis.TitleColor = OxyColor.FromRgb(0xE4, 0xE4, 0xE4);
            _yAxis.TicklineColor = OxyColor.FromRgb(0xB0, 0xB0, 0xB0);
            _yAxis.MajorGridlineColor = OxyColor.FromRgb(0x3A, 0x3A, 0x3A);
            _yAxis.AxislineColor = OxyColor.FromRgb(0xB0, 0xB0, 0xB0);

            // Gauge charts carry their own elements, which need separate theming on top of the
            // axis colors.
            if (SelectedChartStyle == ChartStyle.Gauge)
                ApplyGaugeTheme(isDark);
        }
        else
        {
            PlotModel.PlotAreaBorderColor = OxyColor.FromRgb(0xC8, 0xC8, 0xC8);
            PlotModel.Background = OxyColors.Transparent;

            if (_xAxis is not null)
            {
                _xAxis.TextColor = OxyColors.Black;
                _xAxis.TitleColor = OxyColors.Black;
                _xAxis.TicklineColor = OxyColors.Black;
                _xAxis.MajorGridlineColor = OxyColor.FromRgb(0xE6, 0xE6, 0xE6);
                _xAxis.MinorGridlineColor = OxyColor.FromRgb(0xF5, 0xF5, 0xF5);
                _xAxis.AxislineColor = OxyColors.Black;
            }
            _yAxis.TextColor = OxyColors.Black;
            _yAxis.TitleColor = OxyColors.Black;
            _yAxis.TicklineColor = OxyColors.Black;
            _yAxis.MajorGridlineColor = OxyColor.FromRgb(0xE6, 0xE6, 0xE6);
            _yAxis.AxislineColor = OxyColors.Black;

            if (SelectedChartStyle == ChartStyle.Gauge)
                ApplyGaugeTheme(isDark);
        }

        // updateData is false because only colors changed, so OxyPlot just repaints the existing
        // series.
        PlotModel.InvalidatePlot(updateData: false);
    }

    #endregion
}
