// Stand-in for QuestPDF, written for this project: the global settings src/Reporting sets.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType? License { get; set; }
}
