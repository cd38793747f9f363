/*
 * Runs the real window. Each test writes its script to a temp file and names it in PEN_SCRIPT,
 * creates and shows Tester, and clicks the mode and group buttons by their text. It then polls the
 * report until the expected text appears. Script lines declare devices, send raw reports, remove
 * devices, change the foreground, wait, and send pen or touch pointer messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Tester as Main creates it, shown under Xvfb, with the stand-in in stubs/ playing each test's own
/// script as Windows and the pen. The tests of one class run one at a time.
/// </summary>
public sealed class WindowTests
{
/// <summary>
/// Hex report descriptors for the pen and touch devices declared by the scripts' device lines.
/// </summary>
private const string PenDescriptor = "05 0D 09 02 A1 01 85 02 09 20 A1 00 09 42 09 44 09 3C 09 45 09 32 15 00 25 01 75 01 95 05 81 02"
    + " 95 03 81 03 09 30 26 FF 00 75 08 95 01 81 02 C0 C0";
private const string TouchDescriptor = "05 0D 09 04 A1 01 85 03 09 22 A1 02 09 42 09 47 15 00 25 01 75 01 95 02 81 02 95 06 81 03"
    + " 09 48 09 49 26 FF 00 75 08 95 02 81 02 C0 09 54 25 7F 75 08 95 01 81 02 C0";

/// <summary>
/// PEN_SCRIPT is set before the window is created. Clicking the mode button creates the Recording,
/// and no group is chosen yet, so nothing is recorded until the test clicks one.
/// </summary>
private static Tester Start(string script, bool pad)
{
    string path = Path.GetTempFileName();
    File.WriteAllText(path, script);
    Environment.SetEnvironmentVariable("PEN_SCRIPT", path);
    var window = new Tester();
    window.Show();
    Click(window, new Recording(pad).Mode);
    return window;
}

/// <summary>
/// Depth-first search in control order that returns the first match or null. Click therefore throws
/// if no button has that text.
/// </summary>
private static T Find<T>(Control parent, Func<T, bool> fit) where T : Control
{
    foreach (Control c in parent.Controls)
    {
        var found = c is T && fit((T)c) ? (T)c : Find(c, fit);
        if (found != null) return found;
    }
    return null;
}

private static void Click(Control window, string text) { Find<Button>(window, b => b.Text == text).PerformClick(); }

/// <summary>
/// A copy of sleep named ClassIn, for the script's "focus ClassIn". Mono's Process.Start returns
/// before the exec, while the child still bears the parent's name, so it waits for the name.
/// </summary>
private static Process ClassIn()
{
    // A fresh random folder lets the copy be named exactly ClassIn. The wait gives up after five
    // seconds and returns the process anyway.
    string path = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName, "ClassIn");
    File.Copy("/bin/sleep", path);
    var process = Process.Start(path, "60");
    SpinWait.SpinUntil(() => File.ReadAllText("/proc/" + process.Id + "/comm").Trim() == "ClassIn", 5000);
    return process;
}

/// <summary>
/// Pumps messages until the report passes the check or ten seconds have gone.
/// </summary>
private static string Until(Tester window, Func<string, bool> done)
{
    // Each round pumps queued messages so input reaches WndProc, then refreshes the report and
    // reads the first TextBox found. On timeout the last report is returned, so the asserts show
    // what arrived.
    var clock = Stopwatch.StartNew();
    string report;
    do { Application.DoEvents(); Thread.Sleep(10); Click(window, "报告"); report = Find<TextBox>(window, x => true).Text; }
    while (!done(report) && clock.ElapsedMilliseconds < 10000);
    return report;
}

[Fact]
public void ClassInTestFindsThePenEndOnly()
{
    // The waits give time to choose the next group before the next raw line plays. Three pen
    // reports go to the tip group and two to the end group. The single touch report yields two
    // sources, link1 and link0, hence two finger samples.
    using (var classIn = ClassIn())
    using (var window = Start("device 1 " + PenDescriptor + "\ndevice 2 " + TouchDescriptor + "\nfocus ClassIn\n"
        + "raw 1 021180 021190 021000\nwait 1000\nraw 1 021400 021840\nwait 1000\nraw 2 0303201801\n", false))
    {
        Click(window, "笔尖");
        Until(window, x => x.Contains("【笔尖】采样记录 3"));
        Click(window, "笔尾");
        Until(window, x => x.Contains("【笔尾】采样记录 2"));
        Click(window, "手指");
        string report = Until(window, x => x.Contains("【手指】采样记录 2"));
        window.Close();
        classIn.Kill();
        Assert.Contains("后台数字笔监听：已注册", report);
        Assert.Contains("初步结果：本轮仅笔尾组出现倒转或擦除标记。同一来源在接触前已报告倒转，值得复测。", report);
        Assert.Contains("  前台=ClassIn", report);
        Assert.Contains("  raw/D1/pen/r2/link1  tip=1 barrel=0 invert=0 eraser=0 range=1  pressure=128", report);
        Assert.Contains("  raw/D1/pen/r2/link1  tip=0 barrel=0 invert=1 eraser=0 range=1  pressure=0", report);
        Assert.Contains("  raw/D1/pen/r2/link1  tip=0 barrel=0 invert=0 eraser=1 range=1  pressure=64", report);
        Assert.Contains("来源：raw/D2/screen/r3/link1，raw/D2/screen/r3/link0", report);
        Assert.Contains("  raw/D2/screen/r3/link1  tip=1 confidence=1  width=32 height=24", report);
        Assert.Contains("  raw/D2/screen/r3/link0    contacts=1", report);
    }
}

[Fact]
public void PadComparesPointerMessages()
{
    // Only the end group is chosen, so every pen and touch message lands in it. The other groups
    // stay empty and the verdict is insufficient evidence.
    using (var window = Start("wait 500\npen 100 300 249 2 0\npen 100 300 246 6 5 300\ntouch 100 300 246 6 30 20\n", true))
    {
        Click(window, "笔尾");
        string report = Until(window, x => x.Contains("pointer/touch"));
        window.Close();
        Assert.Contains("初步结果：指定测试区域内未确认三组都有落笔信号，证据不足。请保留这份对照报告。", report);
        Assert.Contains("  pointer/pen  range=1 contact=0 invert=0 eraser=0 barrel=0  " + Environment.NewLine, report);
        Assert.Contains("  pointer/pen  range=1 contact=1 invert=0 eraser=1 barrel=1  pressure=300", report);
        Assert.Contains("  pointer/touch  range=1 contact=1  width=30 height=20", report);
    }
}

[Fact]
public void DigitizerReportsWhatItCannotParseAndRenumbersAfterRemoval()
{
    // Device 7's unparsed report is numbered D1. After its removal the same device gets D2, and
    // the undeclared device 9 gets D3 with an unknown kind.
    using (var window = Start("device 7 " + PenDescriptor + "\nraw 7 050000\nremove 7\nraw 7 021180\nraw 9 0102030405\n", false))
    {
        Click(window, "笔尖");
        string report = Until(window, x => x.Contains("D3"));
        window.Close();
        Assert.Contains("  raw/D1/pen  未解析的数字笔报告  bytes=3", report);
        Assert.Contains("  raw/D2/pen/r2/link1  tip=1 barrel=0 invert=0 eraser=0 range=1  pressure=128", report);
        Assert.Contains("  raw/D3/unknown  未解析的数字笔报告  bytes=5", report);
    }
}

[Fact]
public void FocusNameTellsTheToolClassInAndOthersApart()
{
    // The foreground moves from the tool itself to ClassIn and then to a name it does not know.
    // Substring(7) drops the five-digit time and two spaces, as in "00000  ".
    using (var classIn = ClassIn())
    using (var window = Start("device 1 " + PenDescriptor + "\nraw 1 021000\nwait 500\nfocus ClassIn\nraw 1 021100\nwait 500\n"
        + "focus Nobody\nraw 1 021000\n", false))
    {
        Click(window, "笔尖");
        string report = Until(window, x => x.Contains("前台=其他或未识别"));
        window.Close();
        classIn.Kill();
        var lines = report.Split('\n').Where(x => x.Contains("前台=")).Select(x => x.Substring(7).TrimEnd()).ToArray();
        Assert.Equal(new[] {"前台=测试工具", "前台=ClassIn", "前台=其他或未识别"}, lines);
    }
}
}
