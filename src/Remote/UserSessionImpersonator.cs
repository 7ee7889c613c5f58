using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SyteVex.Remote;

/// <summary>
/// Lancement depuis le service (SYSTEM) d'un processus dans une session Windows d'utilisateur,
/// avec le jeton de cet utilisateur et sur son bureau (winsta0\default).
/// </summary>
public static class UserSessionImpersonator
{
    private const uint AucuneSession = 0xFFFFFFFF;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NO_WINDOW = 0x08000000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public uint dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint existing, uint access, nint attributes,
        int impersonationLevel, int tokenType, out nint newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(nint token, string? applicationName, StringBuilder commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, uint creationFlags,
        nint environment, string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>Session Windows branchée sur la console physique ; null s'il n'y en a pas (ou hors Windows).</summary>
    public static uint? GetActiveConsoleSessionId()
    {
        try
        {
            var sid = WTSGetActiveConsoleSessionId();
            return sid == AucuneSession ? null : sid;
        }
        catch { return null; }
    }

    /// <summary>
    /// Lance <paramref name="exe"/> dans la session <paramref name="session"/> sous le jeton de son
    /// utilisateur, avec l'environnement de celui-ci. Rend le PID du processus, null en cas d'échec
    /// (personne n'est connecté à la session, droits insuffisants, hors Windows).
    /// </summary>
    public static int? CreateProcessInUserSession(uint session, string exe, string arguments, ILogger log)
    {
        nint jetonSession = 0, jeton = 0, environnement = 0;
        try
        {
            if (!WTSQueryUserToken(session, out jetonSession))
                return Echec(log, "WTSQueryUserToken", session);
            if (!DuplicateTokenEx(jetonSession, MAXIMUM_ALLOWED, 0, SecurityImpersonation, TokenPrimary, out jeton))
                return Echec(log, "DuplicateTokenEx", session);
            if (!CreateEnvironmentBlock(out environnement, jeton, false))
                return Echec(log, "CreateEnvironmentBlock", session);

            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            var ligne = new StringBuilder($"\"{exe}\" {arguments}");
            if (!CreateProcessAsUser(jeton, exe, ligne, 0, 0, false, CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW,
                    environnement, Path.GetDirectoryName(exe), ref si, out var pi))
                return Echec(log, "CreateProcessAsUser", session);

            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            return (int)pi.dwProcessId;
        }
        catch (Exception ex)
        {
            log.LogDebug(ex, "[seance] Lancement dans la session {Sid} impossible", session);
            return null;
        }
        finally
        {
            if (environnement != 0) DestroyEnvironmentBlock(environnement);
            if (jeton != 0) CloseHandle(jeton);
            if (jetonSession != 0) CloseHandle(jetonSession);
        }
    }

    private static int? Echec(ILogger log, string api, uint session)
    {
        log.LogWarning("[seance] {Api} en échec pour la session {Sid} (erreur Windows {Err})",
            api, session, Marshal.GetLastWin32Error());
        return null;
    }
}
