/*
 * Drives Recording as the window does, with Focus and then Sample on a chosen trial, and checks
 * the report text and the Contact, EndFlag and HoverBeforeContact flags. Pad builds pad-mode
 * recordings from '|'-separated state lists. Each remaining test pins one rule: which sources
 * count in each mode, whole-token matching, foreground gaps, the 120 ms logging rule and the
 * timeline cap.
 */
using System.Linq;
using Xunit;

/// <summary>
/// The rules that Recording's report rests on, fed as Tester feeds them: Focus, then Sample.
/// </summary>
public sealed class RecordingTests
{
/// <summary>
/// Tip has contact=1, Hover has contact=0 with invert=1, and Eraser has contact=1 with eraser=1;
/// states are space-separated tokens.
/// </summary>
private const string Tip = "range=1 contact=1 invert=0 eraser=0", Hover = "range=1 contact=0 invert=1 eraser=0";
private const string Eraser = "range=1 contact=1 invert=0 eraser=1";

/// <summary>
/// Trial i gets the states of argument i in order, each timed at i. Pad mode counts pointer samples
/// without any Focus call.
/// </summary>
private static Recording Pad(string tip, string end, string finger)
{
    var r = new Recording(true);
    string[] states = {tip, end, finger};
    for (int i = 0; i < 3; i++) foreach (string state in states[i].Split('|')) r.Trials[i].Sample(i, "pointer/pen", state, "");
    return r;
}

[Fact]
public void ReportSaysTooLittleEvidenceWhileAGroupHasNoContact()
{
    // The finger group only hovers with contact=0, so the three groups do not all show contact. A
    // fresh ClassIn-mode recording with no samples still reports the comparison advice and an
    // empty finger group.
    string pad = Pad(Tip, Eraser, Hover).Report("已注册");
    Assert.Contains("初步结果：指定测试区域内未确认三组都有落笔信号，证据不足。请保留这份对照报告。", pad);
    Assert.Contains("请再测本窗口作对照，并保留两份报告。", new Recording(false).Report("已注册"));
    Assert.Contains("【手指】采样记录 0" + System.Environment.NewLine + "未收到可用输入。此组证据不足。", new Recording(false).Report("已注册"));
}

[Fact]
public void ReportSaysPenEndOnlyAndWhetherItWasSeenBeforeContact()
{
    // In the first case the end group hovers with invert=1 before the eraser contact from the same
    // source, so the mark was seen before contact. In the second only the contact sample exists.
    Assert.Contains("本轮仅笔尾组出现倒转或擦除标记。同一来源在接触前已报告倒转，值得复测。", Pad(Tip, Hover + "|" + Eraser, Tip).Report(""));
    Assert.Contains("本轮仅笔尾组出现倒转或擦除标记。本轮尚未确认落笔前可识别。", Pad(Tip, Eraser, Tip).Report(""));
}

[Fact]
public void ReportSaysNoEndOnlyMarkWhenAnotherGroupShowsIt()
{
    // The tip group also carries eraser=1, so the mark is not unique to the end group.
    Assert.Contains("三组都有接触记录，此轮未发现笔尾独有的倒转或擦除标记。", Pad(Eraser, Eraser, Tip).Report(""));
}

[Fact]
public void OnlySourcesOfTheModeCountAndRawOnlyWhileClassInIsInFront()
{
    // In ClassIn mode a raw sample counts only while ClassIn is in front: not under the tool
    // itself, and a pointer sample never counts. In pad mode a raw sample is ignored even with
    // ClassIn in front.
    var classIn = new Recording(false).Trials[0];
    classIn.Focus(0, "测试工具");
    classIn.Sample(0, "raw/D1/pen/r2/link1", "tip=1", "");
    Assert.False(classIn.Contact);
    classIn.Focus(1, "ClassIn");
    classIn.Sample(1, "pointer/pen", Tip, "");
    Assert.False(classIn.Contact);
    classIn.Sample(2, "raw/D1/pen/r2/link1", "tip=1", "");
    Assert.True(classIn.Contact);
    var pad = new Recording(true).Trials[0];
    pad.Focus(0, "ClassIn");
    pad.Sample(0, "raw/D1/pen/r2/link1", "tip=1", "");
    Assert.False(pad.Contact);
}

[Fact]
public void OnlyWholeTokensMatch()
{
    var r = new Recording(true);
    // Tokens such as contact=10 and tip=11 must not match contact=1 or tip=1, while invert=1 still
    // shows among the set flags.
    r.Trials[0].Sample(0, "pointer/pen", "range=10 contact=10 invert=1 tip=11", "");
    Assert.False(r.Trials[0].Contact);
    Assert.False(r.Trials[0].EndFlag);
    Assert.Contains("观察到的置位标记：invert=1" + System.Environment.NewLine, r.Report(""));
}

[Fact]
public void HoverUnderAnotherForegroundApplicationDoesNotCount()
{
    // The hover at 0 is followed by a foreground change at 5, so it is not counted as hover before
    // contact even after ClassIn returns at 10.
    var end = new Recording(false).Trials[1];
    end.Focus(0, "ClassIn");
    end.Sample(0, "raw/D1/pen/r2/link1", "tip=0 invert=1 eraser=0 range=1", "");
    end.Focus(5, "其他或未识别");
    end.Focus(10, "ClassIn");
    end.Sample(10, "raw/D1/pen/r2/link1", "tip=0 invert=0 eraser=1 range=1", "");
    Assert.True(end.EndFlag);
    Assert.False(end.HoverBeforeContact);
}

[Fact]
public void UnchangedStateIsLoggedOnlyForNewMetricsAfter120Ms()
{
    var r = new Recording(true);
    // Trace: 0 is logged first. 50 has new metrics but only 50 ms later, so it is skipped. 130 has
    // new metrics 130 ms after the last logged line, so it is logged. 200 repeats the metrics. 210
    // is only 80 ms after 130. 260 changes the state to Hover, so it is logged. All six still
    // count as samples.
    int[] times = {0, 50, 130, 200, 210, 260};
    string[] metrics = {"pressure=1", "pressure=2", "pressure=3", "pressure=3", "pressure=4", "pressure=4"};
    for (int i = 0; i < times.Length; i++) r.Trials[0].Sample(times[i], "pointer/pen", i < 5 ? Tip : Hover, metrics[i]);
    var lines = r.Report("").Split('\n').Where(x => x.Contains("pointer/pen  ")).Select(x => x.TrimEnd()).ToArray();
    Assert.Equal(new[] {"00000  pointer/pen  " + Tip + "  pressure=1", "00130  pointer/pen  " + Tip + "  pressure=3",
        "00260  pointer/pen  " + Hover + "  pressure=4"}, lines);
    Assert.Contains("【笔尖】采样记录 6", r.Report(""));
}

[Fact]
public void TimelineKeeps2400LinesAndCountsTheRest()
{
    var r = new Recording(true);
    // Every sample flips the state, so all 2405 are changes. Only 2400 reach the timeline, and the
    // other 5 are counted.
    for (int i = 0; i < 2405; i++) r.Trials[0].Sample(i, "pointer/pen", i % 2 == 0 ? Tip : Hover, "");
    string report = r.Report("");
    Assert.Equal(2400, report.Split('\n').Count(x => x.Contains("pointer/pen  ")));
    Assert.Contains("另有 5 条变化超出明细上限。", report);
}
}
