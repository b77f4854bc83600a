using System.IO.Pipes;
using System.Text;

namespace ValneRix.Agent;

/// <summary>
/// Servidor IPC cap a les trays: canonada "ValneRix.TrayBus", qualsevol nombre de trays, una
/// línia JSON per missatge a cadascuna.
/// </summary>
public sealed class TrayIpcServer : IDisposable
{
    private const string PipeName = "ValneRix.TrayBus";
    private readonly CancellationTokenSource _cts = new();
    private readonly List<NamedPipeServerStream> _clients = new();

    /// <summary>Comença a acceptar trays en background i torna.</summary>
    public void Start() => _ = Task.Run(AcceptLoopAsync);

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.Out,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(_cts.Token);
                lock (_clients) _clients.Add(pipe);
            }
            catch
            {
                pipe.Dispose();
                if (_cts.IsCancellationRequested) break;
                await Task.Delay(1000);
            }
        }
    }

    public Task BroadcastNotifyAsync() => BroadcastAsync("{\"event\":\"connected\"}");

    public Task BroadcastDisconnectedAsync() => BroadcastAsync("{\"event\":\"tech_disconnected\"}");

    private async Task BroadcastAsync(string json)
    {
        var line = Encoding.UTF8.GetBytes(json + "\n");
        NamedPipeServerStream[] clients;
        lock (_clients) clients = _clients.ToArray();
        foreach (var pipe in clients)
        {
            try
            {
                await pipe.WriteAsync(line);
                await pipe.FlushAsync();
            }
            catch
            {
                // Tray tancada: es deixa de banda.
                lock (_clients) _clients.Remove(pipe);
                pipe.Dispose();
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        lock (_clients)
        {
            foreach (var pipe in _clients) pipe.Dispose();
            _clients.Clear();
        }
    }
}
