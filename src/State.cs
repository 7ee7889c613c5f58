using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
namespace SyteVex;

public sealed class State
{
    private readonly ILogger<State> _log;
    /// <summary>
    /// Etat purement en mémoire (mode diagnostic) : l'identité n'est jamais écrite dans le
    /// registre, un rapport ponctuel ne doit pas creer un deuxieme appareil cote hub.
    /// </summary>
    private readonly bool _memoryOnly;
    private readonly string _memoryMachineId;

    public string DeviceId { get; private set; }
    public string AgentToken { get; private set; }

    // Jeton du tray courant, et indicateur de sa persistance dans le registre.
    public string? TrayToken { get; private set; }
    public bool TrayTokenPersiste { get; private set; }

    // Cible de réveil (URL + clé anonyme) reçue à l'enrôlement. Persistée dans le registre :
    // HKLM\SOFTWARE\Pelnetra\State\realtime_{url,anon_key}, relue au chargement.
    private volatile CibleRealtime? _cibleReveil;
    /// <summary>
    /// Cible du canal de réveil Realtime (Phoenix) fournie par l'enrôlement, ou null si absente
    /// ou invalide.
    /// </summary>
    public CibleRealtime? CibleReveil => _cibleReveil;
    public sealed record CibleRealtime(string Url, string AnonKey);

    /// <summary>Persiste la cible de réveil reçue à l'enrôlement. False si invalide ou inchangée.</summary>
    public bool SetRealtime(string url, string anonKey)
    {
        var cibleValide = Valider(url, anonKey);
        if (cibleValide is null) return false;
        // Records compare by value, so the same URL and key from a new enrollment skip the
        // registry write.
        if (_cibleReveil == cibleValide) return false; // inchangé -> rien à reposer

        _cibleReveil = cibleValide;
        // In diagnostic mode the target is still updated in memory and true is returned.
        if (_memoryOnly || !OperatingSystem.IsWindows()) return true;

        try
        {
            using var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Pelnetra\State");
            k?.SetValue("realtime_url", cibleValide.Url);
            k?.SetValue("realtime_anon_key", cibleValide.AnonKey);
        }
        catch (Exception ex) { _log.LogWarning("Cible du canal de réveil non persistée : {Msg}", ex.Message); }
        // True even if the registry write failed. The in-memory target is already in use.
        return true;
    }

