using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using SpeedTest.Models;
using SpeedTest.Network;
using SpeedTest.Services;

namespace SpeedTest.ViewModels;

public partial class MainViewModel
{
    private static OxyColor GetGaugeColor(double percent)
    {
        var coolBlue = OxyColor.FromRgb(30, 144, 255);
        var cyan = OxyColor.FromRgb(0, 200, 200);
        var green = OxyColor.FromRgb(50, 205, 50);
        double t;
        if (percent <= 50)
        {
            // Maps 0 to 50 percent onto blue to cyan and 50 to 100 onto cyan to green, e.g. 75
            // gives t = 0.5 between cyan and green.
            t = percent / 50.0;
            return OxyColor.Interpolate(coolBlue, cyan, t);
        }
        t = (percent - 50) / 50.0;
        return OxyColor.Interpolate(cyan, green, t);
    }

    private TimeSpan GetDuration()
    {
        // Any unit other than "Minutes" or "Hours" falls back to seconds.
        return SelectedDurationUnit switch
        {
            "Minutes" => TimeSpan.FromMinutes(DurationValue),
            "Hours" => TimeSpan.FromHours(DurationValue),
            _ => TimeSpan.FromSeconds(DurationValue),
        };
    }

    [RelayCommand]
    private async Task StartServerAsync()
    {
        await StartServerCoreAsync();
    }

    private async Task StartServerCoreAsync(bool showOverlay = true)
    {
        // A second start while one is running does nothing; AutoRestartServerAsync depends on
        // IsServerRunning being cleared first, or its restart call lands here and returns.
        if (IsServerRunning) return;

        if (showOverlay)
            IsServerStarting = true;

        // Probe TCP+UDP ourselves first so the user sees why the server failed to start,
        // instead of silently ending up with "Listening on .." and no peers online.
        var portAvailable = await Task.Run(() => IsPortAvailable(ServerPort));
        // Returning here leaves IsServerRunning false and no timers or monitor created, so a
        // failed start can simply be retried.
        if (!portAvailable)
        {
            StatusText = $"Port {ServerPort} is already in use";
            AddLog($"Server start failed: port {ServerPort} is already in use — pick another port or stop the conflicting application", "");
            if (showOverlay) IsServerStarting = false;
            return;
        }

        // Swapping the field to null before disposing means no other path can see and reuse a
        // disposed source; a fresh one is created on the next line before any listener gets its
        // token.
        Interlocked.Exchange(ref _serverCts, null)?.Dispose();
        _serverCts = new CancellationTokenSource();

        IsServerRunning = true;
        StatusText = "Server running...";

        var localIps = await Task.Run(() => NetworkHelper.GetAllLocalIpAddresses());
        ListeningIpsText = "Listening on:\n" + string.Join("\n", localIps.Select(ip => $"  {ip}"));

        Chat.SetServerMode(true, ServerPort);
        Chat.BroadcastServerStarted();
        var server = new TestServer(ServerPort);
        var appSettings = AppSettings.Load();
        server.PortRangeStart = appSettings.PortRangeStart;
        server.PortRangeEnd = appSettings.PortRangeEnd;
        // Published before the timers start so CheckServerHealth and HandleHighCpuAlert read this
        // instance and not the previous one.
        Volatile.Write(ref _activeServer, server);
        AttachServerEvents(server);

        _serverHealthTimer?.Dispose();
        // First health check runs after 5 seconds and then every 5 seconds, on a thread-pool
        // thread rather than the UI thread.
        _serverHealthTimer = new System.Threading.Timer(CheckServerHealth, null, 5000, 5000);

        _connectionDurationTimer?.Dispose();
        _connectionDurationTimer = new System.Threading.Timer(UpdateConnectionDurations, null, 1000, 1000);

        var settings = AppSettings.Load();
        if (settings.CpuAlertEnabled)
        {
            _cpuMonitor?.Dispose();
            _cpuMonitor = new CpuMonitorService(settings.CpuWarningThreshold);
            _cpuMonitor.OnCpuSample += cpu => Application.Current.Dispatcher.Invoke(() => UpdateCpuDisplay(cpu));
            _cpuMonitor.OnHighCpuAlert += cpu => Application.Current.Dispatcher.Invoke(() => HandleHighCpuAlert(cpu, settings.CpuAlertBroadcastEnabled));
            _cpuMonitor.OnCpuNormalized += () => Application.Current.Dispatcher.Invoke(HandleCpuNormalized);
            _cpuMonitor.Start();
        }

        if (showOverlay)
            IsServerStarting = false;

        // The listener is started last, after every event handler is attached, so no early log,
        // connection or crash event goes unhandled.
        _ = Task.Run(() => RunServerAsync(server));
    }

