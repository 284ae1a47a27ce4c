namespace DesktopStyler;

/// <summary>The app's icon. There is no icon art, so it is drawn: a cyan ring on a dark disc.</summary>
static class AppIcon
{
    public static Icon Get(Size size)
    {
        using var bmp = new Bitmap(size.Width, size.Height);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, size.Width - 1, size.Height - 1);
            using var ring = new Pen(Color.FromArgb(0x22, 0xe4, 0xff), Math.Max(2, size.Width / 8f));
            using var disc = new SolidBrush(Color.FromArgb(5, 7, 13));
            g.FillEllipse(disc, r);
            r.Inflate(-size.Width / 5, -size.Height / 5);
            g.DrawEllipse(ring, r);
        }
        return Icon.FromHandle(bmp.GetHicon());
    }
}
