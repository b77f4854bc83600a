/*
 * Holds a version string and build date as compile-time constants.
 */
namespace ValneRix.Agent;

internal static class AgentVersion
{
    public const string Version = "3.1.11";
    public const string BuildDate = "2026-05-16";
}
