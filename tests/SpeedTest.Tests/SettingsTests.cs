using System.Runtime.CompilerServices;
using SpeedTest.Models;
using Xunit;

namespace SpeedTest.Tests;

/// <summary>
/// AppSettings keeps its file under the user's local application data folder, which .NET on Linux
/// takes from XDG_DATA_HOME. The test process points that at a fresh temporary folder before any
/// test runs, so no test reads or writes the user's own settings.
/// </summary>
static class TempSettingsFolder
{
    public static readonly string Root = Directory.CreateTempSubdirectory("speedtest-data-").FullName;

#pragma warning disable CA2255 // set once for the whole test process, before AppSettings is touched
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void PointDataHomeAtTemp() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
}

public class SettingsTests
{
    [Fact]
    public void Saved_settings_load_again()
    {
        // Stop before any write if the settings would land outside the temporary folder.
        Assert.Equal(TempSettingsFolder.Root, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        var s = new AppSettings
        {
            Host = "192.0.2.7",
            ServerPort = 7301,
            SelectedDirection = TestDirection.Bidirectional,
            PacketLossThreshold = 0.5,
            UnicastPeers = ["198.51.100.1:45678"],
        };

        s.Save();
        var back = AppSettings.Load();
        Directory.Delete(TempSettingsFolder.Root, recursive: true);

        Assert.Equal(("192.0.2.7", 7301, TestDirection.Bidirectional, 0.5), (back.Host, back.ServerPort, back.SelectedDirection, back.PacketLossThreshold));
        Assert.Equal(s.UnicastPeers, back.UnicastPeers);
    }
}
