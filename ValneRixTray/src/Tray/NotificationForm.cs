namespace ValneRix.Tray;

/// <summary>Avís breu a la cantonada de la pantalla; es tanca sol al cap de 8 segons.</summary>
public class NotificationForm : Form
{
    private readonly System.Windows.Forms.Timer _tancar = new() { Interval = 8000 };
    internal readonly Label Missatge = new() { Location = new Point(12, 34), Size = new Size(296, 40) };

    public NotificationForm(string titol, string missatge, bool conectado)
    {
        Text = titol;
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(320, 84);
        BackColor = conectado ? Color.Honeydew : Color.WhiteSmoke;
        var area = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(area.Right - Width - 10, area.Bottom - Height - 10);
        Missatge.Text = missatge;
        Controls.Add(new Label { Text = titol, Font = new Font(Font, FontStyle.Bold), Location = new Point(12, 10), AutoSize = true });
        Controls.Add(Missatge);
        _tancar.Tick += (_, _) => Close();
        _tancar.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tancar.Dispose();
        base.Dispose(disposing);
    }
}
