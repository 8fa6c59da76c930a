/*
 * Result line text plus a color key defaulting to ResultLabel, and an optional icon.
 */
namespace SpeedTest.Models;

public class ResultLine
{
 public string Text { get; init; } = "";
 public string ColorKey { get; init; } = "ResultLabel";
 public string? IconText { get; init; }
 public string? IconColorKey { get; init; }
}
