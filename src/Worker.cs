using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SyteVex.Inventory;
using SyteVex.Remote;

namespace SyteVex;

/// <summary>
/// Boucle de l'agent : enrôlement si besoin, puis chaque tâche sur sa période
/// (heartbeat, inventaire, métriques...). Un refus du jeton relance l'enrôlement.
/// </summary>
public sealed class Worker : BackgroundService
{
    // Périodes par défaut quand ni la configuration ni l'enrôlement n'en donnent.
    private const int HeartbeatDefautSec = 60;
    private const int InventaireDefautSec = 3600;
    private const int MetriquesDefautSec = 300;
    private const int CartographieDefautSec = 900;
    // Contrôle de version toutes les 6 h.
    private const int MiseAJourSec = 6 * 3600;

    private readonly Config _config;
    private readonly State _state;
    private readonly ApiClient _api;
    private readonly PushLoggerSink _journal;
    private readonly CommandExecutor _executeur;
    private readonly RemoteSessionManager _remote;
    private readonly UpdateChecker _miseAJour;
    private readonly IHostApplicationLifetime _vie;
    private readonly ILoggerFactory _lf;
    private readonly ILogger<Worker> _log;
    private EnrollResponse? _enrolement;
    // Réveil anticipé de la boucle de commandes (canal Realtime).
    private readonly SemaphoreSlim _reveilCommandes = new(0, 1);
    private AgentRealtimeListener? _realtime;
    // Un seul moniteur pour la vie de l'agent : il garde l'état des supports d'un passage à l'autre.
    private readonly UsbActivityMonitor _usb;
    // Dernières configurations UniFi / Veeam reçues du serveur (null tant qu'il n'en a pas envoyé).
    private UnifiLocalCollector.UnifiConfig? _unifi;
    private VeeamLocalCollector.VeeamConfig? _veeam;
    private Task _deploiement = Task.CompletedTask;
    // Un seul collecteur SNMP pour la vie de l'agent : il garde ses mémoires par hôte d'un cycle à l'autre.
    private readonly SnmpDeviceCollector _snmp;
    // Dernière configuration SNMP reçue du serveur (null tant qu'il n'en a pas envoyé).
    private SnmpDeviceCollector.SnmpCollectorConfig? _configSnmp;
    // Noms des voisins de la cartographie, résolus en arrière-plan d'un cycle à l'autre.
    private readonly NomsVoisins _noms = new();

    public Worker(Config config, State state, ApiClient api, PushLoggerSink journal, CommandExecutor executeur,
        RemoteSessionManager remote, UpdateChecker miseAJour, IHostApplicationLifetime vie, ILoggerFactory lf)
    {
        _miseAJour = miseAJour;
        _vie = vie;
        _executeur = executeur;
        _remote = remote;
        _config = config;
        _state = state;
        _api = api;
        _journal = journal;
        _lf = lf;
        _log = lf.CreateLogger<Worker>();
        _usb = new UsbActivityMonitor(lf.CreateLogger<UsbActivityMonitor>());
        _snmp = new SnmpDeviceCollector(lf.CreateLogger<SnmpDeviceCollector>());
    }

    private int HeartbeatSec => _config.HeartbeatSec ?? _enrolement?.heartbeat_interval_sec ?? HeartbeatDefautSec;
    private int InventaireSec => _config.InventorySec ?? _enrolement?.inventory_interval_sec ?? InventaireDefautSec;
    private int MetriquesSec => _config.MetricsSec ?? MetriquesDefautSec;
    private int CartographieSec => _config.NetworkSec ?? CartographieDefautSec;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (OperatingSystem.IsWindows()) RegistryPaths.MigrateLegacyIfNeeded();
        _journal.Start();
        _log.LogInformation("Agent {Version} démarré, serveur {Url}", _api.AgentVersion, _config.ServerUrl);
        CapaciteVideo.Sonder(_log);

        // Un échange de mise à jour resté inachevé est repris : l'agent s'arrête pour laisser
        // le script remplacer son binaire.
        _miseAJour.NettoyerScriptsEchange();
        if (await _miseAJour.ResumePendingUpdateIfAnyAsync(ct))
        {
            _vie.StopApplication();
            return;
        }

        while (!_state.IsEnrolled && !await EnrolerAsync(ct))
            await Task.Delay(TimeSpan.FromSeconds(HeartbeatSec), ct);

