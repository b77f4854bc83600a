using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace ValneRix.Tray.Tests;

/// <summary>The tray's jobs, through TrayApplicationContext and the forms as Program joins them.</summary>
[TestCaseOrderer("ValneRix.Tray.Tests.QuitLastOrderer", "ValneRixTray.Tests")]
public class TrayJobTests
{
    /// <summary>
    /// All tests share one TrayUi and one config file, so each test writes the config it needs.
    /// </summary>
    private static void WriteConfig(string json)
    {
        Directory.CreateDirectory(Config.DataDir);
        File.WriteAllText(Config.ConfigPath, json);
    }

    [Fact]
    public void Password_gate_opens_only_for_the_right_password()
    {
        WriteConfig("{\"TrayPassword\": \"secret\"}");
        var ui = TrayUi.Instance;
        bool Attempt(Action<PasswordForm> answer)
        {
            // The check blocks on a modal form, so it runs on another task while the form is
            // answered here.
            var result = Task.Run(() => (bool)ui.Call("VerificarContrasenya")!);
            Assert.True(ui.OnForm(answer));
            return result.Result;
        }
        Assert.False(Attempt(f => { f.Contrasenya.Text = "wrong"; f.AcceptButton.PerformClick(); }));
        // Closing the form without accepting rejects even the right password.
        Assert.False(Attempt(f => { f.Contrasenya.Text = "secret"; f.Close(); }));
        Assert.True(Attempt(f => { f.Contrasenya.Text = "secret"; f.AcceptButton.PerformClick(); }));

        WriteConfig("{\"TrayPassword\": \"\"}");
        // An empty password opens the gate without showing a form.
        Assert.True((bool)ui.Call("VerificarContrasenya")!);
    }

