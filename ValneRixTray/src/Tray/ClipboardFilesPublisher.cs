using System.IO;

namespace ValneRix.Tray;

/// <summary>
/// Publica la llista de fitxers del porta-retalls (un camí per línia) a
/// %PUBLIC%\SIT_Transfer\clipboard-files.txt, perquè el mode stream la pugui llegir encara que
/// corri on no arriba el porta-retalls de l'usuari.
/// </summary>
internal sealed class ClipboardFilesPublisher : IDisposable
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private string? _ultima;

    internal static string ListPath => Path.Combine(FileTransferManager.SafeBaseDir, "clipboard-files.txt");

    public ClipboardFilesPublisher()
    {
        _timer.Tick += (_, _) => Publicar();
        _timer.Start();
    }

    private void Publicar()
    {
        try
        {
            var fitxers = Clipboard.ContainsFileDropList()
                ? string.Join("\n", Clipboard.GetFileDropList().Cast<string>())
                : "";
            if (fitxers == _ultima) return;
            Directory.CreateDirectory(Path.GetDirectoryName(ListPath)!);
            File.WriteAllText(ListPath, fitxers);
            _ultima = fitxers;
        }
        catch { }
    }

    /// <summary>La llista publicada, tal com la llegeix el mode stream.</summary>
    internal static IReadOnlyList<string> LlegirPublicats()
    {
        try
        {
            return File.Exists(ListPath)
                ? File.ReadAllLines(ListPath).Where(l => l.Length > 0).ToList()
                : new List<string>();
        }
        catch { return new List<string>(); }
    }

    public void Dispose() => _timer.Dispose();
}
