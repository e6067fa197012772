/*
 * Brings up the Windows touch keyboard. If the keyboard window is missing, Show first starts
 * TabTip.exe and checks again after a short wait. Otherwise, or if that start did not work, Show
 * toggles the keyboard through a shell COM object. Visible decides whether any of this is needed.
 * EnableAutoInvoke sets the per-user registry value for automatic showing. Failures in both are
 * passed to Log.Error. Show then returns false.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZendeNo;

/// <summary>
/// Shows the Windows touch keyboard for the name field. If the keyboard is
/// not already visible, TabTip.exe is started when its window does not exist
/// yet, and otherwise the keyboard is toggled through the shell's
/// ITipInvocation COM interface.
/// </summary>
internal static class TouchKeyboard
{
    private const string TabTip = @"C:\Program Files\Common Files\microsoft shared\ink\TabTip.exe";

    /// <summary>Per-user opt-in for showing the keyboard automatically in desktop mode.</summary>
    public static void EnableAutoInvoke()
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\TabletTip\1.7");
            // The value is written only when it is missing, not an int, or not 1, so repeated
            // calls leave the registry unchanged.
            if (k.GetValue("EnableDesktopModeAutoInvoke") is not int v || v != 1)
                k.SetValue("EnableDesktopModeAutoInvoke", 1, RegistryValueKind.DWord);
        }
        catch (Exception ex) { Log.Error("osk", ex); }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string cls, string? title);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")] private static extern nint GetDesktopWindow();

    private static bool Visible()
    {
        var h = FindWindow("IPTip_Main_Window", null);
        if (h == 0) return false;
        // Reads the window's style value. The window counts as visible only if one bit is set and
        // another is clear. A window that exists but fails this test is treated as hidden.
        int st = GetWindowLong(h, -16);
        return (st & 0x10000000) != 0 && (st & 0x08000000) == 0;
    }

    public static async Task<bool> Show()
    {
        try
        {
            // Returning early matters because Toggle would hide a keyboard that is already
            // showing.
            if (Visible()) return true;

            // When the keyboard window does not exist yet, TabTip.exe starts it.
            if (FindWindow("IPTip_Main_Window", null) == 0 && File.Exists(TabTip))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(TabTip)
                { UseShellExecute = true });
                // After a fixed 500 ms wait, a keyboard that is still not visible falls through to
                // the COM toggle.
                await Task.Delay(500);
                if (Visible()) return true;
            }

            // If the class is not registered, or the object does not support the interface,
            // nothing is toggled. Show still returns true.
            var t = Type.GetTypeFromCLSID(new Guid("4ce576fa-83dc-4F88-951c-9d0782b4e376"));
            if (t is not null)
                (Activator.CreateInstance(t) as ITipInvocation)?.Toggle(GetDesktopWindow());
            return true;
        }
        catch (Exception ex) { Log.Error("osk", ex); return false; }
    }

    [ComImport, Guid("37c994e7-432b-4834-a2f7-dce1f13b834b"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITipInvocation
    {
        void Toggle(nint hwnd);
    }
}
