using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValneRix.Agent;

/// <summary>
/// Pont persistent amb MeshCentral pel protocol d'agent (agent.ashx): ordres binàries 1-4
/// d'autenticació i després JSON. Es reconnecta sol quan la connexió cau.
/// </summary>
public sealed class MeshAgent : IDisposable
{
    private const int AgentId = 12000;      // cap nucli ni binari al servidor per a aquest id
    private const int PlatformDesktop = 1;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(30);

    private readonly MeshConfig _cfg;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private ClientWebSocket? _ws;
    private TaskCompletionSource? _retryNow;
    private volatile bool _connected;

    public string HostLabel { get; set; } = Environment.MachineName;
    public string? MeshIdOverride { get; set; }

    public event Action<string>? LogMessage;
    public event Action<AgentState>? StateChanged;
    public event Action<string>? TunnelOpened;

    public MeshAgent(MeshConfig cfg) => _cfg = cfg;

    /// <summary>Neteja un nom: retalla, redueix els espais interiors a un; null si no en queda res.</summary>
    public static string? NormalitzarNom(string? nom)
    {
        var net = Regex.Replace(nom ?? "", @"\s+", " ").Trim();
        return net.Length == 0 ? null : net;
    }

    /// <summary>
    /// Arrenca el bucle de connexió i torna quan el primer intent ha acabat (connectat o no); el
    /// bucle continua reconnectant fins a Disconnect.
    /// </summary>
    public Task ConnectAsync()
    {
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = Task.Run(() => ConnectionLoopAsync(first));
        return first.Task;
    }

