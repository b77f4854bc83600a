using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ValneRix.Tray
{
    /// <summary>
    /// Gestiona la recepció i l'enviament de fitxers entre el porta-retalls
    /// i el remot (cmds 107-115).
    /// </summary>
    internal sealed class FileTransferManager : IDisposable
    {
        // ---- Headers de chunk (cmd 111, 21 bytes) -------------------------
        // [0..1]=cmd [2..3]=len [4..7]=transferId [8]=fileIndex [9..16]=offset [17..20]=chunkLen
        private const int CHUNK_HEADER = 21;
        // ---- Constants -------------------------------------------------------
        private const int ACK_INTERVAL = 8;
        private const int OUTGOING_CHUNK_SIZE = 256 * 1024;
        private const long MAX_INFLIGHT = 4 * 1024 * 1024; // 4 MB pendents d'ACK

        private readonly Func<byte[], CancellationToken, Task> _send;
        private readonly Action<IReadOnlyList<string>> _setClipboardFiles;
        private readonly Func<IReadOnlyList<string>> _getClipboardPaths;
        private readonly Action<string> _log;

        /// <summary>
        /// All received files live under %PUBLIC%\SIT_Transfer\&lt;transferId&gt;. A fixed default
        /// is used when the variable is unset.
        /// </summary>
        internal static string SafeBaseDir =>
            Path.Combine(Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public", "SIT_Transfer");

        private readonly ConcurrentDictionary<uint, IncomingTransfer> _incoming
            = new ConcurrentDictionary<uint, IncomingTransfer>();
        private readonly ConcurrentDictionary<uint, OutgoingTransfer> _outgoing
            = new ConcurrentDictionary<uint, OutgoingTransfer>();

        public FileTransferManager(
            Func<byte[], CancellationToken, Task> send,
            Action<IReadOnlyList<string>> setClipboardFiles,
            Func<IReadOnlyList<string>> getClipboardPaths,
            Action<string> log)
        {
            _send = send;
            _setClipboardFiles = setClipboardFiles;
            _getClipboardPaths = getClipboardPaths;
            _log = log;
        }

        // =====================================================================
        //  cmd 107  INIT
        // =====================================================================
        public void HandleInit(byte[] d)
        {
            _log("FileTransfer: HandleInit cridat, d.Length=" + d.Length);
            if (d.Length < 10) { _log("FileTransfer: init massa curt"); return; }
            uint transferId = U32(d, 4);
            byte direction = d[8];
            byte fileCount = d[9];
            _log($"FileTransfer: init transferId={transferId} direction={direction} fileCount={fileCount}");

            // ---------- direction=2: remot demana fitxers (download) ----------
            if (direction == 2)
            {
                HandleOutgoingInit(d, transferId, fileCount);
                return;
            }
            if (direction != 1 || fileCount == 0) return;

            // Parsejar la llista de fitxers abans de comprovar espai
            var parsed = new List<(string name, long size)>(fileCount);
            int off = 10;
            for (int i = 0; i < fileCount; i++)
            {
                if (off + 2 > d.Length) break;
                ushort nameLen = (ushort)((d[off] << 8) | d[off + 1]); off += 2;
                if (off + nameLen + 8 > d.Length) break;
                string name = Encoding.UTF8.GetString(d, off, nameLen); off += nameLen;
                long size = (long)U64(d, off); off += 8;
                parsed.Add((name, size));
            }
            // Reason 3 is sent when nothing could be parsed. Reason 2 is used for disk and I/O
            // failures.
            if (parsed.Count == 0)
            {
                _ = Task.Run(() => SendCancelAsync(transferId, 3, CancellationToken.None));
                return;
            }

            // Comprovar espai lliure a la partició PUBLIC (total + 10%)
            try
            {
                // The sizes are peer-declared values cast from ulong. A value at or above 2^63
                // turns negative and lowers the total, and the sum is unchecked long arithmetic.
                long total = parsed.Sum(f => f.size);
                var drive = new DriveInfo(Path.GetPathRoot(SafeBaseDir)!);
                // Free space must cover the declared total plus 10% plus 1 MiB. For example, 100
                // MB of files needs about 111 MB free. If the drive query throws, the catch skips
                // the check and the transfer goes ahead.
                if (drive.AvailableFreeSpace < (long)(total * 1.10 + 1024.0 * 1024))
                {
                    _ = Task.Run(() => SendCancelAsync(transferId, 2, CancellationToken.None));
                    _log($"FileTransfer {transferId}: espai insuficient ({drive.AvailableFreeSpace/1024/1024} MB lliures)");
                    return;
                }
            }
            catch { }

            string destDir = Path.Combine(SafeBaseDir, transferId.ToString());
            try { Directory.CreateDirectory(destDir); }
            catch (Exception e)
            {
                _log($"FileTransfer {transferId}: error creant dir: {e.Message}");
                _ = Task.Run(() => SendCancelAsync(transferId, 2, CancellationToken.None));
                return;
            }

            var transfer = new IncomingTransfer { TransferId = transferId };
            // A byte counter is used because fileIndex on the wire is one byte. The parsed count
            // is bounded by fileCount, itself a byte, so the counter cannot wrap.
            for (byte i = 0; i < parsed.Count; i++)
            {
                // Peer names are reduced to a bare file name inside a per-transfer folder. This
                // stops path components from escaping destDir.
                string safeName = SanitizeName(parsed[i].name, i);
                string destPath = Path.Combine(destDir, safeName);
                // Two files of the same bare name (from different folders) get "name (n).ext".
                for (int n = 1; transfer.Files.Any(f => f.DestPath.Equals(destPath, StringComparison.OrdinalIgnoreCase)); n++)
                    destPath = Path.Combine(destDir, $"{Path.GetFileNameWithoutExtension(safeName)} ({n}){Path.GetExtension(safeName)}");
                try
                {
                    var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.Read, OUTGOING_CHUNK_SIZE);
                    transfer.Files.Add(new IncomingFile
                    {
                        Index = i,
                        DestPath = destPath,
                        ExpectedSize = parsed[i].size,
                        Stream = fs,
                    });
                }
                catch (Exception e)
                {
                    _log($"FileTransfer {transferId}: error obrint '{safeName}': {e.Message}");
                    // If any one file fails to open, the streams already opened are closed and the
                    // whole directory is removed before cancelling with reason 2.
                    CleanupTransfer(transfer);
                    _ = Task.Run(() => SendCancelAsync(transferId, 2, CancellationToken.None));
                    return;
                }
            }
            // The transfer is registered only after all of its files are open, so chunks that
            // arrive earlier find no entry and are dropped.
            _incoming[transferId] = transfer;
            _log($"FileTransfer {transferId}: init {parsed.Count} fitxers");
        }

        // =====================================================================
        //  cmd 111  CHUNK (payload real)
        // =====================================================================
        public void HandleChunk(byte[] d)
        {
            if (d.Length < CHUNK_HEADER) { _log($"FileTransfer: chunk massa curt d.Length={d.Length}"); return; }
            uint transferId = U32(d, 4);
            byte fileIndex = d[8];
            ulong offset = U64(d, 9);
            uint chunkLen = U32(d, 17);
            int avail = d.Length - CHUNK_HEADER;
            // The length written is limited to the bytes actually present after the 21-byte
            // header. A declared chunkLen larger than the frame is cut down instead of rejected.
            int writeLen = (int)Math.Min(chunkLen, (uint)avail);
            if (writeLen <= 0) { _log($"FileTransfer: chunkLen=0 d.Length={d.Length}"); return; }

            if (!_incoming.TryGetValue(transferId, out var transfer))
            {
                _log($"FileTransfer: chunk per transferId desconegut={transferId}");
                return;
            }

            IncomingFile? file = fileIndex < transfer.Files.Count ? transfer.Files[fileIndex] : null;
            if (file?.Stream == null) return;

            // Verificar offset seqüencial (TCP ja ordena)
            if ((long)offset != file.BytesReceived)
            {
                _log($"FileTransfer {transferId}[{fileIndex}] offset mismatch: expected {file.BytesReceived}, got {offset}");
                _ = Task.Run(() => SendCancelAsync(transferId, 3, CancellationToken.None));
                _incoming.TryRemove(transferId, out _);
                CleanupTransfer(transfer);
                return;
            }

            try
            {
                file.Stream.Write(d, CHUNK_HEADER, writeLen);
                file.BytesReceived += writeLen;
                file.ChunkCount++;

                // ACK cada N chunks
                if (file.ChunkCount % ACK_INTERVAL == 0)
                {
                    // The byte count is captured here so the background send reports the value as
                    // of this chunk, even if later chunks raise BytesReceived first.
                    ulong ackedBytes = (ulong)file.BytesReceived;
                    _ = Task.Run(() => SendAckAsync(transferId, fileIndex, ackedBytes, CancellationToken.None));
                }
            }
            catch (Exception e)
            {
                _log($"FileTransfer {transferId}[{fileIndex}] write error: {e.Message}");
                _ = Task.Run(() => SendCancelAsync(transferId, 2, CancellationToken.None));
                _incoming.TryRemove(transferId, out _);
                CleanupTransfer(transfer);
            }
        }

        // =====================================================================
        //  cmd 112  ACK
        // =====================================================================
        public void HandleAck(byte[] d)
        {
            if (d.Length < 17) return;
            uint transferId = U32(d, 4);
            byte fileIndex = d[8];
            ulong ackedBytes = U64(d, 9);

            if (!_outgoing.TryGetValue(transferId, out var t)) return;
            lock (t.Lock)
            {
                // Acked counts only move forward. A stale or duplicate ACK carrying a smaller byte
                // count is ignored, and so is a fileIndex that is out of range.
                if (fileIndex < t.AckedPerFile.Length && (long)ackedBytes > t.AckedPerFile[fileIndex])
                    t.AckedPerFile[fileIndex] = (long)ackedBytes;
                // The waiter is woken on every ACK for this transfer, even one that did not
                // advance the count. The sender then re-checks the window itself.
                t.AckWaiter?.TrySetResult(true);
                t.AckWaiter = null;
            }
        }

        // =====================================================================
        //  cmd 113  END
        // =====================================================================
        public void HandleEnd(byte[] d)
        {
            if (d.Length < 14) return;
            uint transferId = U32(d, 4);
            byte fileIndex = d[8];
            byte status = d[9];

            if (!_incoming.TryGetValue(transferId, out var transfer)) return;
            IncomingFile? file = fileIndex < transfer.Files.Count ? transfer.Files[fileIndex] : null;
            if (file == null) return;

            try { file.Stream?.Close(); } catch { }
            file.Stream = null;
            file.Done = true;
            // Status starts at 0xFF and is set here. Only 0 counts as success when building the
            // clipboard list.
            file.Status = status;

            if (status != 0)
            {
                // Esborrar el fitxer parcial si falla
                try { if (File.Exists(file.DestPath)) File.Delete(file.DestPath); } catch { }
            }

            // Quan tots els fitxers s'han acabat, aplicar al porta-retalls
            if (transfer.Files.All(f => f.Done))
            {
                _incoming.TryRemove(transferId, out _);
                var completedPaths = transfer.Files
                    .Where(f => f.Status == 0)
                    .Select(f => f.DestPath)
                    .ToList();
                if (completedPaths.Count > 0)
                {
                    _setClipboardFiles(completedPaths);
                    _log($"FileTransfer {transferId}: complet — {completedPaths.Count} fitxers al porta-retalls");
                }
                else
                {
                    // Netejar el directori si no hi ha res util
                    try
                    {
                        string destDir = Path.Combine(SafeBaseDir, transferId.ToString());
                        if (Directory.Exists(destDir)) Directory.Delete(destDir, recursive: true);
                    }
                    catch { }
                }
            }
        }

        // =====================================================================
        //  cmd 114  CANCEL
        // =====================================================================
        public void HandleCancel(byte[] d)
        {
            if (d.Length < 9) return;
            uint transferId = U32(d, 4);
            // A cancel first tries incoming transfers. Outgoing ones are only signalled here, and
            // RunOutgoingAsync removes them itself.
            if (_incoming.TryRemove(transferId, out var incoming))
            {
                CleanupTransfer(incoming);
                _log($"FileTransfer {transferId}: cancel·lat per portal (incoming)");
            }
            else if (_outgoing.TryGetValue(transferId, out var outgoing))
            {
                try { outgoing.Cts.Cancel(); } catch { }
                _log($"FileTransfer {transferId}: cancel·lat per portal (outgoing)");
            }
        }

        public void CancelAllAndCleanup()
        {
            // Snapshots are taken with ToArray so entries can be removed while iterating.
            foreach (var kv in _incoming.ToArray())
            {
                _incoming.TryRemove(kv.Key, out _);
                CleanupTransfer(kv.Value);
            }
            foreach (var kv in _outgoing.ToArray())
            {
                _outgoing.TryRemove(kv.Key, out _);
                try { kv.Value.Cts.Cancel(); } catch { }
            }
        }

        // =====================================================================
        //  cmd 115  CLIPBOARD_CHANGED — notificar el portal que el clipboard local ha canviat
        // =====================================================================
        public async Task NotifyClipboardChangedAsync(IReadOnlyList<string> paths, CancellationToken ct)
        {
            var entries = new List<(string name, long size)>();
            foreach (var p in paths)
            {
                try
                {
                    var fi = new FileInfo(p);
                    if (!fi.Exists) continue;
                    entries.Add((fi.Name, fi.Length));
                }
                catch { }
            }
            if (entries.Count == 0) return;

            // The payload starts at 2 for the count and reserved bytes. Each entry then adds a
            // 2-byte name length, the UTF-8 name, and an 8-byte size. For example, a single file
            // named "a.txt" gives 2 + 2 + 5 + 8 = 17, so totalLen is 21. Only the first entries
            // that fit the one-byte count and the 16-bit length are listed.
            int payload = 2, count = 0;
            var nameBytesAll = entries.Select(e => Encoding.UTF8.GetBytes(e.name)).ToList();
            for (; count < Math.Min(entries.Count, 255) && 4 + payload + 2 + nameBytesAll[count].Length + 8 <= 0xFFFF; count++)
                payload += 2 + nameBytesAll[count].Length + 8;
            int totalLen = 4 + payload;
            var packet = new byte[totalLen];
            packet[0] = 0; packet[1] = 0x73; // 0x0073 = 115
            packet[2] = (byte)((totalLen >> 8) & 0xFF);
            packet[3] = (byte)(totalLen & 0xFF);
            packet[4] = (byte)count;
            packet[5] = 0; // reserved
            int pos = 6;
            for (int i = 0; i < count; i++)
            {
                var nbytes = nameBytesAll[i];
                int nl = nbytes.Length;
                packet[pos] = (byte)((nl >> 8) & 0xFF);
                packet[pos + 1] = (byte)(nl & 0xFF);
                pos += 2;
                System.Buffer.BlockCopy(nbytes, 0, packet, pos, nl);
                pos += nl;
                W64(packet, pos, (ulong)entries[i].size);
                pos += 8;
            }
            try { await _send(packet, ct); } catch { }
            _log($"FileTransfer: cmd 115 enviat — {count} fitxers al clipboard remot");
        }

        // =====================================================================
        //  cmd 107 (direction=2) — Remot demana descarregar fitxers
        // =====================================================================
        private void HandleOutgoingInit(byte[] d, uint transferId, byte fileCount)
        {
            // Parsejar noms demanats
            var requestedNames = new List<string>(fileCount);
            int off = 10;
            for (int i = 0; i < fileCount; i++)
            {
                if (off + 2 > d.Length) break;
                ushort nameLen = (ushort)((d[off] << 8) | d[off + 1]); off += 2;
                if (off + nameLen > d.Length) break;
                string name = System.Text.Encoding.UTF8.GetString(d, off, nameLen); off += nameLen;
                requestedNames.Add(name);
            }
            if (requestedNames.Count == 0)
            {
                _ = Task.Run(() => SendCancelAsync(transferId, 3, CancellationToken.None));
                return;
            }

            // Resoldre paths locals des del porta-retalls
            var clipPaths = _getClipboardPaths();
            var resolvedPaths = new List<string>();
            // Requested names are matched to clipboard paths by file name only, ignoring case. The
            // first match wins, so two clipboard files with the same name resolve to the first
            // one. A single name that cannot be found cancels the whole request.
            foreach (var reqName in requestedNames)
            {
                string? resolvedPath = null;
                foreach (var p in clipPaths)
                {
                    try
                    {
                        if (Path.GetFileName(p).Equals(reqName, StringComparison.OrdinalIgnoreCase))
                        {
                            resolvedPath = p;
                            break;
                        }
                    }
                    catch { }
                }
                if (resolvedPath == null)
                {
                    _log($"FileTransfer outgoing {transferId}: nom no trobat al clipboard: {reqName}");
                    _ = Task.Run(() => SendCancelAsync(transferId, 3, CancellationToken.None));
                    return;
                }
                resolvedPaths.Add(resolvedPath);
            }

            var transfer = new OutgoingTransfer
            {
                TransferId = transferId,
                Paths = resolvedPaths,
                AckedPerFile = new long[resolvedPaths.Count],
            };
            // The transfer is registered before the send loop starts, so ACKs and CANCELs can
            // reach it straight away. RunOutgoingAsync removes it when the loop finishes.
            _outgoing[transferId] = transfer;
            _log($"FileTransfer outgoing {transferId}: enviant {resolvedPaths.Count} fitxers");
            _ = Task.Run(() => RunOutgoingAsync(transfer));
        }

        private async Task RunOutgoingAsync(OutgoingTransfer t)
        {
            try
            {
                // Files are sent one after another. A nonzero status ends the loop after that
                // file's END has been sent.
                for (byte i = 0; i < t.Paths.Count; i++)
                {
                    t.Cts.Token.ThrowIfCancellationRequested();
                    byte status = await SendOneFileAsync(t, i, t.Cts.Token);
                    await SendEndAsync(t.TransferId, i, status, t.Cts.Token);
                    if (status != 0) break;
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation, END is sent with fileIndex 0 and status 1, whichever file was
                // in progress. CancellationToken.None is used because the transfer's own token has
                // already been cancelled.
                try { await SendEndAsync(t.TransferId, 0, 1, CancellationToken.None); } catch { }
            }
            catch (Exception e)
            {
                _log($"FileTransfer outgoing {t.TransferId}: error general {e.Message}");
                try { await SendEndAsync(t.TransferId, 0, 2, CancellationToken.None); } catch { }
            }
            finally
            {
                _outgoing.TryRemove(t.TransferId, out _);
            }
        }

        private async Task<byte> SendOneFileAsync(OutgoingTransfer t, byte fileIndex, CancellationToken ct)
        {
            string path = t.Paths[fileIndex];
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, OUTGOING_CHUNK_SIZE, useAsync: true);
                byte[] buf = new byte[OUTGOING_CHUNK_SIZE];
                long offset = 0;

                while (true)
                {
                    ct.ThrowIfCancellationRequested();

                    // Espera flow control: si hi ha massa bytes sense ACK, esperar
                    while (true)
                    {
                        long acked;
                        lock (t.Lock) acked = t.AckedPerFile[fileIndex];
                        // Flow control limits unacknowledged bytes to 4 MB within the file being
                        // sent: the receiver acks every eighth chunk, so the tail of a finished
                        // file is never acked. With 256 KB chunks, at most 16 chunks are in
                        // flight before the sender waits.
                        if (offset - acked < MAX_INFLIGHT) break;

                        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        // Only one waiter is kept. HandleAck completes it and clears it under the
                        // same lock, so each waiter is released at most once.
                        lock (t.Lock) t.AckWaiter = tcs;
                        // This waits for the next ACK or for 5 seconds, whichever comes first. The
                        // timeout lets the loop re-check the window even if an ACK arrives between
                        // the check and setting AckWaiter. If ct fires, Task.Delay faults, but
                        // WhenAny does not throw, so the next line turns that into
                        // OperationCanceledException.
                        await Task.WhenAny(tcs.Task, Task.Delay(5000, ct));
                        if (ct.IsCancellationRequested) throw new OperationCanceledException();
                    }

                    int read = await fs.ReadAsync(buf.AsMemory(0, OUTGOING_CHUNK_SIZE), ct);
                    if (read == 0) break;

                    var payload = new byte[CHUNK_HEADER + read];
                    payload[0] = 0; payload[1] = 0x6F; // 0x006F = 111
                    payload[2] = 0; payload[3] = (byte)CHUNK_HEADER;
                    W32(payload, 4, t.TransferId);
                    payload[8] = fileIndex;
                    W64(payload, 9, (ulong)offset);
                    W32(payload, 17, (uint)read);
                    Buffer.BlockCopy(buf, 0, payload, CHUNK_HEADER, read);

                    // Only chunk frames are wrapped in cmd 27. END, ACK, CANCEL and cmd 115 frames
                    // are sent unwrapped.
                    await _send(WrapCmd27(payload), ct);

                    offset += read;
                }
                return 0; // ok
            }
            catch (OperationCanceledException)
            {
                return 1;
            }
            catch (Exception e)
            {
                _log($"FileTransfer outgoing {t.TransferId}[{fileIndex}] read error: {e.Message}");
                return 2;
            }
        }

        private async Task SendEndAsync(uint transferId, byte fileIndex, byte status, CancellationToken ct)
        {
            var pkt = new byte[14];
            pkt[0] = 0; pkt[1] = 0x71; // 0x0071 = 113
            pkt[2] = 0; pkt[3] = 14;
            W32(pkt, 4, transferId);
            pkt[8] = fileIndex; pkt[9] = status;
            try { await _send(pkt, ct); } catch { }
        }

        /// <summary>Empaqueta una trama inner en un cmd 0x001B (27) per enviar al remot.</summary>
        private static byte[] WrapCmd27(byte[] inner)
        {
            // The wrapper has an 8-byte header: cmd 27, a header length of 8, then the inner
            // length as a big-endian u32. For a 256 KB chunk the inner length is 21 + 262144 =
            // 262165.
            var wrapped = new byte[8 + inner.Length];
            wrapped[0] = 0; wrapped[1] = 27;
            wrapped[2] = 0; wrapped[3] = 8;
            W32(wrapped, 4, (uint)inner.Length);
            Buffer.BlockCopy(inner, 0, wrapped, 8, inner.Length);
            return wrapped;
        }

        // =====================================================================
        //  IDisposable
        // =====================================================================
        public void Dispose() => CancelAllAndCleanup();

        // =====================================================================
        //  Privats
        // =====================================================================

        private sealed class IncomingTransfer
        {
            public uint TransferId;
            public List<IncomingFile> Files = new List<IncomingFile>();
        }

        private sealed class IncomingFile
        {
            public byte Index;
            public string DestPath = "";
            public long ExpectedSize;
            public long BytesReceived;
            public int ChunkCount;
            public FileStream? Stream;
            public bool Done;
            public byte Status = 0xFF;
        }

        private sealed class OutgoingTransfer
        {
            public uint TransferId;
            public List<string> Paths = new List<string>();
            public CancellationTokenSource Cts = new CancellationTokenSource();
            public long[] AckedPerFile = Array.Empty<long>();
            public readonly object Lock = new object();
            public TaskCompletionSource<bool>? AckWaiter;
        }

        private static void CleanupTransfer(IncomingTransfer transfer)
        {
            foreach (var f in transfer.Files)
            {
                try { f.Stream?.Close(); f.Stream = null; } catch { }
            }
            try
            {
                string destDir = Path.Combine(SafeBaseDir, transfer.TransferId.ToString());
                if (Directory.Exists(destDir)) Directory.Delete(destDir, recursive: true);
            }
            catch { }
        }

        private async Task SendAckAsync(uint transferId, byte fileIndex, ulong bytesReceived, CancellationToken ct)
        {
            var pkt = new byte[17];
            pkt[0] = 0; pkt[1] = 0x70; // 0x0070 = 112
            pkt[2] = 0; pkt[3] = 17;
            W32(pkt, 4, transferId);
            pkt[8] = fileIndex;
            W64(pkt, 9, bytesReceived);
            try { await _send(pkt, ct); } catch { }
        }

        private async Task SendCancelAsync(uint transferId, byte reason, CancellationToken ct)
        {
            var pkt = new byte[9];
            pkt[0] = 0; pkt[1] = 0x72; // 0x0072 = 114
            pkt[2] = 0; pkt[3] = 9;
            W32(pkt, 4, transferId);
            pkt[8] = reason;
            try { await _send(pkt, ct); } catch { }
        }

        private static string SanitizeName(string name, byte idx)
        {
            string bare = Path.GetFileName(name);
            // Empty names, ".", and ".." are replaced by an index-based name, so every file still
            // gets a distinct path.
            if (string.IsNullOrEmpty(bare) || bare == "." || bare == "..")
                bare = $"file_{idx}.bin";
            // Reemplaçar caràcters invàlids pel camí de Windows
            foreach (char c in Path.GetInvalidFileNameChars())
                bare = bare.Replace(c, '_');
            // Limitar la longitud per evitar errors MAX_PATH
            if (bare.Length > 200) bare = bare.Substring(0, 200);
            return bare;
        }

        // ---- Helpers de lectura/escriptura BE --------------------------------
        private static uint U32(byte[] d, int i) =>
            ((uint)d[i] << 24) | ((uint)d[i + 1] << 16) | ((uint)d[i + 2] << 8) | d[i + 3];
        private static ulong U64(byte[] d, int i) =>
            ((ulong)d[i] << 56) | ((ulong)d[i + 1] << 48) | ((ulong)d[i + 2] << 40) | ((ulong)d[i + 3] << 32) |
            ((ulong)d[i + 4] << 24) | ((ulong)d[i + 5] << 16) | ((ulong)d[i + 6] << 8) | d[i + 7];
        private static void W32(byte[] d, int i, uint v)
        {
            d[i] = (byte)(v >> 24); d[i + 1] = (byte)(v >> 16); d[i + 2] = (byte)(v >> 8); d[i + 3] = (byte)v;
        }
        private static void W64(byte[] d, int i, ulong v)
        {
            d[i] = (byte)(v >> 56); d[i + 1] = (byte)(v >> 48); d[i + 2] = (byte)(v >> 40); d[i + 3] = (byte)(v >> 32);
            d[i + 4] = (byte)(v >> 24); d[i + 5] = (byte)(v >> 16); d[i + 6] = (byte)(v >> 8); d[i + 7] = (byte)v;
        }
    }
}
