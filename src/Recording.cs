/*
 * Collects samples into three trials, one per entry in Groups, and builds a text report. Callers
 * feed each trial through Focus and Sample with its own millisecond clock. Report then picks a
 * verdict from each trial's Contact, EndFlag and HoverBeforeContact and appends every trial's log.
 */
using System.Collections.Generic;
using System.Text;

internal sealed class Recording
{
internal readonly string Mode;
internal readonly List<Trial> Trials = new List<Trial>();
internal static readonly string[] Groups = {"笔尖", "笔尾", "手指"};

internal Recording(bool pad)
{
    Mode = pad ? "本工具内对照" : "ClassIn 黑板后台测试";
    foreach (string n in Groups) Trials.Add(new Trial(n, pad));
}

internal sealed class Trial
{
    internal readonly string Label;
    internal readonly bool PadMode;
    internal int Count;
    private int skipped;
    private string foreground;
    internal bool Contact;
    internal bool EndFlag;
    internal bool HoverBeforeContact;
    private readonly Dictionary<string, string> last = new Dictionary<string, string>();
    private readonly Dictionary<string, string> lastMetric = new Dictionary<string, string>();
    private readonly Dictionary<string, int> metricTime = new Dictionary<string, int>();
    private readonly HashSet<string> sources = new HashSet<string>();
    private readonly HashSet<string> flags = new HashSet<string>();
    private readonly List<string> timeline = new List<string>();
    private readonly HashSet<string> approaching = new HashSet<string>();

    internal Trial(string label, bool padMode) { Label = label; PadMode = padMode; }
    /// <summary>
    /// Padding with spaces makes only whole tokens match: invert=1 does not match invert=12.
    /// </summary>
    private static bool Has(string state, string token) { return (" " + state + " ").Contains(" " + token + " "); }

    private void Inspect(string src, string state)
    {
        // Pad mode looks only at pointer/ sources; otherwise only raw/ sources count, and only
        // while the foreground label is ClassIn.
        if (PadMode ? !src.StartsWith("pointer/") : foreground != "ClassIn" || !src.StartsWith("raw/")) return;
        bool invert = Has(state, "invert=1"), eraser = Has(state, "eraser=1");
        bool range = Has(state, "range=1");
        bool contacted = Has(state, "contact=1") || Has(state, "tip=1") || eraser;
        Contact |= contacted;
        EndFlag |= (contacted || range) && (invert || eraser);
        // A source counts as approaching when it is in range with invert on and an explicit
        // contact=0 or tip=0; e.g. range=1 tip=0 invert=1 followed by tip=1 invert=1 sets
        // HoverBeforeContact.
        if (contacted)
        {
            if (approaching.Remove(src) && (invert || eraser)) HoverBeforeContact = true;
            return;
        }
        if (invert && range && (Has(state, "contact=0") || Has(state, "tip=0"))) approaching.Add(src);
        else approaching.Remove(src);
    }

    private void Line(int t, string value)
    {
        // Keeps at most 2400 lines and counts the rest in skipped; t prints as five digits, e.g.
        // 42 as 00042.
        if (timeline.Count < 2400) timeline.Add(t.ToString("D5") + "  " + value);
        else skipped++;
    }

    internal void Focus(int t, string focus)
    {
        if (focus == foreground) return;
        // A foreground change resets approach tracking, so hovering in one window cannot count
        // toward contact in another.
        approaching.Clear();
        foreground = focus;
        Line(t, "前台=" + focus);
    }

    internal void Sample(int t, string src, string state, string metrics)
    {
        Count++;
        sources.Add(src);
        Inspect(src, state);
        foreach (string marker in new[] {"invert=1", "eraser=1", "range=1", "contact=1", "tip=1"})
        {
            if (System.Array.IndexOf(state.Split(' '), marker) >= 0) flags.Add(marker);
        }
        bool changed = !last.ContainsKey(src) || last[src] != state;
        // An unchanged state is logged again only when metrics differ and at least 120 ms have
        // passed since that source's last line, e.g. last logged at 1000, skipped at 1100, logged
        // at 1130. The three dictionaries are written together, so these lookups find src.
        if (!changed && (lastMetric[src] == metrics || t - metricTime[src] < 120)) return;
        last[src] = state;
        lastMetric[src] = metrics;
        metricTime[src] = t;
        Line(t, src + "  " + state + "  " + metrics);
    }

    internal void Write(StringBuilder s)
    {
        s.AppendLine().AppendLine("【" + Label + "】采样记录 " + Count);
        if (Count == 0) s.AppendLine("未收到可用输入。此组证据不足。");
        else
        {
            s.AppendLine("来源：" + string.Join("，", sources));
            s.AppendLine("观察到的置位标记：" + (flags.Count == 0 ? "无" : string.Join("，", flags)));
        }
        foreach (string line in timeline) s.AppendLine(line);
        if (skipped != 0) s.AppendLine("另有 " + skipped + " 条变化超出明细上限。");
    }
}

internal string Report(string rawStatus)
{
    var s = new StringBuilder();
    s.AppendLine("课堂笔端测试 1.1.0 | " + Mode).AppendLine("后台数字笔监听：" + rawStatus);
    s.AppendLine("三组名称由测试步骤指定。raw 是后台数字笔报告；pointer 是本工具测试区内的 Windows 指针消息。");
    s.AppendLine("range=接近；tip/contact=接触；invert=倒转；eraser=擦除端；width/height=接触尺寸（原始单位）。未列出的字段表示没有读到。");
    s.AppendLine("每组独立计时，时间单位毫秒。请结合重复试写与前台标记判断，单凭尺寸或未收到信号不能断定两端相同。").AppendLine();
    // Any trial without contact gives insufficient evidence; otherwise an end flag seen only in
    // the second group is singled out; otherwise the general result is given.
    if (!Trials.TrueForAll(x => x.Contact))
        s.AppendLine("初步结果：指定测试区域内未确认三组都有落笔信号，证据不足。" + (Trials[0].PadMode ? "请保留这份对照报告。" : "请再测本窗口作对照，并保留两份报告。"));
    else if (Trials[1].EndFlag && !Trials[0].EndFlag && !Trials[2].EndFlag)
        s.AppendLine("初步结果：本轮仅笔尾组出现倒转或擦除标记。" + (Trials[1].HoverBeforeContact ? "同一来源在接触前已报告倒转，值得复测。" : "本轮尚未确认落笔前可识别。"));
    else s.AppendLine("初步结果：三组都有接触记录，此轮未发现笔尾独有的倒转或擦除标记。仍可对比设备来源及接触尺寸。");
    foreach (Trial t in Trials) t.Write(s);
    return s.ToString();
}
}
