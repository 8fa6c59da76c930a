// Stand-in for QuestPDF, written for this project: the page sizes and named colours that
// src/Reporting uses.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>A page size in points (1/72 inch).</summary>
public sealed class PageSize
{
    internal float Width { get; }
    internal float Height { get; }

    internal PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }
}

public static class PageSizes
{
    public static PageSize A4 => new(595.4f, 842f);
}

public static class Colors
{
    public static Color White => "#FFFFFF";
}
