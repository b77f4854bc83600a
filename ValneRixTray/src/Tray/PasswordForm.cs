namespace ValneRix.Tray;

/// <summary>Demana la contrasenya de la tray abans d'obrir el menú o la incidència.</summary>
public class PasswordForm : Form
{
    /// <summary>
    /// Enter also runs this button's Click through AcceptButton, so Acceptat is true after Acceptar
    /// or Enter. Escape, Cancel·lar and closing the window leave it false.
    /// </summary>
    internal readonly TextBox Contrasenya = new() { UseSystemPasswordChar = true, Width = 220 };

    public bool Acceptat { get; private set; }
    /// <summary>
    /// The text can still be read after ShowDialog returns, because the form is then hidden and not
    /// disposed.
    /// </summary>
    public string PasswordIntroduit => Contrasenya.Text;

    public PasswordForm()
    {
        Text = "Suport Remot Nexa";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(250, 110);
        var etiqueta = new Label { Text = "Contrasenya:", Location = new Point(15, 12), AutoSize = true };
        Contrasenya.Location = new Point(15, 35);
        var acceptar = new Button { Text = "Acceptar", Location = new Point(15, 70), DialogResult = DialogResult.OK };
        var cancellar = new Button { Text = "Cancel·lar", Location = new Point(135, 70), DialogResult = DialogResult.Cancel };
        acceptar.Click += (_, _) => { Acceptat = true; Close(); };
        AcceptButton = acceptar;
        CancelButton = cancellar;
        Controls.AddRange(new Control[] { etiqueta, Contrasenya, acceptar, cancellar });
    }
}