    private void CheckServerHealth(object? state)
    {
        // Capture the current instance; never blindly restart a brand-new server uncoordinated
        var server = Volatile.Read(ref _activeServer);
        // The early return covers the window after a stop, when a timer callback already queued
        // can still run.
        if (!IsServerRunning || server == null) return;
        if (!server.IsHealthy())
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                AddLog("Server health check failed - restarting...", "");
                // Goes through the dispatcher as a fire-and-forget call, so this timer thread
                // never waits on the restart.
                FireAutoRestartServer();
            });
        }
    }

    private void UpdateConnectionDurations(object? state)
    {
        // Update connection durations for live display
        Application.Current.Dispatcher.Invoke(() =>
        {
            foreach (var conn in ServerConnections)
            {
                conn.RefreshDuration();
            }
        });
    }

    private async Task AutoRestartServerAsync()
    {
        // If a restart is already in flight, drop this one — prevents the reentrancy
        // storm where the new server's health-timer state still references the dead
        // old instance (e.g. after a speed-test exception kills the listener).
        if (Interlocked.CompareExchange(ref _serverRestarting, 1, 0) != 0)
        {
            return;
        }

        IsServerRestarting = true;
        try
        {
            AddLog("Auto-restarting server...", "");
            StatusText = "Restarting server...";

            // 1. Signal the old listener to stop and tear down timers FIRST,
            //    so no timer callback can observe and act on the half-dead state.
            _serverCts?.Cancel();
            _serverHealthTimer?.Dispose();
            _serverHealthTimer = null;
            _connectionDurationTimer?.Dispose();
            _connectionDurationTimer = null;
            _cpuMonitor?.Dispose();
            _cpuMonitor = null;
            ServerConnections.Clear();

            // 2. Wait for the old listener loop to actually exit (cap the wait) before
            //    clearing IsServerRunning — otherwise StartServerAsync() below would
            //    return early and auto-restart would silently not happen.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // Polls every 100 ms for up to 5 seconds, about 50 checks at most.
            while (IsServerRunning && DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
            if (IsServerRunning)
            {
                // Safety belt: if the loop somehow didn't exit, force the flag so we
                // can still proceed (old instance's listen loop will eventually die
                // with its closed socket).
                IsServerRunning = false;
                Volatile.Write(ref _activeServer, null);
            }

            // 3. Brief settle time for the UDP/TCP sockets to fully close before
            //    rebinding to the same port.
            await Task.Delay(200);

            await StartServerAsync();
            // A start that returned early (port taken) leaves IsServerRunning false.
            AddLog(IsServerRunning ? "Server restarted successfully" : "Auto-restart failed: server did not start", "");
        }
        catch (Exception ex)
        {
            AddLog($"Auto-restart failed: {ex.Message}", "");
            StatusText = $"Auto-restart failed: {ex.Message}";
        }
        finally
        {
            IsServerRestarting = false;
            // Cleared last so a new restart cannot begin while IsServerRestarting is still set for
            // this one.
            Interlocked.Exchange(ref _serverRestarting, 0);
        }
    }

    private void FireAutoRestartServer()
    {
        try
        {
            // A failure in the restart and a failure in the dispatch itself are logged apart, so
            // neither escapes as an unobserved exception.
            _ = Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                try { await AutoRestartServerAsync(); }
                catch (Exception ex) { AddLog($"Auto-restart task failed: {ex.Message}", ""); }
            });
        }
        catch (Exception ex)
        {
            AddLog($"Auto-restart dispatch failed: {ex.Message}", "");
        }
    }

    [RelayCommand]
    private void StopServer()
    {
        Chat.BroadcastServerStopped();
        // Timers and the CPU monitor are released before the listener is cancelled, so no callback
        // acts on a server that is shutting down.
        _serverHealthTimer?.Dispose();
        _serverHealthTimer = null;
        _connectionDurationTimer?.Dispose();
        _connectionDurationTimer = null;
        _cpuMonitor?.Dispose();
        _cpuMonitor = null;
        ResetCpuDisplay();
        // This only cancels; IsServerRunning is cleared by OnServerStopped once RunServerAsync's
        // listener has ended, and StartServerAsync returns early until then.
        _serverCts?.Cancel();
        ServerConnections.Clear();
    }

    [RelayCommand]
    private async Task RestartServer()
    {
        await AutoRestartServerAsync();
    }

    private void UpdateCpuDisplay(double cpu)
    {
        ServerCpuPercent = cpu;
        ServerCpuText = $"{cpu:F1}%";

        var settings = AppSettings.Load();
        // The configured threshold is tested first, so if it is at or below 75 the "Warning" state
        // is never reached.
        if (cpu >= settings.CpuWarningThreshold)
            ServerCpuState = "Critical";
        else if (cpu >= 75)
            ServerCpuState = "Warning";
        else
            ServerCpuState = "Normal";
    }

    private void HandleHighCpuAlert(double cpu, bool broadcastEnabled)
    {
        var message = $"Server CPU at {cpu:F1}% — Results may be degraded. Consider reducing parallel streams or bandwidth.";
        AddLog($"WARNING: {message}", "");
        if (broadcastEnabled)
        {
            Chat.BroadcastSystemAlert(message);
        }
        // The task is not awaited, so its failures do not reach this handler.
        Volatile.Read(ref _activeServer)?.BroadcastWarningAsync(message);
    }

    private void HandleCpuNormalized()
    {
        AddLog("CPU usage returned to normal", "");
    }

    private void ResetCpuDisplay()
    {
        ServerCpuPercent = 0;
        ServerCpuText = "--";
        ServerCpuState = "Normal";
    }

    [RelayCommand]
    private async Task CyclePort()
    {
        // Find the next available port after ServerPort (within 4096-65535)
        var currentPort = ServerPort;
        // At most 100 ports are tried; if none is free, the server stays where it is.
        var maxAttempts = 100; // Limit search to avoid infinite loop
        var attempts = 0;
        var nextPort = currentPort;

        while (attempts < maxAttempts)
        {
            // Wraps from 65535 back to 4096, so from 65534 the order is 65535, 4096, 4097.
            nextPort = nextPort >= 65535 ? 4096 : nextPort + 1;

            // Check if port is available by binding both a TCP listener and a UDP socket
            if (IsPortAvailable(nextPort))
            {
                break;
            }

            attempts++;
        }
        if (attempts >= maxAttempts)
        {
            StatusText = "Could not find free port";
            AddLog($"Cycle port failed: no free port found after {maxAttempts} attempts", "");
            return;
        }

        try
        {
            // Stop current server
            await StopServerCoreAsync();

            // Update ServerPort to next available port
            ServerPort = nextPort;

            // Restart server on new port
            await StartServerCoreAsync(showOverlay: true);
        }
        catch (Exception ex)
        {
            AddLog($"Failed to cycle port: {ex.Message}", "");
        }
    }

    private static bool IsPortAvailable(int port)
    {
        try
        {
            // Try TCP listener (server's primary protocol)
            var tcpListener = new TcpListener(IPAddress.Any, port);
            tcpListener.Start();
            // Stopping at once releases the port for the real listener; the probe only shows that
            // binding worked at that moment.
            tcpListener.Stop();
        }
        catch (SocketException)
        {
            return false;
        }

        try
        {
            // Also verify UDP availability (server's secondary protocol)
            using var udpClient = new UdpClient(port);
        }
        catch (SocketException)
        {
            return false;
        }

        return true;
    }
}
