using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SpeedTest.Helpers;
using SpeedTest.Models;
using SpeedTest.Services;

namespace SpeedTest.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Each [ObservableProperty] field generates a public property that raises PropertyChanged,
    /// which is why the class must be partial. Bind to the generated property (CurrentJitterMs) and
    /// not the field, or the view is never notified.
    /// </summary>
    [ObservableProperty] private double _currentJitterMs;
    [ObservableProperty] private bool _showJitter;
    [ObservableProperty] private bool _isServerRunning;

    [ObservableProperty] private bool _isCertifying;
    [ObservableProperty] private int _certifyTestIndex;
    [ObservableProperty] private string _certifyProgressText = "";

    /// <summary>
    /// The initial values line up: a load of 0 is shown as "0%" in the "low" state.
    /// </summary>
    [ObservableProperty] private double _serverCpuPercent;
    [ObservableProperty] private string _serverCpuText = "0%";
    [ObservableProperty] private string _serverCpuState = "low";

    [ObservableProperty] private bool _advancedExpanded;
    [ObservableProperty] private bool _isCustomDscp;
    [ObservableProperty] private TerminationMode _selectedTerminationMode = TerminationMode.Auto;
    [ObservableProperty] private string _selectedTerminationBytesUnit = "GB";
    [ObservableProperty] private string _bindAddress = "auto";
    [ObservableProperty] private bool _autoExportResults;
    [ObservableProperty] private string _selectedExportFormat = "JSON";
    [ObservableProperty] private bool _logResults;
    [ObservableProperty] private bool _logActivity;
    [ObservableProperty] private bool _logChat;
    [ObservableProperty] private bool _autoStartServer;
    [ObservableProperty] private bool _saveResults;
    /// <summary>
    /// The path keeps %userprofile% unexpanded, so anything that uses it as a real path has to
    /// expand it first.
    /// </summary>
    [ObservableProperty] private string _saveResultsPath = "%userprofile%\\litmus";

    /// <summary>
    /// These strings have no initializer, so they stay null until first assigned.
    /// </summary>
    [ObservableProperty] private string _listeningIpsText;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private double _progressBarWidth;
    [ObservableProperty] private string _progressText;
    [ObservableProperty] private bool _showSaveReportLink;
    [ObservableProperty] private bool _showOpenReportLink;
    [ObservableProperty] private string _latencyCardState;
    [ObservableProperty] private string _latencyCardValue;
    [ObservableProperty] private string _jitterCardState;
    [ObservableProperty] private string _jitterCardValue;
    [ObservableProperty] private string _packetLossCardState;
    [ObservableProperty] private string _packetLossCardValue;
    [ObservableProperty] private string _integrityCardState;
    [ObservableProperty] private string _integrityCardValue;
}
