/*
 * Tests ControlPanel and LogPanel through their public methods, and checks the results on child
 * controls looked up by Name. The control names inside the panels must therefore match the strings
 * used here. The cases cover status labels and colours, which buttons are enabled, service button
 * text, log and info setters, the event each button raises, and appending to and clearing the log.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CupperControl.UI.Panels;

namespace CupperControl.UI.Panels.Tests;

public class PanelsTests
{
    /// <summary>
    /// Searches all descendants. Single fails the test when no control, or more than one, has the
    /// name.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control =>
        (T)root.Controls.Find(name, true).Single();

    // Enabled of: storm start, storm stop, agent start, agent stop.
    [Theory]
    [InlineData(false, false, false, false, false, "停止中", "停止中", "1000")]
    [InlineData(true, true, false, false, false, "実行中", "停止中", "0110")]
    [InlineData(false, true, false, false, false, "停止中", "停止中", "0100")] // alive but not ready
    [InlineData(false, false, false, true, false, "停止中", "停止中", "0000")] // service needs admin
    [InlineData(true, false, true, true, true, "実行中", "実行中", "0101")]
    public void UpdateState_SetsLabelsAndButtons(bool stormReady, bool stormAlive, bool agentAlive,
        bool installed, bool isAdmin, string stormText, string agentText, string enabled)
    {
        // Each row's expected string follows the button order above; e.g. "0110" for ready and
        // alive means storm start off, storm stop on, agent start on, agent stop off.
        using var p = new ControlPanel();
        p.UpdateState(stormReady, stormAlive, agentAlive, installed, isAdmin);

        foreach (var (lbl, text) in new[] { ("_lblStormStatus", stormText), ("_lblAgentStatus", agentText) })
        {
            var l = Find<Label>(p, lbl);
            Assert.Equal(text, l.Text);
            // Running labels must be green (0,140,0) and others gray. ToArgb compares only the
            // colour values, since Color equality also compares names.
            Assert.Equal((text == "実行中" ? Color.FromArgb(0, 140, 0) : Color.Gray).ToArgb(), l.ForeColor.ToArgb());
        }
        // One 0/1 character per button, so a failure shows exactly which button is wrong.
        var actual = string.Concat(new[] { "_btnStormStart", "_btnStormStop", "_btnAgentStart", "_btnAgentStop" }
            .Select(n => Find<Button>(p, n).Enabled ? '1' : '0'));
        Assert.Equal(enabled, actual);
    }

    [Theory]
    [InlineData(true, false, "サービス解除")]
    [InlineData(false, true, "サービス登録")]
    public void SetServiceState_TextFollowsInstalled_EnabledOnlyForAdmin(bool installed, bool isAdmin, string text)
    {
        using var p = new ControlPanel();
        // The two rows flip both flags, which shows that the text follows installed and Enabled
        // follows isAdmin independently.
        p.SetServiceState(installed, isAdmin);
        var b = Find<Button>(p, "_btnService");
        Assert.Equal(text, b.Text);
        Assert.Equal(isAdmin, b.Enabled);
    }

    [Fact]
    public void LogButtonsAndInfoLabels_ShowThrough()
    {
        using var p = new ControlPanel();
        p.SetStormLogEnabled(true);
        p.SetStormInfo("port 8080");
        p.SetAgentInfo("pid 42");
        Assert.True(Find<Button>(p, "_btnStormLog").Enabled);
        // The agent log button must still be disabled, since only the storm log setter was called.
        Assert.False(Find<Button>(p, "_btnAgentLog").Enabled);
        Assert.Equal("port 8080", Find<Label>(p, "lblStormInfo").Text);
        Assert.Equal("pid 42", Find<Label>(p, "lblAgentInfo").Text);
        p.SetAgentLogEnabled(true);
        Assert.True(Find<Button>(p, "_btnAgentLog").Enabled);
    }

    [Theory]
    [InlineData("_btnStormStart", "StormStartClicked", false, false)]
    [InlineData("_btnStormStop", "StormStopClicked", true, false)]
    [InlineData("_btnAgentStart", "AgentStartClicked", true, false)]
    [InlineData("_btnAgentStop", "AgentStopClicked", true, true)]
    [InlineData("_btnStormLog", "StormLogClicked", false, false)]
    [InlineData("_btnAgentLog", "AgentLogClicked", false, false)]
    [InlineData("_btnService", "ServiceToggleClicked", false, false)]
    public void ButtonClick_RaisesItsEventWithPanelAsSender(string button, string evt, bool stormUp, bool agentUp)
    {
        // PerformClick raises Click only when the button can be selected, which needs it visible
        // and enabled. Hence the shown form, and the state calls below that enable each row's
        // button.
        using var form = new Form();
        var p = new ControlPanel();
        form.Controls.Add(p);
        form.Show();
        // stormUp and agentUp pick a state in which the row's button is enabled; isAdmin true
        // keeps the service button enabled.
        p.UpdateState(stormUp, stormUp, agentUp, false, true);
        p.SetServiceState(false, true);
        p.SetStormLogEnabled(true);
        p.SetAgentLogEnabled(true);
        var raised = new List<(string, object)>();
        // Records every public event that ControlPanel itself declares, so Assert.Single fails if
        // a click raises any other panel event too.
        foreach (var e in typeof(ControlPanel).GetEvents(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            var name = e.Name;
            e.AddEventHandler(p, new EventHandler((s, _) => raised.Add((name, s))));
        }

        Find<Button>(p, button).PerformClick();

        var only = Assert.Single(raised);
        Assert.Equal(evt, only.Item1);
        // The sender must be the panel, not the inner button.
        Assert.Same(p, only.Item2);
    }

    [Fact]
    public void LogPanel_AppendsInOrder_ClearButtonAndClearLogEmpty()
    {
        using var form = new Form();
        var log = new LogPanel();
        form.Controls.Add(log);
        form.Show();
        var box = Find<TextBox>(log, "_logBox");

        log.AppendLine("first");
        log.AppendLine("second");
        // Each AppendLine adds its text followed by Environment.NewLine.
        Assert.Equal("first" + Environment.NewLine + "second" + Environment.NewLine, box.Text);

        Find<Button>(log, "_btnClearLog").PerformClick();
        Assert.Equal("", box.Text);

        log.AppendLine("third");
        log.ClearLog();
        Assert.Equal("", box.Text);
    }
}
