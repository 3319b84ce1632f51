/*
 * Loads the badge PNGs numbered 1 to 14 from the app's embedded assets, keeping each one after its
 * first load, and wraps a badge in a square Image control.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Arena.Launcher.App.Views;

// Oyunun PNG rozetleri, 1..14; ilk kullanımda yüklenip önbellekte tutuluyor.
public static class Badges
{
    public const int Count = 14;

    /// <summary>
    /// There is one slot per badge number, so the number is the index and slot 0 stays empty.
    /// </summary>
    private static readonly Bitmap?[] Cache = new Bitmap?[Count + 1];

    public static Bitmap? Image(int badge)
    {
        if (badge < 1 || badge > Count) return null;
        if (Cache[badge] is null)
        {
            // The number is padded to two digits, so badge 3 loads badge_03.png.
            var uri = new Uri($"avares://TengriArenasi-Baslatici/Assets/Badges/badge_{badge:00}.png");
            using var stream = AssetLoader.Open(uri);
            Cache[badge] = new Bitmap(stream);
        }
        return Cache[badge];
    }

    /// <summary>
    /// If the number is out of range, the source is null and the control is hidden, but it still
    /// gets its size and Tag.
    /// </summary>
    public static Image Element(int badge, double size) => new()
    {
        Source = Image(badge),
        Width = size,
        Height = size,
        Tag = badge,
        VerticalAlignment = VerticalAlignment.Center,
        IsVisible = Image(badge) is not null,
    };
}
