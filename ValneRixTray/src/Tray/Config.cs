using System.IO;
using System.Text.Json.Nodes;

namespace ValneRix.Tray;

/// <summary>
/// config.json de la carpeta de dades: NomClient i TrayPassword. Desar un nom nou conserva la
/// resta de claus del fitxer.
/// </summary>
public class Config
{
    internal static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Suport Remot Contoso");

    internal static string ConfigPath => Path.Combine(DataDir, "config.json");

    public string? NomClient { get; set; }
    public string? TrayPassword { get; set; }

    public static Config Load()
    {
        var root = LlegirArrel();
        return new Config
        {
            NomClient = Text(root["NomClient"]),
            TrayPassword = Text(root["TrayPassword"]),
        };
    }

    /// <summary>Desa NomClient a config.json sense tocar cap altra clau.</summary>
    public static void DesarNomClient(string nom)
    {
        var root = LlegirArrel();
        root["NomClient"] = nom;
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(ConfigPath, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    private static JsonObject LlegirArrel()
    {
        try
        {
            if (File.Exists(ConfigPath) && JsonNode.Parse(File.ReadAllText(ConfigPath)) is JsonObject o) return o;
        }
        catch { }
        return new JsonObject();
    }

    private static string? Text(JsonNode? node)
    {
        try { return node?.GetValue<string>(); } catch { return null; }
    }
}
