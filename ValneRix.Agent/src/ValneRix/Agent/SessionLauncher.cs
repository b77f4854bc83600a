using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace ValneRix.Agent;

/// <summary>
/// Llança ValneRixTray.exe (al costat de l'agent) a la sessió de consola de l'usuari, des del
/// servei: token de l'usuari de la consola i CreateProcessAsUser a winsta0\default. Amb la
/// consola bloquejada, el streamer corre a winsta0\Winlogon amb el token del servei.
/// </summary>
internal static class SessionLauncher
{
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const uint TOKEN_ALL_ACCESS = 0x000F01FF;
    private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400, CREATE_NO_WINDOW = 0x08000000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr h);
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr newToken);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int infoClass, ref uint info, int length);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(IntPtr token, string? application, string commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment,
        string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInfo);

    private static string TrayExe => Path.Combine(AppContext.BaseDirectory, "ValneRixTray.exe");

    /// <summary>La consola està bloquejada mentre corre la pantalla d'inici de sessió (LogonUI).</summary>
    public static bool IsConsoleLocked()
    {
        var procs = Process.GetProcessesByName("LogonUI");
        foreach (var p in procs) p.Dispose();
        return procs.Length > 0;
    }

    /// <summary>Llança la tray a la sessió de l'usuari de la consola.</summary>
    public static int SpawnTray(ILogger log)
    {
        var token = UserToken();
        try { return Launch(token, $"\"{TrayExe}\"", @"winsta0\default", log); }
        finally { CloseHandle(token); }
    }

    /// <summary>Llança la tray en mode stream amb l'adreça del túnel; retorna el pid.</summary>
    public static int SpawnTrayStream(string url, ILogger log, bool consoleLocked)
    {
        var token = consoleLocked ? ServiceTokenForConsole() : UserToken();
        try
        {
            return Launch(token, $"\"{TrayExe}\" \"{url}\"",
                consoleLocked ? @"winsta0\Winlogon" : @"winsta0\default", log);
        }
        finally { CloseHandle(token); }
    }

    private static IntPtr UserToken()
    {
        uint session = WTSGetActiveConsoleSessionId();
        if (!WTSQueryUserToken(session, out var userToken))
            throw new InvalidOperationException($"WTSQueryUserToken({session}) error {Marshal.GetLastWin32Error()}");
        try
        {
            if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var primary))
                throw new InvalidOperationException($"DuplicateTokenEx error {Marshal.GetLastWin32Error()}");
            return primary;
        }
        finally { CloseHandle(userToken); }
    }

    private static IntPtr ServiceTokenForConsole()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ALL_ACCESS, out var own))
            throw new InvalidOperationException($"OpenProcessToken error {Marshal.GetLastWin32Error()}");
        try
        {
            if (!DuplicateTokenEx(own, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var primary))
                throw new InvalidOperationException($"DuplicateTokenEx error {Marshal.GetLastWin32Error()}");
            uint session = WTSGetActiveConsoleSessionId();
            if (!SetTokenInformation(primary, TokenSessionId, ref session, sizeof(uint)))
            {
                CloseHandle(primary);
                throw new InvalidOperationException($"SetTokenInformation error {Marshal.GetLastWin32Error()}");
            }
            return primary;
        }
        finally { CloseHandle(own); }
    }

    private static int Launch(IntPtr token, string commandLine, string desktop, ILogger log)
    {
        var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = desktop };
        if (!CreateProcessAsUserW(token, null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, IntPtr.Zero, Path.GetDirectoryName(TrayExe), ref si, out var pi))
            throw new InvalidOperationException($"CreateProcessAsUser error {Marshal.GetLastWin32Error()}");
        CloseHandle(pi.hThread);
        CloseHandle(pi.hProcess);
        log.LogInformation("Tray llançada ({Desktop}) pid={Pid}: {Cmd}", desktop, pi.dwProcessId, commandLine);
        return pi.dwProcessId;
    }
}
