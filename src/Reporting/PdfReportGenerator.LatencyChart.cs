/*
 * Builds the latency-over-time chart for the PDF report as PNG bytes, rendered at twice the
 * requested width and height. Samples are reduced to one per elapsed second and sorted, the
 * loaded-latency line is drawn from GetChartSamples, and the average and y-axis ceiling use only
 * samples at or after omitSeconds. Dashed idle and average lines, a bufferbloat label and a shaded
 * omitted band are added as annotations, and ConfigureTimeAxis sets up the time axis. Returns null
 * when no sample has a positive latency.
 */
namespace SpeedTest.Reporting
{
    using SpeedTest.Models;

    /// <summary>
    /// Generates a PDF report from speed test results.
    /// </summary>
    public static partial class PdfReportGenerator
    {
        #region Latency Over Time Chart

        /// <summary>
        /// Renders a latency-over-time line chart as a PNG image using OxyPlot.
        /// The idle latency baseline is shown as a dashed horizontal reference line.
        /// </summary>
        private static byte[]? RenderLatencyChartPng(
            List<BandwidthSample> samples,
            int width,
            int height,
            int omitSeconds = 0,
            double maxElapsedSeconds = 0,
            bool darkMode = false)
        {
            // Keeps the first sample seen for each distinct ElapsedSeconds value, then sorts
            // ascending; samples at 1, 1, 2 seconds yield two points, with the earlier 1-second
            // sample kept.
            var timeline = samples
                .GroupBy(s => s.ElapsedSeconds)
                .Select(g => g.First())
                .OrderBy(s => s.ElapsedSeconds)
                .ToList();
            var latencySamples = timeline
                .Where(s => s.LatencyMs > 0)
                .ToList();
            // With no positive latency there is nothing to plot, so null is returned rather than
            // an image with no line.
            if (latencySamples.Count == 0)
            {
                return null;
            }

            // The plotted line comes from the full deduplicated timeline passed through
            // GetChartSamples, so the positive-latency filter is applied again when points are
            // added below.
            var chartSamples = GetChartSamples(timeline);
            // The idle baseline is the first sample with a positive IdleLatencyMs; 0 means none,
            // which suppresses the idle line, its label and the bufferbloat annotation.
            double idleLatency = timeline.FirstOrDefault(s => s.IdleLatencyMs > 0)?.IdleLatencyMs ?? 0;
            // The last sample's time positions the idle and bufferbloat labels as fractions of the
            // x range, while the average label uses xAxisRenderMax instead.
            double maxElapsed = timeline.Max(s => s.ElapsedSeconds);
            // Supersampling: render at 2x then let the PDF viewer downscale for crisp
            // anti-aliased text (the standard way to export vector-quality raster).
            const int ss = 2;
            // Dark mode paints a solid background; light mode stays transparent so the page
            // beneath shows through.
            var bgColor = darkMode ? OxyPlot.OxyColor.FromRgb(30, 30, 46) : OxyPlot.OxyColors.Transparent;
            var axisColor = darkMode ? OxyPlot.OxyColor.FromRgb(55, 71, 79) : OxyPlot.OxyColor.FromRgb(200, 200, 200);
            var textColor = darkMode ? OxyPlot.OxyColor.FromRgb(232, 232, 232) : OxyPlot.OxyColors.Black;
            var titleColor = darkMode ? OxyPlot.OxyColor.FromRgb(176, 190, 197) : OxyPlot.OxyColors.Black;
            var gridColor = darkMode ? OxyPlot.OxyColor.FromRgb(55, 65, 82) : OxyPlot.OxyColor.FromRgb(230, 230, 230);
            var minorGridColor = darkMode ? OxyPlot.OxyColor.FromRgb(45, 50, 65) : OxyPlot.OxyColor.FromRgb(240, 240, 240);
            var omittedFill = darkMode ? OxyPlot.OxyColor.FromAColor(50, OxyPlot.OxyColors.LightGray) : OxyPlot.OxyColor.FromAColor(40, OxyPlot.OxyColors.Gray);
            var mutedText = darkMode ? OxyPlot.OxyColor.FromAColor(140, OxyPlot.OxyColors.LightGray) : OxyPlot.OxyColor.FromAColor(120, OxyPlot.OxyColors.Gray);

            // Every pixel-based size is multiplied by ss so that, after downscaling from the
            // doubled export size, padding, borders and fonts appear at their nominal size.
            var plotModel = new OxyPlot.PlotModel
            {
                Background = bgColor,
                Padding = new OxyPlot.OxyThickness(8 * ss, 4 * ss, 16 * ss, 8 * ss),
                PlotAreaBorderThickness = new OxyPlot.OxyThickness(ss),
                PlotAreaBorderColor = axisColor,
                DefaultFontSize = 10 * ss,
                TitleFontSize = 12 * ss,
                TextColor = textColor,
            };

            var lineSeries = new OxyPlot.Series.LineSeries
            {
                Title = "Loaded Latency",
                Color = LatencyColor,
                StrokeThickness = 2 * ss,
                MarkerSize = 0,
            };
            foreach (var s in chartSamples.Where(s => s.LatencyMs > 0))
            {
                lineSeries.Points.Add(new OxyPlot.DataPoint(s.ElapsedSeconds, s.LatencyMs));
            }
            plotModel.Series.Add(lineSeries);

            // Use only non-omitted samples for computing axis range and average
            var nonOmittedSamples = latencySamples
                .Where(s => s.ElapsedSeconds >= omitSeconds && s.LatencyMs > 0)
                .ToList();
            // -1 marks "no samples after the omitted range"; a non-positive value disables the
            // bufferbloat and average annotations, and Math.Max with 0 keeps it out of the y-axis
            // ceiling.
            double avgLatency = nonOmittedSamples.Count > 0 ? nonOmittedSamples.Average(s => s.LatencyMs) : -1;

            // Idle latency — dashed horizontal line
            if (idleLatency > 0)
            {
                plotModel.Annotations.Add(new OxyPlot.Annotations.LineAnnotation
                {
                    Type = OxyPlot.Annotations.LineAnnotationType.Horizontal,
                    Y = idleLatency,
                    Color = IdleLatencyColor,
                    StrokeThickness = 1.5 * ss,
                    LineStyle = OxyPlot.LineStyle.Dash,
                });
                // Placed at 65% of the last sample's time and bottom-aligned, so the text sits
                // just above the dashed idle line.
                plotModel.Annotations.Add(new OxyPlot.Annotations.TextAnnotation
                {
                    TextPosition = new OxyPlot.DataPoint(maxElapsed * 0.65, idleLatency),
                    Text = $"Idle: {idleLatency:F1} ms",
                    TextColor = IdleLatencyColor,
                    FontSize = 9 * ss,
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom,
                    StrokeThickness = 0,
                });
            }

            // Y-axis maximum — scale to non-omitted data only so long omitted ranges
            // can't compress the readable plot area. At least 1.5× idle latency is
            // reserved so the idle label has room above the idle line.
            var nonOmittedSamplesForAxis = latencySamples
                .Where(s => s.ElapsedSeconds >= omitSeconds)
                .ToList();
            // If omitSeconds covers every latency sample, all of them are used so the ceiling is
            // still based on real data.
            if (nonOmittedSamplesForAxis.Count == 0) nonOmittedSamplesForAxis = latencySamples;
            // Example: a ceiling of 40 with average 30 and idle 10 gives max(40, 30) × 1.2 = 48
            // against 15, so 48; with idle 50 instead, 75 wins and leaves room for the idle label.
            var yMax = System.Math.Max(
                System.Math.Max(
                    ComputeChartCeiling(nonOmittedSamplesForAxis.Select(s => s.LatencyMs).ToList(), 0),
                    System.Math.Max(avgLatency, 0.0)) * 1.2,
                idleLatency * 1.5);
            // Keeps the y-axis from collapsing to a zero-height range when every input is zero.
            if (yMax <= 0)
            {
                yMax = 1;
            }

            // Bufferbloat annotation — difference between loaded average and idle latency,
            // placed just below the top of the axis.
            if (idleLatency > 0 && avgLatency > 0)
            {
                // Clamped at zero so a loaded average below idle is shown as +0.0 ms rather than a
                // negative value.
                var bufferbloatDelta = System.Math.Max(0.0, avgLatency - idleLatency);
                // Anchored at 32% of the x range and 97% of yMax with top alignment, so the label
                // hangs just under the top of the plot.
                plotModel.Annotations.Add(new OxyPlot.Annotations.TextAnnotation
                {
                    Text = $"Bufferbloat: +{bufferbloatDelta:F1} ms",
                    TextColor = titleColor,
                    FontSize = 9 * ss,
                    TextPosition = new OxyPlot.DataPoint(maxElapsed * 0.32, yMax * 0.97),
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                    StrokeThickness = 0,
                });
            }

            // X-axis maximum — the supplied duration when given, otherwise the
            // time of the last sample.
            double xAxisRenderMax = maxElapsedSeconds > 0 ? maxElapsedSeconds : timeline.Max(s => s.ElapsedSeconds);
            // Maximum is pinned to xAxisRenderMax; with MinimumPadding 0, the axis starts at the
            // first data value and does not extend past it.
            var xAxis = new OxyPlot.Axes.LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                TitleColor = titleColor,
                Maximum = xAxisRenderMax,
                // Drop default 5% padding so the plotted curve spans the full axis
                // width — otherwise a time-based test that ended exactly at its
                // configured duration still shows blank space on the right edge.
                MinimumPadding = 0,
                MaximumPadding = 0.02,
                MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                MajorGridlineColor = gridColor,
                MinorGridlineStyle = OxyPlot.LineStyle.None,
                TitleFontSize = 10 * ss,
                FontSize = 9 * ss,
                TextColor = textColor,
                TicklineColor = axisColor,
            };
            // Passes the last sample's time and the supersampled pixel width; because it runs
            // after the initializer, any property it sets overrides the values above.
            ConfigureTimeAxis(xAxis, timeline.Max(s => s.ElapsedSeconds), width * ss);
            plotModel.Axes.Add(xAxis);
            // The y-axis is fixed from 0 to yMax so the label positions computed as fractions of
            // yMax (97%, 96%) land where intended.
            plotModel.Axes.Add(new OxyPlot.Axes.LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                Title = "Latency (ms)",
                TitleColor = titleColor,
                Minimum = 0,
                Maximum = yMax,
                MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                MajorGridlineColor = gridColor,
                MinorGridlineStyle = OxyPlot.LineStyle.Dot,
                MinorGridlineColor = minorGridColor,
                TitleFontSize = 10 * ss,
                FontSize = 9 * ss,
                TextColor = textColor,
                TicklineColor = axisColor,
            });

