using ValneRix.Agent;

namespace ValneRix.Tray;

/// <summary>Versió i data de compilació.</summary>
public class AboutForm : Form
{
    internal readonly Label Versio = new() { AutoSize = true, Location = new Point(15, 40) };

    public AboutForm()
    {
        Text = "Sobre Suport Remot Nexa";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(280, 120);
        Versio.Text = $"Versió {AgentVersion.Version} ({AgentVersion.BuildDate})";
        var tancar = new Button { Text = "Tancar", Location = new Point(15, 80), DialogResult = DialogResult.OK };
        AcceptButton = tancar;
        Controls.AddRange(new Control[]
        {
            new Label { Text = "Suport Remot Nexa", AutoSize = true, Location = new Point(15, 15) },
            Versio, tancar
        });
    }
}