    /// <summary>
    /// Valide une cible de réveil : URL https racine, sans identifiants, requête ni fragment ;
    /// clé sans espace ni caractère de contrôle.
    /// Cible invalide = ignorée.
    /// </summary>
    private static CibleRealtime? Valider(string? url, string? anonKey)
    {
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(anonKey)) return null;
        url = url.Trim().TrimEnd('/');
        anonKey = anonKey.Trim();
        // Length limits are applied after trimming.
        if (url.Length > 255 || anonKey.Length > 600) return null;
        if (anonKey.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) return null;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttps) return null;
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            return null;
        // Only a root URL is accepted. Any path segment rejects the target.
        if (uri.AbsolutePath != "/") return null;

        return new CibleRealtime(url, anonKey);
    }

    /// <summary>
    /// Enrollment requires both values to be non-empty. A device id without a token counts as not
    /// enrolled.
    /// </summary>
    public bool   IsEnrolled => !string.IsNullOrEmpty(DeviceId) && !string.IsNullOrEmpty(AgentToken);

    public State(ILogger<State> log) { _log = log; Load(); }

    /// <summary>
    /// Constructeur diagnostic : ne charge pas l'état du registre et n'y écrit jamais.
    /// L'identifiant machine fourni, s'il n'est pas vide, remplace celui du registre.
    /// </summary>
    public State(ILogger<State> log, string? machineId)
    {
        _log = log;
        _memoryOnly = true;
        // Load is not called, so DeviceId, AgentToken and the wake-up target start unset until
        // Save or SetRealtime is called.
        _memoryMachineId = machineId ?? string.Empty;
    }

    public string MachineId
    {
        get
        {
            // An empty machineId falls through to the registry MachineGuid, even in diagnostic
            // mode.
            if (_memoryOnly && !string.IsNullOrEmpty(_memoryMachineId)) return _memoryMachineId;
            if (!OperatingSystem.IsWindows()) return Environment.MachineName;
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Falls back to the host name when the MachineGuid key or value is missing.
            return k?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName;
        }
    }

    public void Save(string deviceId, string agentToken)
    {
        // Changement d'appareil : le jeton tray de l'ancien appareil n'est plus valable.
        if (!string.Equals(DeviceId, deviceId, StringComparison.Ordinal))
        {
            TrayToken = null;
            TrayTokenPersiste = false;
        }
        DeviceId = deviceId;
        AgentToken = agentToken;
        // Identity is updated in memory before this return, so diagnostic mode still reports as
        // enrolled.
        if (_memoryOnly) return; // diag : ne jamais écrire l'identité d'un rapport ponctuel
        if (!OperatingSystem.IsWindows()) return;
        // The new key is written before the legacy mirror, so a mirror failure never loses the
        // primary copy.
        using var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Pelnetra\State");
        k?.SetValue("device_id",   deviceId);
        k?.SetValue("agent_token", agentToken);
        MirrorToLegacy(deviceId, agentToken);
        _log.LogInformation("Enrôlement persisté pour device {DeviceId}", deviceId);
        // Durcissement des droits de la clé d'état une fois l'identité persistée.
        DroitsLocaux.ProtegerCleEtat(this, _log);
    }

    /// <summary>
    /// Enregistre le jeton tray (64 caractères hexadécimaux) et tente de le persister.
    /// Retourne false si le jeton est refusé (format, mode diagnostic ou appareil non enrôlé).
    /// </summary>
    public bool SetTrayToken(string jeton)
    {
        if (!OperatingSystem.IsWindows()) return false;
        if (_memoryOnly || string.IsNullOrEmpty(DeviceId)) return false;
        // Both upper and lower case hexadecimal are accepted. Any other length or character
        // rejects the token.
        if (jeton is null || jeton.Length != 64 ||
            !jeton.All(Uri.IsHexDigit)) return false;
        TrayToken = jeton;
        // The token is kept in memory even when persistence fails. RetenterPersistanceTray can try
        // again later.
        TrayTokenPersiste = DroitsLocaux.PoserCleTray(DeviceId, jeton, _log);
        return true;
    }

    /// <summary>
    /// Nouvelle tentative de persistance du jeton tray si la précédente a échoué.
    /// </summary>
    public bool RetenterPersistanceTray()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // Returns false both when there is nothing to retry and when persistence already
        // succeeded.
        if (TrayTokenPersiste || TrayToken is null || string.IsNullOrEmpty(DeviceId)) return false;
        TrayTokenPersiste = DroitsLocaux.PoserCleTray(DeviceId, TrayToken, _log);
        return TrayTokenPersiste;
    }

    // Miroir vers l'ancienne clé DalbeRen si elle existe (rollback possible sans perdre
    // l'identité). Si l'ancienne clé n'existe pas -- installation neuve, on n'y touche pas.
    private void MirrorToLegacy(string deviceId, string agentToken)
    {
        try
        {
            using var legacy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DalbeRen");
            if (legacy is null) return; // pas d'ancienne clé -- rien à miroiter
            using var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DalbeRen\State");
            k?.SetValue("device_id",   deviceId);
            k?.SetValue("agent_token", agentToken);
        }
        catch (Exception ex) { _log.LogWarning("Miroir de l'identité vers l'ancienne clé impossible : {Msg}", ex.Message); }
    }

    private void Load()
    {
        if (!OperatingSystem.IsWindows()) return;

        // Read through ReadValue, so a device not yet migrated still loads its identity from the
        // legacy key.
        DeviceId = RegistryPaths.ReadValue(state: true, "device_id");
        AgentToken = RegistryPaths.ReadValue(state: true, "agent_token");
        // Both values must pass Valider. A missing or invalid one leaves no wake-up target.
        _cibleReveil = Valider(RegistryPaths.ReadValue(state: true, "realtime_url"), RegistryPaths.ReadValue(state: true, "realtime_anon_key"));
        // Must run after DeviceId is loaded, because the tray token is matched against it.
        LireJetonTray();
        if (IsEnrolled) _log.LogInformation("État chargé : device {DeviceId} déjà enrôlé", DeviceId);
        else _log.LogInformation("Pas encore enrôlé — enrôlement au prochain cycle");
    }

    // Relit le jeton tray persisté : retenu seulement s'il appartient à l'appareil courant
    // et fait 64 caractères hexadécimaux.
    private void LireJetonTray()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Pelnetra\Tray");
            var deviceIdSrc = k?.GetValue("device_id")?.ToString();
            var jeton = k?.GetValue("tray_token")?.ToString();
            // A token written for another device id is ignored and TrayToken stays null.
            if (!string.IsNullOrEmpty(DeviceId)
                && string.Equals(deviceIdSrc, DeviceId, StringComparison.Ordinal)
                && jeton is not null && jeton.Length == 64
                && jeton.All(Uri.IsHexDigit))
            {
                TrayToken = jeton; TrayTokenPersiste = true;
            }
        }
        catch { }
    }
}
