/*
 * A panel that passes the pen and touch pointer messages it receives to the Observe callback as a
 * source, a space-separated state and metrics, while drawing a centered hint text. Every message
 * still reaches the base handler, whether or not Observe is set.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class Pad : System.Windows.Forms.Panel
{
[DllImport("user32.dll")]
private static extern bool GetPointerInfo(uint id, out Info info);
[DllImport("user32.dll")]
private static extern bool GetPointerPenInfo(uint id, out Pen pen);
[DllImport("user32.dll")]
private static extern bool GetPointerTouchInfo(uint id, out Touch touch);
internal Action<string, string, string> Observe;

internal Pad()
{
    DoubleBuffered = true;
    BackColor = System.Drawing.Color.FromArgb(230, 241, 252);
}

protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
{
    base.OnPaint(e);
    System.Windows.Forms.TextRenderer.DrawText(e.Graphics, "本窗口对照区 · 在这里试写", Font, ClientRectangle,
        System.Drawing.Color.FromArgb(25, 66, 100),
        System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
}

/// <summary>
/// Gives name=1 when the bit is set in flags, else name=0, e.g. Flag("range", 0x6, 0x2) gives
/// range=1.
/// </summary>
internal static string Flag(string name, uint flags, uint bit) { return name + "=" + ((flags & bit) == 0 ? "0" : "1"); }

protected override void WndProc(ref System.Windows.Forms.Message m)
{
    const int POINTERUPDATE = 0x0245, DOWN = 0x0246, UP = 0x0247, ENTER = 0x0249, LEAVE = 0x024a;
    const uint POINTER_CONTACT = 0x4, POINTER_INRANGE = 0x2;
    const uint PEN_FLAG_BARREL = 0x1, PEN_FLAG_INVERTED = 0x2, PEN_FLAG_ERASER = 0x4;
    const uint TOUCH_TYPE = 2, PEN_TYPE = 3, MASK = 0x1;
    if (Observe != null && (m.Msg == POINTERUPDATE || m.Msg == DOWN || m.Msg == UP || m.Msg == ENTER || m.Msg == LEAVE))
    {
        // The pointer id is the low 16 bits of WParam; pointers other than touch or pen are
        // ignored below.
        uint id = (uint)(m.WParam.ToInt64() & 0xFFFF);
        Info info;
        if (GetPointerInfo(id, out info) && (info.type == TOUCH_TYPE || info.type == PEN_TYPE))
        {
            string state = Flag("range", info.flags, POINTER_INRANGE) + " " + Flag("contact", info.flags, POINTER_CONTACT);
            string metrics = "";
            if (info.type == PEN_TYPE)
            {
                Pen pen;
                if (GetPointerPenInfo(id, out pen))
                {
                    state += " " + Flag("invert", pen.flags, PEN_FLAG_INVERTED) + " " + Flag("eraser", pen.flags, PEN_FLAG_ERASER)
                        + " " + Flag("barrel", pen.flags, PEN_FLAG_BARREL);
                    // Pressure is added only when bit 0x1 of the pen mask is set.
                    if ((pen.mask & MASK) != 0) metrics = "pressure=" + pen.pressure;
                }
            }
            else
            {
                Touch touch;
                if (GetPointerTouchInfo(id, out touch) && (touch.mask & MASK) != 0)
                    metrics = "width=" + (touch.contact.R - touch.contact.L) + " height=" + (touch.contact.B - touch.contact.T);
            }
            // The pointer/ prefix is what pad-mode trials filter on.
            Observe(info.type == PEN_TYPE ? "pointer/pen" : "pointer/touch", state, metrics);
        }
    }
    base.WndProc(ref m);
}

[StructLayout(LayoutKind.Sequential)] private struct Pt { public int X, Y; }
/// <summary>
/// Sequential layouts follow the native pointer structures field by field; Pen and Touch embed Info
/// first, so reordering or dropping a field shifts every later one.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
private struct Info
{
    public uint type, id, frame, flags;
    public IntPtr device, target;
    public Pt pixel, hm, rawPixel, rawHm;
    public uint time, history;
    public int data;
    public uint keys;
    public ulong perf;
    public uint change;
}
[StructLayout(LayoutKind.Sequential)] private struct Rect { public int L, T, R, B; }
[StructLayout(LayoutKind.Sequential)]
private struct Pen { public Info info; public uint flags, mask, pressure, rotation; public int tiltX, tiltY; }
[StructLayout(LayoutKind.Sequential)]
private struct Touch { public Info info; public uint flags, mask; public Rect contact, raw; public uint orientation, pressure; }
}
