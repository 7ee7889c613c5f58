using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SyteVex.Inventory;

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

    private readonly Config _config;
    private readonly State _state;
    private readonly ApiClient _api;
    private readonly PushLoggerSink _journal;
    private readonly ILoggerFactory _lf;
    private readonly ILogger<Worker> _log;
    private EnrollResponse? _enrolement;

    public Worker(Config config, State state, ApiClient api, PushLoggerSink journal, ILoggerFactory lf)
    {
        _config = config;
        _state = state;
        _api = api;
        _journal = journal;
        _lf = lf;
        _log = lf.CreateLogger<Worker>();
    }

    private int HeartbeatSec => _config.HeartbeatSec ?? _enrolement?.heartbeat_interval_sec ?? HeartbeatDefautSec;
    private int InventaireSec => _config.InventorySec ?? _enrolement?.inventory_interval_sec ?? InventaireDefautSec;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (OperatingSystem.IsWindows()) RegistryPaths.MigrateLegacyIfNeeded();
        _journal.Start();
        _log.LogInformation("Agent {Version} démarré, serveur {Url}", _api.AgentVersion, _config.ServerUrl);

        while (!_state.IsEnrolled && !await EnrolerAsync(ct))
            await Task.Delay(TimeSpan.FromSeconds(HeartbeatSec), ct);

        await Task.WhenAll(
            PeriodiquementAsync("heartbeat", () => HeartbeatSec, BattreAsync, ct));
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
        return true;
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

        var reponse = await _api.HeartbeatAsync2(payload, ct);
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
    }
}
