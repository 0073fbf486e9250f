using System.Runtime.InteropServices;

namespace IPSnap;

/// <summary>
/// Globala snabbtangenter via user32 RegisterHotKey, mottagna av ett dolt fönster.
/// </summary>
internal sealed class HotkeyManager : IDisposable
{
    [Flags]
    public enum Mod { None = 0, Control = 0x2, Shift = 0x4 }

    private const int WM_HOTKEY = 0x0312;
    private readonly HotkeyWindow _window = new();
    private int _nextId;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>False när tangenten är upptagen, eller där user32 saknas (Mono).</summary>
    public bool Register(Mod mod, Keys key, Action action)
    {
        var id = ++_nextId;
        try
        {
            if (!RegisterHotKey(_window.Handle, id, (uint)mod, (uint)key)) return false;
        }
        catch (TypeLoadException) { return false; } // EntryPointNotFound/DllNotFound
        _window.Actions[id] = action;
        return true;
    }

    public void Dispose()
    {
        foreach (var id in _window.Actions.Keys) UnregisterHotKey(_window.Handle, id);
        _window.Actions.Clear();
        // Det dolda fönstret lever tills processen slutar: Mono kan inte förstöra ett fristående NativeWindow.
    }

    private sealed class HotkeyWindow : NativeWindow
    {
        public readonly Dictionary<int, Action> Actions = new();

        public HotkeyWindow() => CreateHandle(new CreateParams { Caption = "" });

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY && Actions.TryGetValue(m.WParam.ToInt32(), out var action)) action();
            else base.WndProc(ref m);
        }
    }
}
