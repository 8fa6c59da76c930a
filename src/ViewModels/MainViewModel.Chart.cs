/*
 * Draws live throughput either as time-series plots of test runs or as a semicircular speed gauge
 * built only from annotations. StartNewSeries fades earlier runs, evicts the oldest past
 * MaxSeriesCount, and adds a series whose type follows SelectedChartStyle.
 * RebuildChartWithCurrentStyle snapshots every run and replays it through StartNewSeries when the
 * style changes. SetupGaugeMode and ClearGaugeMode switch axes, margins and annotations between
 * the two modes, and gauge mode clears PlotModel.Series but leaves _allSeries alone, so line-chart
 * history comes back on leaving it. UpdateGauge only records an animation target; the
 * DispatcherTimer's GaugeAnimationTick moves toward it and redraws.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using SpeedTest.Models;
using SpeedTest.Services;

namespace SpeedTest.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Adds a series for a new run and returns it so callers can append points. Callers must
        /// keep _allSeries and PlotModel.Series in step, because eviction and rebuilding index
        /// _allSeries and remove the same object from the plot.
        /// </summary>
        private DataPointSeries StartNewSeries(string label, OxyColor? explicitColor = null, bool addInitialPoint = true)
        {
            // Fades every existing series to alpha 80 and thickness 1 so the newest run stands
            // out. FromAColor replaces the alpha rather than scaling it, so fading an already
            // faded series leaves it unchanged. Thickness 1 is also the flag
            // RebuildChartWithCurrentStyle reads back as "faded".
            foreach (var s in _allSeries)
            {
                // In OxyPlot, AreaSeries, StairStepSeries and StemSeries all derive from
                // LineSeries, so the LineSeries case has to stay last or it would catch the
                // others.
                switch (s)
                {
                    case AreaSeries area:
                        area.Color = OxyColor.FromAColor(80, area.Color);
                        area.Fill = OxyColor.FromAColor(30, area.Color);
                        area.StrokeThickness = 1;
                        break;
                    case StairStepSeries step:
                        step.Color = OxyColor.FromAColor(80, step.Color);
                        step.StrokeThickness = 1;
                        break;
                    case StemSeries stem:
                        stem.Color = OxyColor.FromAColor(80, stem.Color);
                        stem.StrokeThickness = 1;
                        break;
                    case LineSeries line:
                        line.Color = OxyColor.FromAColor(80, line.Color);
                        line.StrokeThickness = 1;
                        break;
                }
            }

            // Evicts from the front until there is room for one more. After the add below, the
            // count is at most MaxSeriesCount. For example, a limit of 5 with 5 present removes
            // exactly one.
            while (_allSeries.Count >= MaxSeriesCount)
            {
                var oldest = _allSeries[0];
                PlotModel.Series.Remove(oldest);
                _allSeries.RemoveAt(0);
            }

            // The palette cycles by run number: with 4 colors and run 6, index 2 is used. The
            // counter advances even when an explicit color is given, which is why the rebuild
            // rewinds it first.
            var color = explicitColor ?? SeriesColors[_testRunNumber % SeriesColors.Length];
            _testRunNumber++;

            // Bar maps to StemSeries, and any other style, Gauge included, falls through to
            // LineSeries. In the tracker format, {0} is the title, {2} the X value and {4} the Y
            // value.
            DataPointSeries series = SelectedChartStyle switch
            {
                ChartStyle.Area => new AreaSeries
                {
                    Title = label,
                    Color = color,
                    Fill = OxyColor.FromAColor(100, color),
                    StrokeThickness = 2,
                    TrackerFormatString = "{0}\nTime: {2:F1}s\nThroughput: {4:F1} Mbps"
                },
                ChartStyle.Bar => new StemSeries
                {
                    Title = label,
                    Color = color,
                    StrokeThickness = 3,
                    TrackerFormatString = "{0}\nTime: {2:F1}s\nThroughput: {4:F1} Mbps"
                },
                ChartStyle.Step => new StairStepSeries
                {
                    Title = label,
                    Color = color,
                    StrokeThickness = 2,
                    TrackerFormatString = "{0}\nTime: {2:F1}s\nThroughput: {4:F1} Mbps"
                },
                _ => new LineSeries
                {
                    Title = label,
                    Color = color,
                    StrokeThickness = 2,
                    MarkerSize = 0,
                    TrackerFormatString = "{0}\nTime: {2:F1}s\nThroughput: {4:F1} Mbps"
                }
            };

            // Anchors a fresh run at the origin. The rebuild passes false because the saved points
            // already contain that anchor.
            if (addInitialPoint)
            {
                series.Points.Add(new DataPoint(0, 0));
            }
            _allSeries.Add(series);
            PlotModel.Series.Add(series);
            return series;
        }

        /// <summary>
        /// Re-creates all series in the newly selected style while keeping their points, colors,
        /// faded state and the current-series references.
        /// </summary>
        private void RebuildChartWithCurrentStyle()
        {
            // Returns before touching _allSeries, so the runs survive while the gauge is shown.
            if (SelectedChartStyle == ChartStyle.Gauge)
            {
                SetupGaugeMode();
                return;
            }

            // Runs even when the chart was not in gauge mode, restoring axis styling and removing
            // every annotation.
            ClearGaugeMode();

            if (_allSeries.Count == 0)
            {
                PlotModel.InvalidatePlot(true);
                return;
            }

            // Save data from existing series (with their display colors intact)
            var savedData = _allSeries.Select(s =>
            {
                var title = s.Title;
                var points = s.Points.ToList();
                // Reads the displayed color, so faded series come back with alpha 80. The fallback
                // arm is unreachable for the four series types created here.
                var color = s switch
                {
                    AreaSeries area => area.Color,
                    StairStepSeries step => step.Color,
                    StemSeries stem => stem.Color,
                    LineSeries line => line.Color,
                    _ => OxyColors.DodgerBlue
                };
                // Infers fading from thickness alone. This works because StartNewSeries creates
                // series at thickness 2 or 3 and fades them to exactly 1.
                var isFaded = s switch
                {
                    AreaSeries area => area.StrokeThickness <= 1,
                    StairStepSeries step => step.StrokeThickness <= 1,
                    StemSeries stem => stem.StrokeThickness <= 1,
                    LineSeries line => line.StrokeThickness <= 1,
                    _ => false
                };
                return (Title: title, Points: points, Color: color, IsFaded: isFaded);
            }).ToList();
            // Positions are captured because the series objects are about to be replaced. IndexOf
            // returns -1 for a series that is not in the list.
            var currentHighIdx = _allSeries.IndexOf(_currentSeries!);
            var currentUpIdx = _currentUploadSeries != null ? _allSeries.IndexOf(_currentUploadSeries) : -1;
            var currentDownIdx = _currentDownloadSeries != null ? _allSeries.IndexOf(_currentDownloadSeries) : -1;

            PlotModel.Series.Clear();
            _allSeries.Clear();
            // Rewinds the run counter so the replay reuses the same palette slots. For example,
            // run 7 with 3 saved series drops to 4, and the three StartNewSeries calls bring it
            // back to 7.
            _testRunNumber -= savedData.Count;

            // Each StartNewSeries call fades every series already re-added, so only the last
            // restored series can come back at full strength. The IsFaded check decides that last
            // one and re-fades the others.
            foreach (var data in savedData)
            {
                // Resets alpha to 255 because the saved color may carry the faded alpha of 80. The
                // fade block below reapplies it where needed. Since the list was cleared, eviction
                // does not trigger here.
                var fullColor = OxyColor.FromAColor(255, data.Color);
                var newSeries = StartNewSeries(data.Title ?? "", fullColor, addInitialPoint: false);
                newSeries.Points.AddRange(data.Points);
                if (data.IsFaded)
                {
                    switch (newSeries)
                    {
                        case AreaSeries area:
                            area.Color = OxyColor.FromAColor(80, area.Color);
                            area.Fill = OxyColor.FromAColor(30, area.Color);
                            area.StrokeThickness = 1;
                            break;
                        case StairStepSeries step:
                            step.Color = OxyColor.FromAColor(80, step.Color);
                            step.StrokeThickness = 1;
                            break;
                        case StemSeries stem:
                            stem.Color = OxyColor.FromAColor(80, stem.Color);
                            stem.StrokeThickness = 1;
                            break;
                        case LineSeries line:
                            line.Color = OxyColor.FromAColor(80, line.Color);
                            line.StrokeThickness = 1;
                            break;
                    }
                }
            }

            // Restore current series references by index
            if (currentHighIdx >= 0 && currentHighIdx < _allSeries.Count) _currentSeries = _allSeries[currentHighIdx];
            // An index of -1 means the reference was unset or not found, and the field is left as
            // it was.
            if (currentUpIdx >= 0 && currentUpIdx < _allSeries.Count) _currentUploadSeries = _allSeries[currentUpIdx];
            if (currentDownIdx >= 0 && currentDownIdx < _allSeries.Count) _currentDownloadSeries = _allSeries[currentDownIdx];

            PlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Turns the plot into a dial by hiding axes and placing annotations in fixed data
        /// coordinates.
        /// </summary>
        private void SetupGaugeMode()
        {
            // Zero borders, padding and margins let the dial use the whole control.
            PlotModel.PlotAreaBorderThickness = new OxyThickness(0);
            PlotModel.Padding = new OxyThickness(0);
            PlotModel.PlotMargins = new OxyThickness(0);

            // _xAxis is null-checked throughout, while _yAxis is used directly.
            if (_xAxis != null)
            {
                _xAxis.IsAxisVisible = false;
                _xAxis.TickStyle = TickStyle.None;
                _xAxis.LabelFormatter = _ => "";
                _xAxis.Title = "";
                _xAxis.MajorGridlineStyle = LineStyle.None;
                _xAxis.MinorGridlineStyle = LineStyle.None;
            }

            _yAxis.IsAxisVisible = false;
            _yAxis.TickStyle = TickStyle.None;
            _yAxis.LabelFormatter = _ => "";
            _yAxis.Title = "";
            _yAxis.MajorGridlineStyle = LineStyle.None;
            _yAxis.MinorGridlineStyle = LineStyle.None;

            // Only the plot's series are cleared. _allSeries keeps the runs for a later rebuild.
            PlotModel.Series.Clear();
            PlotModel.Annotations.Clear();

            // Resets the animation so the needle starts at zero with nothing in flight.
            _gaugeCurrentValue = 0;
            _gaugeTargetValue = 0;
            _gaugeAnimationStartValue = 0;
            _gaugeAnimationStartTime = 0;

            // Fixed ranges turn data units into the gauge's drawing space. Its width of 2.6 and
            // height of 2 leave room for the scale labels at radius 0.97 around the center.
            _yAxis.Minimum = -0.5;
            _yAxis.Maximum = 1.5;
            if (_xAxis != null)
            {
                _xAxis.Minimum = -1.3;
                _xAxis.Maximum = 1.3;
            }

            // Draws the full track from 180° (left) through 90° (top) to 0° (right), using 60
            // segments.
            _gaugeArcBackground = new PolygonAnnotation { Fill = OxyColor.FromRgb(230, 230, 230), Stroke = OxyColors.Transparent, StrokeThickness = 0 };
            _gaugeArcBackground.Points.AddRange(CreateArcPoints(GaugeCenterX, GaugeCenterY, GaugeInnerRadius, GaugeOuterRadius, 180, 0, 60));
            PlotModel.Annotations.Add(_gaugeArcBackground);

            // Starts empty; GaugeAnimationTick fills it with a partial arc and recolors it.
            _gaugeArcForeground = new PolygonAnnotation { Fill = OxyColor.FromRgb(30, 144, 255), Stroke = OxyColors.Transparent, StrokeThickness = 0 };
            PlotModel.Annotations.Add(_gaugeArcForeground);

            // Annotations are drawn in the order they are added: track, fill, labels, needle, hub
            // and text. That order keeps the needle over the arc and the hub over the needle's
            // base.
            _gaugeScaleLabels = [];
            CreateScaleLabels();

            _gaugeNeedle = new PolygonAnnotation { Fill = OxyColor.FromRgb(50, 50, 50), Stroke = OxyColor.FromRgb(30, 30, 30), StrokeThickness = 1 };
            PlotModel.Annotations.Add(_gaugeNeedle);
            // Places the needle at 0%, pointing left.
            UpdateNeedlePosition(0);

            // The larger, lighter ellipse goes first so a rim shows around the smaller, darker hub
            // added next.
            _gaugeNeedleCenterHighlight = new EllipseAnnotation
            {
                X = GaugeCenterX,
                Y = GaugeCenterY,
                Width = 0.18,
                Height = 0.13,
                Fill = OxyColor.FromRgb(100, 100, 100),
                Stroke = OxyColor.FromRgb(120, 120, 120),
                StrokeThickness = 1
            };
            PlotModel.Annotations.Add(_gaugeNeedleCenterHighlight);

            _gaugeNeedleCenter = new EllipseAnnotation
            {
                X = GaugeCenterX,
                Y = GaugeCenterY,
                Width = 0.14,
                Height = 0.1,
                Fill = OxyColor.FromRgb(60, 60, 60),
                Stroke = OxyColor.FromRgb(40, 40, 40),
                StrokeThickness = 2
            };
            PlotModel.Annotations.Add(_gaugeNeedleCenter);

            _gaugeValueAnnotation = new TextAnnotation
            {
                Text = "0",
                TextPosition = new DataPoint(GaugeCenterX, 0.07),
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle,
                FontSize = 36,
                FontWeight = OxyPlot.FontWeights.Bold,
                TextColor = OxyColor.FromRgb(30, 30, 30),
                Stroke = OxyColors.Transparent
            };
            PlotModel.Annotations.Add(_gaugeValueAnnotation);

            _gaugeUnitAnnotation = new TextAnnotation
            {
                Text = "Mbps",
                TextPosition = new DataPoint(GaugeCenterX, GaugeCenterY - 0.35),
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle,
                FontSize = 14,
                TextColor = OxyColor.FromRgb(100, 100, 100),
                Stroke = OxyColors.Transparent
            };
            PlotModel.Annotations.Add(_gaugeUnitAnnotation);

            // Stops any previous timer so two timers never drive the animation at once.
            _gaugeAnimationTimer?.Stop();
            _gaugeAnimationTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(GaugeAnimationIntervalMs)
            };
            _gaugeAnimationTimer.Tick += GaugeAnimationTick;
            _gaugeAnimationTimer.Start();

            // Runs after every annotation exists so the theme can recolor all of them.
            ApplyGaugeTheme(SpeedTest.Services.ThemeService.Instance.IsDarkTheme);

            PlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// Returns a closed ring-sector polygon. It traces the outer edge from start to end angle,
        /// then the inner edge back. Angles are in degrees, with 0° on +X and increasing
        /// counterclockwise. For example, 60 segments give 61 outer plus 61 inner points, 122 in
        /// all. Optional rounded ends insert nine points at each end around a center midway across
        /// the band, with radius half the band width. The calls shown here do not use them.
        /// </summary>
        private static List<DataPoint> CreateArcPoints(double centerX, double centerY, double innerRadius, double outerRadius, double startAngleDeg, double endAngleDeg, int segments, bool roundedEnds = false)
        {
            var points = new List<DataPoint>();
            var startRad = startAngleDeg * Math.PI / 180;
            var endRad = endAngleDeg * Math.PI / 180;
            var angleStep = (endRad - startRad) / segments;
            var capRadius = (outerRadius - innerRadius) / 2;
            var centerRadius = (outerRadius + innerRadius) / 2;

            if (roundedEnds)
            {
                var startCapCenterX = centerX + centerRadius * Math.Cos(startRad);
                var startCapCenterY = centerY + centerRadius * Math.Sin(startRad);
                const int capSegments = 8;
                for (var i = 0; i <= capSegments; i++)
                {
                    var angle = startRad + Math.PI / 2 + (Math.PI * i / capSegments);
                    points.Add(new DataPoint(startCapCenterX + capRadius * Math.Cos(angle), startCapCenterY + capRadius * Math.Sin(angle)));
                }
            }

            for (var i = 0; i <= segments; i++)
            {
                var angle = startRad + i * angleStep;
                points.Add(new DataPoint(centerX + outerRadius * Math.Cos(angle), centerY + outerRadius * Math.Sin(angle)));
            }

            if (roundedEnds)
            {
                var endCapCenterX = centerX + centerRadius * Math.Cos(endRad);
                var endCapCenterY = centerY + centerRadius * Math.Sin(endRad);
                const int capSegments = 8;
                for (var i = 0; i <= capSegments; i++)
                {
                    var angle = endRad - Math.PI / 2 + (Math.PI * i / capSegments);
                    points.Add(new DataPoint(endCapCenterX + capRadius * Math.Cos(angle), endCapCenterY + capRadius * Math.Sin(angle)));
                }
            }

            // The inner edge runs in reverse so the polygon closes without crossing itself.
            for (var i = segments; i >= 0; i--)
            {
                var angle = startRad + i * angleStep;
                points.Add(new DataPoint(centerX + innerRadius * Math.Cos(angle), centerY + innerRadius * Math.Sin(angle)));
            }

            return points;
        }

        /// <summary>
        /// Adds five labels at 0, 25, 50, 75 and 100% of _gaugeMaxValue along radius 0.97, mapping
        /// 0% to 180° and 100% to 0°. For example, a maximum of 800 gives 0, 200, 400, 600 and 800.
        /// The list must already exist; SetupGaugeMode creates it just before this call.
        /// </summary>
        private void CreateScaleLabels()
        {
            if (_gaugeScaleLabels == null) return;

            for (var i = 0; i <= 4; i++)
            {
                var percent = i * 25;
                var angleDeg = 180 - (percent / 100.0) * 180;
                var angleRad = angleDeg * Math.PI / 180;

                var label = new TextAnnotation
                {
                    TextPosition = new DataPoint(
                        GaugeCenterX + 0.97 * Math.Cos(angleRad),
                        GaugeCenterY + 0.97 * Math.Sin(angleRad)
                    ),
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Center,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Middle,
                    FontSize = 10,
                    TextColor = OxyColor.FromRgb(80, 80, 80),
                    Stroke = OxyColors.Transparent
                };

                var value = _gaugeMaxValue * percent / 100.0;
                string formatted;
                // Once the maximum reaches 1000, values of 1000 or more are shown in G with one
                // decimal. A maximum of 1200 gives 0, 300, 600, 900 and 1.2G.
                if (_gaugeMaxValue >= 1000)
                {
                    formatted = value >= 1000 ? $"{value / 1000:F1}G" : $"{value:F0}";
                }
                else
                {
                    formatted = $"{value:F0}";
                }
                label.Text = formatted;

                _gaugeScaleLabels.Add(label);
                PlotModel.Annotations.Add(label);
            }
        }

        /// <summary>
        /// Rewrites only the label text after the maximum changes. Positions stay fixed, and the
        /// method does nothing unless exactly the five labels from CreateScaleLabels exist.
        /// </summary>
        private void UpdateScaleLabels()
        {
            if (_gaugeScaleLabels == null || _gaugeScaleLabels.Count != 5) return;

            for (var i = 0; i <= 4; i++)
            {
                var percent = i * 25;
                var value = _gaugeMaxValue * percent / 100.0;
                string formatted;
                if (_gaugeMaxValue >= 1000)
                {
                    formatted = value >= 1000 ? $"{value / 1000:F1}G" : $"{value:F0}";
                }
                else
                {
                    formatted = $"{value:F0}";
                }
                _gaugeScaleLabels[i].Text = formatted;
            }
        }

        /// <summary>
        /// Rebuilds the needle as a four-point kite: tip, one side of the base, a short tail behind
        /// the center, and the other side. 0% points left, 50% up and 100% right. Percent is not
        /// clamped here; GaugeAnimationTick clamps it first.
        /// </summary>
        private void UpdateNeedlePosition(double percent)
        {
            if (_gaugeNeedle == null) return;

            var angleDeg = 180 - (percent / 100.0) * 180;
            var angleRad = angleDeg * Math.PI / 180;

            var tipRadius = GaugeOuterRadius - 0.13;
            var tipX = GaugeCenterX + tipRadius * Math.Cos(angleRad);
            var tipY = GaugeCenterY + tipRadius * Math.Sin(angleRad);

            var perpAngle = angleRad + Math.PI / 2;
            var halfWidth = 0.025;
            var base1X = GaugeCenterX + halfWidth * Math.Cos(perpAngle);
            var base1Y = GaugeCenterY + halfWidth * Math.Sin(perpAngle);
            var base2X = GaugeCenterX - halfWidth * Math.Cos(perpAngle);
            var base2Y = GaugeCenterY - halfWidth * Math.Sin(perpAngle);

            var tailOffset = 0.06;
            var tailX = GaugeCenterX - tailOffset * Math.Cos(angleRad);
            var tailY = GaugeCenterY - tailOffset * Math.Sin(angleRad);

            _gaugeNeedle.Points.Clear();
            _gaugeNeedle.Points.Add(new DataPoint(tipX, tipY));
            _gaugeNeedle.Points.Add(new DataPoint(base1X, base1Y));
            _gaugeNeedle.Points.Add(new DataPoint(tailX, tailY));
            _gaugeNeedle.Points.Add(new DataPoint(base2X, base2Y));
        }

        /// <summary>
        /// Restores the line-chart look. NaN minimums, maximums and margins hand scaling back to
        /// OxyPlot's automatic layout. The gauge fields are nulled so UpdateGauge and
        /// GaugeAnimationTick return early afterwards.
        /// </summary>
        private void ClearGaugeMode()
        {
            _gaugeAnimationTimer?.Stop();
            _gaugeAnimationTimer = null;

            if (_xAxis != null)
            {
                _xAxis.IsAxisVisible = true;
                _xAxis.TickStyle = TickStyle.Outside;
                _xAxis.LabelFormatter = null;
                _xAxis.Title = "Time (s)";
                _xAxis.MajorGridlineStyle = LineStyle.Solid;
                _xAxis.MinorGridlineStyle = LineStyle.Dot;
            }

            _yAxis.IsAxisVisible = true;
            _yAxis.TickStyle = TickStyle.Outside;
            _yAxis.LabelFormatter = null;
            _yAxis.Title = "Mbps";
            _yAxis.MajorGridlineStyle = LineStyle.Solid;

            PlotModel.PlotAreaBorderThickness = new OxyThickness(1);
            PlotModel.Padding = new OxyThickness(8, 8, 16, 8);
            PlotModel.PlotMargins = new OxyThickness(double.NaN);

            _yAxis.Minimum = double.NaN;
            _yAxis.Maximum = double.NaN;
            if (_xAxis != null)
            {
                _xAxis.Minimum = double.NaN;
                _xAxis.Maximum = double.NaN;
            }

            _gaugeArcBackground = null;
            _gaugeArcForeground = null;
            _gaugeScaleLabels = null;
            _gaugeValueAnnotation = null;
            _gaugeUnitAnnotation = null;
            _gaugeNeedle = null;
            _gaugeNeedleCenter = null;
            _gaugeNeedleCenterHighlight = null;
            PlotModel.Annotations.Clear();
        }

        /// <summary>
        /// Starts a new animation leg from the value currently shown, so retargeting mid-animation
        /// continues smoothly. A reading above the scale raises the maximum with 20% headroom: max
        /// 100 and 150 Mbps give a new max of 180. The maximum is never lowered here.
        /// </summary>
        private void UpdateGauge(double mbps)
        {
            if (_gaugeArcForeground == null || _gaugeValueAnnotation == null) return;

            if (mbps > _gaugeMaxValue)
            {
                _gaugeMaxValue = mbps * 1.2;
                UpdateScaleLabels();
            }

            _gaugeAnimationStartValue = _gaugeCurrentValue;
            _gaugeAnimationStartTime = Environment.TickCount64;
            _gaugeTargetValue = mbps;
        }

        /// <summary>
        /// Eases from the start value to the target with an ease-out cubic curve. At t = 0.5 the
        /// curve is at 0.875 of the way. Once elapsed time passes the duration, t stays at 1 and
        /// the target is held. Because the start time is 0 right after setup, the first ticks go
        /// straight to the target of 0.
        /// </summary>
        private void GaugeAnimationTick(object? sender, EventArgs e)
        {
            if (_gaugeArcForeground == null || _gaugeValueAnnotation == null) return;
            var elapsed = Environment.TickCount64 - _gaugeAnimationStartTime;
            double duration = GaugeAnimationDurationMs;
            var t = Math.Min(elapsed / duration, 1.0);
            var easeOutCubic = 1 - Math.Pow(1 - t, 3);
            _gaugeCurrentValue = _gaugeAnimationStartValue + (_gaugeTargetValue - _gaugeAnimationStartValue) * easeOutCubic;

            // Clamps to 0–100% so readings above the maximum during animation never swing the
            // needle or arc past the end.
            var gaugePercent = Math.Clamp((_gaugeCurrentValue / _gaugeMaxValue) * 100, 0, 100);
            var endAngle = 180 - (gaugePercent / 100) * 180;

            // Below 0.1% the fill arc is cleared rather than drawn as a sliver. Otherwise its
            // segment count scales with the sweep, with a minimum of 3: 40% gives 24 segments, and
            // 2% gives 1, raised to 3.
            if (gaugePercent > 0.1)
            {
                _gaugeArcForeground.Points.Clear();
                _gaugeArcForeground.Points.AddRange(
                    CreateArcPoints(GaugeCenterX, GaugeCenterY, GaugeInnerRadius, GaugeOuterRadius, 180, endAngle, Math.Max(3, (int)(gaugePercent / 100 * 60)))
                );
                _gaugeArcForeground.Fill = GetGaugeColor(gaugePercent);
            }
            else
            {
                _gaugeArcForeground.Points.Clear();
            }

            UpdateNeedlePosition(gaugePercent);

            // From 1000 Mbps the readout switches to Gbps with two decimals, so 1234.5 shows as
            // "1.23" with the unit "Gbps".
            if (_gaugeCurrentValue >= 1000)
            {
                _gaugeValueAnnotation.Text = $"{_gaugeCurrentValue / 1000:F2}";
            }
            else
            {
                _gaugeValueAnnotation.Text = $"{_gaugeCurrentValue:F1}";
            }

            if (_gaugeUnitAnnotation != null)
            {
                _gaugeUnitAnnotation.Text = _gaugeCurrentValue >= 1000 ? "Gbps" : "Mbps";
            }

            PlotModel.InvalidatePlot(true);
        }
    }
}
