using System.IO;
using System.Text;
using Xunit;

namespace ValneRix.Tray.Tests;

/// <summary>The stream session's dispatch and FileTransferManager's error paths.</summary>
public class StreamRuleTests
{
    private static readonly string Transfers =
        Path.Combine(Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public", "SIT_Transfer");

    /// <summary>
    /// Writes the low `bytes` bytes of v, most significant first. For example, Be(0x0102, 2) gives
    /// {1, 2}, and higher bits are dropped.
    /// </summary>
    private static byte[] Be(ulong v, int bytes) => Enumerable.Range(0, bytes).Select(i => (byte)(v >> (8 * (bytes - 1 - i)))).ToArray();
    private static byte[] Frame(int cmd, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray();
        // The 2-byte length counts the 4 header bytes plus the body. A frame with a 4-byte body
        // therefore carries length 8.
        return Be((ulong)cmd, 2).Concat(Be((ulong)(4 + body.Length), 2)).Concat(body).ToArray();
    }
    private static byte[] Name(string name) { var b = Encoding.UTF8.GetBytes(name); return Be((ulong)b.Length, 2).Concat(b).ToArray(); }
    /// <summary>
    /// In these tests the byte before the names is 1 for uploads and 2 for downloads.
    /// </summary>
    private static byte[] Upload(uint tid, string name, long size) => Frame(107, Be(tid, 4), new byte[] { 1, 1 }, Name(name), Be((ulong)size, 8));
    /// <summary>
    /// The length field is fixed at 21 = 4 header + 4 tid + 1 + 8 offset + 4 data length. The data
    /// that follows is not counted.
    /// </summary>
    private static byte[] Chunk(uint tid, long offset, byte[] data) =>
        Be(111, 2).Concat(Be(21, 2)).Concat(Be(tid, 4)).Append((byte)0).Concat(Be((ulong)offset, 8)).Concat(Be((ulong)data.Length, 4)).Concat(data).ToArray();
    /// <summary>
    /// The length 8 covers the header and the 4-byte inner length. The inner frame follows outside
    /// that count.
    /// </summary>
    private static byte[] Wrap27(byte[] inner) => Be(27, 2).Concat(Be(8, 2)).Concat(Be((ulong)inner.Length, 4)).Concat(inner).ToArray();

    private static (FileTransferManager ftm, List<byte[]> sent) Manager(params string[] published)
    {
        var sent = new List<byte[]>();
        // The send callback may run off the test thread, so every access to `sent` takes its lock.
        var ftm = new FileTransferManager((f, _) => { lock (sent) sent.Add(f); return Task.CompletedTask; },
            _ => { }, () => published, _ => { });
        return (ftm, sent);
    }

    /// <summary>
    /// Matches on byte 1, the low byte of the big-endian command, which identifies a command only
    /// below 256.
    /// </summary>
    private static byte[] WaitFor(List<byte[]> sent, int cmd) =>
        TrayUi.Eventually(() => { lock (sent) return sent.Any(f => f[1] == cmd); }, 5)
            ? sent.First(f => f[1] == cmd) : throw new Xunit.Sdk.XunitException($"no cmd {cmd} sent");

    [Fact]
    public void Stream_dispatches_bare_and_cmd_27_frames_and_ignores_unknown_and_short_ones()
    {
        // No frame here reaches the clipboard, so the session needs no window (under Mono a
        // window made on this thread would take the tray's message loop from TrayUi).
        if (Directory.Exists(Path.Combine(Transfers, "9001"))) Directory.Delete(Path.Combine(Transfers, "9001"), true);
        using var session = new StreamSession(null!);
        // A frame shorter than the header must be ignored without throwing.
        session.Despatxar(new byte[] { 0 });
        session.Despatxar(Frame(999, Be(9001, 4)));
        // An unknown command must not start a transfer for the id it carries.
        Assert.False(Directory.Exists(Path.Combine(Transfers, "9001")));

        session.Despatxar(Wrap27(Upload(9001, "x.bin", 3)));
        // An upload wrapped in command 27 is handled like a bare one and creates a directory named
        // after the transfer id.
        Assert.True(Directory.Exists(Path.Combine(Transfers, "9001")));
        session.Despatxar(Wrap27(Chunk(9001, 0, new byte[] { 1 })));
        session.Despatxar(Chunk(9001, 2, new byte[] { 3 }));   // wrong offset: the transfer is dropped
        Assert.False(Directory.Exists(Path.Combine(Transfers, "9001")));
        session.Despatxar(Chunk(9001, 1, new byte[] { 2 }));   // nothing left to write to
    }

    [Fact]
    public void Chunk_at_a_wrong_offset_cancels_with_reason_3_and_removes_the_transfer()
    {
        var (ftm, sent) = Manager();
        using var _ = ftm;
        ftm.HandleInit(Upload(9002, "y.bin", 10));
        ftm.HandleChunk(Chunk(9002, 0, new byte[4]));
        // Four bytes have been written, so the next offset must be 4, not 7.
        ftm.HandleChunk(Chunk(9002, 7, new byte[3]));
        var cancel = WaitFor(sent, 114);
        // The cancel frame carries the transfer id at bytes 4 to 7 and the reason at byte 8.
        Assert.Equal(Be(9002, 4), cancel.Skip(4).Take(4).ToArray());
        Assert.Equal(3, cancel[8]);
        Assert.False(Directory.Exists(Path.Combine(Transfers, "9002")));
    }

    [Fact]
    public void Download_of_many_files_ends_though_no_file_reaches_an_acked_eighth_chunk()
    {
        // Six files of three 256 KB chunks: 4.5 MB go out and the receiver acks none of them.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "valnerix-many")).FullName;
        var files = Enumerable.Range(0, 6).Select(i => Path.Combine(dir, $"f{i}.bin")).ToArray();
        foreach (var f in files) File.WriteAllBytes(f, new byte[3 * 256 * 1024]);
        var (ftm, sent) = Manager(files);
        using var _ = ftm;
        // Six names follow with no sizes, matching the count byte 6.
        ftm.HandleInit(Frame(107, Be(9004, 4), new byte[] { 2, 6 }, files.SelectMany(f => Name(Path.GetFileName(f))).ToArray()));
        // Each of the six files must end with its own 113 frame within 15 seconds, although no ack
        // is ever sent.
        Assert.True(TrayUi.Eventually(() => { lock (sent) return sent.Count(f => f[1] == 113) == 6; }, 15));
        Assert.All(sent.Where(f => f[1] == 113), f => Assert.Equal(0, f[9]));
    }

    [Fact]
    public void Download_of_a_name_not_on_the_published_list_is_cancelled_with_reason_3()
    {
        var file = Path.Combine(Path.GetTempPath(), "publicat.txt");
        File.WriteAllText(file, "hola");
        var (ftm, sent) = Manager(file);
        using var _ = ftm;
        ftm.HandleInit(Frame(107, Be(9003, 4), new byte[] { 2, 2 }, Name("publicat.txt"), Name("secret.txt")));
        Assert.Equal(3, WaitFor(sent, 114)[8]);
        // After the refusal no command 27 frame goes out, not even for the published file.
        Assert.DoesNotContain(sent, f => f[1] == 27);
    }
}
