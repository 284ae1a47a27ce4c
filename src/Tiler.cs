namespace DesktopStyler;

/// <summary>Arranges the open windows of other programs on each display's working area.</summary>
static class Tiler
{
    /// <summary>Columns: side by side. Grid: rows and columns. Main: one large window, the rest stacked beside it.</summary>
    public static void Apply(string? mode)
    {
        if (mode is not ("Columns" or "Grid" or "Main")) throw new ArgumentException("Unknown layout " + mode);
        var windows = new List<nint>();
        Native.EnumWindows((h, _) => { if (Tileable(h)) windows.Add(h); return true; }, 0);
        foreach (var group in windows.GroupBy(h => Display.Of(h).Name))
        {
            var area = Display.All().First(d => d.Name == group.Key).WorkingArea;
            foreach (var (h, r) in group.Zip(Layout(mode, area, group.Count()), (h, r) => (h, r)))
            {
                if (Native.IsZoomed(h)) Native.ShowWindow(h, 9 /*SW_RESTORE*/);
                Native.MoveWindow(h, r.X, r.Y, r.Width, r.Height, true);
            }
        }
    }

    /// <summary>Visible, not minimized, titled, and not one of this app's own windows.</summary>
    static bool Tileable(nint h)
    {
        if (!Native.IsWindowVisible(h) || Native.IsIconic(h)) return false;
        Native.GetWindowThreadProcessId(h, out uint pid);
        var title = new System.Text.StringBuilder(256);
        return pid != (uint)Environment.ProcessId && Native.GetWindowText(h, title, title.Capacity) > 0;
    }

    /// <summary>The rectangles of n windows in the area, edges meeting exactly.</summary>
    public static List<Rectangle> Layout(string mode, Rectangle area, int n)
    {
        // Cell i of n along one side of length len starting at a.
        static (int, int) Cut(int a, int len, int i, int n) => (a + len * i / n, a + len * (i + 1) / n);
        Rectangle Box((int x0, int x1) x, (int y0, int y1) y) => Rectangle.FromLTRB(x.x0, y.y0, x.x1, y.y1);
        var all = (area.Y, area.Bottom);
        if (n <= 1 || mode == "Columns")
            return Enumerable.Range(0, n).Select(i => Box(Cut(area.X, area.Width, i, n), all)).ToList();
        if (mode == "Main")
        {
            int split = area.X + area.Width * 3 / 5;
            return [Box((area.X, split), all),
                ..Enumerable.Range(0, n - 1).Select(i => Box((split, area.Right), Cut(area.Y, area.Height, i, n - 1)))];
        }
        // Grid: as many columns as rows or one more; a short last row shares the full width.
        int cols = (int)Math.Ceiling(Math.Sqrt(n)), rows = (n + cols - 1) / cols;
        return Enumerable.Range(0, n).Select(i =>
        {
            int row = i / cols, inRow = row == rows - 1 ? n - cols * row : cols;
            return Box(Cut(area.X, area.Width, i % cols, inRow), Cut(area.Y, area.Height, row, rows));
        }).ToList();
    }

    /// <summary>Checks the layout rules; throws on the first that fails.</summary>
    public static void SelfTest()
    {
        static void Check(bool ok, string name) { if (!ok) throw new Exception("FAIL tiler: " + name); }
        var area = new Rectangle(0, 40, 1200, 800);
        Check(Layout("Columns", area, 3).SequenceEqual([new(0, 40, 400, 800), new(400, 40, 400, 800), new(800, 40, 400, 800)]), "columns side by side");
        Check(Layout("Grid", area, 4).SequenceEqual([new(0, 40, 600, 400), new(600, 40, 600, 400), new(0, 440, 600, 400), new(600, 440, 600, 400)]), "grid of 4 is 2 x 2");
        Check(Layout("Grid", area, 3)[2] == new Rectangle(0, 440, 1200, 400), "grid: a short last row fills the width");
        Check(Layout("Main", area, 3).SequenceEqual([new(0, 40, 720, 800), new(720, 40, 480, 400), new(720, 440, 480, 400)]), "main + stacked side");
        Check(Layout("Main", area, 1).SequenceEqual([area]) && Layout("Grid", area, 0).Count == 0, "one window fills the area, none gives nothing");
        // Every layout covers the area exactly once: the cells' areas add up to it and none leaves it.
        foreach (var mode in new[] { "Columns", "Grid", "Main" })
            for (int n = 1; n <= 7; n++)
            {
                var cells = Layout(mode, new Rectangle(10, 20, 1001, 767), n);
                Check(cells.Count == n && cells.Sum(c => c.Width * c.Height) == 1001 * 767
                      && cells.All(c => Rectangle.Union(c, new Rectangle(10, 20, 1001, 767)) == new Rectangle(10, 20, 1001, 767)),
                      $"{mode} with {n} windows covers the area");
            }
    }
}
