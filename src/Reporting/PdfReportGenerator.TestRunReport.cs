/*
 * Builds a multi-page Letter-size test report with QuestPDF from a list of test results and writes
 * it to a file. Generate gathers host details and a report ID once, then composes header, machine
 * info, diagram, charts, one metrics section per result, a punch list of threshold findings, a
 * verification table and a final page of signature blocks. The shared PdfReportTheme instance c
 * supplies the colours for all of these sections. The results and configs lists are read by
 * position, so they must line up entry for entry.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SpeedTest.Models;

namespace SpeedTest.Reporting;

public static partial class PdfReportGenerator
{
    /// <summary>
    /// Renders and saves the report in one call. configs is indexed with the same index as results,
    /// so it needs at least results.Count entries, or the indexer throws. Thresholds are compared
    /// with strict greater-than, so a value equal to its threshold produces no finding.
    /// </summary>
    public static void Generate(
        List<TestResult> results,
        List<TestRunConfig> configs,
        string filePath,
        string appVersion,
        double latencyThreshold,
        double jitterThreshold,
        double lossThreshold,
        bool isLiveQuickPath,
        int tableOmitSeconds = 5)
    {
        DateTime reportTime = DateTime.Now;
        // The ID is "LITMUS-", the local date and time as yyyyMMdd-HHmmss, and the first six hex
        // digits of a new GUID in upper case, so two reports made in the same second still get
        // different IDs.
        string reportId = $"LITMUS-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6].ToUpper()}";

        string machineName;
        string cpuName;
        int logicalCores;
        double totalRamGb;
        string osVersion;
        string dotnetRuntime;
        // Host details are read once here and reused by the machine info section, the verification
        // table and the signature-free summary, so every section shows the same values.
        machineName    = SystemHelper.GetMachineLabel();
        cpuName        = SystemHelper.GetCpuName();
        logicalCores   = SystemHelper.GetLogicalCoreCount();
        totalRamGb     = SystemHelper.GetTotalMemoryGb();
        osVersion      = SystemHelper.GetOsVersion();
        dotnetRuntime  = SystemHelper.GetDotNetRuntime();

        PdfReportTheme c = PdfReportTheme.Current;

        var pdf = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.Letter);
                // Zero page margin lets the header span the full page width; the content area adds
                // its own 40-point side padding instead.
                page.Margin(0);
                page.DefaultTextStyle(x => x.FontFamily("Calibri").FontSize(10).FontColor(c.TextDark));
                page.Header().Element(h => PdfReportSections.ComposeHeader(h, reportId, c, appVersion));
                page.Content()
                    .PaddingVertical(15)
                    .PaddingHorizontal(40)
                    .Column(column =>
                    {
                        column.Item().Element(x => PdfReportSections.ComposeMachineInfo(x, machineName, cpuName, logicalCores, totalRamGb, osVersion, dotnetRuntime, appVersion, results, reportId));

                        column.Item().Element(x => PdfReportSections.ComposeNetworkDiagram(x, results));

                        column.Item().Element(x => PdfReportSections.ComposeBandwidthCharts(
                            x, results, reportId, c.Bg1, c.Bg2, 900, 320, latencyThreshold));

                        // One metrics block per result; a page break goes before each block except
                        // the first, so the first result follows the charts directly.
                        for (int i = 0; i < results.Count; i++)
                        {
                            // Copies i because a for-loop variable is one variable shared by all
                            // iterations; each closure below needs the index of its own pass.
                            int testIndex = i;
                            if (i > 0)
                                column.Item().PageBreak();

                            column.Item()
                                .Background(c.Bg1)
                                .PaddingVertical(15)
                                .Column(metricsCol =>
                                {
                                    // The protocol and direction caption is shown only when there
                                    // are several results, where it tells the blocks apart.
                                    if (results.Count > 1)
                                    {
                                        metricsCol.Item()
                                            .PaddingTop(4)
                                            .Text($"{results[testIndex].Protocol} — {results[testIndex].Direction}")
                                            .FontSize(10)
                                            .Bold()
                                            .FontColor(c.TextMed);
                                    }

                                    RenderTestResults(metricsCol, results[testIndex], configs[testIndex],
                                        latencyThreshold, lossThreshold, c);
                                });
                        }

                        // ---- PUNCH LIST ----
                        List<(string Item, string Status, string Notes)> punchItems = new();
                        // One result can add several rows, one for each rule it meets, in the
                        // order of the checks below.
                        foreach (TestResult r in results)
                        {
                            // The warmup row is informational and tagged PASS whenever any warmup
                            // seconds were set.
                            if (r.WarmupSeconds > 0)
                                punchItems.Add(("Discarded warmup window", "PASS",
                                    $"First {r.WarmupSeconds} s excluded from throughput, latency, jitter, and packet-loss aggregates"));
                            if (r.LossPercentage > lossThreshold)
                                punchItems.Add(("Packet loss exceeds threshold", "FAIL",
                                    $"{r.InterfaceName} {r.Protocol} {r.Direction} packet loss {r.LossPercentage:F2}% — exceeds {lossThreshold:F1}% threshold"));
                            if (r.AverageLatency > latencyThreshold)
                                punchItems.Add(("Latency out of threshold", "FAIL",
                                    $"{r.InterfaceName} {r.Protocol} {r.Direction} average latency {r.AverageLatency:F2} ms — exceeds {latencyThreshold:F0} ms threshold"));
                            if (r.AverageJitter > jitterThreshold)
                                punchItems.Add(("Jitter out of threshold", "FAIL",
                                    $"{r.InterfaceName} {r.Protocol} {r.Direction} average jitter {r.AverageJitter:F4} ms — exceeds {jitterThreshold:F4} ms threshold"));
                            // A result with exactly zero successful transmission is flagged unless
                            // it was canceled; a canceled run is expected to stop short.
                            if (r.SuccessfulTransmission == 0 && r.Status != TestResult.TestStatus.Canceled)
                                punchItems.Add(("Complete transmission failure", "FAIL",
                                    $"{r.InterfaceName} {r.Protocol} {r.Direction} — 0% successful transmission"));
                            // A failed result can also meet the zero-transmission rule above,
                            // giving it two FAIL rows.
                            if (r.Status == TestResult.TestStatus.Failed)
                                punchItems.Add(("Test failed", "FAIL",
                                    $"{r.InterfaceName} {r.Protocol} {r.Direction} test failed"));
                        }

                        // With no findings, a single INFO row keeps the table from showing only
                        // blanks.
                        if (punchItems.Count == 0)
                        {
                            punchItems.Add(("No findings recorded", "INFO",
                                "-"));
                        }

                        column.Item().PaddingTop(10).Background(c.TableAltRow).Padding(2).Table(table =>
                        {
                            // Four columns: a fixed 30-point number column, a fixed 65-point
                            // status column, and ITEM and NOTES sharing the remaining width 4:3.
                            table.ColumnsDefinition(cd =>
                            {
                                cd.ConstantColumn(30);
                                cd.RelativeColumn(4);
                                cd.ConstantColumn(65);
                                cd.RelativeColumn(3);
                            });

                            // Cells fill the table row by row, four per row, so every row below
                            // must add exactly four cells or later cells shift into the wrong
                            // columns.
                            table.Cell().Container().Background(c.TableHeaderBg).Padding(6).Text("#").Bold().FontSize(8).FontColor("#FFFFFF");
                            table.Cell().Container().Background(c.TableHeaderBg).Padding(6).Text("ITEM").Bold().FontSize(8).FontColor("#FFFFFF");
                            table.Cell().Container().Background(c.TableHeaderBg).Padding(6).AlignCenter().Text("STATUS").Bold().FontSize(8).FontColor("#FFFFFF");
                            table.Cell().Container().Background(c.TableHeaderBg).Padding(6).Text("NOTES").Bold().FontSize(8).FontColor("#FFFFFF");

                            const int BlankRows = 5;
                            // Five extra numbered blank rows follow the findings for hand-written
                            // entries; with two findings the rows run 1 to 7 and rows 3 to 7 are
                            // empty.
                            int totalRows = punchItems.Count + BlankRows;
                            for (int i = 0; i < totalRows; i++)
                            {
                                // Odd indices, meaning the 2nd, 4th and later rows, take the
                                // stripe colour.
                                string bg = i % 2 == 1 ? c.RowStripe : c.PageBg;

                                if (i < punchItems.Count)
                                {
                                    var (Item, Status, Notes) = punchItems[i];
                                    // Only PASS and WARN have their own colours; every other
                                    // status, INFO included, takes c.FailRed.
                                    string statusColor = Status == "PASS" ? c.PassGreen :
                                        Status == "WARN" ? c.WarnOrange : c.FailRed;
                                    table.Cell().Element(x => x.Background(bg).Padding(6)).AlignMiddle()
                                        .Text($"{i + 1}").FontSize(9).FontColor(c.TextMed);
                                    table.Cell().Element(x => x.Background(bg).Padding(6)).AlignMiddle()
                                        .Text(Item).FontSize(9).FontColor(c.TextDark);
                                    // The status text sits in its own coloured box, centred in the
                                    // cell, so it reads as a badge rather than a filled cell.
                                    table.Cell().Element(x => x.Background(bg).PaddingVertical(4).PaddingHorizontal(6)).AlignCenter().AlignMiddle()
                                        .Container().Background(statusColor).PaddingVertical(2).PaddingHorizontal(8)
                                        .Text(Status).FontSize(8).Bold().FontColor("#FFFFFF");
                                    table.Cell().Element(x => x.Background(bg).Padding(6)).AlignMiddle()
                                        .Text(Notes).FontSize(8).FontColor(c.TextLight);
                                }
                                else
                                {
                                    table.Cell().Element(x => x.Background(bg).Padding(6)).Text($"{i + 1}").FontSize(9).FontColor(c.TextMuted);
                                    // MinHeight on the ITEM cell keeps blank rows tall enough to
                                    // write in even though all their text is empty.
                                    table.Cell().Element(x => x.Background(bg).Padding(6)).MinHeight(22).Text("").FontSize(9);
                                    table.Cell().Element(x => x.Background(bg).Padding(6)).Text("").FontSize(9);
                                    table.Cell().Element(x => x.Background(bg).Padding(6)).Text("").FontSize(9);
                                }
                            }
                        });

                        // Only a primary layer is added, so this renders as a plain column of
                        // content.
                        column.Item().Layers(layers =>
                        {
                            layers.PrimaryLayer()
                                .PaddingTop(20)
                                .Column(verifyCol =>
                                {
                                    verifyCol.Item()
                                        .PaddingTop(10)
                                        .Text("DOCUMENT VERIFICATION")
                                        .FontSize(11)
                                        .Bold()
                                        .FontColor(c.Primary);
                                    verifyCol.Item()
                                        .PaddingTop(4)
                                        .Table(table =>
                                        {
                                            // Inside this lambda c is the columns descriptor and
                                            // hides the theme c; the cells added below are outside
                                            // it and use the theme again.
                                            table.ColumnsDefinition(c =>
                                            {
                                                c.ConstantColumn(110);
                                                c.RelativeColumn();
                                            });
                                            // Label and value cells alternate, filling the two
                                            // columns as label/value pairs, one pair per row.
                                            table.Cell().Padding(2).Text("Report ID").FontSize(9).Bold().FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text(reportId).FontSize(9).FontFamily("Consolas").FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text("Generated").FontSize(9).Bold().FontColor(c.TextDark);
                                            // Formatted with the current culture, so month names
                                            // and the AM/PM marker follow the machine's settings.
                                            table.Cell().Padding(2).Text(reportTime.ToString("MMMM d, yyyy 'at' h:mm:ss tt")).FontSize(9).FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text("Generated By").FontSize(9).Bold().FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text($"LITMUS v{appVersion}").FontSize(9).FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text("Machine").FontSize(9).Bold().FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text(machineName).FontSize(9).FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text("Processor").FontSize(9).Bold().FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text($"{cpuName} @ {logicalCores} logical cores").FontSize(9).FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text("Memory").FontSize(9).Bold().FontColor(c.TextDark);
                                            // F0 rounds memory to whole gigabytes.
                                            table.Cell().Padding(2).Text($"{totalRamGb:F0} GB").FontSize(9).FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text("OS").FontSize(9).Bold().FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text(osVersion).FontSize(9).FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text("Runtime").FontSize(9).Bold().FontColor(c.TextDark);
                                            table.Cell().Padding(2).Text(dotnetRuntime).FontSize(9).FontColor(c.TextDark);
                                        });
                                    verifyCol.Item()
                                        .PaddingTop(6)
                                        .Text("Note: Test results may be influenced by the host machine’s hardware capabilities. Systems with limited CPU or memory resources may not sustain the throughput required for high-bandwidth tests, particularly UDP, potentially yielding results that underrepresent actual network capacity.")
                                        .FontSize(7.5f)
                                        .Italic()
                                        .FontColor(c.TextLight);
                                });
                        });

                        // Signatures always begin on a new page, apart from the findings.
                        column.Item().PageBreak();

                        // The witness block comes before the confirmation statement and the
                        // custodian block after it; the statement is addressed to the witness.
                        column.Item().PaddingVertical(8).Element(x => SignatureBlock(x, "WITNESS / INSPECTOR SIGNATURE"));

                        column.Item().PaddingTop(20).Text(
                            "I confirm that the above iperf3 test was conducted in my presence and that the report as generated is a fair representation of the testing conditions at time of creation.")
                            .FontSize(9).FontColor(c.TextMed);
                        column.Item().PaddingTop(10).Element(x => SignatureBlock(x, "CUSTOMER / CUSTODIAN RECEIPT"));
                    });
            });
        });

        // Everything composed above is written to filePath here; nothing in this method catches an
        // error from writing the file.
        pdf.GeneratePdf(filePath);

        // A local function, so it can use the theme c; it can be called above its declaration
        // because local functions are visible across the whole method.
        void SignatureBlock(IContainer container, string partyLabel)
        {
            container.Column(sig =>
            {
                sig.Item().Text(partyLabel).Bold().FontSize(10).FontColor(c.Primary);
                sig.Spacing(10);
                // Each of the four fields is drawn by SignatureRow into the same column, in Name,
                // Title, Signature, Date order.
                SignatureLine("Name");
                SignatureLine("Title");
                SignatureLine("Signature");
                SignatureLine("Date");

                // Binds the column sig so each field call only needs its label.
                void SignatureLine(string label) => SignatureRow(sig, label);
            });
        }
    }
}
