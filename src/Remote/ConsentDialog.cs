using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace SyteVex.Remote;

/// <summary>
/// Demande le consent utilisateur via WTSSendMessage (MessageBox dans la session active).
/// MB_DEFBUTTON2 : Non est le bouton par défaut.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ConsentDialog
{
    public enum ConsentResult { Accepted, Declined, Timeout, NoUserSession, Error }

    private static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
    private const uint INVALID_SESSION_ID = 0xFFFFFFFF;

    // Style MessageBox Windows
    private const uint MB_YESNO         = 0x00000004;
    private const uint MB_ICONQUESTION  = 0x00000020;
    /// <summary>
    /// With No as the default button, pressing Enter refuses.
    /// </summary>
    private const uint MB_DEFBUTTON2    = 0x00000100; // No par défaut
    private const uint MB_TOPMOST       = 0x00040000;
    private const uint MB_SETFOREGROUND = 0x00010000;

    private const uint IDYES = 6;
    private const uint IDNO = 7;
    private const uint IDTIMEOUT = 32000;

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSSendMessage(
        IntPtr hServer,
        uint sessionId,
        string pTitle,
        uint titleLength,
        string pMessage,
        uint messageLength,
        uint style,
        uint timeoutSec,
        out uint pResponse,
        bool bWait);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// Affiche le dialog et attend la réponse de l'utilisateur, avec timeout.
    /// Si l'utilisateur ne répond pas dans `timeoutSec`, retourne Timeout (caller traite en refus).
    /// </summary>
    public static (ConsentResult result, int elapsedSec) Ask(string adminLabel, int timeoutSec, ILogger log, bool auteurClient = false)
    {
        // Only the physical console session is asked. 0xFFFFFFFF means no session is attached
        // there, so nothing is shown and the elapsed time is 0.
        uint sessionId = WTSGetActiveConsoleSessionId();
        if (sessionId == INVALID_SESSION_ID)
        {
            log.LogWarning("[remote] Pas de session console active — impossible de demander consent");
            return (ConsentResult.NoUserSession, 0);
        }

        // Message : on dit QUI demande, et si la demande vient de l'espace client.
        string message = auteurClient
            ? $"Une personne de votre organisation souhaite prendre le contrôle de votre poste à distance, depuis son espace client Pelnetra.\n\n" +
              $"Demande de : {adminLabel}\n\n" +
              "La séance est inscrite dans le journal des interventions à distance.\n\n" +
              $"Acceptez-vous cette session ?\n\n(En cas de doute, cliquez sur Non. Le dialog se ferme automatiquement\n" +
              $"après {timeoutSec}s = refus par défaut.)"
            : $"Un administrateur souhaite prendre le contrôle de votre poste à distance.\n\n" +
              $"Initiateur : {adminLabel}\n\n" +
              "Les actions du technicien pendant l'intervention (dont les opérations sur\n" +
              "les fichiers) sont journalisées dans un compte-rendu.\n\n" +
              $"Acceptez-vous cette session ?\n\n(En cas de doute, cliquez sur Non. Le dialog se ferme automatiquement\n" +
              $"après {timeoutSec}s = refus par défaut.)";

        // Topmost and foreground keep the box from opening hidden behind other windows.
        const uint flags = MB_YESNO | MB_ICONQUESTION | MB_DEFBUTTON2 | MB_TOPMOST | MB_SETFOREGROUND;

        // Temps écoulé mesuré pour être rendu avec le résultat.
        var t0 = DateTime.UtcNow;
        try
        {
            // Lengths are in bytes, two per UTF-16 char, so the 35-char title gives 70. bWait=true
            // blocks this thread until an answer or the timeout. A timeoutSec of 0 makes Windows
            // wait with no limit.
            bool ok = WTSSendMessage(
                WTS_CURRENT_SERVER_HANDLE, sessionId,
                "Pelnetra — Prise de main à distance", (uint)("Pelnetra — Prise de main à distance".Length * 2),
                message, (uint)(message.Length * 2),
                flags, (uint)timeoutSec,
                out uint response, true);

            var elapsed = DateTime.UtcNow - t0;
            // Seconds are truncated, not rounded, so 29.9 s reports 29.
            int elapsedSec = (int)elapsed.TotalSeconds;

            if (!ok)
            {
                // The error is read right after the call. SetLastError = true on the import is
                // what makes the code available.
                int err = Marshal.GetLastWin32Error();
                log.LogWarning("[remote] WTSSendMessage err {Err} — fail-secure decline", err);
                return (ConsentResult.Error, elapsedSec);
            }

            // IDTIMEOUT : Windows a fermé le dialog faute de réponse ; toute autre réponse inconnue vaut refus.
            return response switch
            {
                IDYES    => (ConsentResult.Accepted, elapsedSec),
                IDNO     => (ConsentResult.Declined, elapsedSec),
                IDTIMEOUT => (ConsentResult.Timeout, elapsedSec),
                _        => (ConsentResult.Declined, elapsedSec),
            };
        }
        catch (Exception ex)
        {
            log.LogError(ex, "[remote] ConsentDialog crash");
            // The elapsed time is still measured when the call throws, so the caller gets the time
            // spent.
            var elapsed = DateTime.UtcNow - t0;
            return (ConsentResult.Error, (int)elapsed.TotalSeconds);
        }
    }
}
