using System.Reflection;
using ValneRix.Agent;

namespace ValneRix.Tray;

/// <summary>
/// Contexto de aplicación WinForms que gestiona el icono en el área de notificación.
/// Menú: estado del servicio, abrir incidencia, canviar nom, sobre, sortir.
/// </summary>
public class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _trayIcon;
    private readonly System.Windows.Forms.Timer _statusTimer;
    private readonly TrayIpcClient _ipc;
    private Config _config;

    private ToolStripMenuItem _menuEstat = null!;
    private ContextMenuStrip _contextMenu = null!;

    private const string ServiceName = "ValneRix";

    // Iconos: normal i amb punt verd de connectat
    private readonly System.Drawing.Icon _iconaNormal;
    private readonly System.Drawing.Icon _iconaConnectat;

    // Apunta reutilisable per a operacions de UI (BeginInvoke + SetForegroundWindow)
    private readonly Form _uiAnchor;
    private readonly ClipboardFilesPublisher _clipboardPublisher;

    public TrayApplicationContext()
    {
        // Apunta UI invisible creada abans de qualsevol operació de Windows.Forms
        _uiAnchor = new Form
        {
            Visible = false,
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            Size = new System.Drawing.Size(1, 1),
        };
        // Reading Handle forces the hidden form's window to be created on this thread, so later
        // BeginInvoke calls have a target and marshal back to the UI thread.
        _ = _uiAnchor.Handle;

        // Configuració
        _config = Config.Load();

        // Iconos
        _iconaNormal = CarregarIcona();
        _iconaConnectat = CrearIconaConnectat(_iconaNormal);

        // Menú
        _contextMenu = BuildMenu();

        // Icono de bandeja
        _trayIcon = new NotifyIcon
        {
            Icon = _iconaNormal,
            Text = "Suport Remot Nexa",
            Visible = true
        };
        _trayIcon.MouseClick += OnTrayClick;
        // Double-click opens the incident form only after the password check; the menu item path
        // is already gated by the right-click check.
        _trayIcon.DoubleClick += (_, _) => { if (VerificarContrasenya()) MostrarIncidentForm(); };

        // Timer para actualizar el estado
        _statusTimer = new System.Windows.Forms.Timer { Interval = 15000 }; // 15 seg
        _statusTimer.Tick += (_, _) => ActualitzarEstat();
        _statusTimer.Start();

        ActualitzarEstat();

        // IPC amb el servei: escolta connexions de tècnic i actualitza la icona
        _ipc = new TrayIpcClient();
        // IPC events arrive on a thread-pool thread from the pipe loop; they are marshalled
        // through the anchor form before touching the tray icon or showing forms.
        _ipc.OnTechConnected += () => BeginInvoke(OnTecnicConnectat);
        _ipc.OnTechDisconnected += () => BeginInvoke(OnSessioFinalitzada);
        _ipc.Start();

        // Publicador dels fitxers del porta-retalls.
        _clipboardPublisher = new ClipboardFilesPublisher();
    }

    private bool VerificarContrasenya()
    {
        // Releer config per tener la contraseña más actual
        _config = Config.Load();

        // Null or empty password grants access with no prompt, including on every right-click and
        // double-click.
        if (string.IsNullOrEmpty(_config.TrayPassword))
            return true; // Sin contraseña configurada, permitir acceso

        using var loginForm = new PasswordForm();
        loginForm.ShowDialog();

        // Both checks are needed: a dialog closed without accepting must fail even if the typed
        // text happens to match.
        return loginForm.Acceptat && loginForm.PasswordIntroduit == _config.TrayPassword;
    }

    private void OnTrayClick(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            // Validar contraseña antes de mostrar el menú
            if (!VerificarContrasenya())
                return;

            // Truc del petit forçat: el form ha d'estar focusat perquè el menú desaparegui
            // quan cliquin fora (si no, queda penjat)
            SetForegroundWindow(_uiAnchor.Handle);
            _contextMenu.Show(Cursor.Position);
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();

        var headerItem = new ToolStripMenuItem("Nexa Remot") { Enabled = false };
        _menuEstat = new ToolStripMenuItem("Comprovant...") { Enabled = false };

        var menuIncident = new ToolStripMenuItem("Obrir incidència...", null, (_, _) => MostrarIncidentForm());
        var menuRename = new ToolStripMenuItem("Canviar nom de l'equip...", null, (_, _) => MostrarRenominarForm());
        var menuAbout = new ToolStripMenuItem("Sobre...", null, (_, _) => { using var about = new AboutForm(); about.ShowDialog(); });
        var menuQuit = new ToolStripMenuItem("Sortir", null, (_, _) => Sortir());

        menu.Items.AddRange(new ToolStripItem[]
        {
            headerItem,
            new ToolStripSeparator(),
            _menuEstat,
            menuIncident,
            menuRename,
            new ToolStripSeparator(),
            menuAbout,
            menuQuit
        });

        return menu;
    }

    private void ActualitzarEstat()
    {
        // Consulta directament l'estat del servei
        bool running = ServiceChecker.IsRunning(ServiceName);
        _menuEstat.Text = running ? "Estat: Actiu ✓" : "Estat: Aturat ✗";
        // While a technician is connected the tooltip keeps saying so.
        if (_trayIcon.Icon != _iconaConnectat)
            _trayIcon.Text = running ? "Suport Remot Nexa — Actiu" : "Suport Remot Nexa — Aturat";
    }

    private void MostrarIncidentForm()
    {
        _config = Config.Load();
        using var form = new IncidentForm(_config);
        form.ShowDialog();
    }

    private void MostrarRenominarForm()
    {
        _config = Config.Load();
        using var form = new RenominarForm(_config.NomClient);
        form.ShowDialog();
        // Reloaded after the dialog closes because the rename form may have written a new name to
        // the config.
        _config = Config.Load();
    }

    private void OnTecnicConnectat()
    {
        _trayIcon.Icon = _iconaConnectat;
        _trayIcon.Text = "Suport Remot Nexa — Tècnic connectat";
        var notif = new NotificationForm("Suport Remot Nexa",
            "Un tècnic Nexa s'ha connectat al teu equip.", conectado: true);
        notif.Show();
    }

    private void OnSessioFinalitzada()
    {
        _trayIcon.Icon = _iconaNormal;
        _trayIcon.Text = "Suport Remot Nexa";
        var notif = new NotificationForm("Suport Remot Nexa",
            "La sessió de suport remot ha finalitzat.", conectado: false);
        notif.Show();
        // Restores the status tooltip, since the connected text replaced it while the session was
        // open.
        ActualitzarEstat();
    }

    // ── Icones ────────────────────────────────────────────────────────────────

    /// <summary>Crea una copia del icono amb un punt verd a la cantonada inferior dreta.</summary>
    private static System.Drawing.Icon CrearIconaConnectat(System.Drawing.Icon iconaBase)
    {
        using var bmp = iconaBase.ToBitmap();
        using var gfx = System.Drawing.Graphics.FromImage(bmp);
        gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Dot diameter is a third of the icon width with a minimum of 8 px; a 32 px icon gives d =
        // 10 at x = y = 21, one pixel in from the lower-right edge.
        int d = Math.Max(8, bmp.Width / 3);
        int x = bmp.Width - d - 1;
        int y = bmp.Height - d - 1;

        gfx.FillEllipse(System.Drawing.Brushes.Lime, x, y, d, d);
        gfx.DrawEllipse(new System.Drawing.Pen(System.Drawing.Color.Black, 1.5f), x, y, d, d);

        // HICON del bitmap modificat (còpia independent, no depèn de iconaBase)
        return System.Drawing.Icon.FromHandle(bmp.GetHicon());
    }

    private void Sortir()
    {
        _trayIcon.Visible = false;
        _statusTimer.Stop();
        // Stopping IPC before exit cancels the listen loop so no more connect or disconnect
        // callbacks are queued.
        _ipc.Dispose();
        Application.Exit();
    }

    private static System.Drawing.Icon CarregarIcona()
    {
        // Cargar desde recurso embebido en el assembly
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("sit-icon.ico"));

        if (resourceName is not null)
        {
            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            // The resource is copied into a memory stream that is left open, so the icon no longer
            // depends on the resource stream disposed at the end of this block.
            var ms = new System.IO.MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;
            return new System.Drawing.Icon(ms);
        }

        // No embedded resource matching the name falls back to the stock application icon instead
        // of failing.
        return System.Drawing.SystemIcons.Application;
    }

    /// <summary>
    /// Invoca una acció de forma asíncrona en el thread de la UI
    /// (el thread de l'apunta creada al constructor).
    /// </summary>
    private void BeginInvoke(Action action)
    {
        _uiAnchor.BeginInvoke(action);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _statusTimer.Dispose();
            _ipc.Dispose();
            _uiAnchor.Dispose();
        }
        base.Dispose(disposing);
    }
}
