/*
 * Wires a TestServer's events into the view model and runs the server until it ends, fails or is
 * cancelled. Every handler marshals onto the UI thread because the log and ServerConnections are
 * bound to the UI. RunServerAsync needs _serverCts to be set beforehand. A failure logs and
 * triggers auto-restart, and every exit path ends in OnServerStopped, which tears down the timers
 * and CPU monitor, clears _activeServer and empties the connection list.
 */
using System.Net.Sockets;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Series;
using SpeedTest.Models;
using SpeedTest.Network;
using SpeedTest.Services;

namespace SpeedTest.ViewModels;

public partial class MainViewModel
{
    private void AttachServerEvents(TestServer server)
    {
        server.OnLog += msg => Application.Current.Dispatcher.Invoke(() => AddLog(msg, ""));
        server.OnClientConnected += label =>
            Application.Current.Dispatcher.Invoke(() =>
                AddLog($"--- Client connected: {label} ---", ""));
        server.OnCrash += msg => Application.Current.Dispatcher.Invoke(() =>
        {
            AddLog($"Server crash detected: {msg}", "");
            // A crash both logs and starts the auto-restart path. RunServerAsync's finally block
            // may also call OnServerStopped afterwards.
            FireAutoRestartServer();
        });
        server.OnConnectionAdded += conn =>
            Application.Current.Dispatcher.Invoke(() => ServerConnections.Add(conn));
        // Updates are matched by id, and an update for an id that is not in the list is ignored.
        server.OnConnectionUpdated += (id, bps, totalBytes) =>
            Application.Current.Dispatcher.Invoke(() =>
            {
                var conn = ServerConnections.FirstOrDefault(c => c.Id == id);
                if (conn is not null)
                {
                    conn.CurrentBps = bps;
                    conn.TotalBytes = totalBytes;
                }
            });
        server.OnConnectionRemoved += id =>
            Application.Current.Dispatcher.Invoke(() =>
            {
                var conn = ServerConnections.FirstOrDefault(c => c.Id == id);
                if (conn is not null)
                {
                    conn.IsActive = false;
                    // A completed connection stays visible, marked inactive, for about 2 seconds
                    // and is then removed. The removal holds a reference to the object rather than
                    // the id, so it has no effect if OnServerStopped already cleared the list.
                    _ = Task.Delay(2000).ContinueWith(t =>
                        Application.Current.Dispatcher.Invoke(() =>
                            ServerConnections.Remove(conn)));
                }
            });
    }

    private async Task RunServerAsync(TestServer server)
    {
        try
        {
            // Cancelling _serverCts is treated as a normal stop. The empty catch means nothing is
            // logged and no restart happens, but the finally block still runs.
            await server.RunAsync(_serverCts!.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other exception sets the status and requests auto-restart before the finally
            // block runs OnServerStopped.
            Application.Current.Dispatcher.Invoke(() =>
            {
                AddLog($"Server error: {ex.Message}", "");
                StatusText = $"Server error: {ex.Message}";
                FireAutoRestartServer();
            });
        }
        finally
        {
            Application.Current.Dispatcher.Invoke(() => OnServerStopped());
        }
    }

    private void OnServerStopped()
    {
        // Each resource is disposed and then nulled, and the null-conditional calls make a
        // repeated stop harmless.
        _serverHealthTimer?.Dispose();
        _serverHealthTimer = null;
        _connectionDurationTimer?.Dispose();
        _connectionDurationTimer = null;
        _cpuMonitor?.Dispose();
        _cpuMonitor = null;
        ResetCpuDisplay();
        // The volatile write makes other threads reading _activeServer see that no server is
        // active.
        Volatile.Write(ref _activeServer, null);
        IsServerRunning = false;
        StatusText = "Server stopped";
        Chat.SetServerMode(false, ServerPort);
        // This also drops inactive connections that are still waiting for their delayed removal.
        ServerConnections.Clear();
    }
}
