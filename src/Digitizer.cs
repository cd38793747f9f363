/*
 * Turns raw HID input from one usage page into text lines for a window. The constructor registers
 * the window, Read takes each raw input handle, Removed drops a departed device, and Dispose
 * unregisters and frees memory. Read copies the packet into a reused buffer, finds or creates a
 * Device for its handle, and passes each report to it. A Device loads its capabilities once,
 * groups the wanted usages into Slots, and emits one line per Slot that yields any field.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class Digitizer : IDisposable
{
[DllImport("user32.dll", SetLastError = true)]
private static extern bool RegisterRawInputDevices(Registration[] r, uint n, uint size);
[DllImport("user32.dll")]
private static extern uint GetRawInputData(IntPtr h, uint cmd, IntPtr packet, ref uint size, uint header);
[DllImport("user32.dll")]
private static extern uint GetRawInputDeviceInfoW(IntPtr h, uint cmd, IntPtr p, ref uint size);
[DllImport("hid.dll")]
private static extern int HidP_GetCaps(IntPtr pp, out Caps c);
[DllImport("hid.dll")]
private static extern int HidP_GetButtonCaps(int type, [Out] Cap[] c, ref ushort n, IntPtr pp);
[DllImport("hid.dll")]
private static extern int HidP_GetValueCaps(int type, [Out] Cap[] c, ref ushort n, IntPtr pp);
[DllImport("hid.dll")]
private static extern int HidP_GetUsages(int type, ushort page, ushort link, [Out] ushort[] list,
 ref uint n, IntPtr pp, IntPtr data, uint len);
[DllImport("hid.dll")]
private static extern int HidP_GetUsageValue(int type, ushort page, ushort link, ushort usage,
 out uint value, IntPtr pp, IntPtr data, uint len);
/// <summary>
/// Buttons and Names are parallel: index u pairs usage Buttons[u] with label Names[u], and Slots
/// store these indices, so both arrays must keep the same order and length.
/// </summary>
private static readonly ushort[] Buttons = {50, 66, 60, 69, 68, 71};
private static readonly string[] Names = {"range", "tip", "invert", "eraser", "barrel", "confidence"};
private static readonly ushort[] Values = {72, 73, 48, 84};
private static readonly string[] ValueNames = {"width", "height", "pressure", "contacts"};
private const ushort Page = 13;
/// <summary>
/// Status that every HidP call is compared against; anything else counts as failure.
/// </summary>
private const int Success = 0x110000;
private readonly Dictionary<IntPtr, Device> devices = new Dictionary<IntPtr, Device>();
/// <summary>
/// Unmanaged buffer reused across Read calls; capacity is its size, and it only grows.
/// </summary>
private IntPtr buffer;
private uint capacity;
/// <summary>
/// Each new handle gets the next number, so a device removed and seen again gets a new label.
/// </summary>
private int serial;
internal readonly bool Registered;
internal readonly int Error;

internal Digitizer(IntPtr target)
{
    Registered = RegisterRawInputDevices(new[] {new Registration {page = Page, flags = 0x2120, target = target}}, 1,
        (uint)Marshal.SizeOf(typeof(Registration)));
    if (!Registered) Error = Marshal.GetLastWin32Error();
}

internal void Removed(IntPtr handle)
{
    Device old;
    // A later report from the same handle builds a fresh Device with a new serial.
    if (devices.TryGetValue(handle, out old)) { old.Dispose(); devices.Remove(handle); }
}

internal void Read(IntPtr input, Action<string, string, string> emit)
{
    const uint RID_INPUT = 0x10000003;
    // Two 32-bit fields plus two pointer-sized fields: 24 bytes in a 64-bit process, 16 in a
    // 32-bit one.
    uint header = (uint)(8 + 2 * IntPtr.Size), size = 0;
    // The first call only asks for the size. Packets too small to hold the header plus the two
    // 32-bit report fields, or over 1 MiB, are dropped.
    if (GetRawInputData(input, RID_INPUT, IntPtr.Zero, ref size, header) != 0 || size < header + 8 || size > 1048576) return;
    if (capacity < size)
    { buffer = buffer == IntPtr.Zero ? Marshal.AllocHGlobal((int)size) : Marshal.ReAllocHGlobal(buffer, (IntPtr)(int)size); capacity = size; }
    if (GetRawInputData(input, RID_INPUT, buffer, ref size, header) != size ||
        Marshal.ReadInt32(buffer) != 2) return;
    int reportSize = Marshal.ReadInt32(buffer, (int)header), count = Marshal.ReadInt32(buffer, (int)header + 4);
    // The product is taken as long so it cannot overflow; e.g. reportSize 20 and count 3 need 60
    // bytes after the header and the two fields.
    if (reportSize <= 0 || count <= 0 || (long)count * reportSize > size - header - 8) return;
    IntPtr handle = Marshal.ReadIntPtr(buffer, 8);
    Device device;
    if (!devices.TryGetValue(handle, out device))
    { device = new Device(handle, ++serial); devices.Add(handle, device); }
    // Reports are packed back to back: in a 64-bit process report n starts at 24 + 8 + n *
    // reportSize.
    for (int n = 0; n < count; n++) device.Read(IntPtr.Add(buffer, (int)header + 8 + n * reportSize), (uint)reportSize, emit);
}

public void Dispose()
{
    if (Registered) RegisterRawInputDevices(new[] {new Registration {page = Page, flags = 0x21}}, 1,
        (uint)Marshal.SizeOf(typeof(Registration)));
    foreach (var item in devices.Values) item.Dispose();
    if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
}

[StructLayout(LayoutKind.Explicit, Size = 72)]
private struct Cap
{
    [FieldOffset(0)] public ushort page;
    [FieldOffset(2)] public byte report;
    [FieldOffset(6)] public ushort link;
    [FieldOffset(12)] public byte range;
    [FieldOffset(56)] public ushort first;
    [FieldOffset(58)] public ushort last;
    /// <summary>
    /// A range capability matches any usage from first to last inclusive, e.g. first 66 and last 69
    /// match tip, barrel and eraser; otherwise only first is compared.
    /// </summary>
    public bool Has(ushort u) { return range != 0 ? first <= u && u <= last : first == u; }
}

/// <summary>
/// Wanted usages for one report id and link pair, as indices into Buttons or Values; flagValues
/// holds Buttons usages the device reports as values, not buttons.
/// </summary>
private sealed class Slot
{
    internal ushort link;
    internal byte report;
    internal readonly List<int> buttons = new List<int>();
    internal readonly List<int> values = new List<int>();
    internal readonly List<int> flagValues = new List<int>();
}

private sealed class Device : IDisposable
{
    private IntPtr pp;
    internal readonly string id;
    private string kind = "unknown";
    private readonly List<Slot> slots = new List<Slot>();
    private readonly ushort[] active = new ushort[256];

    internal Device(IntPtr handle, int number)
    {
        id = "D" + number;
        uint size = 0;
        // The first call gets the data size and the second fills it. On any failure, or if the
        // top-level page is not Page, the device has no slots, so Read only emits its fallback
        // line.
        if (GetRawInputDeviceInfoW(handle, 0x20000005, IntPtr.Zero, ref size) == uint.MaxValue || size == 0 || size > 1048576)
            return;
        pp = Marshal.AllocHGlobal((int)size);
        Caps caps;
        if (GetRawInputDeviceInfoW(handle, 0x20000005, pp, ref size) == uint.MaxValue ||
            HidP_GetCaps(pp, out caps) != Success || caps.page != Page) return;
        kind = caps.usage == 2 ? "pen" : caps.usage == 4 ? "screen" : caps.usage == 5 ? "touchpad" : "digitizer-" + caps.usage.ToString("X");
        Load(caps.buttons, true);
        Load(caps.values, false);
    }

    /// <summary>
    /// n is passed by ref and comes back as the count actually returned, which bounds the loop.
    /// </summary>
    private void Load(ushort n, bool buttons)
    {
        if (n == 0) return;
        var list = new Cap[n];
        int status = buttons
            ? HidP_GetButtonCaps(0, list, ref n, pp) : HidP_GetValueCaps(0, list, ref n, pp);
        if (status != Success) return;
        for (int i = 0; i < n; i++)
        {
            Cap c = list[i];
            if (c.page != Page) continue;
            Slot slot = slots.Find(x => x.link == c.link && x.report == c.report);
            if (slot == null) { slot = new Slot {link = c.link, report = c.report}; slots.Add(slot); }
            for (int u = 0; u < Buttons.Length; u++) if (c.Has(Buttons[u]))
            {
                var values = buttons ? slot.buttons : slot.flagValues;
                if (!values.Contains(u)) values.Add(u);
            }
            if (!buttons) for (int u = 0; u < Values.Length; u++) if (c.Has(Values[u]) && !slot.values.Contains(u)) slot.values.Add(u);
        }
    }

    internal void Read(IntPtr data, uint len, Action<string, string, string> emit)
    {
        bool found = false;
        // The first byte of a report is its report id; a slot with report 0 accepts every report.
        byte report = Marshal.ReadByte(data);
        foreach (Slot slot in slots)
        {
            if (slot.report != 0 && slot.report != report) continue;
            var flags = new StringBuilder();
            var metrics = new StringBuilder();
            if (slot.buttons.Count > 0)
            {
                uint n = (uint)active.Length;
                // n starts as the buffer length and comes back as the number of usages that are
                // on; a listed button not among them prints as 0. If the call fails, the slot's
                // buttons are left out.
                if (HidP_GetUsages(0, Page, slot.link, active, ref n, pp, data, len) == Success)
                    foreach (int u in slot.buttons) flags.Append(Names[u]).Append('=')
                        .Append(Array.IndexOf(active, Buttons[u], 0, (int)n) >= 0 ? '1' : '0').Append(' ');
            }
            foreach (int u in slot.flagValues) if (HidP_GetUsageValue(0, Page, slot.link, Buttons[u], out uint value, pp, data, len) == Success)
                    flags.Append(Names[u]).Append('=').Append(value).Append(' ');
            foreach (int u in slot.values) if (HidP_GetUsageValue(0, Page, slot.link, Values[u], out uint value, pp, data, len) == Success)
                    metrics.Append(ValueNames[u]).Append('=').Append(value).Append(' ');
            if (flags.Length != 0 || metrics.Length != 0)
            {
                emit(id + "/" + kind + "/r" + slot.report + "/link" + slot.link, flags.ToString().TrimEnd(),
                    metrics.ToString().TrimEnd());
                found = true;
            }
        }
        // When no slot produced a field, one line with the report length is emitted instead.
        if (!found) emit(id + "/" + kind, "未解析的数字笔报告", "bytes=" + len);
    }

    public void Dispose() { if (pp != IntPtr.Zero) { Marshal.FreeHGlobal(pp); pp = IntPtr.Zero; } }
}

[StructLayout(LayoutKind.Explicit, Size = 64)]
private struct Caps
{
    [FieldOffset(0)] public ushort usage;
    [FieldOffset(2)] public ushort page;
    [FieldOffset(46)] public ushort buttons;
    [FieldOffset(48)] public ushort values;
}

private struct Registration
{
    public ushort page, usage;
    public uint flags;
    public IntPtr target;
}
}
