using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace SyteVex;

// Sink qui pousse en arriere-plan les entrees de log collectees vers le hub :
// envoi des FlushAtCount entrees en file, ou au plus tard apres FlushInterval.

public sealed class PushLoggerSink : IDisposable
{
    /// <summary>
    /// Both services are resolved on first use, not in the constructor. A null result (service not
    /// registered) makes every flush return without sending.
    /// </summary>
    private readonly Lazy<ApiClient?> _apiAccessor;
    private readonly Lazy<State?> _stateAccessor;

    private readonly ConcurrentQueue<LogEntry> _queue = new();
    private readonly SemaphoreSlim _signal = new(0, int.MaxValue);
    private readonly CancellationTokenSource _cts = new();
    private Task? _flushTask;
    // Attente maximale entre deux envois si le seuil d'entrees n'est pas atteint.
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(600);

    // Backoff exponentiel borne (5 min max) sur echecs d'envoi consecutifs.
    private int _echecsConsecutifs;
    /// <summary>
    /// MinValue means no backoff is active until the first failed send.
    /// </summary>
    private DateTime _pasAvant = DateTime.MinValue;

    // File bornee en memoire ; envoi anticipe des FlushAtCount entrees.
    private const int MaxBuffer = 500;
    private const int FlushAtCount = 90;

    public PushLoggerSink(IServiceProvider sp)
    {
        _apiAccessor   = new Lazy<ApiClient?>(() => sp.GetService(typeof(ApiClient)) as ApiClient);
        _stateAccessor = new Lazy<State?>(()    => sp.GetService(typeof(State))    as State);
    }

    public void Enqueue(LogEntry e)
    {
        _queue.Enqueue(e);
        // Borne par entree : sans ceci, des echecs d'envoi repetes (lot remis en file)
        // feraient croitre la file sans plafond.
        while (_queue.Count > MaxBuffer)
            _queue.TryDequeue(out _);
        // The flush loop is woken only once the threshold is reached. Smaller queues wait for the
        // FlushInterval timeout. SemaphoreFullException can only occur at int.MaxValue pending
        // releases, and is ignored.
        if (_queue.Count >= FlushAtCount)
            try { _signal.Release(); } catch (SemaphoreFullException) { }
    }

    public void Start()
    {
        if (_flushTask is not null) return;
        _flushTask = Task.Run(() => FlushLoopAsync(_cts.Token));
    }

    // ── Livraison différée pilotée par l'appelant ────────────────────────
    // PrendreLot consomme la file ; l'appelant rend le lot via Rendre en cas d'echec
    // (backoff). Confirmer reset le backoff apres un envoi reussi.

    public List<LogEntry>? PrendreLot()
    {
        if (_queue.IsEmpty) return null;
        // While backoff is active, the queue is left untouched. The caller gets null just as it
        // would for an empty queue.
        if (DateTime.UtcNow < _pasAvant) return null;                   // backoff actif -> ne pas prendre

        var batch = new List<LogEntry>(100);
        // At most 100 entries are taken per batch, matching the automatic flush.
        while (batch.Count < 100 && _queue.TryDequeue(out var e))
            batch.Add(e);
        return batch.Count > 0 ? batch : null;
    }

    /// <summary>
    /// The returned entries are appended at the tail in reverse order, after anything enqueued in
    /// the meantime. MaxBuffer trimming in Enqueue may later drop them first.
    /// </summary>
    public void Rendre(List<LogEntry> lot)
    {
        // Remise en file
        for (int i = lot.Count - 1; i >= 0; i--)
            _queue.Enqueue(lot[i]);
        // The counter is capped at 6, so the shift below stays small.
        _echecsConsecutifs = Math.Min(_echecsConsecutifs + 1, 6);
        // 5 * 2^n seconds: 1 failure gives 10 s, 2 give 20 s, 5 give 160 s, and 6 give 320 s,
        // which is clamped to 300.
        int pause = Math.Min(5 * (1 << _echecsConsecutifs), 300);
        _pasAvant = DateTime.UtcNow.AddSeconds(pause);
    }

    /// <summary>
    /// Only the counter is reset. A _pasAvant already set in the future still delays the next
    /// batch.
    /// </summary>
    public void Confirmer() => _echecsConsecutifs = 0;

    private async Task FlushLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The result is ignored. A signal and the FlushInterval timeout both lead to a
                // flush.
                await _signal.WaitAsync(FlushInterval, ct);
                // Fusionne les signaux deja en attente.
                while (await _signal.WaitAsync(0, ct)) { }

                await FlushAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch { /* ne jamais tuer la logique de log */ }
        }
    }

    private async Task FlushAsync(CancellationToken ct)
    {
        if (_queue.IsEmpty) return;
        // Same backoff gate as PrendreLot. Entries stay queued until the pause ends.
        if (DateTime.UtcNow < _pasAvant) return;

        var api = _apiAccessor.Value;
        var state = _stateAccessor.Value;
        // Nothing is sent before enrollment. Entries keep accumulating, bounded by MaxBuffer.
        if (api is null || state is null || !state.IsEnrolled) return;

        // Drain
        var batch = new List<LogEntry>(100);
        while (batch.Count < 100 && _queue.TryDequeue(out var e))
            batch.Add(e);

        if (batch.Count == 0) return;

        if (await api.LogsAsync(new { batch, api.AgentVersion }, ct))
        {
            _echecsConsecutifs = 0;
        }
        else
        {
            // Échec -> re-enqueue + augmenter le backoff
            _echecsConsecutifs = Math.Min(_echecsConsecutifs + 1, 6);
            // Same schedule as in Rendre: 10, 20, 40, 80, 160, then 300 seconds.
            int pause = Math.Min(5 * (1 << _echecsConsecutifs), 300);
            _pasAvant = DateTime.UtcNow.AddSeconds(pause);
            for (int i = batch.Count - 1; i >= 0; i--)
                _queue.Enqueue(batch[i]);
        }
    }

    public void Dispose()
    {
        // Cancelling first ends the background loop. The final flush below uses its own token.
        try { _cts.Cancel(); } catch { }
        try
        {
            using var drain = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // One last synchronous send, limited to 3 seconds. It is skipped if backoff is active
            // or the device is not enrolled.
            FlushAsync(drain.Token).GetAwaiter().GetResult();
        }
        catch { }
        _signal.Dispose();
        _cts.Dispose();
    }
}
