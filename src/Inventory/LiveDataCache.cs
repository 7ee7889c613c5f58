using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Vue en direct des services : la liste de ServicesCollector, gardée fraîche quelques
/// secondes pour qu'une page qui la relit en boucle ne relance pas WMI à chaque fois.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LiveDataCache
{
    // Fraîcheur tolérée d'une liste déjà lue.
    private static readonly TimeSpan Fraicheur = TimeSpan.FromSeconds(5);

    private readonly ILogger<LiveDataCache> _log;
    private readonly ServicesCollector _services;
    private readonly object _verrou = new();
    private List<WindowsService>? _liste;
    private DateTime _luA = DateTime.MinValue;

    public LiveDataCache(ILogger<LiveDataCache> log, ServicesCollector services)
    {
        _log = log;
        _services = services;
    }

    /// <summary>Liste des services, relue si la dernière lecture a plus de 5 s.</summary>
    public List<WindowsService> Services()
    {
        lock (_verrou)
        {
            if (_liste is null || DateTime.UtcNow - _luA > Fraicheur)
            {
                _liste = _services.Collect();
                _luA = DateTime.UtcNow;
                _log.LogDebug("[live] {N} services relus", _liste.Count);
            }
            return _liste;
        }
    }
}
