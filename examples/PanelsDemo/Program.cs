/*
 * Builds one WinForms window that stacks a ControlPanel, a row of five check boxes and a LogPanel,
 * so the panels can be tried by hand. Every change to a box pushes the whole set of flags into the
 * panel again.
 */
using System.Windows.Forms;
using CupperControl.UI.Panels;

namespace PanelsDemo;

// Hosts both panels: each ControlPanel event writes a line to the LogPanel; the check boxes
// below set the state that UpdateState/SetServiceState show.
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        var form = new Form { Text = "Cupper panels demo", ClientSize = new System.Drawing.Size(760, 520) };
        var panel = new ControlPanel { Dock = DockStyle.Top, Height = 80 };
        var log = new LogPanel { Dock = DockStyle.Fill };
        var flags = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30 };
        var boxes = new[] { "stormReady", "stormAlive", "agentAlive", "serviceInstalled", "isAdmin" }
            .Select(n => new CheckBox { Text = n, AutoSize = true }).ToArray();
        flags.Controls.AddRange(boxes);
        // Docked controls are laid out in reverse order of adding, so the panel ends up at the
        // very top, the flags row below it, and the log fills the rest.
        form.Controls.Add(log);
        form.Controls.Add(flags);
        form.Controls.Add(panel);

        void Apply(object? s, EventArgs e)
        {
            // Box order fixes what each flag means: 0 stormReady, 1 stormAlive, 2 agentAlive, 3
            // serviceInstalled, 4 isAdmin.
            var b = boxes.Select(c => c.Checked).ToArray();
            panel.UpdateState(b[0], b[1], b[2], b[3], b[4]);
            panel.SetServiceState(b[3], b[4]);
            panel.SetStormLogEnabled(b[1]);
            panel.SetAgentLogEnabled(b[2]);
            panel.SetStormInfo(b[0] ? "ready" : "-");
            panel.SetAgentInfo(b[2] ? "alive" : "-");
        }
        foreach (var c in boxes) c.CheckedChanged += Apply;
        // Called once by hand so the panel shows the all-unchecked state before any box is
        // touched.
        Apply(null, EventArgs.Empty);

        // Returns a separate handler for each event name, so each log line says which event fired.
        EventHandler Log(string name) => (s, _) => log.AppendLine($"{name} (sender: {s?.GetType().Name})");
        panel.StormStartClicked += Log("StormStartClicked");
        panel.StormStopClicked += Log("StormStopClicked");
        panel.AgentStartClicked += Log("AgentStartClicked");
        panel.AgentStopClicked += Log("AgentStopClicked");
        panel.StormLogClicked += Log("StormLogClicked");
        panel.AgentLogClicked += Log("AgentLogClicked");
        panel.ServiceToggleClicked += Log("ServiceToggleClicked");
        log.AppendLine("PanelsDemo started");

        Application.Run(form);
    }
}