    private async Task ConnectionLoopAsync(TaskCompletionSource first)
    {
        while (!_stop.IsCancellationRequested)
        {
            var retryNow = _retryNow = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                StateChanged?.Invoke(AgentState.Connecting);
                await RunSessionAsync(first);
                Log("Connexió tancada pel servidor");
            }
            catch (Exception ex) when (!_stop.IsCancellationRequested)
            {
                Log("Error de connexió: " + ex.Message);
                StateChanged?.Invoke(AgentState.Error);
            }
            catch { }
            _connected = false;
            first.TrySetResult();
            if (_stop.IsCancellationRequested) break;
            // ForceReconnect reconnecta de seguida; una caiguda espera RetryDelay.
            if (!retryNow.Task.IsCompleted)
                await Task.WhenAny(retryNow.Task, Task.Delay(RetryDelay, _stop.Token).ContinueWith(_ => { }));
        }
    }

    private async Task RunSessionAsync(TaskCompletionSource first)
    {
        byte[]? tlsHash = null;
        using var ws = new ClientWebSocket();
        ws.Options.RemoteCertificateValidationCallback = (_, cert, _, _) =>
        {
            // El servidor es verifica per la signatura del seu certificat d'agent (ServerID).
            if (cert != null) tlsHash = SHA384.HashData(cert.GetRawCertData());
            return cert != null;
        };
        _ws = ws;
        await ws.ConnectAsync(new Uri(_cfg.MeshServer), _stop.Token);
        // Un servidor que reté la connexió sense autenticar-la no la deixa penjada: es talla i es
        // torna a provar.
        using var handshake = new CancellationTokenSource(HandshakeTimeout);
        using var abortHandshake = handshake.Token.Register(() => { if (!_connected) ws.Abort(); });

        var meshId = ParseMeshId(MeshIdOverride ?? _cfg.MeshID);
        using var agentCert = LoadOrCreateCertificate(meshId);
        var agentNonce = RandomNumberGenerator.GetBytes(48);
        byte[]? serverNonce = null;
        bool serverVerified = false, authenticated = false;
        // El servidor pot enviar JSON (sysinfo, un túnel...) abans que arribi la seva signatura
        // (ordre 2): s'hi respon un cop verificat.
        var pendents = new List<JsonObject>();

        await SendBinaryAsync(Concat(Short(1), tlsHash!, agentNonce));
        var name = Encoding.UTF8.GetBytes(HostLabel);
        await SendBinaryAsync(Concat(Short(3), Int(1), Int(AgentId), Int(0), Int(PlatformDesktop), meshId,
            Int(0), Short(name.Length), name));

        var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        while (true)
        {
            buffer.SetLength(0);
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(chunk, _stop.Token);
                if (r.MessageType == WebSocketMessageType.Close) return;
                buffer.Write(chunk, 0, r.Count);
            } while (!r.EndOfMessage);
            var msg = buffer.ToArray();
            if (msg.Length < 2) continue;

            if (msg[0] == '{')
            {
                var json = JsonNode.Parse(msg)!.AsObject();
                if (_connected) await HandleJsonAsync(json);
                else pendents.Add(json);
                continue;
            }
            int cmd = (msg[0] << 8) | msg[1];
            switch (cmd)
            {
                case 1 when msg.Length == 98:
                    // Hash TLS + nonce del servidor: signem hash + nonce servidor + nonce agent.
                    serverNonce = msg[50..98];
                    using (var rsa = agentCert.GetRSAPrivateKey()!)
                    {
                        var sign = rsa.SignData(Concat(tlsHash!, serverNonce, agentNonce), HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1);
                        var der = agentCert.RawData;
                        await SendBinaryAsync(Concat(Short(2), Short(der.Length), der, sign));
                    }
                    break;
                case 2 when serverNonce != null:
                    int certLen = (msg[2] << 8) | msg[3];
                    using (var serverCert = X509CertificateLoader.LoadCertificate(msg[4..(4 + certLen)]))
                    {
                        if (!VerifyServer(serverCert, msg[(4 + certLen)..], Concat(tlsHash!, agentNonce, serverNonce)))
                        {
                            Log("El certificat d'agent del servidor no coincideix amb ServerID: connexió refusada");
                            throw new InvalidOperationException("servidor no verificat (ServerID)");
                        }
                    }
                    serverVerified = true;
                    break;
                case 4:
                    authenticated = true;
                    break;
                default:
                    continue;
            }
            // La signatura del servidor (ordre 2) pot arribar abans o després de l'ordre 4.
            if (serverVerified && authenticated && !_connected)
            {
                _connected = true;
                Log($"Connectat a {_cfg.MeshServer} com a {HostLabel}");
                StateChanged?.Invoke(AgentState.Connected);
                first.TrySetResult();
                await SendCoreInfoAsync();
                _ = Task.Run(() => IncidentWatchAsync(ws));
                foreach (var pendent in pendents) await HandleJsonAsync(pendent);
            }
        }
    }

    private bool VerifyServer(X509Certificate2 serverCert, byte[] signature, byte[] signedData)
    {
        using var rsa = serverCert.GetRSAPublicKey();
        if (rsa == null) return false;
        var id = Convert.ToHexString(SHA384.HashData(rsa.ExportRSAPublicKey()));
        return string.Equals(id, _cfg.ServerID.Trim(), StringComparison.OrdinalIgnoreCase)
            && rsa.VerifyData(signedData, signature, HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1);
    }

    private async Task HandleJsonAsync(JsonObject command)
    {
        switch (command["action"]?.GetValue<string>())
        {
            case "ping":
                await SendJsonAsync(new JsonObject { ["action"] = "pong" }.ToJsonString());
                break;
            case "sysinfo":
                var (payload, shouldSend) = SysInfoCollector.BuildSysInfoPayload(command["hash"]?.GetValue<string>() ?? "");
                if (shouldSend) await SendJsonAsync(payload);
                break;
            case "msg":
                await HandleMsgAsync(command);
                break;
        }
    }

    private Task HandleMsgAsync(JsonObject command)
    {
        switch (command["type"]?.GetValue<string>())
        {
            case "tunnel":
                var value = command["value"]?.GetValue<string>();
                if (string.IsNullOrEmpty(value)) break;
                // "*" és la base wss del servidor (l'adreça de MeshServer sense el camí).
                var url = value.StartsWith('*') ? new Uri(_cfg.MeshServer).GetLeftPart(UriPartial.Authority) + value[1..] : value;
                Log("Túnel obert: " + url);
                StateChanged?.Invoke(AgentState.TechConnected);
                TunnelOpened?.Invoke(url);
                break;
            case "hwinfo":
                return SendJsonAsync(new JsonObject
                {
                    ["action"] = "msg", ["type"] = "hwinfo",
                    ["value"] = HardwareMonitor.GetSnapshot(),
                    ["sessionid"] = command["sessionid"]?.DeepClone(),
                }.ToJsonString());
            case "winget":
                // winget pot trigar minuts: no bloqueja el bucle de recepció.
                _ = Task.Run(() => HandleWingetAsync(command));
                break;
        }
        return Task.CompletedTask;
    }

    private async Task HandleWingetAsync(JsonObject command)
    {
        var cmd = command["cmd"]?.GetValue<string>() ?? "";
        var id = command["id"]?.GetValue<string>() ?? "";
        JsonObject Answer() => new()
        {
            ["action"] = "msg", ["type"] = "winget", ["cmd"] = cmd,
            ["sessionid"] = command["sessionid"]?.DeepClone(),
        };
        // Els esdeveniments s'envien un rere l'altre, en l'ordre en què winget els dona.
        void Send(JsonObject answer)
        {
            try { SendJsonAsync(answer.ToJsonString()).GetAwaiter().GetResult(); }
            catch (Exception ex) { Log("Error enviant la resposta de winget: " + ex.Message); }
        }
        void OnEvent(WingetEvent e)
        {
            var answer = Answer();
            switch (e)
            {
                case WingetProgress p:
                    answer["event"] = "progress"; answer["line"] = p.Line; answer["pct"] = p.Pct;
                    break;
                case WingetDone d:
                    answer["event"] = "done"; answer["success"] = d.Success; answer["error"] = d.Error;
                    break;
            }
            Send(answer);
        }
        try
        {
            switch (cmd)
            {
                case "list":
                    var (items, error) = await WingetRunner.ListAsync(_stop.Token);
                    var answer = Answer();
                    answer["items"] = new JsonArray(items.Select(i => (JsonNode)new JsonObject
                    {
                        ["id"] = i.Id, ["name"] = i.Name, ["installed"] = i.Installed,
                        ["available"] = i.Available, ["source"] = i.Source,
                    }).ToArray());
                    answer["error"] = error;
                    Send(answer);
                    break;
                case "upgrade": await WingetRunner.UpgradeAsync(id, OnEvent, _stop.Token); break;
                case "upgradeall": await WingetRunner.UpgradeAllAsync(OnEvent, _stop.Token); break;
                case "install": await WingetRunner.InstallAsync(id, OnEvent, _stop.Token); break;
            }
        }
        catch (Exception ex) { Log("Error de winget: " + ex.Message); }
    }

    private async Task SendCoreInfoAsync()
    {
        var os = SysInfoCollector.GetOsCaption();
        var coreInfo = new JsonObject
        {
            ["action"] = "coreinfo",
            ["value"] = "ValneRix " + AgentVersion.Version,
            ["caption"] = os,
            ["osdesc"] = os,
            ["lastbootuptime"] = SysInfoCollector.GetLastBootUpTimeMs(),
        };
        SysInfoCollector.AddSecurityToCoreInfo(coreInfo);
        await SendJsonAsync(coreInfo.ToJsonString());
        await SendJsonAsync(SysInfoCollector.BuildNetInfoPayload());
        await SendJsonAsync("{\"action\":\"sysinfocheck\"}");
    }

    /// <summary>
    /// Mentre la connexió és oberta, envia cada incidència que la tray deixa a incident.json com
    /// a petició d'ajuda de MeshCentral (msgid 98) i n'esborra el fitxer.
    /// </summary>
    private async Task IncidentWatchAsync(ClientWebSocket ws)
    {
        var path = Path.Combine(AgentWorker.DataDir, "incident.json");
        while (ws.State == WebSocketState.Open && !_stop.IsCancellationRequested)
        {
            try
            {
                if (File.Exists(path))
                {
                    var incidencia = JsonNode.Parse(File.ReadAllText(path))!;
                    var client = incidencia["client"]?.GetValue<string>() ?? HostLabel;
                    var text = incidencia["text"]?.GetValue<string>() ?? "";
                    await SendJsonAsync(new JsonObject
                    {
                        ["action"] = "log",
                        ["msgid"] = 98,
                        ["msgArgs"] = new JsonArray(client, text),
                        ["msg"] = $"Help Requested, user: {client}, details: {text}",
                    }.ToJsonString());
                    File.Delete(path);
                    Log("Incidència enviada: " + text);
                }
            }
            catch (Exception ex) { Log("Error enviant la incidència: " + ex.Message); }
            await Task.Delay(1000);
        }
    }

    /// <summary>Cada minut: actualitza HardwareMonitor i, si està connectat, torna a informar.</summary>
    public async Task PeriodicCoreInfoLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromMinutes(1), token); }
            catch (OperationCanceledException) { break; }
            try
            {
                HardwareMonitor.Update();
                if (_connected) await SendCoreInfoAsync();
            }
            catch (Exception ex) { Log("Error a l'informe periòdic: " + ex.Message); }
        }
    }

    private Task SendJsonAsync(string json) => SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text);

    private Task SendBinaryAsync(byte[] data) => SendAsync(data, WebSocketMessageType.Binary);

    private async Task SendAsync(byte[] data, WebSocketMessageType type)
    {
        var ws = _ws ?? throw new InvalidOperationException("sense connexió");
        await _sendLock.WaitAsync();
        try { await ws.SendAsync(data, type, true, _stop.Token); }
        finally { _sendLock.Release(); }
    }

    /// <summary>Tanca la connexió actual i torna a connectar de seguida (amb HostLabel i MeshID nous).</summary>
    public void ForceReconnect()
    {
        Log("Reconnexió forçada");
        _retryNow?.TrySetResult();
        try { _ws?.Abort(); } catch { }
    }

    public void Disconnect()
    {
        _stop.Cancel();
        try { _ws?.Abort(); } catch { }
        _connected = false;
    }

    public void Dispose()
    {
        Disconnect();
        _sendLock.Dispose();
    }

    /// <summary>"0x" + 96 xifres hex (48 bytes); un id antic de 32 bytes s'omple amb zeros.</summary>
    internal static byte[] ParseMeshId(string meshId)
    {
        var hex = meshId.Trim();
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];
        var bytes = Convert.FromHexString(hex);
        var id = new byte[48];
        Array.Copy(bytes, id, Math.Min(48, bytes.Length));
        return id;
    }

    /// <summary>
    /// El certificat RSA de l'agent es crea un cop per grup i es guarda a la carpeta de dades, de
    /// manera que l'equip conserva el seu node id (el servidor ignora el MeshID d'un node que ja
    /// existeix: un altre grup demana un altre node).
    /// </summary>
    private static X509Certificate2 LoadOrCreateCertificate(byte[] meshId)
    {
        var path = Path.Combine(AgentWorker.DataDir, $"agent-{Convert.ToHexString(meshId, 0, 8)}.pfx");
        if (File.Exists(path))
            return X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=ValneRix", rsa, HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(30));
        var pfx = cert.Export(X509ContentType.Pfx);
        Directory.CreateDirectory(AgentWorker.DataDir);
        File.WriteAllBytes(path, pfx);
        return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.Exportable);
    }

    private void Log(string m) => LogMessage?.Invoke(m);

    private static byte[] Short(int v) => new[] { (byte)(v >> 8), (byte)v };
    private static byte[] Int(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
}
