using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Espresso.Core;

namespace Espresso.Ui;

/// <summary>The tray face: a steaming cup when holding, an empty one when letting the computer sleep,
/// drawn in the colours of the app on a dark rounded square.</summary>
public static class TrayArt
{
    // SVG paths with absolute commands only (M, L, C, Z) on a 100x100 grid.
    static GraphicsPath Path(string data)
    {
        var path = new GraphicsPath();
        // Spaces go around each command letter so it splits as its own token. For example, "M18,50
        // C18,67" becomes M, 18, 50, C, 18, 67.
        var tokens = data.Replace(",", " ").Replace("M", " M ").Replace("L", " L ")
            .Replace("C", " C ").Replace("Z", " Z ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Invariant culture keeps "." as the decimal point in every locale.
        float N(int k) => float.Parse(tokens[k], System.Globalization.CultureInfo.InvariantCulture);
        var at = new PointF();
        for (var k = 0; k < tokens.Length;)
        {
            switch (tokens[k])
            {
                case "M": at = new PointF(N(k + 1), N(k + 2)); path.StartFigure(); k += 3; break;
                case "L": var q = new PointF(N(k + 1), N(k + 2)); path.AddLine(at, q); at = q; k += 3; break;
                case "C":
                    // C reads two control points and then the end point, which becomes the current
                    // point.
                    var to = new PointF(N(k + 5), N(k + 6));
                    path.AddBezier(at, new PointF(N(k + 1), N(k + 2)), new PointF(N(k + 3), N(k + 4)), to);
                    at = to; k += 7; break;
                case "Z": path.CloseFigure(); k++; break;
                // Any other token is skipped one at a time.
                default: k++; break;
            }
        }
        return path;
    }

    /// <summary>The face as an icon; the handle from GetHicon is released once the icon is cloned.</summary>
    public static Icon Cup(bool full, int size)
    {
        using var bmp = Bitmap(full, size);
        // Icon.FromHandle does not own the handle, so a clone is kept and the handle is destroyed.
        var handle = bmp.GetHicon();
        try { return (Icon)Icon.FromHandle(handle).Clone(); }
        finally { Native.DestroyIcon(handle); }
    }

    /// <summary>The same shape as a bitmap: also where the window icon comes from.</summary>
    public static Bitmap Bitmap(bool full, int size)
    {
        var dark = Color.FromArgb(32, 25, 20);   // Kit brand
        var accent = Color.FromArgb(217, 160, 102);   // Kit accent
        var dim = Color.FromArgb(176, 166, 160);   // Kit text

        var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.Clear(Color.Transparent);
        // All drawing below uses a 100x100 grid. At size 16, one unit is 0.16 px.
        g.ScaleTransform(size / 100f, size / 100f);

        // Rounded square behind the cup.
        using (var back = new GraphicsPath())
        {
            // The corner arcs have a radius of 13. CloseFigure joins them with straight edges.
            back.AddArc(0, 0, 26, 26, 180, 90);
            back.AddArc(74, 0, 26, 26, 270, 90);
            back.AddArc(74, 74, 26, 26, 0, 90);
            back.AddArc(0, 74, 26, 26, 90, 90);
            back.CloseFigure();
            using var fill = new SolidBrush(dark);
            g.FillPath(fill, back);
        }

        // The scale applies first, then the shift. The cup bottom y = 82 lands at 96.3 when full,
        // or 88.3 when empty with no steam.
        g.TranslateTransform(-8, full ? 2 : -6);
        g.ScaleTransform(1.15f, 1.15f);
        var tint = full ? accent : dim;
        // Pen widths are in grid units and are scaled too, so 8 draws as 9.2 units.
        using var pen = new Pen(tint, full ? 8 : 7)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        using var cup = Path("M18,50 C18,67 25,82 37,82 L53,82 C65,82 72,67 72,50 Z");
        using var handle = Path("M71,57 L80,57 C88,57 90,63 88,68 C86,73 80,75 69,75");
        // The rim spans the cup's x range 18..72.
        var top = new RectangleF(18, 44, 54, 12);

        if (full)
        {
            using var fill = new SolidBrush(tint);
            g.FillPath(fill, cup);
            g.FillEllipse(fill, top);   // the rim, centred on y = 50
            g.DrawPath(pen, handle);
            using var steam = Path("M47,43 C40,37 41,32 46,28 C51,24 51,18 45,12");
            g.DrawPath(pen, steam);
        }
        else
        {
            g.DrawPath(pen, cup);
            g.DrawEllipse(pen, top);
            g.DrawPath(pen, handle);
        }
        // The caller owns and disposes the bitmap.
        return bmp;
    }
}
