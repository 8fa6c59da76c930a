using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Starts the test server, or stops and starts it again when it is already running.
    /// </summary>
    private async Task RestartServerAsync()
    {
        if (!IsServerRunning)
        {
            await StartServerAsync();
            return;
        }

        // Set before cancelling so code observing the server's stop can tell a restart from a
        // plain stop; cleared only after the new start completes.
        IsServerRestarting = true;
        _serverCts?.Cancel();

        // Polls every 50 ms until the cancelled server reports stopped; loops forever if
        // cancellation never clears IsServerRunning.
        while (IsServerRunning)
            await Task.Delay(50);

        await Task.Delay(200);
        await StartServerAsync();
        IsServerRestarting = false;
    }
}
