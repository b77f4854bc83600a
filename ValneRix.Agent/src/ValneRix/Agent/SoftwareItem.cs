namespace ValneRix.Agent;

/// <summary>Una aplicació de la llista de winget.</summary>
internal sealed record SoftwareItem(string Id, string Name, string Installed, string? Available, string Source);
