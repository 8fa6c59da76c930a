/*
 * Declares the option sets for speed tests: transfer direction, protocol, chart style, termination
 * mode, payload pattern and theme.
 */
using System;

namespace SpeedTest.Models
{
    public enum TestDirection { Upload, Download, Bidirectional }
    public enum TestProtocol { TCP, UDP, Both }
    public enum ChartStyle { Area, Line, Bar, Step, Gauge }
    public enum TerminationMode { Duration, Bytes, Packets }
    public enum DataPattern { Random, Zeros, Ones, Alt55, AltAA, Incrementing, MicrowaveStress, HighBitToggle, Custom }
    public enum ThemeMode { System, Light, Dark }
}
