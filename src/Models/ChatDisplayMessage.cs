/*
 * Text and display color for one chat line, defaulting to black.
 */
namespace SpeedTest.Models;

public class ChatDisplayMessage
{
    public string Text { get; set; } = "";
    public string Color { get; set; } = "#000000";
}
