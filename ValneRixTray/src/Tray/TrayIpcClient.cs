using System.IO.Pipes;
using System.Text.Json.Nodes;

namespace ValneRix.Tray;

/// <summary>
/// Client IPC de la safata del sistema: llegeix la canonada que connecta amb el servei de
/// l'Agent i publica, via esdeveniments, les connexions i desconnexions del tècnic.
/// </summary>
public class TrayIpcClient : IDisposable
{
    private const string PipeName = "ValneRix.TrayBus";
    private readonly CancellationTokenSource _cts = new();

    public event Action? OnTechConnected;
    public event Action? OnTechDisconnected;

    /// <summary>Inicia el bucle de lectura de la canonada en background.</summary>
    public void Start()
    {
        _ = Task.Run(() => ListenLoopAsync(_cts.Token));
    }

    private async Task ListenLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(
                    ".", PipeName,
                    PipeDirection.In, PipeOptions.Asynchronous);

                // Espera el servei; si falla o es desconnecta, reintenta en 2 segons.
                await pipe.ConnectAsync(token);

                using var reader = new StreamReader(pipe);

                while (!token.IsCancellationRequested)
                {
                    string? line = await reader.ReadLineAsync(token);
                    // A null line means the service closed its end; breaking out leads to a new
                    // connection attempt after the delay.
                    if (line is null) break; // el servidor ha desconnectat
                    HandleMessage(line);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop completely; any other exception falls through to the
                // 2-second retry below.
                break;
            }
            catch
            {
                // Sense connexió al Agent o error de canonada: reintenta.
            }

            try { await Task.Delay(2000, token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void HandleMessage(string json)
    {
        try
        {
            var node = JsonNode.Parse(json);
            var kind = node?["event"]?.GetValue<string>();
            // "connected" and "tunnel" both count as a technician connecting; unknown or missing
            // event names are ignored.
            switch (kind)
            {
                case "connected":
                case "tunnel":
                    OnTechConnected?.Invoke();
                    break;
                case "tech_disconnected":
                    OnTechDisconnected?.Invoke();
                    break;
            }
        }
        catch
        {
            // JSON malformat: ignorar.
        }
    }

    public void Dispose()
    {
        // Cancelling stops both the pending connect or read and the retry delay, so the background
        // task ends.
        _cts.Cancel();
        _cts.Dispose();
    }
}
