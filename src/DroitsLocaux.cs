using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace SyteVex;

/// <summary>
/// Droits locaux des emplacements de l'agent : la clé d'état et les dossiers
/// ProgramData\Pelnetra\&lt;nom&gt; ne sont tenus que par SYSTEM et les Administrateurs ;
/// la clé du tray reste lisible par le tray (session de l'utilisateur).
/// </summary>
public static class DroitsLocaux
{
    private static SecurityIdentifier Systeme => new(WellKnownSidType.LocalSystemSid, null);
    private static SecurityIdentifier Admins => new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static SecurityIdentifier Utilisateurs => new(WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>Restreint HKLM\SOFTWARE\Pelnetra\State à SYSTEM et aux Administrateurs (héritage coupé).</summary>
    [SupportedOSPlatform("windows")]
    public static void ProtegerCleEtat(State state, ILogger log)
    {
        try
        {
            using var k = Registry.LocalMachine.CreateSubKey(RegistryPaths.StateKey);
            k.SetAccessControl(SecuriteCle(lectureTray: false));
        }
        catch (Exception ex)
        {
            log.LogWarning("Droits de la clé d'état non durcis (device {DeviceId}) : {Msg}", state.DeviceId, ex.Message);
        }
    }

    /// <summary>
    /// Écrit le jeton tray de l'appareil dans HKLM\SOFTWARE\Pelnetra\Tray : SYSTEM et Administrateurs
    /// en contrôle total, lecture seule pour les utilisateurs (le tray). False si l'écriture échoue.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool PoserCleTray(string deviceId, string jeton, ILogger log)
    {
        try
        {
            using var k = Registry.LocalMachine.CreateSubKey(RegistryPaths.TrayKey);
            k.SetAccessControl(SecuriteCle(lectureTray: true));
            k.SetValue("device_id", deviceId);
            k.SetValue("tray_token", jeton);
            return true;
        }
        catch (Exception ex)
        {
            log.LogWarning("Jeton tray non persisté : {Msg}", ex.Message);
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static RegistrySecurity SecuriteCle(bool lectureTray)
    {
        var s = new RegistrySecurity();
        s.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        s.SetOwner(Admins);
        foreach (var sid in new[] { Systeme, Admins })
            s.AddAccessRule(new RegistryAccessRule(sid, RegistryRights.FullControl,
                InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        if (lectureTray)
            s.AddAccessRule(new RegistryAccessRule(Utilisateurs, RegistryRights.ReadKey,
                InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        return s;
    }

    /// <summary>
    /// Dossier ProgramData\Pelnetra\&lt;nom&gt; prêt à l'emploi, tenu par SYSTEM et les Administrateurs
    /// seuls. Un dossier préexistant aux droits non maîtrisés (ou point d'analyse) est écarté et
    /// remplacé par un dossier neuf ; copierSiBesoin y recopie ses fichiers. Null si le dossier
    /// ne peut pas être rendu sûr.
    /// </summary>
    public static string? DossierProtege(string nom, bool copierSiBesoin, ILogger log)
    {
        var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelnetra", nom);
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                Directory.CreateDirectory(dossier);
                return dossier;
            }
            var info = new DirectoryInfo(dossier);
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0 && EstProtege(info)) return dossier;

            string? ecarte = null;
            if (info.Exists)
            {
                ecarte = dossier + "." + Guid.NewGuid().ToString("N")[..8] + ".ancien";
                Directory.Move(dossier, ecarte);
                log.LogWarning("Dossier {Dossier} aux droits non maîtrisés : écarté ({Ecarte})", dossier, ecarte);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dossier)!);
            new DirectoryInfo(dossier).Create(SecuriteDossier());
            if (ecarte is not null)
            {
                var ancien = new DirectoryInfo(ecarte);
                if (copierSiBesoin && (ancien.Attributes & FileAttributes.ReparsePoint) == 0)
                    foreach (var f in ancien.EnumerateFiles())
                        if ((f.Attributes & FileAttributes.ReparsePoint) == 0)
                            f.CopyTo(Path.Combine(dossier, f.Name), overwrite: false);
                try { Directory.Delete(ecarte, recursive: (ancien.Attributes & FileAttributes.ReparsePoint) == 0); } catch { }
            }
            return dossier;
        }
        catch (Exception ex)
        {
            log.LogWarning("Dossier protégé {Dossier} indisponible : {Msg}", dossier, ex.Message);
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static DirectorySecurity SecuriteDossier()
    {
        var s = new DirectorySecurity();
        s.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        s.SetOwner(Admins);
        foreach (var sid in new[] { Systeme, Admins })
            s.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        return s;
    }

    // Protégé = héritage coupé, propriétaire SYSTEM ou Administrateurs, et aucune règle pour un autre compte.
    [SupportedOSPlatform("windows")]
    private static bool EstProtege(DirectoryInfo info)
    {
        var s = info.GetAccessControl();
        if (!s.AreAccessRulesProtected) return false;
        var proprio = s.GetOwner(typeof(SecurityIdentifier));
        if (proprio != Systeme && proprio != Admins) return false;
        foreach (FileSystemAccessRule r in s.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (r.IdentityReference != Systeme && r.IdentityReference != Admins) return false;
        return true;
    }
}
