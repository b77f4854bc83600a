using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ValneRix.Agent;

public class AgentWorker : BackgroundService
{
    private readonly ILogger<AgentWorker> _log;
    private readonly TrayIpcServer        _ipc;
    private MeshAgent? _agent;

    [DllImport("sas.dll")] private static extern void SendSAS(bool asUser);

    // Log en fitxer compartit (no depèn de EventLog de Windows)
    internal static readonly string DataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Suport Remot Contoso");
    private static readonly string ConfigPath = Path.Combine(DataDir, "config.json");
    private static readonly string AgentLogPath = Path.Combine(DataDir, "agent-worker.log");

    private static void FileLog(string msg)
    {
        try
        {
            if (!Directory.Exists(DataDir)) Directory.CreateDirectory(DataDir);
            File.AppendAllText(AgentLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}{Environment.NewLine}");
        }
        catch { }
    }
    private System.IO.FileSystemWatcher? _configWatcher;
    private PowerEventWatcher? _powerWatcher;

    public AgentWorker(ILogger<AgentWorker> log, TrayIpcServer ipc)
    {
        _log = log;
        _ipc = ipc;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        FileLog("=== AgentWorker.ExecuteAsync START ===");

        _ipc.Start();

        // The embedded settings give the connection defaults; the label and mesh id come from
        // config.json and the config watcher can replace both later.
        var cfg = MeshConfig.LoadEmbedded();
        _agent = new MeshAgent(cfg)
        {
            HostLabel      = BuildHostLabel(),
            MeshIdOverride = LoadMeshIdOverride()
        };
        FileLog("Agent creat. HostLabel=" + _agent.HostLabel);

        _agent.LogMessage += m => _log.LogInformation("{Msg}", m);
        _agent.StateChanged += s =>
        {
            _log.LogInformation("Estat: {State}", s);
            FileLog($"Estat MeshAgent: {s}");
        };
        _agent.TunnelOpened += url =>
        {
            // Offload del llançament de la tray a un background task perquè
            // no bloquegi el thread de MeshAgent.
            _ = Task.Run(async () =>
            {
                FileLog("### TunnelOpened url=" + url + " ###");

                // Detectar si la consola està bloquejada (lockscreen) i passar-ho al llançador.
                bool consoleLocked;
                // If the lock check throws, the session is treated as unlocked and the launch
                // still goes ahead.
                try { consoleLocked = SessionLauncher.IsConsoleLocked(); }
                catch (Exception ex) { FileLog("IsConsoleLocked excepció: " + ex.Message); consoleLocked = false; }
                FileLog($"IsConsoleLocked={consoleLocked}");

                int streamerPid = 0;
                try
                {
                    streamerPid = SessionLauncher.SpawnTrayStream(url, _log, consoleLocked);
                    FileLog($"SpawnTrayStream pid={streamerPid}");
                }
                catch (Exception ex)
                {
                    FileLog("SpawnTrayStream excepció: " + ex.Message + "\n" + ex.StackTrace);
                }

                try
                {
                    await _ipc.BroadcastNotifyAsync();
                }
                catch (Exception ex)
                {
                    FileLog("BroadcastNotify excepció: " + ex.Message);
                }

                // Quan el streamer mor (túnel tancat/error), avisar la tray perquè
                // mostri estat "Desconnectat"
                if (streamerPid > 0)
                {
                    _ = Task.Run(async () =>
                    {
                        // If the process has already exited, GetProcessById throws; the catch
                        // falls through so the tray still gets the disconnect notice.
                        try
                        {
                            using var proc = Process.GetProcessById(streamerPid);
                            await proc.WaitForExitAsync();
                        }
                        catch { }
                        FileLog("Streamer acabat → BroadcastDisconnected");
                        try { await _ipc.BroadcastDisconnectedAsync(); }
                        catch (Exception ex) { FileLog("BroadcastDisconnected excepció: " + ex.Message); }
                    });
                }
            });
        };

        StartConfigWatcher();
        StartSasWatcher();
        StartPowerWatcher();

        StartTrayWatchdog(stoppingToken);

        // Inici: connectar i mantenir el pont (FileLog per tenir traça des de l'inici)
        FileLog("Cridant ConnectAsync...");
        // The core-info loop starts before the initial connection finishes, so it runs even while
        // the first connect is still pending.
        var connectTask = _agent.ConnectAsync();
        _ = _agent.PeriodicCoreInfoLoopAsync(stoppingToken);
        await connectTask;  // esperar la connexió inicial
        FileLog("ConnectAsync ha tornat");
        // This waits until the service is stopped; cleanup below runs only after cancellation.
        try { await Task.Delay(-1, stoppingToken); }
        catch (OperationCanceledException) { }

        _log.LogInformation("Aturada del servei sol·licitada");
        // The watchers are disposed before the agent so that no late event calls ForceReconnect on
        // a disconnected agent.
        _configWatcher?.Dispose();
        _powerWatcher?.Dispose();
        _agent.Disconnect();
        _agent.Dispose();
    }

