namespace DesktopStyler;

/// <summary>One monitor, or with TestSplit one slice of the primary monitor.</summary>
internal class Display
{
    public string Name { get; init; } = "";
    public Rectangle Bounds { get; init; }
    public Rectangle WorkingArea { get; init; }
    public bool Primary { get; init; }

    /// <summary>Above 0, All splits the primary monitor into this many side-by-side displays.</summary>
    public static int TestSplit;

    public static List<Display> All()
    {
        if (TestSplit <= 0)
            return Screen.AllScreens.Select(s => new Display
                { Name = s.DeviceName, Bounds = s.Bounds, WorkingArea = s.WorkingArea, Primary = s.Primary }).ToList();
        var p = Screen.PrimaryScreen!;
        // Integer slices that meet exactly, so the widths add up to the primary's.
        Rectangle Slice(Rectangle r, int i) => Rectangle.FromLTRB(r.X + r.Width * i / TestSplit, r.Y,
            r.X + r.Width * (i + 1) / TestSplit, r.Bottom);
        return Enumerable.Range(0, TestSplit).Select(i => new Display
            { Name = "TEST" + (i + 1), Bounds = Slice(p.Bounds, i), WorkingArea = Slice(p.WorkingArea, i), Primary = i == 0 }).ToList();
    }

    /// <summary>The display holding most of the window where it is now; the primary when it is on none.</summary>
    public static Display Of(nint hWnd)
    {
        Native.GetWindowRect(hWnd, out var r);
        var rect = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        return All().OrderByDescending(d => { var i = Rectangle.Intersect(d.Bounds, rect); return i.Width * i.Height; })
            .ThenByDescending(d => d.Primary).First();
    }
}
