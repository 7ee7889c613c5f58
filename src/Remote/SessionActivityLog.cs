using System.Collections.Concurrent;

namespace SyteVex.Remote;

/// <summary>
/// Journal d'activité de la session : reconstitue ce qui a été fait pour le rapport de
/// compliance — saisie (compteurs de lignes, jamais de contenu), fenêtre de premier plan,
/// presse-papiers, opérations fichiers — et le nombre d'injections refusées.
/// </summary>
public sealed class SessionActivityLog
{
    private readonly object _lock = new();
    private const int MaxApps = 400;
    private const int MaxFiles = 80;
    private readonly List<object> _apps = new();
    private readonly List<object> _files = new();
    private readonly Dictionary<string, long> _fileDedup =
        new(StringComparer.OrdinalIgnoreCase); // op+path → dernier instant (passes shell+FS)
    private int _lineLen, _typedCount, _clipboardCount;
    private bool _dernierEstEcranSecurise;
    private string? _lastApp;
    private long _lastInputTick; // dernière entrée opérateur (MarkInput)

    /// <summary>La session a-t-elle enregistré une activité ?</summary>
    public bool HasContent { get { lock (_lock) return _typedCount > 0 || _lineLen > 0 || _apps.Count > 0 || _clipboardCount > 0 || _files.Count > 0; } }

    /// <summary>Marque une entrée opérateur (injection souris/clavier) — sert à distinguer les
    /// opérations fichiers issues de l'opérateur de celles de l'utilisateur ou du système.</summary>
    public void MarkInput() => System.Threading.Interlocked.Exchange(ref _lastInputTick, Environment.TickCount64);

    /// <summary>Entrée opérateur dans la fenêtre [événement − 1 s, événement + <paramref name="ms"/>] :
    /// filtre purement temporel ; sans entrée opérateur enregistrée, toujours faux.</summary>
    public bool NearTechInput(long eventTick, int ms)
    {
        var last = System.Threading.Interlocked.Read(ref _lastInputTick);
        if (last == 0) return false;
        long d = eventTick - last;
        // Fenêtre étroite : ne pas attribuer à l'opérateur une saisie utilisateur concurrente.
        return d >= -1000 && d <= ms;
    }

    public void OnFileOp(string op, string path, bool isDir, string? oldPath = null, int n = 0)
    {
        if (string.IsNullOrEmpty(path)) return;
        lock (_lock)
        {
            // Once MaxFiles entries exist, every later operation is dropped, including the
            // overflow note from the watcher.
            if (_files.Count >= MaxFiles) return; // une session « file spam » ne doit pas noyer le rapport
            var dedupKey = op + "|" + path + "|" + oldPath;
            var now = Environment.TickCount64;
            // Two entries for the same op, path and old path within 1.5 s collapse into one. The
            // map keeps every key for the whole session, and a later repeat after the window
            // counts again.
            if (_fileDedup.TryGetValue(dedupKey, out var i) && now - i < 1500) return; // paste = 2 passes (shell + FS)
            _fileDedup[dedupKey] = now;
            _files.Add(new { at = DateTime.UtcNow.ToString("o"), op, dir = isDir, name = Trunc(path, 260), oldName = oldPath == null ? null : Trunc(oldPath, 260), count = n > 0 ? (int?)n : null });
        }
    }

    /// <summary>Bascule vers le secure desktop : la ligne en cours de saisie est abandonnée
    /// sans être comptée.</summary>
    public void OnSecureModeChanged(bool secure)
    {
        lock (_lock)
        {
            if (!secure) return;
            _lineLen = 0;
        }
    }

    public void OnKey(string code, string key, bool ctrl, bool alt, bool altGr, bool secure = false)
    {
        lock (_lock)
        {
            if (secure)
            {
                // Jamais lire le contenu du secure desktop (mot de passe, etc.), mais signaler la saisie
                _lineLen = 0;
                // A run of keys on the secure desktop counts as one typed entry. The count rises
                // again only after normal typing has been flushed in between, or for the first
                // entry of the session.
                if (_typedCount == 0 || !_dernierEstEcranSecurise) _typedCount++;
                _dernierEstEcranSecurise = true;
                return;
            }
            // Ctrl, or Alt without AltGr, ends the current line. AltGr reports Alt as well, so
            // without that test the accented characters typed with AltGr would split lines.
            if (ctrl || (alt && !altGr)) { FlushLine(); return; } // chord / raccourci : clôt la ligne en cours
            if (code is "Enter" or "NumpadEnter") { FlushLine(); return; }
            if (code == "Backspace") { if (_lineLen > 0) _lineLen--; return; }
            if (code == "Tab") { _lineLen++; return; }
            if (!string.IsNullOrEmpty(key) && key.Length == 1 && !char.IsControl(key[0]))
            {
                _lineLen++;
                // A line longer than 4000 characters is counted and restarted, so an unbroken
                // stream still adds to typedCount.
                if (_lineLen > 4000) FlushLine();
            }
        }
    }

    private void FlushLine()
    {
        // An empty line is never counted, so repeated Enter or a shortcut on an empty line leaves
        // typedCount unchanged.
        var had = _lineLen > 0;
        _lineLen = 0;
        if (had) { _typedCount++; _dernierEstEcranSecurise = false; }
    }

    public void OnClipboard(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Only the count is kept, never the text. Whitespace-only content is not counted.
        lock (_lock) _clipboardCount++;
    }

    public void OnForeground(string title, string proc)
    {
        if (string.IsNullOrEmpty(title) || title == "(none)") return;
        // Trimming '|' keeps the signature equal to the title alone when proc is empty.
        var sig = (proc + "|" + title).Trim('|');
        lock (_lock)
        {
            // Only a change of window is recorded. Switching back to a window recorded earlier
            // still adds a new entry.
            if (sig == _lastApp) return;
            _lastApp = sig;
            // Past MaxApps, _lastApp keeps updating but no entries are added.
            if (_apps.Count < MaxApps) _apps.Add(new { at = DateTime.UtcNow.ToString("o"), title = Trunc(title, 200), proc = Trunc(proc, 80) });
        }
    }

    private static string? Trunc(string? s, int n) => s is null ? null : s.Length <= n ? s : s[..n];

    public object Snapshot(int injectionsRefusees = 0)
    {
        lock (_lock)
        {
            // A line still being typed counts in the snapshot. Calling Snapshot also resets
            // _lineLen, so a later Enter does not count that line a second time.
            FlushLine();
            return new
            {
                typedCount = _typedCount,
                clipboardCount = _clipboardCount,
                apps = _apps.ToArray(),
                files = _files.ToArray(),
                injectionsRefusees
            };
        }
    }
}
