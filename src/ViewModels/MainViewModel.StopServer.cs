using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Stops the test server and waits until the listener has ended and cleaned up.
    /// </summary>
    private async Task StopServerCoreAsync()
    {
        // The health timer is stopped first, as StopServer does, so no health tick starts an
        // auto-restart beside this stop.
        _serverHealthTimer?.Dispose();
        _serverHealthTimer = null;
        _serverCts?.Cancel();

        // Polls every 50 ms until the cancelled server reports stopped; loops forever if
        // cancellation never clears IsServerRunning.
        while (IsServerRunning)
            await Task.Delay(50);

        await Task.Delay(200);
    }
}