            // Omitted region
            if (omitSeconds > 0)
            {
                // Shades from 0 to omitSeconds beneath the series so the latency line stays
                // visible over it; the label sits at the top left at 96% of yMax.
                plotModel.Annotations.Add(new OxyPlot.Annotations.RectangleAnnotation
                {
                    MinimumX = 0,
                    MaximumX = omitSeconds,
                    Fill = omittedFill,
                    Text = "  Omitted",
                    TextColor = mutedText,
                    FontSize = 10 * ss,
                    TextPosition = new OxyPlot.DataPoint(0, yMax * 0.96),
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                    Layer = OxyPlot.Annotations.AnnotationLayer.BelowSeries,
                });
            }

            // Average line — labeled at bottom right
            if (avgLatency > 0)
            {
                // Alpha 180 draws the average line slightly translucent in the series colour so it
                // reads as a reference rather than as data.
                plotModel.Annotations.Add(new OxyPlot.Annotations.LineAnnotation
                {
                    Type = OxyPlot.Annotations.LineAnnotationType.Horizontal,
                    Y = avgLatency,
                    Color = OxyPlot.OxyColor.FromAColor(180, LatencyColor),
                    StrokeThickness = 1.5 * ss,
                    LineStyle = OxyPlot.LineStyle.Dash,
                });
                // Right-aligned at 98% of xAxisRenderMax and bottom-aligned, so the label rests
                // just above the average line near the right edge.
                plotModel.Annotations.Add(new OxyPlot.Annotations.TextAnnotation
                {
                    Text = $"Avg: {avgLatency:F1} ms",
                    TextColor = OxyPlot.OxyColor.FromAColor(180, LatencyColor),
                    FontSize = 9 * ss,
                    TextPosition = new OxyPlot.DataPoint(xAxisRenderMax * 0.98, avgLatency),
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom,
                    StrokeThickness = 0,
                });
            }

            // Export to PNG stream (supersampled for crisp anti-aliased text)
            var exporter = new OxyPlot.SkiaSharp.PngExporter
            {
                Width = width * ss,
                Height = height * ss,
            };
            // The stream is disposed when the method returns; ToArray copies its contents into the
            // returned array first.
            using var stream = new System.IO.MemoryStream();
            exporter.Export(plotModel, stream);
            return stream.ToArray();
        }

        #endregion

    }
}
