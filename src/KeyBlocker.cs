/*
 * Swallows the keys that leave the booth while the kiosk is in booth mode: the Windows keys,
 * Alt+Tab, Alt+Esc and Ctrl+Esc. Enabled true sets a low-level keyboard hook, and Enabled false
 * removes it. Where the hook cannot be set (no user32, or the call fails), that is logged and the
 * blocker stays off.
 */
using System.Runtime.InteropServices;

namespace ZendeNo;

internal sealed class KeyBlocker
{
    private const int WH_KEYBOARD_LL = 13, VK_TAB = 0x09, VK_ESCAPE = 0x1B, VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_CONTROL = 0x11;
    private const int LLKHF_ALTDOWN = 0x20;

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);

    // Kept in a field so the garbage collector does not take the delegate while Windows holds it.
    private readonly HookProc _proc;
    private nint _hook;

    public KeyBlocker() => _proc = OnKey;

    public bool Enabled
    {
        get => _hook != 0;
        set
        {
            try
            {
                if (value && _hook == 0)
                {
                    _hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
                    if (_hook == 0) Log.Info("keys", $"keyboard hook not set ({Marshal.GetLastWin32Error()})");
                }
                else if (!value && _hook != 0) { UnhookWindowsHookEx(_hook); _hook = 0; }
            }
            catch (Exception e) { _hook = 0; Log.Error("keys (keyboard hook is Windows-only)", e); }
        }
    }

    private nint OnKey(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            // KBDLLHOOKSTRUCT: virtual key at 0, flags at 8.
            int vk = Marshal.ReadInt32(lParam), flags = Marshal.ReadInt32(lParam, 8);
            bool alt = (flags & LLKHF_ALTDOWN) != 0, ctrl = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
            if (vk is VK_LWIN or VK_RWIN || (alt && vk is VK_TAB or VK_ESCAPE) || (ctrl && vk == VK_ESCAPE)) return 1;
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }
}
