namespace DesktopStyler;

/// <summary>The Windows taskbar's own modes: Normal, AutoHide, or Hidden under the custom bar.</summary>
static class Taskbar
{
    public static void Apply(string mode)
    {
        var data = new Native.APPBARDATA
        {
            cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Native.APPBARDATA>(),
            hWnd = Native.FindWindow("Shell_TrayWnd", null),
            lParam = mode == "AutoHide" ? 1 /*ABS_AUTOHIDE*/ : 2 /*ABS_ALWAYSONTOP*/,
        };
        Native.SHAppBarMessage(10 /*ABM_SETSTATE*/, ref data);
        Show(mode != "Hidden");
    }

    /// <summary>Shows the taskbar windows again, whatever the mode.</summary>
    public static void Unhide() => Show(true);

    static void Show(bool show)
    {
        // The main taskbar and one secondary taskbar per extra monitor.
        var windows = new List<nint> { Native.FindWindow("Shell_TrayWnd", null) };
        for (nint h = 0; (h = Native.FindWindowEx(0, h, "Shell_SecondaryTrayWnd", null)) != 0;) windows.Add(h);
        foreach (var h in windows.Where(h => h != 0)) Native.ShowWindow(h, show ? 5 /*SW_SHOW*/ : 0 /*SW_HIDE*/);
    }
}
