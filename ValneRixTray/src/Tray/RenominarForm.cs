namespace ValneRix.Tray;

/// <summary>Canvia el nom de l'equip: desa NomClient a config.json i l'agent renomena el dispositiu.</summary>
public class RenominarForm : Form
{
    internal readonly TextBox Nom = new() { Width = 260, Location = new Point(15, 35) };
    internal readonly Button Desar = new() { Text = "Desar", Location = new Point(15, 70) };

    public RenominarForm(string? nomActual)
    {
        Text = "Canviar nom de l'equip";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(290, 110);
        // A null current name shows as an empty box.
        Nom.Text = nomActual ?? "";
        var cancellar = new Button { Text = "Cancel·lar", Location = new Point(110, 70), DialogResult = DialogResult.Cancel };
        Desar.Click += (_, _) =>
        {
            // The name is trimmed before it is saved, so an all-blank entry is passed on as an
            // empty string.
            Config.DesarNomClient(Nom.Text.Trim());
            // ShowDialog returns OK only from this path. Cancel·lar returns Cancel and saves
            // nothing.
            DialogResult = DialogResult.OK;
            Close();
        };
        AcceptButton = Desar;
        CancelButton = cancellar;
        Controls.AddRange(new Control[]
        {
            new Label { Text = "Nom de l'equip:", AutoSize = true, Location = new Point(15, 12) },
            Nom, Desar, cancellar
        });
    }
}
