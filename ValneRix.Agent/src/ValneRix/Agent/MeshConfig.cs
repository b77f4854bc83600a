using System.IO;

namespace ValneRix.Agent;

/// <summary>
/// Paràmetres de connexió del servidor MeshCentral, incrustats a l'executable com a
/// meshagent.msh (línies clau=valor: MeshServer, MeshID, ServerID).
/// </summary>
public sealed class MeshConfig
{
    public string MeshServer { get; init; } = "";
    public string MeshID     { get; init; } = "";
    public string ServerID   { get; init; } = "";

    public static MeshConfig LoadEmbedded()
    {
        using var stream = typeof(MeshConfig).Assembly.GetManifestResourceStream("meshagent.msh")
            ?? throw new InvalidOperationException("meshagent.msh no està incrustat");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    internal static MeshConfig Parse(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in text.Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
        return new MeshConfig
        {
            MeshServer = values.GetValueOrDefault("MeshServer", ""),
            MeshID     = values.GetValueOrDefault("MeshID", ""),
            ServerID   = values.GetValueOrDefault("ServerID", ""),
        };
    }
}
