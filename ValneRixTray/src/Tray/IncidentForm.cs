using System.IO;
using System.Text.Json.Nodes;

namespace ValneRix.Tray;

/// <summary>
/// Obre una incidència: el text es desa a incident.json (nom del client, text, hora) a la
/// carpeta de dades, i l'agent l'envia als tècnics. Un text buit no s'envia.
/// </summary>
public class IncidentForm : Form
{
    private readonly Config _config;
    internal readonly TextBox Descripcio = new() { Multiline = true, Size = new Size(350, 120), Location = new Point(15, 35) };
    internal readonly Button Enviar = new() { Text = "Enviar", Location = new Point(15, 170) };

    internal static string IncidentPath => Path.Combine(Config.DataDir, "incident.json");

    public IncidentForm(Config config)
    {
        _config = config;
        Text = "Obrir incidència";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(380, 210);
        var cancellar = new Button { Text = "Cancel·lar", Location = new Point(110, 170), DialogResult = DialogResult.Cancel };
        Enviar.Enabled = false;
        Descripcio.TextChanged += (_, _) => Enviar.Enabled = Descripcio.Text.Trim().Length > 0;
        Enviar.Click += (_, _) => EnviarIncidencia();
        CancelButton = cancellar;
        Controls.AddRange(new Control[]
        {
            new Label { Text = "Descriu el problema:", AutoSize = true, Location = new Point(15, 12) },
            Descripcio, Enviar, cancellar
        });
    }

    private void EnviarIncidencia()
    {
        var text = Descripcio.Text.Trim();
        if (text.Length == 0) return;
        var incidencia = new JsonObject
        {
            ["client"] = string.IsNullOrWhiteSpace(_config.NomClient) ? Environment.MachineName : _config.NomClient,
            ["text"] = text,
            ["time"] = DateTime.UtcNow.ToString("o"),
        };
        Directory.CreateDirectory(Config.DataDir);
        File.WriteAllText(IncidentPath, incidencia.ToJsonString());
        DialogResult = DialogResult.OK;
        Close();
    }
}