        if (_realtime is null) DemarrerRealtime();
        try
        {
            // USB, UniFi et Veeam suivent la période des métriques.
            await Task.WhenAll(
                PeriodiquementAsync("heartbeat", () => HeartbeatSec, BattreAsync, ct),
                PeriodiquementAsync("mise à jour", () => MiseAJourSec, VerifierMiseAJourAsync, ct),
                PeriodiquementAsync("inventaire", () => InventaireSec, InventaireAsync, ct),
                PeriodiquementAsync("métriques", () => MetriquesSec, MetriquesAsync, ct),
                PeriodiquementAsync("usb", () => MetriquesSec, UsbAsync, ct),
                PeriodiquementAsync("unifi", () => MetriquesSec, UnifiAsync, ct),
                PeriodiquementAsync("veeam", () => MetriquesSec, VeeamAsync, ct),
                PeriodiquementAsync("imprimantes", () => InventaireSec, ImprimantesAsync, ct),
                PeriodiquementAsync("snmp", () => MetriquesSec, AppareilsSnmpAsync, ct),
                PeriodiquementAsync("cartographie", () => CartographieSec, CartographieAsync, ct),
                BoucleCommandesAsync(ct));
        }
        finally
        {
            _realtime?.Dispose();
            await _remote.StopAsync();
        }
    }

    /// <summary>Exécute la tâche, puis attend sa période ; une erreur est journalisée sans arrêter la boucle.</summary>
    private async Task PeriodiquementAsync(string nom, Func<int> periodeSec, Func<CancellationToken, Task> tache, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await tache(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) { _log.LogWarning(ex, "Tâche {Nom} en échec", nom); }
            try { await Task.Delay(TimeSpan.FromSeconds(periodeSec()), ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task<bool> EnrolerAsync(CancellationToken ct)
    {
        var os = new OsCollector(_lf.CreateLogger<OsCollector>()).Collect();
        var hw = new HardwareCollector(_lf.CreateLogger<HardwareCollector>()).Collect();
        var disques = hw.disks.Where(d => d.size_gb is not null).ToList();
        var req = new EnrollRequest(
            _config.EnrollToken ?? "", _state.MachineId, os.hostname,
            os.os_name, os.os_version, os.os_build, os.os_arch,
            hw.cpu?.model, hw.cpu?.cores, hw.ram_gb,
            disques.Count > 0 ? disques.Sum(d => d.size_gb!.Value) : null,
            os.mac_address, _api.AgentVersion);
        var rep = await _api.EnrollAsync(req, ct);
        if (rep is null) return false;
        _state.Save(rep.device_id, rep.agent_token);
        _enrolement = rep;
        _log.LogInformation("Enrôlé : device {DeviceId}", rep.device_id);
        if (rep.realtime_url is not null && rep.realtime_anon_key is not null
            && _state.SetRealtime(rep.realtime_url, rep.realtime_anon_key))
            _log.LogInformation("Cible du canal de réveil : {Url}", _state.CibleReveil!.Url);
        // Un nouvel enrôlement relance l'écoute contre l'identité fraîche.
        if (_realtime is not null) DemarrerRealtime();
        return true;
    }

    /// <summary>(Re)démarre l'écoute du canal de réveil : un « wake » relève aussitôt les commandes.</summary>
    private void DemarrerRealtime()
    {
        try { _realtime?.Dispose(); } catch { }
        _realtime = new AgentRealtimeListener(_state, _lf.CreateLogger<AgentRealtimeListener>());
        _realtime.WakeReceived += () =>
        {
            try { _reveilCommandes.Release(); } catch (SemaphoreFullException) { }
        };
        _realtime.Start();
    }

    /// <summary>
    /// Heartbeat : un lot du journal part avec lui, rendu au sink si le heartbeat échoue,
    /// confirmé s'il passe. Un jeton refusé (401/403) relance l'enrôlement.
    /// </summary>
    private async Task BattreAsync(CancellationToken ct)
    {
        var lot = _journal.PrendreLot();
        var payload = new Dictionary<string, object?>
        {
            ["uptime_sec"] = (int)(Environment.TickCount64 / 1000),
            ["agent_version"] = _api.AgentVersion,
        };
        if (lot is not null) payload["logs"] = lot;

        var reponse = await _api.HeartbeatWithReplyAsync(payload, ct);
        if (reponse is null)
        {
            if (lot is not null) _journal.Rendre(lot);
            if (_api.AuthRefusee)
            {
                _log.LogWarning("Jeton refusé par le serveur — nouvel enrôlement");
                await EnrolerAsync(ct);
            }
            return;
        }
        if (lot is not null) _journal.Confirmer();
        TraiterReponse(reponse.Value, ct);
    }

    /// <summary>
    /// Réponse du heartbeat : configurations UniFi / Veeam / SNMP gardées quand le serveur en envoie,
    /// paquets à déployer lancés à part (une installation peut durer) — un déploiement à la fois.
    /// </summary>
    private void TraiterReponse(JsonElement rep, CancellationToken ct)
    {
        if (rep.ValueKind != JsonValueKind.Object) return;
        if (rep.TryGetProperty("snmp", out var s) && s.ValueKind == JsonValueKind.Object)
            _configSnmp = s.Deserialize<SnmpDeviceCollector.SnmpCollectorConfig>(CommandExecutor.OptionsServeur);
        if (rep.TryGetProperty("unifi", out var u) && u.ValueKind == JsonValueKind.Object)
            _unifi = u.Deserialize<UnifiLocalCollector.UnifiConfig>(CommandExecutor.OptionsServeur);
        if (rep.TryGetProperty("veeam", out var v) && v.ValueKind == JsonValueKind.Object)
            _veeam = v.Deserialize<VeeamLocalCollector.VeeamConfig>(CommandExecutor.OptionsServeur);
        if (rep.TryGetProperty("packages", out var p) && p.ValueKind == JsonValueKind.Array && p.GetArrayLength() > 0
            && _deploiement.IsCompleted)
            _deploiement = DeployerAsync(p.Deserialize<List<PackageDeployer.Paquet>>()!, ct);
    }

    private async Task DeployerAsync(List<PackageDeployer.Paquet> paquets, CancellationToken ct)
    {
        try
        {
            var resultats = await new PackageDeployer(_lf.CreateLogger<PackageDeployer>()).AppliquerAsync(paquets, ct);
            await _api.PackageResultAsync(new { results = resultats }, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { _log.LogWarning(ex, "Déploiement des paquets en échec"); }
    }

    /// <summary>Inventaire complet : le résultat de chaque collecteur sous sa clé.</summary>
    private async Task InventaireAsync(CancellationToken ct)
    {
        var inventaire = new Dictionary<string, object?>
        {
            ["os"] = new OsCollector(_lf.CreateLogger<OsCollector>()).Collect(),
            ["hardware"] = new HardwareCollector(_lf.CreateLogger<HardwareCollector>()).Collect(),
            ["software"] = new SoftwareCollector(_lf.CreateLogger<SoftwareCollector>()).Collect(),
            ["storage"] = new StorageCollector(_lf.CreateLogger<StorageCollector>()).Collect(),
            ["patches"] = new PatchCollector(_lf.CreateLogger<PatchCollector>()).Collect(),
            ["services"] = new ServicesCollector(_lf.CreateLogger<ServicesCollector>()).Collect(),
            ["security"] = new SecurityPostureCollector(_lf.CreateLogger<SecurityPostureCollector>()).Collect(),
            ["battery"] = new BatteryHealthCollector(_lf.CreateLogger<BatteryHealthCollector>()).Collect(),
            ["disk_health"] = new DiskHealthCollector(_lf.CreateLogger<DiskHealthCollector>()).Collect(),
            ["memory_modules"] = new MemoryModulesCollector(_lf.CreateLogger<MemoryModulesCollector>()).Collect(),
            ["thermal"] = new ThermalCollector(_lf.CreateLogger<ThermalCollector>()).Collect(),
            ["sessions"] = await new SessionsCollector(_lf.CreateLogger<SessionsCollector>()).CollectAsync(ct),
            ["processes"] = new ProcessesCollector(_lf.CreateLogger<ProcessesCollector>()).Collect(),
            ["remote_access"] = new RemoteAccessCollector(_lf.CreateLogger<RemoteAccessCollector>()).Collect(),
            ["audit_policy"] = await new AuditPolicyCollector(_lf.CreateLogger<AuditPolicyCollector>()).CollectAsync(ct),
        };
        await _api.InventoryAsync(inventaire, ct);
    }

    private async Task ImprimantesAsync(CancellationToken ct)
    {
        var imprimantes = await new PrintersCollector(_lf.CreateLogger<PrintersCollector>()).CollectAsync(ct);
        await _api.PrintersAsync(new { printers = imprimantes }, ct);
    }

    /// <summary>Métriques : processus les plus gourmands, température et relevés des onduleurs.</summary>
    private async Task MetriquesAsync(CancellationToken ct)
    {
        var metriques = new Dictionary<string, object?>
        {
            ["processes"] = new ProcessesCollector(_lf.CreateLogger<ProcessesCollector>()).Collect(),
            ["thermal"] = new ThermalCollector(_lf.CreateLogger<ThermalCollector>()).Collect(),
            ["ups"] = await new EatonUpsCollector(_lf.CreateLogger<EatonUpsCollector>(), _config).CollectAsync(ct),
        };
        await _api.MetricsAsync(metriques, ct);
    }

    private async Task UsbAsync(CancellationToken ct)
    {
        var evenements = _usb.Poll();
        if (evenements.Count > 0) await _api.UsbEventsAsync(new { events = evenements }, ct);
    }

    private async Task UnifiAsync(CancellationToken ct)
    {
        if (_unifi is null) return;
        var res = await new UnifiLocalCollector(_lf.CreateLogger<UnifiLocalCollector>()).PollAsync(_unifi, ct);
        await _api.UnifiLocalAsync(res, ct);
    }

    private async Task VeeamAsync(CancellationToken ct)
    {
        if (_veeam is null) return;
        var res = await new VeeamLocalCollector(_lf.CreateLogger<VeeamLocalCollector>()).PollAsync(_veeam, ct);
        await _api.VeeamLocalAsync(res, ct);
    }

    /// <summary>Appareils SNMP de la configuration du serveur ; rien tant qu'il n'en a pas envoyé.</summary>
    private async Task AppareilsSnmpAsync(CancellationToken ct)
    {
        if (_configSnmp is null) return;
        await _api.SnmpDevicesAsync(await _snmp.CollectAsync(_configSnmp, ct), ct);
    }

    /// <summary>
    /// Cartographie : les voisins de la table ARP sur les sous-réseaux balayés, chacun avec le nom
    /// déjà connu ; les autres sont mis en résolution et leur nom part à un cycle suivant.
    /// </summary>
    private async Task CartographieAsync(CancellationToken ct)
    {
        var reseaux = ReseauLocal.SousReseauxABalayer();
        var voisins = new List<object>();
        foreach (var (ip, mac) in await TableArpAsync(ct))
        {
            if (!reseaux.Any(r => (Entier(ip) & Entier(r.Masque)) == Entier(r.Reseau))) continue;
            // Diffusion et multidiffusion (entrées statiques de la table) ne sont pas des voisins.
            if (!NomsVoisins.Interrogeable(ip.ToString(), mac)) continue;
            _noms.Demander(ip.ToString(), mac);
            voisins.Add(new { ip = ip.ToString(), mac, hostname = _noms.NomConnu(ip.ToString(), mac) });
        }
        await _api.NetworkAsync(new { neighbors = voisins }, ct);

        static uint Entier(IPAddress a) => BinaryPrimitives.ReadUInt32BigEndian(a.GetAddressBytes());
    }

    /// <summary>Entrées (IPv4, MAC) de « arp -a » ; une entrée sans adresse matérielle est ignorée.</summary>
    private static async Task<List<(IPAddress Ip, string Mac)>> TableArpAsync(CancellationToken ct)
    {
        var psi = new ProcessStartInfo("arp", "-a") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        var sortie = await p.StandardOutput.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        var entrees = new List<(IPAddress, string)>();
        foreach (var ligne in sortie.Split('\n'))
        {
            var ip = Regex.Match(ligne, @"\b\d{1,3}(\.\d{1,3}){3}\b");
            var mac = Regex.Match(ligne, @"[0-9a-fA-F]{2}([-:][0-9a-fA-F]{2}){5}");
            if (ip.Success && mac.Success && IPAddress.TryParse(ip.Value, out var adresse))
                entrees.Add((adresse, mac.Value.Replace("-", ":").ToUpperInvariant()));
        }
        return entrees;
    }

    private async Task VerifierMiseAJourAsync(CancellationToken ct)
    {
        // Script d'échange lancé : l'agent se termine pour libérer son binaire.
        if (await _miseAJour.CheckAndUpdateAsync(ct)) _vie.StopApplication();
    }

    /// <summary>Commandes relevées à chaque période de heartbeat, ou aussitôt sur réveil.</summary>
    private async Task BoucleCommandesAsync(CancellationToken ct)
    {
        var listenerEnPause = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await TraiterCommandesAsync(ct);
                // Pendant une session à distance, le canal de réveil est en pause.
                var actif = _remote.IsActive;
                if (actif != listenerEnPause)
                {
                    if (actif) _realtime?.Pause(); else _realtime?.Resume();
                    listenerEnPause = actif;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) { _log.LogWarning(ex, "Boucle de commandes"); }
            try { await _reveilCommandes.WaitAsync(TimeSpan.FromSeconds(HeartbeatSec), ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task TraiterCommandesAsync(CancellationToken ct)
    {
        var resp = await _api.FetchCommandsAsync(ct);
        if (resp?.TryGetProperty("commands", out var commandes) != true || commandes.ValueKind != JsonValueKind.Array)
            return;
        foreach (var c in commandes.EnumerateArray())
        {
            var id = c.TryGetProperty("id", out var i) ? i.GetString() : null;
            // Sans id, aucun résultat ne peut être rendu : la commande est ignorée.
            if (string.IsNullOrEmpty(id)) continue;
            var r = await _executeur.ExecuteAsync(c, ct);
            await _api.CommandResultAsync(id, new
            {
                success = r.Success,
                exit_code = r.ExitCode,
                output = r.Output,
                error = r.Error,
                started_at = r.StartedAt,
            }, ct);
        }
    }
}
