/*
 * Builds QuestPDF sections of the speed-test report: a per-test title with pass badge,
 * configuration tiles for one test or for the whole run, a diagnosis list with a letter grade,
 * numbered recommendations and a single metric row. Each method writes into a descriptor supplied
 * by the caller and takes its colors from a shared ReportColors. Tile grids are laid out as table
 * cells in strict order, with gap columns and spacer rows inserted by index arithmetic so every
 * row is completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SpeedTest.Models;
using SpeedTest.Network;

namespace SpeedTest.Reporting;

public static partial class PdfReportGenerator
{
    private static void ComposeTestTitleRow(RowDescriptor row, int testNum, TestResult result, string passStatus, ReportColors c)
    {
        // The denominator is fixed at 6; only testNum varies.
        row.RelativeItem().AlignMiddle()
            .Text($"TEST {testNum}/6: {result.Protocol} {result.Direction}")
            .Bold().FontSize(13).FontColor(c.Primary);
        row.ConstantItem(65).AlignRight().AlignMiddle().Width(58).Height(20)
            .Svg(GetBadgeSvg(passStatus));
    }

    private static void ComposeTestConfigTiles(TableDescriptor tileTable, TestResult result, TestConfig config, ReportColors c)
    {
        tileTable.ColumnsDefinition(cols =>
        {
            cols.RelativeColumn();
            cols.ConstantColumn(6);
            cols.RelativeColumn();
            cols.ConstantColumn(6);
            cols.RelativeColumn();
        });

        // These five tiles always appear; optional ones are appended in the order below, so later
        // tile positions shift with the config.
        var tiles = new List<(string Icon, string Label, string Value)>
        {
            (IconProtocol, "Protocol", result.Protocol.ToString()),
            (IconDirection, "Direction", result.Direction.ToString()),
            (IconDuration, "Duration Set", FormatDurationForConfig(config.Duration)),
            (IconPattern, "Data Pattern", config.DataPattern.ToString()),
            (IconBandwidth, "Bandwidth Cap", FormatCapForConfig(config))
        };

        if (config.Streams > 1)
            tiles.Add((IconStreams, "Streams", config.Streams.ToString()));
        if (result.Protocol == TestProtocol.UDP)
        {
            tiles.Add((IconPacketSize, "Packet Size", $"{config.PacketSize} bytes"));
            tiles.Add((IconDfBit, "DF Bit", config.DontFragment ? "ON" : "OFF"));
        }
        if (config.DataPattern == DataPattern.Custom)
            tiles.Add((IconCustomByte, "Custom Byte", $"0x{config.CustomByte:X2}"));
        if (config.OmitSeconds > 0)
            tiles.Add((IconOmit, "Omit Initial", $"{config.OmitSeconds}s"));
        if (config.DscpValue > 0)
            tiles.Add((IconDscp, "DSCP", $"{DscpHelper.DscpName(config.DscpValue)} ({config.DscpValue})"));
        if (config.SocketBufferSizeKB > 0)
            tiles.Add((IconBuffer, "Socket Buffer", $"{config.SocketBufferSizeKB} KB"));

        // The grid is tile, 6-pt gap, tile, gap, tile. Before each new row of three a five-cell
        // spacer row with 4-pt top padding is emitted, and the second and third tile of a row get
        // a gap cell first, so cells fill the five columns in order.
        for (int i = 0; i < tiles.Count; i++)
        {
            if (i > 0 && i % 3 == 0)
            {
                tileTable.Cell().PaddingTop(4);
                tileTable.Cell();
                tileTable.Cell().PaddingTop(4);
                tileTable.Cell();
                tileTable.Cell().PaddingTop(4);
            }
            if (i % 3 > 0)
                tileTable.Cell();
            AddConfigTile(tileTable, tiles[i].Icon, tiles[i].Label, tiles[i].Value, c);
        }

        // Pads the last row: each missing tile needs a gap cell plus an empty tile cell. With 7
        // tiles, remainder 1 adds four cells, filling that row to five.
        int remainder = tiles.Count % 3;
        if (remainder > 0)
        {
            for (int p = remainder; p < 3; p++)
            {
                tileTable.Cell();
                tileTable.Cell();
            }
        }
    }

    private static void ComposeConfigurationRow(RowDescriptor row, TestConfig config, string? sourceAddr, List<TestResult> results, ReportColors c, Action<ColumnDescriptor> composeRight)
    {
        // The left side takes 3 of 5 relative units and the right 2, split by a 1-pt divider; the
        // right content comes entirely from composeRight.
        row.RelativeItem(3).PaddingRight(12).Column(left =>
        {
            left.Item().Text("TEST CONFIGURATION").Bold().FontSize(11).FontColor(c.Primary);
            left.Item().PaddingTop(4).Table(tileTable => ComposeConfigurationTiles(tileTable, config, sourceAddr, results, c));
        });
        row.ConstantItem(1).Background(c.DividerColor);
        row.RelativeItem(2).PaddingLeft(12).Column(composeRight);
    }

    private static void ComposeConfigurationTiles(TableDescriptor tileTable, TestConfig config, string? sourceAddr, List<TestResult> results, ReportColors c)
    {
        tileTable.ColumnsDefinition(cd =>
        {
            cd.RelativeColumn();
            cd.ConstantColumn(6);
            cd.RelativeColumn();
        });

        // Protocol and Direction read results[0], so results must hold at least one entry; any
        // count above one shows TCP + UDP.
        var tiles = new List<(string Icon, string Label, string Value)>
        {
            (IconHost, "Target Endpoint", config.Host),
            (IconPort, "Port", config.Port.ToString()),
            (IconProtocol, "Protocol", results.Count > 1 ? "TCP + UDP" : results[0].Protocol.ToString()),
            (IconDirection, "Direction", results[0].Direction.ToString()),
            (IconDuration, "Duration Set", FormatDurationForConfig(config.Duration)),
            (IconBandwidth, "Bandwidth Cap", FormatCapForScope(config, results)),
            (IconPattern, "Data Pattern", config.DataPattern.ToString())
        };

        // A non-empty sourceAddr takes precedence over config.BindAddress, and the Source tile is
        // placed right after Target Endpoint.
        string source = !string.IsNullOrEmpty(sourceAddr) ? sourceAddr : config.BindAddress;
        if (!string.IsNullOrEmpty(source))
            tiles.Insert(1, (IconBind, "Source", source));
        if (config.DataPattern == DataPattern.Custom)
            tiles.Add((IconCustomByte, "Custom Byte", $"0x{config.CustomByte:X2}"));
        if (config.Streams > 1)
            tiles.Add((IconStreams, "Streams", config.Streams.ToString()));
        // UDP tiles appear if either the config or the first result is UDP.
        if (config.Protocol == TestProtocol.UDP || results[0].Protocol == TestProtocol.UDP)
        {
            tiles.Add((IconPacketSize, "Packet Size", $"{config.PacketSize} bytes"));
            tiles.Add((IconDfBit, "DF Bit", config.DontFragment ? "ON" : "OFF"));
        }
        if (config.OmitSeconds > 0)
            tiles.Add((IconOmit, "Omit Initial", $"{config.OmitSeconds}s"));
        if (config.DscpValue > 0)
            tiles.Add((IconDscp, "DSCP", $"{DscpHelper.DscpName(config.DscpValue)} ({config.DscpValue})"));
        if (config.SocketBufferSizeKB > 0)
            tiles.Add((IconBuffer, "Socket Buffer", $"{config.SocketBufferSizeKB} KB"));
        // Any mode other than Duration adds a tile: Bytes mode formats TerminationBytes, the other
        // mode shows a packet count with thousands separators.
        if (config.TerminationMode != TerminationMode.Duration)
            tiles.Add((IconTermination, "Termination", config.TerminationMode == TerminationMode.Bytes
                ? "After " + FormatBytes(config.TerminationBytes)
                : $"After {config.TerminationPackets:N0} pkts"));

        // Same scheme as the per-test grid with two columns: a three-cell spacer row with 2-pt
        // padding before each new pair, and a gap cell before each right-hand tile.
        for (int p = 0; p < tiles.Count; p++)
        {
            if (p > 0 && p % 2 == 0)
            {
                tileTable.Cell().PaddingTop(2);
                tileTable.Cell();
                tileTable.Cell().PaddingTop(2);
            }
            if (p % 2 > 0)
                tileTable.Cell();
            AddConfigTile(tileTable, tiles[p].Icon, tiles[p].Label, tiles[p].Value, c);
        }

        // An odd count leaves one tile in the last row, so a gap and an empty cell complete it.
        if (tiles.Count % 2 == 1)
        {
            tileTable.Cell();
            tileTable.Cell();
        }
    }

    private static void ComposeDiagnosis(ColumnDescriptor diagCol, List<(string, string)> allIssues, TestResult worstResult, ReportColors c)
    {
        diagCol.Item().PaddingTop(10).Text("DIAGNOSIS").Bold().FontSize(13).FontColor(c.Primary);
        // Pluralises for every count except one, e.g. 0 issues, 1 issue, 3 issues.
        diagCol.Item().PaddingTop(4)
            .Text($"{allIssues.Count} issue{(allIssues.Count != 1 ? "s" : "")} detected")
            .Bold().FontSize(11).FontColor(c.FailRed);
        diagCol.Item().PaddingTop(4).Border(0.5f).BorderColor(c.CardBorder).Background(c.TileBg).Padding(8).Column(issueCol =>
        {
            // At most 25 issues are listed, the first part of each pair in orange and the second
            // in dark text; with 30 the footer reads ... and 5 more warnings.
            foreach (var issue in allIssues.Take(25))
            {
                issueCol.Item().PaddingBottom(3).Text(t =>
                {
                    t.Span(issue.Item1 + " ").FontSize(9).FontColor(c.WarnOrange);
                    t.Span(issue.Item2).FontSize(9).FontColor(c.TextDark);
                });
            }
            if (allIssues.Count > 25)
                issueCol.Item().PaddingBottom(3).Text($"... and {allIssues.Count - 25} more warnings")
                    .Italic().FontSize(9).FontColor(c.TextMuted);

            double scoreVal = worstResult.NetworkQualityScore;
            // Grade bands: 90+ A, 75+ B, 60+ C, 40+ D, else F; a worst-result score of 82 shows B
            // (82/100), colored by ScoreToColor.
            string grade = scoreVal >= 90 ? "A" : scoreVal >= 75 ? "B" : scoreVal >= 60 ? "C" : scoreVal >= 40 ? "D" : "F";
            issueCol.Item().PaddingTop(4).Text(t =>
            {
                t.Span("Score: ").Bold().FontSize(9).FontColor(c.TextMed);
                t.Span($"{grade} ({scoreVal:F0}/100)").Bold().FontSize(9).FontColor(ScoreToColor(scoreVal));
            });
        });
    }

    private static void ComposeRecommendations(ColumnDescriptor recWrap, List<string> recommendations, ReportColors c)
    {
        recWrap.Item().PaddingTop(10).Text("RECOMMENDATIONS").Bold().FontSize(11).FontColor(c.Primary);
        recWrap.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(c.DividerColor);
        recWrap.Item().PaddingTop(4).Column(recCol =>
        {
            for (int ri = 0; ri < recommendations.Count; ri++)
            {
                // A for-loop variable is shared by all closures, so the copy gives each Text
                // lambda its own index.
                int index = ri;
                recCol.Item().PaddingBottom(3).Text(t =>
                {
                    t.Span($"{index + 1}. ").Bold().FontSize(9).FontColor(c.Accent);
                    t.Span(recommendations[index]).FontSize(9).FontColor(c.TextDark);
                });
            }
        });
    }

    private static void ComposeMetricRow(RowDescriptor row, string label, string value, string valueColor, string statusLabel, string statusColor, ReportColors c)
    {
        // The label sits upper-cased on the left; value and status label stack right-aligned in a
        // fixed 90-pt column.
        row.RelativeItem().AlignMiddle().Column(left =>
        {
            left.Item().Text(label.ToUpperInvariant()).FontSize(7).FontColor(c.TextMuted).LetterSpacing(0.04f);
        });
        row.ConstantItem(90).AlignRight().Column(right =>
        {
            right.Item().AlignRight().Text(value).FontSize(11).Bold().FontColor(valueColor);
            right.Item().AlignRight().Text(statusLabel).FontSize(7).Bold().FontColor(statusColor);
        });
    }
}
