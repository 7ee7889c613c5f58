using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SyteVex;

/// <summary>
/// Windows PowerShell du poste, toujours pris sous le dossier système
/// (System32\WindowsPowerShell\v1.0\powershell.exe) : jamais résolu par le PATH.
/// </summary>
public static class PowerShellWindows
{
    /// <summary>Délai laissé à la sonde pour démarrer PowerShell et en sortir.</summary>
    private const int SondeSec = 30;

    private static string Chemin => Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// Vérifie que Windows PowerShell démarre et exécute une commande. Null s'il est utilisable,
    /// sinon la raison en clair.
    /// </summary>
    public static async Task<string?> SonderAsync(ILogger log, CancellationToken ct)
    {
        var chemin = Chemin;
        if (!File.Exists(chemin)) return $"Windows PowerShell introuvable ({chemin})";

        var psi = new ProcessStartInfo
        {
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"exit 0\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Environment.SystemDirectory,
        };
        Preparer(psi, log);
        try
        {
            using var p = Process.Start(psi);
            if (p is null) return "Windows PowerShell n'a pas démarré";
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(ct);
            delai.CancelAfter(TimeSpan.FromSeconds(SondeSec));
            try { await p.WaitForExitAsync(delai.Token); }
            catch (OperationCanceledException)
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                ct.ThrowIfCancellationRequested();
                return $"Windows PowerShell ne répond pas en {SondeSec} s";
            }
            if (p.ExitCode != 0) return $"Windows PowerShell a échoué à la sonde (code de sortie {p.ExitCode})";
            log.LogDebug("PowerShell utilisable : {Chemin}", chemin);
            return null;
        }
        catch (Win32Exception ex) { return ExpliquerEchec(ex); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return $"Windows PowerShell non démarrable : {ex.Message}"; }
    }

    /// <summary>Fait lancer Windows PowerShell du dossier système par ce ProcessStartInfo.</summary>
    public static void Preparer(ProcessStartInfo psi, ILogger log)
    {
        psi.FileName = Chemin;
        log.LogDebug("PowerShell lancé depuis {Chemin}", psi.FileName);
    }

    /// <summary>Raison en clair d'un lancement de PowerShell refusé par Windows.</summary>
    public static string ExpliquerEchec(Win32Exception ex) => ex.NativeErrorCode switch
    {
        2 or 3 => $"Windows PowerShell introuvable ({Chemin})",
        5 => "accès refusé au lancement de Windows PowerShell (antivirus ou droits du fichier)",
        1260 => "Windows PowerShell bloqué par une stratégie de groupe (AppLocker ou restriction logicielle)",
        193 or 216 => "powershell.exe n'est pas un exécutable valide (fichier endommagé)",
        _ => $"Windows PowerShell non démarrable (erreur Windows {ex.NativeErrorCode} : {ex.Message})",
    };
}
