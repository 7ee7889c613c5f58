using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SyteVex;

/// <summary>
/// Localise l'exécutable de l'agent tray installé.
/// </summary>
[SupportedOSPlatform("windows")]
public static class TrayLocator
{
    /// <summary>
    /// Chemin exécutable de l'agent tray, lu depuis l'entrée Run HKLM (posée par l'installeur) :
    /// PelnetraTray puis DalbeRenTray ; null si absent ou introuvable sur le disque.
    /// </summary>
    public static string? ResoudreExe()
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
        if (k is null) return null;
        // The new entry name wins over the legacy one. A non-string value (as string) is treated
        // as absent.
        var brut = (k.GetValue("PelnetraTray") ?? k.GetValue("DalbeRenTray")) as string;
        if (string.IsNullOrWhiteSpace(brut)) return null;
        // Only surrounding quotes are stripped. A value that carries arguments after the path
        // fails File.Exists and yields null.
        var chemin = brut.Trim().Trim('"');
        return File.Exists(chemin) ? chemin : null;
    }
}
