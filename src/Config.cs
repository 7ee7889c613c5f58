using Microsoft.Extensions.Logging;

namespace SyteVex;

/// <summary>
/// Configuration de l'agent : valeurs HKLM\SOFTWARE\Pelnetra (repli sur l'ancienne clé, via
/// RegistryPaths.ReadValue), chacune surchargée par la variable d'environnement PELNETRA_ + son
/// nom en capitales quand elle est posée (ex. PELNETRA_SERVER_URL).
/// </summary>
public sealed class Config
{
    public string ServerUrl { get; }
    public string? EnrollToken { get; }
    // Intervalles en secondes ; null = non configuré (l'appelant prend celui de l'enrôlement).
    public int? HeartbeatSec { get; }
    public int? InventorySec { get; }
    public int? MetricsSec { get; }
    public int? NetworkSec { get; }
    // Cibles onduleur « ip|communauté,ip|communauté ».
    public string UpsTargets { get; }

    public Config(ILogger<Config> log)
    {
        ServerUrl = (Lire("server_url") ?? "").Trim().TrimEnd('/');
        EnrollToken = Lire("enroll_token");
        HeartbeatSec = Entier("heartbeat_sec", log);
        InventorySec = Entier("inventory_sec", log);
        MetricsSec = Entier("metrics_sec", log);
        NetworkSec = Entier("network_sec", log);
        UpsTargets = Lire("ups_targets") ?? "";
        if (ServerUrl.Length == 0) log.LogWarning("Aucun serveur configuré (server_url / PELNETRA_SERVER_URL)");
    }

    /// <summary>Configuration réduite à l'adresse du serveur (assistance à la volée).</summary>
    public Config(ILogger<Config> log, string serverUrl)
    {
        ServerUrl = serverUrl.Trim().TrimEnd('/');
        UpsTargets = "";
    }

    private static string? Lire(string nom)
    {
        var env = Environment.GetEnvironmentVariable("PELNETRA_" + nom.ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
        // Hors Windows, la lecture du registre échoue et rend null.
        return OperatingSystem.IsWindows() ? RegistryPaths.ReadValue(state: false, nom) : null;
    }

    // Un intervalle illisible ou non positif est ignoré.
    private static int? Entier(string nom, ILogger log)
    {
        var brut = Lire(nom);
        if (brut is null) return null;
        if (int.TryParse(brut, out var n) && n > 0) return n;
        log.LogWarning("Valeur {Nom} ignorée : « {Brut} »", nom, brut);
        return null;
    }
}
