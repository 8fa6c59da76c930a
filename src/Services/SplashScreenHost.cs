using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SpeedTest.Services;

/// <summary>
/// Owns the pre-paint splash window during startup, on its own STA thread.
/// <para>
/// Why a separate thread: the App main thread's dispatcher queue is also where
/// the update check's await continuations land, so a splash pumped there could
/// stay blank behind that work. The splash thread instead starts pumping the
/// moment it's shown and stays alive until startup settles and something closes
/// it via <see cref="Close"/>. A 15-second backstop on its OWN dispatcher closes
/// the window regardless, so whatever happens on the App main thread, the splash
/// always goes away.
/// </para>
/// </summary>
public static class SplashScreenHost
{
    /// <summary>Hard backstop on the splash thread.</summary>
    private const int BackstopMilliseconds = 15000;

    /// <summary>How long Show() waits for the splash to be on screen before returning,
    /// so the caller's first await can't start before the splash is up.</summary>
    private const int ReadyTimeoutMilliseconds = 2000;

    private static readonly object _sync = new();
    private static Thread? _thread;
    private static volatile Dispatcher? _dispatcher;
    private static SplashWindow? _window;
    private static DispatcherTimer? _backstop;
    private static bool _closed;

    /// <summary>
    /// Spawns the splash thread and BLOCKS (≤2 s) until the splash is actually on
    /// screen, so the splash is rendered before the caller's first await.
    ///
    /// Reentrancy: the singleton guards on _thread != null, so only the first call
    /// spawns a thread. The window is constructed ON the new thread and we never
    /// block on its completion: if construction throws, the thread dies,
    /// _dispatcher stays null, and Close() becomes a no-op. An exception here
    /// would abort the caller's startup; a dead splash is the lesser evil.
    /// </summary>
    public static void Show()
    {
        try
        {
            lock (_sync)
            {
                if (_thread != null) return; // already showing (or shown once)
                // Not disposed here: after a timed-out wait the splash thread still sets it.
                var ready = new ManualResetEventSlim(false);
                var thread = new Thread(() => RunSplashThread(ready))
                {
                    IsBackground = true,
                    Name = "LitmusSplash"
                };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                _thread = thread;
                // The wait timing out is not an error; Show() returns and startup continues even
                // if the splash is still coming up.
                ready.Wait(ReadyTimeoutMilliseconds);
            }
        }
        catch
        {
            // Splash is decorative — any failure (thread creation under handle
            // exhaustion, ManualResetEventSlim OOM) must leave startup running.
        }
    }

    private static void RunSplashThread(ManualResetEventSlim ready)
    {
        try
        {
            var window = new SplashWindow();
            // Published before the dispatcher so that CloseInternal, which runs only after
            // _dispatcher is visible, finds the window.
            _window = window;
            _dispatcher = Dispatcher.CurrentDispatcher;
            // The backstop timer is bound to the splash dispatcher, so it fires even when the App
            // main thread is busy or blocked.
            var backstop = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(BackstopMilliseconds)
            };
            backstop.Tick += (_, _) => CloseInternal();
            backstop.Start();
            _backstop = backstop;
            window.Show();
            // Signalled only after Show(), so the caller's wait ends with the window already on
            // screen.
            ready.Set();
            Dispatcher.Run(); // pump until Close()/backstop calls InvokeShutdown()
        }
        catch
        {
            // Releases Show() right away on failure instead of making it wait out the two-second
            // timeout.
            try { ready.Set(); } catch { }
        }
    }

    /// <summary>
    /// Called from the App main thread once startup has settled or the app is
    /// going down. Idempotent and safe when the splash thread is already gone.
    /// Must never throw, for the same reason as <see cref="Show"/>.
    /// </summary>
    public static void Close()
    {
        try
        {
            var dispatcher = _dispatcher;
            // Read once into a local because the field is volatile and set from another thread.
            if (dispatcher == null) return; // no splash — or its thread died at construction
            if (dispatcher.CheckAccess())
                CloseInternal();
            // Fire-and-forget: if the splash thread is already gone, the abandoned
            // operation simply never runs — no await, no deadlock footgun. CloseInternal
            // runs on the splash thread.
            else
                dispatcher.BeginInvoke((Action)CloseInternal);
        }
        catch
        {
            // Dispatcher can already be shutting down — nothing left to clean up.
        }
    }

    // Runs on the splash thread only. Idempotent — Close() may be called
    // more than once, and the backstop may fire as well.
    private static void CloseInternal()
    {
        if (_closed)
            return;
        // _closed and _backstop are touched only on the splash thread, so these checks need no
        // lock.
        _closed = true;  // set before the fade so the backstop and Close() both become no-ops
        try { _backstop?.Stop(); } catch { }
        _backstop = null;
        var window = _window;
        if (window == null)
        {
            ShutdownDispatcher();
            return;
        }
        try
        {
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(150));
            // The window closes and the pump stops only once the 150 ms fade completes.
            fade.Completed += (_, _) => FinishClose(window);
            window.BeginAnimation(UIElement.OpacityProperty, fade);
        }
        catch
        {
            // If the animation cannot start, the window closes at once so the dispatcher still
            // shuts down.
            FinishClose(window);
        }
    }

    private static void FinishClose(Window window)
    {
        try { window.Close(); } catch { }
        _window = null;
        ShutdownDispatcher();
    }

    private static void ShutdownDispatcher()
    {
        // CurrentDispatcher is the splash dispatcher because this runs only on the splash thread;
        // shutting it down ends Dispatcher.Run and lets the thread exit.
        try { Dispatcher.CurrentDispatcher.InvokeShutdown(); } catch { }
    }
}
