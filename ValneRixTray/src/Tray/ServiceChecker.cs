using System.Runtime.InteropServices;

namespace ValneRix.Tray;

/// <summary>Estat d'un servei segons el gestor de serveis (advapi32); false davant qualsevol error.</summary>
internal static class ServiceChecker
{
    /// <summary>
    /// These are the least access rights the status query needs. SERVICE_RUNNING is the state code
    /// compared with dwCurrentState.
    /// </summary>
    private const uint SC_MANAGER_CONNECT = 0x0001, SERVICE_QUERY_STATUS = 0x0004, SERVICE_RUNNING = 4;

    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
        public uint dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
            dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenServiceW(IntPtr scManager, string serviceName, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, out SERVICE_STATUS status);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Gives false for a missing service, refused access or any thrown error, and never throws.
    /// Start-pending and stop-pending states also give false.
    /// </summary>
    public static bool IsRunning(string name)
    {
        try
        {
            var scm = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
            if (scm == IntPtr.Zero) return false;
            try
            {
                // The nested finally blocks close the service handle before the manager handle, on
                // early returns as well.
                var svc = OpenServiceW(scm, name, SERVICE_QUERY_STATUS);
                if (svc == IntPtr.Zero) return false;
                try { return QueryServiceStatus(svc, out var st) && st.dwCurrentState == SERVICE_RUNNING; }
                finally { CloseServiceHandle(svc); }
            }
            finally { CloseServiceHandle(scm); }
        }
        catch { return false; }
    }
}
