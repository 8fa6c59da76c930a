/*
 * Log entry pairing its text with a color key, both defaulting to empty.
 */
namespace SpeedTest.Models;

public class LogMessage
{
    public string Text { get; init; } = "";
    public string ColorKey { get; init; } = "";
}
