/*
 * Draws a repeating row of outlined diamonds, each with a filled inner diamond, scaled so the
 * control's height counts as 14 units.
 */
using Arena.Social;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting.Unicode;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Text.Json;

namespace Arena.Launcher.App;

public sealed class KilimStrip : Control
{
    private static readonly IPen Outline = new ImmutablePen(Palette.Gold, 1.2);

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width;
        // One unit is a fourteenth of the height, and the pattern repeats every 28 units with
        // diamonds at 0 and 14. A 28-pixel-tall strip therefore gets a diamond every 28 pixels.
        double scale = Bounds.Height / 14;
        // With no height the period is zero and the loop would never end; there is nothing to draw.
        if (scale <= 0) return;
        for (double x = 0; x < width; x += 28 * scale)
            foreach (double offset in new double[] { 0, 14 })
            {
                double left = x + offset * scale;
                context.DrawGeometry(null, Outline, Diamond(left, scale, 0, 7, 7, 6));
                // The inset diamond spans units 4.5 to 9.5, centred inside the 14-unit-wide
                // outline.
                context.DrawGeometry(Palette.Bronze, null, Diamond(left, scale, 4.5, 7, 2.5, 2.4));
            }
    }

    private static StreamGeometry Diamond(double left, double scale, double from, double cy, double w, double h)
    {
        var geometry = new StreamGeometry();
        using var gc = geometry.Open();
        double x = left + (from * scale);
        // The points run left, top, right, bottom, and the flags fill the figure and close it.
        gc.BeginFigure(new Point(x, cy * scale), true);
        gc.LineTo(new Point(x + (w * scale), (cy - h) * scale));
        gc.LineTo(new Point(x + (2 * w * scale), cy * scale));
        gc.LineTo(new Point(x + (w * scale), (cy + h) * scale));
        gc.EndFigure(true);
        return geometry;
    }
}
