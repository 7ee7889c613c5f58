using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SyteVex.Inventory;
using SyteVex.Remote;

namespace SyteVex;

/// <summary>
/// Exécuteur unique des commandes du serveur (agent et QuickSupport) : {id, type, params}.
/// Un type inconnu ou une erreur donne un résultat en échec, jamais une exception.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CommandExecutor
{
    public sealed record CommandResult(bool Success, int? ExitCode, string? Output, string? Error, string StartedAt);

    private readonly ILogger<CommandExecutor> _log;
    private readonly ServicesCollector _services;
    private readonly RemoteSessionManager _remote;
    private readonly LiveDataCache _live;
    private readonly AuditEventsReader _audit;
    private readonly UnifiLocalCollector _unifi;
    private readonly VeeamLocalCollector _veeam;

    public CommandExecutor(ILogger<CommandExecutor> log, ServicesCollector services, RemoteSessionManager remote,
        LiveDataCache live, AuditEventsReader audit, ILoggerFactory? journaux = null)
    {
        _log = log;
        _services = services;
        _remote = remote;
        _live = live;
        _audit = audit;
        journaux ??= Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;
        _unifi = new UnifiLocalCollector(journaux.CreateLogger<UnifiLocalCollector>());
        _veeam = new VeeamLocalCollector(journaux.CreateLogger<VeeamLocalCollector>());
    }

    public async Task<CommandResult> ExecuteAsync(JsonElement command, CancellationToken ct)
    {
        var debut = DateTime.UtcNow.ToString("o");
        var type = command.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        var p = command.TryGetProperty("params", out var pp) && pp.ValueKind == JsonValueKind.Object ? pp : default;
        try
        {
            var (ok, sortie, erreur) = type switch
            {
                "upload_file" => Deposer(p),
                "download_file" => Telecharger(p),
                "list_files" => Lister(p),
                "start_remote_session" => await DemarrerSeanceAsync(p, ct),
                "end_remote_session" => await TerminerSeanceAsync(p),
                "list_services" => Reussi(JsonSerializer.Serialize(_services.Collect())),
                "live_services" => Reussi(JsonSerializer.Serialize(_live.Services())),
                "audit_events" => Reussi(JsonSerializer.Serialize(_audit.Lire(Entier(p, "max") ?? 200, Entier(p, "event_id")))),
                "unifi_action" => await UnifiAsync(p, ct),
                "veeam_action" => await VeeamAsync(p, fetch: false, ct),
                "veeam_fetch" => await VeeamAsync(p, fetch: true, ct),
                _ => Echec($"Type de commande inconnu : {type ?? "(absent)"}"),
            };
            _log.LogInformation("Commande {Type} : {Issue}", type, ok ? "réussie" : erreur);
            return new CommandResult(ok, ok ? 0 : null, sortie, erreur, debut);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Commande {Type} en échec", type);
            return new CommandResult(false, null, null, ex.Message, debut);
        }
    }

    private static (bool, string?, string?) Reussi(string? sortie) => (true, sortie, null);
    private static (bool, string?, string?) Echec(string erreur) => (false, null, erreur);

    internal static string? Texte(JsonElement p, string nom)
        => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? Entier(JsonElement p, string nom)
        => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(nom, out var v) && v.TryGetInt32(out var n) ? n : null;

    internal static bool Booleen(JsonElement p, string nom)
        => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.True;

    // ── Fichiers du poste (contenus en base64, listes en JSON) ──

    private static (bool, string?, string?) Deposer(JsonElement p)
    {
        var chemin = Texte(p, "path");
        var contenu = Texte(p, "content");
        if (string.IsNullOrWhiteSpace(chemin) || contenu is null) return Echec("path et content requis");
        var octets = Convert.FromBase64String(contenu);
        var dossier = Path.GetDirectoryName(Path.GetFullPath(chemin));
        if (dossier is not null) Directory.CreateDirectory(dossier);
        File.WriteAllBytes(chemin, octets);
        return Reussi($"{octets.Length} octets écrits dans {chemin}");
    }

    private static (bool, string?, string?) Telecharger(JsonElement p)
    {
        var chemin = Texte(p, "path");
        if (string.IsNullOrWhiteSpace(chemin)) return Echec("path requis");
        if (!File.Exists(chemin)) return Echec($"Fichier introuvable : {chemin}");
        return Reussi(Convert.ToBase64String(File.ReadAllBytes(chemin)));
    }

    private static (bool, string?, string?) Lister(JsonElement p)
    {
        var chemin = Texte(p, "path");
        if (string.IsNullOrWhiteSpace(chemin)) return Echec("path requis");
        var dossier = new DirectoryInfo(chemin);
        if (!dossier.Exists) return Echec($"Dossier introuvable : {chemin}");
        var entrees = dossier.EnumerateFileSystemInfos().Select(e => new
        {
            name = e.Name,
            dir = e is DirectoryInfo,
            size = e is FileInfo f ? f.Length : (long?)null,
            modified = e.LastWriteTimeUtc.ToString("o"),
        });
        return Reussi(JsonSerializer.Serialize(entrees));
    }

    // ── Sessions à distance ──

    private async Task<(bool, string?, string?)> DemarrerSeanceAsync(JsonElement p, CancellationToken ct)
    {
        var (ok, texte) = await _remote.DemarrerAsync(p, ct);
        return ok ? Reussi(texte) : Echec(texte);
    }

    private async Task<(bool, string?, string?)> TerminerSeanceAsync(JsonElement p)
    {
        var id = Texte(p, "session_id");
        if (string.IsNullOrWhiteSpace(id)) return Echec("session_id requis");
        return await _remote.TerminerAsync(id, Texte(p, "motif") ?? "technicien")
            ? Reussi("session terminée")
            : Echec($"Session inconnue : {id}");
    }

    // ── UniFi et Veeam (configuration fournie avec la commande) ──

    // Le serveur nomme en snake_case les champs des configurations qu'il envoie (controller_url, api_key...).
    internal static readonly JsonSerializerOptions OptionsServeur = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private static T? Config<T>(JsonElement p, string nom) where T : class
        => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(nom, out var c) && c.ValueKind == JsonValueKind.Object
            ? c.Deserialize<T>(OptionsServeur) : null;

    private async Task<(bool, string?, string?)> UnifiAsync(JsonElement p, CancellationToken ct)
    {
        var cfg = Config<UnifiLocalCollector.UnifiConfig>(p, "unifi");
        var action = Texte(p, "action");
        if (cfg is null || string.IsNullOrWhiteSpace(action)) return Echec("unifi et action requis");
        var args = p.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(a.GetRawText())!.AsObject() : new JsonObject();
        var r = await _unifi.ActionAsync(cfg, action, args, ct);
        return (r.Ok, r.Payload, r.Error);
    }

    private async Task<(bool, string?, string?)> VeeamAsync(JsonElement p, bool fetch, CancellationToken ct)
    {
        var cfg = Config<VeeamLocalCollector.VeeamConfig>(p, "veeam");
        if (cfg is null) return Echec("veeam requis");
        var r = fetch
            ? await _veeam.FetchAsync(cfg, Texte(p, "what"), Texte(p, "pattern"), ct, Texte(p, "path"), Texte(p, "body"))
            : await _veeam.ActionAsync(cfg, Texte(p, "job_uid") ?? "", Texte(p, "action") ?? "", ct, Texte(p, "custom_path"), Texte(p, "custom_body"));
        return (r.Ok, r.Payload, r.Error);
    }
}
