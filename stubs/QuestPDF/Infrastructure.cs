// Stand-in for QuestPDF, written for this project: the value types and interfaces of its
// fluent API that src/Reporting uses (colours, units, text styles, containers, documents).
using System.Globalization;

namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

public enum Unit { Point }

/// <summary>A colour, written in the reports as "#RRGGBB" (or "#AARRGGBB") strings.</summary>
public readonly struct Color
{
    internal uint Argb { get; }

    private Color(uint argb) => Argb = argb;

    public static implicit operator Color(string hex)
    {
        var h = hex.TrimStart('#');
        if (h.Length == 3)
            h = string.Concat(h.Select(ch => new string(ch, 2)));
        uint v = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color(h.Length == 6 ? 0xFF000000 | v : v);
    }
}

/// <summary>Text settings; unset fields take the page's default style.</summary>
public sealed class TextStyle
{
    internal float? Size { get; init; }
    internal Color? Color { get; init; }
    internal string? Family { get; init; }
    internal int? Weight { get; init; }
    internal bool? IsItalic { get; init; }
    internal float? Spacing { get; init; }
    internal float? Height { get; init; }

    internal static readonly TextStyle Empty = new();

    public TextStyle FontSize(float value) => With(new TextStyle { Size = value });
    public TextStyle FontColor(Color value) => With(new TextStyle { Color = value });
    public TextStyle FontFamily(string value) => With(new TextStyle { Family = value });

    /// <summary>This style with the fields set in <paramref name="o"/> taken from there.</summary>
    internal TextStyle With(TextStyle o) => new()
    {
        Size = o.Size ?? Size,
        Color = o.Color ?? Color,
        Family = o.Family ?? Family,
        Weight = o.Weight ?? Weight,
        IsItalic = o.IsItalic ?? IsItalic,
        Spacing = o.Spacing ?? Spacing,
        Height = o.Height ?? Height,
    };
}

/// <summary>A slot in the layout that takes one child element.</summary>
public interface IContainer { }

public interface IDocument { }

public interface IDocumentContainer { }
