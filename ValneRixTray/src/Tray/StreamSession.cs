using System.Net.WebSockets;

namespace ValneRix.Tray;

/// <summary>
/// Mode stream (ValneRixTray.exe &lt;url del túnel&gt;): un WebSocket al relay del tècnic que porta
/// les transferències de fitxers del porta-retalls. Les trames binàries es despatxen pels dos
/// primers bytes (big-endian); la 27 porta una trama interior després de 8 bytes; les de text
/// s'ignoren. Quan el socket es tanca, la sessió acaba.
/// </summary>
internal sealed class StreamSession : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly Form _anchor;
    internal readonly FileTransferManager Transfers;

    public StreamSession(Form anchor)
    {
        _anchor = anchor;
        Transfers = new FileTransferManager(SendAsync, PosarAlPortaRetalls,
            ClipboardFilesPublisher.LlegirPublicats, m => Console.Error.WriteLine(m));
    }

    /// <summary>Executa la sessió amb un bucle de missatges (el porta-retalls el necessita).</summary>
    public static void Run(string url)
    {
        using var anchor = new Form { ShowInTaskbar = false, Visible = false };
        _ = anchor.Handle;
        using var session = new StreamSession(anchor);
        var run = session.RunAsync(new Uri(url));
        run.ContinueWith(t =>
        {
            if (t.Exception != null) Console.Error.WriteLine("Stream: " + t.Exception.GetBaseException().Message);
            anchor.BeginInvoke(new Action(Application.ExitThread));
        });
        Application.Run();
    }

    public async Task RunAsync(Uri url)
    {
        await _ws.ConnectAsync(url, CancellationToken.None);
        using var stop = new CancellationTokenSource();
        var vigilant = VigilarPortaRetallsAsync(stop.Token);
        try
        {
            var buffer = new byte[64 * 1024];
            while (_ws.State == WebSocketState.Open)
            {
                using var frame = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    frame.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
                if (r.MessageType == WebSocketMessageType.Close) break;
                if (r.MessageType == WebSocketMessageType.Binary) Despatxar(frame.ToArray());
            }
        }
        catch (WebSocketException) { }
        finally
        {
            stop.Cancel();
            try { await vigilant; } catch { }
        }
    }

    internal void Despatxar(byte[] d)
    {
        if (d.Length < 2) return;
        switch ((d[0] << 8) | d[1])
        {
            case 27:
                if (d.Length > 8) Despatxar(d.Skip(8).ToArray());
                break;
            case 107: Transfers.HandleInit(d); break;
            case 111: Transfers.HandleChunk(d); break;
            case 112: Transfers.HandleAck(d); break;
            case 113: Transfers.HandleEnd(d); break;
            case 114: Transfers.HandleCancel(d); break;
        }
    }

    private async Task SendAsync(byte[] data, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct);
        try { await _ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, ct); }
        finally { _sendLock.Release(); }
    }

    private void PosarAlPortaRetalls(IReadOnlyList<string> fitxers) => _anchor.Invoke(new Action(() =>
    {
        var llista = new System.Collections.Specialized.StringCollection();
        llista.AddRange(fitxers.ToArray());
        Clipboard.SetFileDropList(llista);
    }));

    /// <summary>Un canvi de la llista publicada durant la sessió s'anuncia al tècnic (cmd 115).</summary>
    private async Task VigilarPortaRetallsAsync(CancellationToken ct)
    {
        var abans = string.Join("\n", ClipboardFilesPublisher.LlegirPublicats());
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(1000, ct);
            var ara = ClipboardFilesPublisher.LlegirPublicats();
            var text = string.Join("\n", ara);
            if (text == abans) continue;
            abans = text;
            await Transfers.NotifyClipboardChangedAsync(ara, ct);
        }
    }

    public void Dispose()
    {
        Transfers.Dispose();
        _ws.Dispose();
    }
}
