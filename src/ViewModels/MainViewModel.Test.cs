/*
 * Helpers for the results panel, and for choosing which bandwidth samples count as measured after
 * the warm-up window.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.Axes;
using SpeedTest.Models;
using SpeedTest.Network;
using SpeedTest.Services;

namespace SpeedTest.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Indents each result line by two spaces.
    /// </summary>
    private void AddResultLine(string text, string colorKey = "ResultLabel")
    {
        ResultLines.Add(new ResultLine { Text = "  " + text, ColorKey = colorKey });
    }

    /// <summary>
    /// For example, with an OmitSeconds of 2, a sample at 1.5 s is excluded as warm-up, while one
    /// at 2.0 s counts.
    /// </summary>
    private bool IsMeasuredUploadSample(BandwidthSample s)
    {
        return s.Direction == TestDirection.Upload && s.ElapsedSeconds >= OmitSeconds;
    }

    private bool IsMeasuredDownloadSample(BandwidthSample s)
    {
        return s.Direction == TestDirection.Download && s.ElapsedSeconds >= OmitSeconds;
    }

    private bool IsMeasuredSample(BandwidthSample s)
    {
        return s.ElapsedSeconds >= OmitSeconds;
    }
}