    private void StartSasWatcher()
    {
        // The flag file is a one-shot request: it is deleted before SendSAS runs, so a failing
        // SendSAS is not retried on every poll.
        var flagPath = Path.Combine(DataDir, "send-sas.flag");
        FileLog("SAS watcher iniciat. Fitxer flag: " + flagPath);
        _ = Task.Run(async () =>
        {
            // This loop never sees the stopping token and polls every 500 ms for the life of the
            // process.
            while (true)
            {
                try
                {
                    if (File.Exists(flagPath))
                    {
                        FileLog("send-sas.flag detectat — cridant SendSAS");
                        try { File.Delete(flagPath); } catch { }
                        try { SendSAS(false); FileLog("SendSAS OK"); }
                        catch (Exception ex) { FileLog("SendSAS error: " + ex.Message); }
                    }
                }
                catch { }
                await Task.Delay(500);
            }
        });
    }

    // Watchdog: si la tray no està corrent un cop passats els 20s d'arrencada,
    // torna a provar-ho cada 30s. Cobreix els casos on el spawn inicial falla
    // o on la tray mor.
    private void StartTrayWatchdog(CancellationToken token)
    {
        _ = Task.Run(async () =>
        {
            // The 20 s wait gives the first tray spawn time to start. Cancelling during a delay
            // ends the task with an exception that nothing observes.
            await Task.Delay(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The check is by process name across all sessions, so a tray running in any
                    // session counts as running.
                    var procs = Process.GetProcessesByName("ValneRixTray");
                    var running = procs.Length > 0;
                    foreach (var p in procs) p.Dispose();
                    if (!running)
                    {
                        FileLog("Watchdog: tray no detectada → intentant relançar");
                        SessionLauncher.SpawnTray(_log);
                    }
                }
                catch (Exception ex) { FileLog("Watchdog error: " + ex.Message); }
                await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
            }
        }, token);
    }

    private void StartPowerWatcher()
    {
        _powerWatcher = new PowerEventWatcher();
        _powerWatcher.PowerStateChanged += (pwr) =>
        {
            // Any value other than 2 is logged as resume.
            FileLog($"Power event: pwr={pwr} ({(pwr == 2 ? "suspensió" : "reprès")})");
            // Only act on SUSPEND
            if (_agent != null && pwr == 2)
            {
                FileLog("Suspensió detectada → desconnectant de MeshCentral graciosament");
                _agent.ForceReconnect();
            }
        };
        _powerWatcher.Start();
        FileLog("PowerEventWatcher iniciat");
    }

    private void StartConfigWatcher()
    {
        var dir = Path.GetDirectoryName(ConfigPath)!;
        // If the data folder does not exist at start, no watcher is created and config changes are
        // not noticed until the service restarts.
        if (!Directory.Exists(dir)) return;

        _configWatcher = new System.IO.FileSystemWatcher(dir, "config.json")
        {
            NotifyFilter     = NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };

        // The captured local keeps the debounce state across events; events less than 500 ms after
        // the last accepted one are dropped.
        var lastEvent = DateTime.MinValue;
        _configWatcher.Changed += (_, _) =>
        {
            // FileSystemWatcher pot disparar diversos events; debounce de 500ms
            var now = DateTime.UtcNow;
            if ((now - lastEvent).TotalMilliseconds < 500) return;
            lastEvent = now;

            _ = Task.Run(async () =>
            {
                await Task.Delay(300); // breu espera perquè el fitxer es termini d'escriure
                var newLabel = BuildHostLabel();
                var newMeshId = LoadMeshIdOverride();
                bool changed = false;
                if (_agent != null && _agent.HostLabel != newLabel)
                {
                    _log.LogInformation("Nom del client canviat → {Label}. Reconnectant...", newLabel);
                    _agent.HostLabel = newLabel;
                    changed = true;
                }
                if (_agent != null && _agent.MeshIdOverride != newMeshId)
                {
                    _log.LogInformation("MeshID canviat → {MeshId}. Reconnectant...", newMeshId);
                    _agent.MeshIdOverride = newMeshId;
                    changed = true;
                }
                // Both fields are updated before one reconnect, so changing the label and the mesh
                // id together causes only one reconnect.
                if (changed) _agent?.ForceReconnect();
            });
        };
    }

    // Llegeix només el MeshID de la config de l'instal·lador
    private static string? LoadMeshIdOverride()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ConfigPath));
                if (json.RootElement.TryGetProperty("MeshID", out var mid))
                {
                    var v = mid.GetString();
                    // An empty or whitespace MeshID counts as missing and gives null, the same as
                    // a missing file or invalid JSON.
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
            }
        }
        catch { }
        return null;
    }

    // Llegeix el nom del client des de la config de l'instal·lador
    // o fa servir el nom de l'equip com a fallback
    private static string BuildHostLabel()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ConfigPath));
                // GetProperty throws when NomClient is missing; the catch then falls through to
                // the policy file.
                var nomClient = json.RootElement.GetProperty("NomClient").GetString() ?? "";
                var normalitzat = MeshAgent.NormalitzarNom(nomClient);
                // The name is checked after normalisation, so a name that normalises to blank also
                // falls through.
                if (!string.IsNullOrWhiteSpace(normalitzat)) return normalitzat!;
            }
        }
        catch { }

        // Valor de produccio: fitxer policy del dispositiu
        try
        {
            var policyPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Contoso", "device-name.txt");
            if (File.Exists(policyPath))
            {
                var val = File.ReadAllText(policyPath).Trim();
                if (!string.IsNullOrWhiteSpace(val)) return val;
            }
        }
        catch { }

        // Fallback: nom de l'equip
        return Environment.MachineName;
    }
}
