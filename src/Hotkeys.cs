namespace DesktopStyler;

/// <summary>Global shortcuts, Ctrl + Alt + a key, each running its action wherever it is pressed.</summary>
internal sealed class Hotkeys : Control
{
    const uint Modifiers = 0x1 | 0x2 | 0x4000;   // MOD_ALT | MOD_CONTROL | MOD_NOREPEAT
    readonly (Keys Key, string Label, Action Run)[] keys;

    /// <summary>Per shortcut: the keys as the page shows them, what it does, and whether Windows gave it to us.</summary>
    public IReadOnlyList<(string Group, string Label, bool On)> List { get; }

    public Hotkeys((Keys Key, string Label, Action Run)[] keys)
    {
        this.keys = keys;
        CreateHandle();
        // The index is the hotkey id, so WM_HOTKEY's wParam points straight at the action.
        List = keys.Select((k, i) => ("Ctrl + Alt + " + k.Key, k.Label, Native.RegisterHotKey(Handle, i, Modifiers, (uint)k.Key))).ToList();
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x0312 /*WM_HOTKEY*/ && (int)m.WParam < keys.Length) keys[(int)m.WParam].Run();
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (IsHandleCreated) for (int i = 0; i < keys.Length; i++) Native.UnregisterHotKey(Handle, i);
        base.Dispose(disposing);
    }
}
