/*
 * Labels the process that owns the foreground window, caching the label per process id.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

internal static class FocusName
{
[DllImport("user32.dll")]
private static extern IntPtr GetForegroundWindow();
[DllImport("user32.dll")]
private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
private static uint last = uint.MaxValue;
private static string label;
private static readonly int own = Process.GetCurrentProcess().Id;

internal static string Current()
{
    uint p;
    GetWindowThreadProcessId(GetForegroundWindow(), out p);
    // Only a change of process id rebuilds the label, and the initial uint.MaxValue forces the
    // first lookup. Pid 0 or a failed process lookup keeps the default label; a name containing
    // classin in any case matches.
    if (p == last) return label;
    last = p;
    label = "其他或未识别";
    if (p == (uint)own) label = "测试工具";
    else if (p != 0)
    {
        try
        {
            using (Process proc = Process.GetProcessById((int)p))
                if (proc.ProcessName.IndexOf("classin", StringComparison.OrdinalIgnoreCase) >= 0) label = "ClassIn";
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }
    return label;
}
}
