/*
 * Holds the launcher's shared colours, gradients and fonts as static brushes, plus a lookup by
 * name. Solid and Linear parse hex strings with Color.Parse. Gradients are built mutable and
 * frozen with ToImmutable so one instance can serve every control.
 */
using Avalonia.Media;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media.Immutable;

namespace Arena.Launcher.App;

public static class Palette
{
    /// <summary>
    /// Maps a colour name to a brush; any name not listed, including null or a different letter
    /// case, falls back to Ivory.
    /// </summary>
    public static IBrush Named(string name) => name switch
    {
        "Success" => Success,
        "Danger" => Danger,
        "Warning" => Warning,
        "Muted" => Muted,
        "Gold" => Gold,
        "GoldLight" => GoldLight,
        "Disabled" => Disabled,
        "Ember" => Ember,
        _ => Ivory
    };

    public static readonly IImmutableSolidColorBrush Night = Solid("#110D0A");
    public static readonly IImmutableSolidColorBrush Panel = Solid("#1F1813");
    public static readonly IImmutableSolidColorBrush PanelLight = Solid("#2C231B");
    public static readonly IImmutableSolidColorBrush PanelDeep = Solid("#16110D");
    /// <summary>
    /// Eight-digit values put alpha first, so this is Panel's colour at alpha 0xF2 of 0xFF.
    /// </summary>
    public static readonly IImmutableSolidColorBrush PanelTranslucent = Solid("#F21F1813");
    public static readonly IImmutableSolidColorBrush Hover = Solid("#3A2E24");
    public static readonly IImmutableSolidColorBrush Bronze = Solid("#B07A3A");
    public static readonly IImmutableSolidColorBrush BronzeDark = Solid("#4A3826");
    public static readonly IImmutableSolidColorBrush CardBorder = Solid("#3A2C20");
    public static readonly IImmutableSolidColorBrush Gold = Solid("#E0A944");
    public static readonly IImmutableSolidColorBrush GoldLight = Solid("#F5D88A");
    public static readonly IImmutableSolidColorBrush Ember = Solid("#E8763A");
    public static readonly IImmutableSolidColorBrush Dusk = Solid("#A0465A");
    public static readonly IImmutableSolidColorBrush Ivory = Solid("#F4EAD5");
    public static readonly IImmutableSolidColorBrush Muted = Solid("#BBA88E");
    public static readonly IImmutableSolidColorBrush Disabled = Solid("#7A6C5A");
    public static readonly IImmutableSolidColorBrush Warning = Solid("#FF9A5C");
    public static readonly IImmutableSolidColorBrush Danger = Solid("#E5534B");
    public static readonly IImmutableSolidColorBrush DangerText = Solid("#FFB3AD");
    public static readonly IImmutableSolidColorBrush Success = Solid("#7FD15A");
    public static readonly IImmutableSolidColorBrush OnGold = Solid("#1A120C");
    public static readonly IImmutableSolidColorBrush White = Solid("#FFFFFF");
    /// <summary>
    /// Black at alpha 0x22; Chip below is white at alpha 0x14.
    /// </summary>
    public static readonly IImmutableSolidColorBrush ScrollTrack = Solid("#22000000");
    public static readonly IImmutableSolidColorBrush Chip = Solid("#14FFFFFF");
    /// <summary>
    /// Start and end points are relative to the painted bounds. (0,0) to (1,1) runs corner to
    /// corner, (1,0) runs left to right, and (0,1) runs top to bottom.
    /// </summary>
    public static readonly IBrush WindowBackground = Linear(new RelativePoint(0, 0, RelativeUnit.Relative),
        new RelativePoint(1, 1, RelativeUnit.Relative),
        ("#1A130F", 0), ("#110D0A", 0.5), ("#24140F", 1));
    /// <summary>
    /// Fully transparent at both ends with 0xCC alpha at the midpoint, so the line fades out at its
    /// edges.
    /// </summary>
    public static readonly IBrush GoldLine = Linear(new RelativePoint(0, 0, RelativeUnit.Relative),
        new RelativePoint(1, 0, RelativeUnit.Relative),
        ("#00E0A944", 0), ("#CCE0A944", 0.5), ("#00E0A944", 1));
    /// <summary>
    /// Four stops: Ember's colour transparent, then opaque at 18 percent, Gold's colour opaque at
    /// the midpoint, then transparent at the end.
    /// </summary>
    public static readonly IBrush SunsetLine = Linear(new RelativePoint(0, 0, RelativeUnit.Relative),
        new RelativePoint(1, 0, RelativeUnit.Relative),
        ("#00E8763A", 0), ("#FFE8763A", 0.18), ("#FFE0A944", 0.5), ("#00E0A944", 1));
    public static readonly IBrush PrimaryFill = Linear(new RelativePoint(0, 0, RelativeUnit.Relative),
        new RelativePoint(0, 1, RelativeUnit.Relative),
        ("#F7D47E", 0), ("#E6A847", 0.55), ("#D5803A", 1));
    public static readonly IBrush PrimaryFillHover = Linear(new RelativePoint(0, 0, RelativeUnit.Relative),
        new RelativePoint(0, 1, RelativeUnit.Relative),
        ("#FFE3A0", 0), ("#F0B957", 0.55), ("#E08F45", 1));
    public static readonly IBrush CardFill = Linear(new RelativePoint(0, 0, RelativeUnit.Relative),
        new RelativePoint(0, 1, RelativeUnit.Relative),
        ("#F2261D17", 0), ("#F21D1612", 1));
    /// <summary>
    /// Night's colour, with alpha rising from 0x10 at the top through 0x80 at 55 percent to 0xF2 at
    /// the bottom.
    /// </summary>
    public static readonly IBrush ImageShade = Linear(new RelativePoint(0, 0, RelativeUnit.Relative),
        new RelativePoint(0, 1, RelativeUnit.Relative),
        ("#10110D0A", 0), ("#80110D0A", 0.55), ("#F2110D0A", 1));
    /// <summary>
    /// The font URIs point to an embedded assets folder, and the part after '#' names the family to
    /// load from it.
    /// </summary>
    public static readonly FontFamily HeadingFont = new("avares://TengriArenasi-Baslatici/Assets/Fonts#Cinzel");
    public static readonly FontFamily BodyFont = new("avares://TengriArenasi-Baslatici/Assets/Fonts#Noto Sans");

    /// <summary>
    /// Color.Parse throws on a malformed string, which would make the static initialisation of this
    /// type fail.
    /// </summary>
    private static IImmutableSolidColorBrush Solid(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

    private static IBrush Linear(RelativePoint start, RelativePoint end, params (string Color, double Offset)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        // Stops are added in the order given, and each offset is a fraction of the gradient from 0
        // to 1.
        foreach ((string color, double offset) in stops)
            brush.GradientStops.Add(new GradientStop(Color.Parse(color), offset));
        return brush.ToImmutable();
    }
}