    [Fact]
    public void Status_item_follows_the_service_process()
    {
        WriteConfig("{}");
        var ui = TrayUi.Instance;
        var menuEstat = ui.Field<ToolStripMenuItem>("_menuEstat");
        // A process named as the service stands for it (the service manager's stand-in looks for it).
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "valnerix-svc")).FullName;
        var fake = Path.Combine(dir, "ValneRix");
        // Copies /bin/sleep under the service's name, so this test needs a Unix host.
        File.Copy("/bin/sleep", fake, true);
        using var service = Process.Start(fake, "60")!;
        try
        {
            Assert.True(TrayUi.Eventually(() =>
            {
                // The status is refreshed on every poll, because the test calls ActualitzarEstat
                // itself.
                ui.Call("ActualitzarEstat");
                return ui.Ui(() => menuEstat.Text) == "Estat: Actiu ✓";
            }, 5));
        }
        finally { service.Kill(); service.WaitForExit(); }
        ui.Call("ActualitzarEstat");
        Assert.Equal("Estat: Aturat ✗", ui.Ui(() => menuEstat.Text));
    }

    [Fact]
    public void Incident_form_writes_the_incident_and_sends_no_empty_text()
    {
        WriteConfig("{\"NomClient\": \"Recepció\"}");
        File.Delete(IncidentForm.IncidentPath);
        var ui = TrayUi.Instance;
        var shown = Task.Run(() => ui.Call("MostrarIncidentForm"));
        Assert.True(ui.OnForm<IncidentForm>(f =>
        {
            // Text that is only spaces must keep Enviar disabled.
            f.Descripcio.Text = "   ";
            Assert.False(f.Enviar.Enabled);
            f.Descripcio.Text = "La impressora no imprimeix";
            f.Enviar.PerformClick();
        }));
        shown.Wait(TimeSpan.FromSeconds(10));
        var incident = JsonNode.Parse(File.ReadAllText(IncidentForm.IncidentPath))!;
        Assert.Equal("Recepció", (string?)incident["client"]);
        Assert.Equal("La impressora no imprimeix", (string?)incident["text"]);
        File.Delete(IncidentForm.IncidentPath);
    }

    [Fact]
    public void Rename_saves_NomClient_and_keeps_every_other_key()
    {
        WriteConfig("{\"NomClient\": \"Vell\", \"TrayPassword\": \"\", \"MeshID\": \"0xAB\", \"Altres\": {\"x\": 1}}");
        var ui = TrayUi.Instance;
        var shown = Task.Run(() => ui.Call("MostrarRenominarForm"));
        Assert.True(ui.OnForm<RenominarForm>(f =>
        {
            Assert.Equal("Vell", f.Nom.Text);
            // Surrounding spaces are trimmed before saving.
            f.Nom.Text = " Equip Nou ";
            f.Desar.PerformClick();
        }));
        shown.Wait(TimeSpan.FromSeconds(10));
        var cfg = JsonNode.Parse(File.ReadAllText(Config.ConfigPath))!;
        Assert.Equal("Equip Nou", (string?)cfg["NomClient"]);
        // Keys the form does not edit must survive the rewrite.
        Assert.Equal("0xAB", (string?)cfg["MeshID"]);
        Assert.Equal(1, (int?)cfg["Altres"]!["x"]);
        Assert.Equal("Equip Nou", Config.Load().NomClient);
    }

    [Fact]
    public void About_shows_version_and_build_date()
    {
        var ui = TrayUi.Instance;
        var about = Task.Run(() => ui.Ui(() => new AboutForm().ShowDialog()));
        string? text = null;
        Assert.True(ui.OnForm<AboutForm>(f => { text = f.Versio.Text; f.Close(); }));
        about.Wait(TimeSpan.FromSeconds(10));
        Assert.Contains("3.1.11", text);
        Assert.Contains("2026-05-16", text);
    }

    [Fact]
    public void Quit_hides_the_icon_and_ends_the_tray()
    {
        // This ends the shared message loop, so no later test can use TrayUi.
        var ui = TrayUi.Instance;
        var icon = ui.Field<NotifyIcon>("_trayIcon");
        // The click comes from the message loop itself, as a user's click would.
        ui.Ui(() =>
        {
            // The timer lets the Ui call return before the click runs on the loop. The click is
            // stopped first so it fires only once.
            var click = new System.Windows.Forms.Timer { Interval = 50 };
            click.Tick += (_, _) =>
            {
                click.Stop();
                ui.Field<ContextMenuStrip>("_contextMenu").Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Sortir").PerformClick();
            };
            click.Start();
        });
        Assert.True(TrayUi.Eventually(() => ui.LoopEnded));
        Assert.False(icon.Visible);
    }

    [Fact]
    public void Technician_notices_change_the_icon_and_show_the_notification()
    {
        WriteConfig("{}");
        // The pipe is created before TrayUi.Instance, so the tray's client can connect to it.
        using var pipe = new NamedPipeServerStream("ValneRix.TrayBus", PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var ui = TrayUi.Instance;
        pipe.WaitForConnectionAsync().Wait(TimeSpan.FromSeconds(20));
        var icon = ui.Field<NotifyIcon>("_trayIcon");
        var connectat = ui.Field<Icon>("_iconaConnectat");
        var normal = ui.Field<Icon>("_iconaNormal");
        // Each message is one JSON object ending in "\n".
        void Send(string line) { var b = Encoding.UTF8.GetBytes(line + "\n"); pipe.Write(b, 0, b.Length); pipe.Flush(); }

        Send("{\"event\":\"connected\"}");
        // The icon is compared by reference with the tray's own Icon instance.
        Assert.True(TrayUi.Eventually(() => ui.Ui(() => icon.Icon) == connectat));
        Assert.True(ui.OnForm<NotificationForm>(f => { Assert.Contains("s'ha connectat", f.Missatge.Text); f.Close(); }));

        Send("{\"event\":\"tech_disconnected\"}");
        Assert.True(TrayUi.Eventually(() => ui.Ui(() => icon.Icon) == normal));
        Assert.True(ui.OnForm<NotificationForm>(f => { Assert.Equal("La sessió de suport remot ha finalitzat.", f.Missatge.Text); f.Close(); }));
    }

    [Fact]
    public void Clipboard_files_are_published_one_path_a_line()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "valnerix-clip")).FullName;
        // The space in "b c.txt" checks that a path is kept whole on its line.
        var a = Path.Combine(dir, "a.txt"); var b = Path.Combine(dir, "b c.txt");
        File.WriteAllText(a, "a"); File.WriteAllText(b, "b");
        var ui = TrayUi.Instance;
        ui.Ui(() =>
        {
            var files = new System.Collections.Specialized.StringCollection { a, b };
            Clipboard.SetFileDropList(files);
        });
        Assert.True(TrayUi.Eventually(() => ClipboardFilesPublisher.LlegirPublicats().SequenceEqual(new[] { a, b })));
        // Paths are joined with "\n" and no newline follows the last one.
        Assert.Equal(a + "\n" + b, File.ReadAllText(ClipboardFilesPublisher.ListPath));
    }
}
