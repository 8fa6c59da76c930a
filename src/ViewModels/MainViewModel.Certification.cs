/*
 * Runs a six-test certification suite covering TCP and UDP in download, upload and bidirectional
 * directions against the configured host. It shows a PASS/FAIL line per test and updates the
 * metric cards, then builds a PDF certification report. Certify resets the chart and cards, runs
 * each test off the UI thread under one shared cancellation token, and records a thrown or empty
 * test as a failed entry. Its finally block then chooses between saving a report, keeping partial
 * results for Save Report, or a cancelled state. SaveReport prefers pending certification results
 * over standard test results, and OpenReport launches the path stored in _lastReportFilePath.
 * IsCertifying blocks a second run from starting and is cleared only at the end of the finally
 * block.
 */
using System.IO;
using System.Runtime;
using System.Runtime.Versioning;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using SpeedTest.Models;
using SpeedTest.Reporting;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The toolkit's RelayCommand attribute generates a bindable command that calls this method.
    /// The method runs the whole suite and leaves its outcome in ResultLines, the cards, the status
    /// fields and _lastCertificationResults.
    /// </summary>
    [RelayCommand]
    private async Task Certify()
    {
        // Starting while any other run or auto-detection is busy is silently ignored, with no
        // status message.
        if (IsRunning || IsCertifying || IsAutoDetectingRampUp || IsAutoDetectingMtu) return;

        IsCertifying = true;
        ShowSaveReportLink = false;
        ShowOpenReportLink = false;
        _lastCertificationResults = null;
        // The previous token source is swapped out atomically and disposed before a fresh one is
        // created, so a cancellation requested during an earlier run cannot stop this one.
        Interlocked.Exchange(ref _cts, null)?.Dispose();
        _cts = new CancellationTokenSource();
        // The counter is incremented before each test, so during test N it holds N. The progress
        // formula and every "N/6" label rely on that.
        CertifyTestIndex = 0;

        PlotModel.Series.Clear();
        PlotModel.Annotations.Clear();
        // Chart series from earlier runs are dropped, so each certification plots only its own
        // tests.
        _allSeries.Clear();
        _testRunNumber = 0;
        PlotModel.InvalidatePlot(true);
        ClearMetricTiles();

        // This array fixes the order of the tests, the result lines and the report entries. The
        // count of six is also hard-coded in the "/6" texts and in the progress divisor.
        var testCombinations = new[]
        {
            (TestProtocol.TCP, TestDirection.Download),
            (TestProtocol.TCP, TestDirection.Upload),
            (TestProtocol.TCP, TestDirection.Bidirectional),
            (TestProtocol.UDP, TestDirection.Download),
            (TestProtocol.UDP, TestDirection.Upload),
            (TestProtocol.UDP, TestDirection.Bidirectional)
        };

        // Collects every attempted test, including failed placeholders, paired with the config it
        // ran with. This list feeds the verdicts, the scores and the report.
        var allResults = new List<(TestResult Result, TestConfig Config)>();
        bool wasCancelled = false;
        // All six tests use the same duration.
        var duration = GetDuration();

        // Add separator between sessions
        if (ResultLines.Count > 0)
        {
            // The separator is added only when earlier output exists, so a first session starts
            // without a leading rule.
            ResultLines.Add(new ResultLine { Text = "" });
            ResultLines.Add(new ResultLine { Text = "═══════════════════════════════════════════", ColorKey = "ResultSeparator" });
            ResultLines.Add(new ResultLine { Text = "" });
        }

        // Results header
        var now = DateTime.Now;
        // Picks the largest unit that is at least one. For example, 5400 s gives TotalHours 1.5
        // and "1.5 hours", 600 s gives "10 min", and 45 s gives "45 sec".
        var durationText = duration.TotalHours >= 1 ? $"{duration.TotalHours:F1} hours"
            : duration.TotalMinutes >= 1 ? $"{duration.TotalMinutes:F0} min"
            : $"{duration.TotalSeconds:F0} sec";
        // Only the Custom pattern shows its byte, formatted as two uppercase hex digits; a
        // CustomByte of 10 prints "(0x0A)".
        var certPatternText = SelectedPattern == DataPattern.Custom ? $"{SelectedPattern} (0x{CustomByte:X2})" : SelectedPattern.ToString();

        ResultLines.Add(new ResultLine { Text = "--- CERTIFICATION TEST SUITE ---", ColorKey = "ResultHeader" });
        ResultLines.Add(new ResultLine { Text = "" });
        ResultLines.Add(new ResultLine { Text = $"  Target:      {Host}:{Port}", ColorKey = "Accent" });
        ResultLines.Add(new ResultLine { Text = $"  Tests:       TCP + UDP (Upload/Download/Bidirectional)" });
        ResultLines.Add(new ResultLine { Text = $"  Duration:    {durationText} per test" });
        ResultLines.Add(new ResultLine { Text = $"  Streams:     {Streams}" });
        ResultLines.Add(new ResultLine { Text = $"  Packet Size: {PacketSize} bytes" });
        ResultLines.Add(new ResultLine { Text = $"  DF Bit:      {(DontFragment ? "ON" : "OFF")}" });
        ResultLines.Add(new ResultLine { Text = $"  Ramp-Up:     {UdpRampUpMs}ms" });
        ResultLines.Add(new ResultLine { Text = $"  Pattern:     {certPatternText}" });
        ResultLines.Add(new ResultLine { Text = $"  Shaping:     {FormatShapingSummary()}" });
        ResultLines.Add(new ResultLine { Text = $"  Started:     {now:yyyy-MM-dd HH:mm:ss}" });
        ResultLines.Add(new ResultLine { Text = "" });
        HasResults = true;

        // Initialize metric cards with running state for integrity tests
        LatencyCardState = "Running";
        // The cards show "Running" until UpdateMetricCards replaces them after the first result
        // arrives.
        LatencyCardValue = "Running";
        JitterCardState = "Running";
        JitterCardValue = "Running";
        PacketLossCardState = "Running";
        PacketLossCardValue = "Running";
        IntegrityCardState = "Running";
        IntegrityCardValue = "Running";

        ResultLines.Add(new ResultLine { Text = "" });
        ResultLines.Add(new ResultLine { Text = "--- Certification Results ---", ColorKey = "ResultHeader" });
        ResultLines.Add(new ResultLine { Text = "" });

        try
        {
            foreach (var (protocol, direction) in testCombinations)
            {
                // Checked before each test, so a stop requested during the inter-test pause or
                // just after a test ends starts no further test.
                if (_cts.Token.IsCancellationRequested)
                {
                    wasCancelled = true;
                    break;
                }

                CertifyTestIndex++;
                CertifyProgressText = $"Test {CertifyTestIndex}/6: {protocol} {direction}";
                StatusText = CertifyProgressText;

                // A fresh config is built from the current settings for every test. Streams is
                // clamped to 1..8, so 12 becomes 8 and 0 becomes 1.
                var config = new TestConfig
                {
                    Protocol = protocol,
                    Direction = direction,
                    Port = Port,
                    Duration = duration,
                    DataPattern = SelectedPattern,
                    CustomByte = CustomByte,
                    Host = Host,
                    Streams = Math.Clamp(Streams, 1, 8),
                    PacketSize = PacketSize,
                    DontFragment = DontFragment,
                    BandwidthLimitBps = GetShapingBps(),
                    BandwidthLimitUpBps = GetUploadShapingBps(),
                    OmitSeconds = OmitSeconds,
                    DscpValue = DscpValue,
                    SocketBufferSizeKB = SocketBufferSizeKB,
                    BindAddress = BindAddress == "All Interfaces" ? "" : BindAddress,
                    UdpRampUpMs = UdpRampUpMs,
                };

                _currentTestConfig = config;
                // In OxyPlot a NaN maximum lets the axis scale itself again rather than keep the
                // previous test's range.
                _yAxis.Maximum = double.NaN;
                _testDurationSeconds = duration.TotalSeconds;

                if (SelectedChartStyle == ChartStyle.Gauge)
                {
                    // Each test in gauge mode starts from a fixed scale of 1000, set before the
                    // dial's labels are drawn from it.
                    _gaugeMaxValue = 1000;
                    SetupGaugeMode();
                    AddLog($"--- Certify {CertifyTestIndex}/6: {protocol} {direction} ({config.DataPattern}) ---");
                    _testRunNumber++;

                    // Both current rates are zeroed so the dial does not start from the previous
                    // test's values.
                    if (direction == TestDirection.Bidirectional)
                    {
                        IsBidirectional = true;
                        CurrentDownloadBps = 0;
                        CurrentUploadBps = 0;
                    }
                    else
                    {
                        IsBidirectional = false;
                    }
                }
                else
                {
                    if (direction == TestDirection.Bidirectional)
                    {
                        // A bidirectional test gets two series, green for upload and blue for
                        // download. _currentSeries points at the upload one.
                        var runLabel = $"Cert {CertifyTestIndex}: {protocol}";
                        _currentUploadSeries = StartNewSeries($"{runLabel} Upload", OxyColors.MediumSeaGreen);
                        _currentDownloadSeries = StartNewSeries($"{runLabel} Download", OxyColors.DodgerBlue);
                        _currentSeries = _currentUploadSeries;
                        IsBidirectional = true;
                        CurrentDownloadBps = 0;
                        CurrentUploadBps = 0;
                        AddLog($"--- Certify {CertifyTestIndex}/6: {protocol} Bidirectional ({config.DataPattern}) ---");
                    }
                    else
                    {
                        // The bidirectional series references are cleared so only the single new
                        // series belongs to this test.
                        _currentUploadSeries = null;
                        _currentDownloadSeries = null;
                        IsBidirectional = false;
                        var seriesName = $"Cert {CertifyTestIndex}: {protocol} {direction}";
                        var color = direction == TestDirection.Upload ? OxyColors.MediumSeaGreen : OxyColors.DodgerBlue;
                        _currentSeries = StartNewSeries(seriesName, color);
                        AddLog($"--- Certify {CertifyTestIndex}/6: {protocol} {direction} ({config.DataPattern}) ---");
                    }
                }
                PlotModel.InvalidatePlot(true);

                // Run test. If it throws, record a failed result and continue with
                // the next test - one bad test must not abort the whole certification.
                TestResult? result = null;
                string? testError = null;
                try
                {
                    // The engine runs off the UI thread, as Start Test's does, and hands its
                    // progress to the dispatcher.
                    var token = _cts.Token;
                    // The token is copied before Task.Run so the engine uses this run's token. The
                    // progress callback marshals to the UI thread with Dispatcher.Invoke before it
                    // touches bound properties.
                    result = await Task.Run(() => RunTestAsync(config, (pct, text) =>
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Maps per-test percent onto the whole suite. Test 3 at 50% gives
                            // ((3-1)*100+50)/6, about 41.7%.
                            var overall = ((CertifyTestIndex - 1) * 100.0 + pct) / 6.0;
                            ProgressPercent = overall;
                            ProgressBarWidth = ProgressBarMaxWidth * overall / 100.0;
                            ProgressText = $"Test {CertifyTestIndex}/6: {protocol} {direction} - {text}";
                        }), token));
                }
                catch (OperationCanceledException)
                {
                    // This catch must stay ahead of the general one. Otherwise a stop would be
                    // logged as a failed test and the loop would go on.
                    wasCancelled = true;
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception keeps only its message and lets the loop continue. The
                    // message later becomes the failed entry's reason.
                    testError = ex.Message;
                }
                // A stopped multi-stream run returns no result rather than throwing; it is a
                // cancellation too, not a failed test.
                if (result == null && _cts.Token.IsCancellationRequested) { wasCancelled = true; break; }

                if (result != null)
                {
                    // The omit window is applied before the result is stored or judged, so the
                    // verdict, cards and report all see the filtered data.
                    ApplyOmitFilter(result, OmitSeconds);
                    allResults.Add((result, config));

                    var passed = SpeedTest.Models.CertificationVerdict.IsTestPass(result, _certThresholds);
                    var resultText = passed ? "PASS" : "FAIL";
                    // Only the first matching reason is shown, checked in this order: no bytes,
                    // loss rounded to two decimals above the limit, corrupt packets, then the
                    // throughput reason. For example, 1.234% loss against a 1% limit rounds to
                    // 1.23 and prints " (loss 1.23% > 1%)".
                    var failDetail = passed ? "" :
                        result.TotalBytes == 0 ? " (no data transferred)" :
                        Math.Round(result.PacketLossPercent, 2) > _certThresholds.LossFailPercent ? $" (loss {Math.Round(result.PacketLossPercent, 2):0.##}% > {_certThresholds.LossFailPercent}%)" :
                        result.CorruptPackets > _certThresholds.CorruptFail ? $" (corrupt {result.CorruptPackets})" :
                        SpeedTest.Models.CertificationVerdict.ThroughputFailReason(result, _certThresholds);
                    var resultColorKey = passed ? "Success" : "Error";

                    if (result.Direction == TestDirection.Bidirectional)
                    {
                        // Bidirectional averages come from the samples, minus those before
                        // OmitSeconds. With OmitSeconds 2, a sample at 1.5 s is dropped. A
                        // direction with no samples averages to 0 rather than throwing.
                        var samples = OmitSeconds > 0
                            ? result.Samples.Where(s => s.ElapsedSeconds >= OmitSeconds).ToList()
                            : result.Samples;
                        var uploadBps = samples.Where(s => s.Direction == TestDirection.Upload).Select(s => s.BitsPerSecond).ToList();
                        var downloadBps = samples.Where(s => s.Direction == TestDirection.Download).Select(s => s.BitsPerSecond).ToList();
                        var avgUpload = uploadBps.Count > 0 ? uploadBps.Average() : 0;
                        var avgDownload = downloadBps.Count > 0 ? downloadBps.Average() : 0;
                        ResultLines.Add(new ResultLine { Text = $"  {result.Protocol} Bidirectional: {FormatBps(avgUpload)} Up / {FormatBps(avgDownload)} Down - {resultText}{failDetail}", ColorKey = resultColorKey });
                    }
                    else
                    {
                        ResultLines.Add(new ResultLine { Text = $"  {result.Protocol} {result.Direction}: {FormatBps(result.AverageBitsPerSecond)} - {resultText}{failDetail}", ColorKey = resultColorKey });
                    }

                    // The cards are recomputed from every result so far, not just the latest one.
                    UpdateMetricCards(allResults.Select(r => r.Result).ToList());
                }
                else
                {
                    // Test failed or returned no result — still record a failed entry
                    // so the report shows all six tests were attempted.
                    var reason = testError ?? "no result produced — all streams failed or timed out";
                    // A placeholder result keeps the report and the "N/6" count showing every
                    // attempted test. The card update below counts it too.
                    var failedResult = MakeFailedResult(protocol, direction, config, reason);
                    allResults.Add((failedResult, config));
                    ResultLines.Add(new ResultLine { Text = $"  {protocol} {direction}: TEST ERROR ({reason}) - FAIL", ColorKey = "Error" });
                    AddLog($"Certification test {CertifyTestIndex}/6 error: {reason}");
                    UpdateMetricCards(allResults.Select(r => r.Result).ToList());
                }

                // If more tests remain, pause to let ports fully release and GC run.
                if (CertifyTestIndex < testCombinations.Length)
                {
                    // CompactOnce applies to the next blocking full collection and then resets.
                    // The forced compacting collection below uses it, and it runs only between
                    // tests, never after the last one.
                    GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                    GC.Collect(2, GCCollectionMode.Default, true, true);
                    // Cancelling during the two-second pause counts as cancellation, so the
                    // remaining tests are skipped.
                    try { await Task.Delay(2000, _cts.Token); } catch (OperationCanceledException) { wasCancelled = true; break; }
                }
            }

        }
        catch (OperationCanceledException)
        {
            wasCancelled = true;
        }
        catch (Exception ex)
        {
            // Here wasCancelled stays false. If some results were already collected, the finally
            // block still treats them as a completed run and may save a report.
            StatusText = $"Certification failed: {ex.Message}";
            AddLog($"Certification failed: {ex.Message}");
            ResultLines.Add(new ResultLine { Text = $"Certification failed: {ex.Message}", ColorKey = "Error" });
        }
        finally
        {
            // Only show results and generate report for full (clean) completions.
            // Cancelled runs produce no report.
            if (allResults.Count > 0 && !wasCancelled)
            {
                ResultLines.Add(new ResultLine { Text = "" });
                ResultLines.Add(new ResultLine
                {
                    Text = $"  Completed:   {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                    ColorKey = "ResultTimestamp",
                });

                // Tuning suggestions if any test failed
                var anyTestFailed = allResults.Any(r => !SpeedTest.Models.CertificationVerdict.IsTestPass(r.Result, _certThresholds));

                // The hints are shown only when at least one stored result fails the same verdict
                // used for the PASS/FAIL lines.
                if (anyTestFailed)
                {
                    ResultLines.Add(new ResultLine { Text = "" });
                    ResultLines.Add(new ResultLine { Text = "  Hint: Try increasing the UDP Ramp-Up setting and run again.", ColorKey = "Warning" });
                    ResultLines.Add(new ResultLine { Text = "  Multi-stream UDP tests can overload the Windows kernel packet processing.", ColorKey = "Warning" });
                    ResultLines.Add(new ResultLine { Text = "  Consider upgrading your system if increasing the ramp up fails or use the Linux build.", ColorKey = "Warning" });
                }

                // Calculate score for each result individually (per test, not per session)
                foreach (var r in allResults)
                {
                    // Scores are set before the report is generated, so the PDF carries them. A
                    // scoring exception downgrades only that result to 0 and "F" and does not stop
                    // the rest.
                    var result = r.Result;
                    try
                    {
                        var (score, grade) = CalculateQualityScore(result);
                        result.NetworkQualityScore = score;
                        result.NetworkQualityGrade = grade;
                    }
                    catch
                    {
                        result.NetworkQualityScore = 0;
                        result.NetworkQualityGrade = "F";
                    }
                }

                // Generate PDF report only for full certification runs
                if (SaveResults)
                {
                    // The lists are copied on the UI thread, so the background task does not
                    // enumerate allResults itself.
                    var certResults = allResults.Select(r => r.Result).ToList();
                    var certConfigs = allResults.Select(r => r.Config).ToList();

                    var certReportPath = await Task.Run(() =>
                        SaveReportWithFallback($"Certification_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
                            path => PdfReportGenerator.GenerateCertification(certResults, certConfigs, path, ReportDetails), false));

                    // A null path means the save did not succeed. The results are then kept so
                    // Save Report can try again.
                    if (certReportPath != null)
                    {
                        StatusText = "Certification complete.";
                        _lastReportFilePath = certReportPath;
                        ShowOpenReportLink = true;
                        AddLog("Certification report saved to " + certReportPath);
                    }
                    else
                    {
                        StatusText = "Certification complete (report save failed)";
                        // Keep results so the user can retry Save Report
                        _lastCertificationResults = new List<(TestResult, TestConfig)>(allResults);
                        ShowSaveReportLink = true;
                    }
                }
                else
                {
                    StatusText = "Certification complete";
                    // Keep results so the user can retry Save Report
                    _lastCertificationResults = new List<(TestResult, TestConfig)>(allResults);
                    ShowSaveReportLink = true;
                }
            }
            else if (wasCancelled)
            {
                // Partial results are kept only after a cancellation that happened once at least
                // one test had finished.
                StatusText = "Certification cancelled";
                // Keep partial results for Save Report (use the Save Report
                // link to generate a report of whatever completed)
                if (allResults.Count > 0)
                {
                    _lastCertificationResults = new List<(TestResult, TestConfig)>(allResults);
                    ShowSaveReportLink = true;
                    ResultLines.Add(new ResultLine { Text = "" });
                    ResultLines.Add(new ResultLine
                    {
                        Text = $"  Cancelled after {allResults.Count}/6 tests — use 'Save Report' to keep a partial report.",
                        ColorKey = "Warning",
                    });
                }
                // The cards return to idle only on cancellation. A completed run keeps its final
                // card values.
                LatencyCardState = "Idle";
                LatencyCardValue = "--";
                JitterCardState = "Idle";
                JitterCardValue = "--";
                PacketLossCardState = "Idle";
                PacketLossCardValue = "--";
                IntegrityCardState = "Idle";
                IntegrityCardValue = "--";
            }

            // Save log files if any logging is enabled
            if (LogResults || LogActivity || LogChat)
            {
                // Log files are written on every exit path, cancelled or not, whenever any logging
                // option is on.
                WriteLogFiles();
            }
            while (ResultLines.Count > 2000) ResultLines.RemoveAt(0);

            // Cleared last, so Certify and the other guarded actions stay blocked until all the
            // result handling above has run.
            IsCertifying = false;
            CertifyProgressText = "";
            // A cancelled run leaves the bar empty, while a finished or failed run shows it full.
            ProgressPercent = wasCancelled ? 0 : 100;
            ProgressBarWidth = wasCancelled ? 0 : ProgressBarMaxWidth;
            ProgressText = wasCancelled ? "" : "Complete";

            // Increment unread result count when tests complete AND user is NOT viewing the Results tab
            if (SelectedTabIndex != 0)
            {
                UnreadResultCount++;
            }
        }
    }

    /// <summary>
    /// Generates whichever PDF is pending. Certification results win when both kinds exist, and the
    /// other kind stays pending for a later call.
    /// </summary>
    [RelayCommand]
    private async Task SaveReport()
    {
        // One Save Report generates whichever PDF is pending: the latest
        // certification run or the latest standard test run.
        var hasCert = _lastCertificationResults != null && _lastCertificationResults.Count > 0;
        var hasTest = _lastTestResults != null && _lastTestResults.Count > 0;
        // With nothing pending the command does nothing, and the links are left as they are.
        if (!hasCert && !hasTest) return;

        ShowSaveReportLink = false;
        ShowOpenReportLink = false;

        ProgressPercent = 0;
        ProgressBarWidth = 0;
        ProgressText = "Generating PDF report...";
        StatusText = "Generating PDF report...";

        if (hasCert)
        {
            // IsCertifying is set during generation so Certify cannot start and replace the data
            // being written.
            IsCertifying = true;
            var certResults = _lastCertificationResults!.Select(r => r.Result).ToList();
            var certConfigs = _lastCertificationResults!.Select(r => r.Config).ToList();

            // This call passes true as the last argument, while the automatic save in Certify
            // passes false.
            var certReportPath = await Task.Run(() =>
                SaveReportWithFallback($"Certification_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
                    path => PdfReportGenerator.GenerateCertification(certResults, certConfigs, path, ReportDetails), true));

            ProgressPercent = 100;
            ProgressBarWidth = ProgressBarMaxWidth;
            ProgressText = "Complete";

            if (certReportPath != null)
            {
                StatusText = "Certification complete.";
                _lastReportFilePath = certReportPath;
                ShowOpenReportLink = true;
                AddLog("Certification report saved to " + certReportPath);
                // The pending results are cleared only after a successful save. A later Save
                // Report then falls through to any pending standard test results.
                _lastCertificationResults = null;
            }
            else
            {
                StatusText = "Certification complete (report save failed)";
                // On failure the results stay pending and the link is shown again for another try.
                ShowSaveReportLink = true;
            }
            IsCertifying = false;
        }
        else
        {
            var testResults = _lastTestResults!.Select(r => r.Result).ToList();
            var testConfigs = _lastTestResults!.Select(r => r.Config).ToList();

            // Unlike the certification branch, _lastTestResults is not cleared after a successful
            // save.
            var reportPath = await Task.Run(() =>
                SaveReportWithFallback($"Litmus_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
                    path => PdfReportGenerator.Generate(testResults, testConfigs, path, ReportDetails), true));

            ProgressPercent = 100;
            ProgressBarWidth = ProgressBarMaxWidth;
            ProgressText = "Complete";

            if (reportPath != null)
            {
                StatusText = "Report saved.";
                _lastReportFilePath = reportPath;
                ShowOpenReportLink = true;
                AddLog("Report saved to " + reportPath);
            }
            else
            {
                StatusText = "Test complete (report save failed)";
                ShowSaveReportLink = true;
            }
        }
    }

    /// <summary>
    /// Opens the last saved report with the default application. Nothing happens if no path is
    /// stored or the file no longer exists.
    /// </summary>
    [RelayCommand]
    private void OpenReport()
    {
        if (_lastReportFilePath != null && File.Exists(_lastReportFilePath))
        {
            // UseShellExecute is required for the shell to open a document by its file
            // association. A launch failure is only logged.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _lastReportFilePath, UseShellExecute = true }); }
            catch (Exception ex) { AddLog($"Failed to open report: {ex.Message}"); }
        }
    }
}
