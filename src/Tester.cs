using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// The main window. It starts a Recording for the chosen mode, hands raw and pointer samples to the
/// trial of the chosen group and shows the report.
/// </summary>
internal sealed class Tester : Form
{
private readonly Pad pad = new Pad {Dock = DockStyle.Fill};
private readonly TextBox report = new TextBox
    {Dock = DockStyle.Right, Width = 420, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false};
/// <summary>
/// Each group is timed on its own: the clock restarts whenever a group is chosen.
/// </summary>
private readonly Stopwatch clock = new Stopwatch();
private Recording recording;
private Recording.Trial current;
private Digitizer digitizer;

[STAThread]
private static void Main() { Application.EnableVisualStyles(); Application.Run(new Tester()); }

internal Tester()
{
    Text = "课堂笔端测试";
    ClientSize = new System.Drawing.Size(960, 600);
    var bar = new FlowLayoutPanel {Dock = DockStyle.Top, AutoSize = true};
    // A new mode drops the chosen group, so nothing is recorded until a group of the new Recording
    // is chosen.
    foreach (bool mode in new[] {false, true})
        Add(bar, new Recording(mode).Mode, delegate { recording = new Recording(mode); current = null; Text = recording.Mode; });
    for (int i = 0; i < Recording.Groups.Length; i++)
    {
        int g = i;
        Add(bar, Recording.Groups[g], delegate
        {
            if (recording == null) return;
            current = recording.Trials[g];
            clock.Restart();
            Text = recording.Mode + " · " + current.Label;
        });
    }
    Add(bar, "报告", delegate { ShowReport(); });
    Add(bar, "保存报告", delegate
    {
        if (ShowReport() == null) return;
        using (var dialog = new SaveFileDialog {Filter = "文本文件|*.txt", FileName = "笔端测试报告.txt"})
            if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, report.Text, Encoding.UTF8);
    });
    pad.Observe = Take;
    // Docking runs from the last control added to the first, so the pad fills what is left.
    Controls.Add(pad);
    Controls.Add(report);
    Controls.Add(bar);
}

private static void Add(Control bar, string text, EventHandler click)
{
    var button = new Button {Text = text, AutoSize = true};
    button.Click += click;
    bar.Controls.Add(button);
}

private string ShowReport()
{
    if (recording == null) return null;
    return report.Text = recording.Report(digitizer.Registered ? "已注册" : "注册失败，Win32 错误 " + digitizer.Error);
}

private void Take(string src, string state, string metrics)
{
    if (current == null) return;
    int t = (int)clock.ElapsedMilliseconds;
    current.Focus(t, FocusName.Current());
    current.Sample(t, src, state, metrics);
}

protected override void OnHandleCreated(EventArgs e)
{
    base.OnHandleCreated(e);
    digitizer = new Digitizer(Handle);
}

protected override void OnFormClosed(FormClosedEventArgs e)
{
    digitizer.Dispose();
    base.OnFormClosed(e);
}

protected override void WndProc(ref Message m)
{
    const int WM_INPUT = 0x00FF, WM_INPUT_DEVICE_CHANGE = 0x00FE, GIDC_REMOVAL = 2;
    // Raw sources get "raw/" in front, which is what Recording counts in the ClassIn test.
    if (m.Msg == WM_INPUT) digitizer.Read(m.LParam, (src, state, metrics) => Take("raw/" + src, state, metrics));
    else if (m.Msg == WM_INPUT_DEVICE_CHANGE && m.WParam.ToInt64() == GIDC_REMOVAL) digitizer.Removed(m.LParam);
    base.WndProc(ref m);
}
}
