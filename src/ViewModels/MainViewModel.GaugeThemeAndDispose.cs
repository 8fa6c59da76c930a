/*
 * Recolours the OxyPlot speed gauge for dark or light themes and tears the view model down.
 * ApplyGaugeTheme writes fixed RGB colours onto gauge elements held in fields, skipping any that
 * are null, so it can run before or after the gauge is built. Dispose runs once, guarded by
 * _disposed. It detaches event handlers, cancels the token sources and stops the timers, then
 * clears the server reference and waits up to two seconds for a running test. Only after that wait
 * does it dispose the token sources and Chat.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using SpeedTest.Models;
using SpeedTest.Network;
using SpeedTest.Services;

namespace SpeedTest.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// A dark theme gives a dark grey arc with light needle and text, and a light theme
        /// reverses that contrast; each element is null-checked on its own, so a partly built gauge
        /// still gets whatever colours apply.
        /// </summary>
        private void ApplyGaugeTheme(bool isDark)
        {
            if (isDark)
            {
                if (_gaugeArcBackground != null)
                {
                    _gaugeArcBackground.Fill = OxyColor.FromRgb(58, 58, 58);
                }
                if (_gaugeNeedle != null)
                {
                    _gaugeNeedle.Fill = OxyColor.FromRgb(192, 192, 192);
                    _gaugeNeedle.Stroke = OxyColor.FromRgb(224, 224, 224);
                }
                if (_gaugeNeedleCenter != null)
                {
                    _gaugeNeedleCenter.Fill = OxyColor.FromRgb(128, 128, 128);
                    _gaugeNeedleCenter.Stroke = OxyColor.FromRgb(160, 160, 160);
                }
                if (_gaugeNeedleCenterHighlight != null)
                {
                    _gaugeNeedleCenterHighlight.Fill = OxyColor.FromRgb(80, 80, 80);
                    _gaugeNeedleCenterHighlight.Stroke = OxyColor.FromRgb(100, 100, 100);
                }
                if (_gaugeValueAnnotation != null)
                {
                    _gaugeValueAnnotation.TextColor = OxyColor.FromRgb(228, 228, 228);
                }
                if (_gaugeUnitAnnotation != null)
                {
                    _gaugeUnitAnnotation.TextColor = OxyColor.FromRgb(160, 160, 160);
                }
                if (_gaugeScaleLabels != null)
                {
                    // Every scale label gets the same colour, so the loop costs one assignment per
                    // tick label.
                    foreach (var label in _gaugeScaleLabels)
                    {
                        label.TextColor = OxyColor.FromRgb(180, 180, 180);
                    }
                }
            }
            else
            {
                if (_gaugeArcBackground != null)
                {
                    _gaugeArcBackground.Fill = OxyColor.FromRgb(230, 230, 230);
                }
                if (_gaugeNeedle != null)
                {
                    _gaugeNeedle.Fill = OxyColor.FromRgb(50, 50, 50);
                    _gaugeNeedle.Stroke = OxyColor.FromRgb(30, 30, 30);
                }
                if (_gaugeNeedleCenter != null)
                {
                    _gaugeNeedleCenter.Fill = OxyColor.FromRgb(60, 60, 60);
                    _gaugeNeedleCenter.Stroke = OxyColor.FromRgb(40, 40, 40);
                }
                if (_gaugeNeedleCenterHighlight != null)
                {
                    _gaugeNeedleCenterHighlight.Fill = OxyColor.FromRgb(100, 100, 100);
                    _gaugeNeedleCenterHighlight.Stroke = OxyColor.FromRgb(120, 120, 120);
                }
                if (_gaugeValueAnnotation != null)
                {
                    _gaugeValueAnnotation.TextColor = OxyColor.FromRgb(30, 30, 30);
                }
                if (_gaugeUnitAnnotation != null)
                {
                    _gaugeUnitAnnotation.TextColor = OxyColor.FromRgb(100, 100, 100);
                }
                if (_gaugeScaleLabels != null)
                {
                    foreach (var label in _gaugeScaleLabels)
                    {
                        label.TextColor = OxyColor.FromRgb(80, 80, 80);
                    }
                }
            }
        }

        /// <summary>
        /// Cleanup order matters here: cancel first, wait for the test, and only then dispose the
        /// token sources it may still be reading.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before any cleanup, so a repeated or re-entrant call returns at once
            // instead of detaching or disposing twice.
            _disposed = true;

            // Unsubscribe from theme changes
            ThemeService.Instance.ThemeChanged -= OnThemeChanged;

            // Unsubscribe from settings error events
            AppSettings.SettingsError -= _settingsErrorHandler;

            // Cancel any in-flight operations
            _cts?.Cancel();
            // Cancellation is signalled before the wait below, so the running test can see the
            // request and finish inside the two-second window.
            _serverCts?.Cancel();
            _mtuCts?.Cancel();
            _rampUpCts?.Cancel();

            // Stop gauge animation timer
            _gaugeAnimationTimer?.Stop();
            // The field is nulled so later code that checks it treats the animation as gone.
            _gaugeAnimationTimer = null;

            // Dispose timers
            _serverHealthTimer?.Dispose();
            _serverHealthTimer = null;
            _connectionDurationTimer?.Dispose();
            _connectionDurationTimer = null;

            // Release server if running
            if (IsServerRunning)
            {
                // Volatile.Write makes the cleared reference visible to threads that read
                // _activeServer without a lock.
                Volatile.Write(ref _activeServer, null);
                IsServerRunning = false;
            }

            // Wait briefly for running tasks to complete
            if (_runningTestTask != null && !_runningTestTask.IsCompleted)
            {
                // The wait blocks the calling thread for up to two seconds. Any exception the task
                // ends with, such as one from cancellation, is swallowed, and disposal carries on
                // even if the task is still running.
                try { _runningTestTask.Wait(TimeSpan.FromSeconds(2)); } catch { }
            }

            // Dispose CancellationTokenSources
            try { Interlocked.Exchange(ref _cts, null)?.Dispose(); } catch { }
            // Interlocked.Exchange takes the instance and nulls the field in one step, so two
            // threads cannot both dispose the same source.
            try { Interlocked.Exchange(ref _serverCts, null)?.Dispose(); } catch { }
            try { Interlocked.Exchange(ref _mtuCts, null)?.Dispose(); } catch { }
            try { Interlocked.Exchange(ref _rampUpCts, null)?.Dispose(); } catch { }

            // Dispose Chat
            Chat.Dispose();

            // SuppressFinalize tells the runtime that no finaliser work is left for this object.
            GC.SuppressFinalize(this);
        }
    }
}
