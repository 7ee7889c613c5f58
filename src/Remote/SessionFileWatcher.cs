/*
 * Watches selected folders for create, delete and rename events and records in the session
 * activity log only those that occur close in time to an operator input. Watcher callbacks drop
 * noise paths and push time-stamped events into a bounded channel. A single background consumer
 * reads them, classifies each as file or folder, applies the time window through the activity log,
 * turns cross-folder renames into moves and records the result. A set of known folder paths is
 * seeded before each watcher starts and updated as events arrive, so deleted paths can still be
 * recognised as folders. Start and Dispose may race, so both touch the watcher list under one
 * lock.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace SyteVex.Remote;

/// <summary>
/// Activité fichiers de la session : journalise dans <see cref="SessionActivityLog"/> seulement
/// les opérations fichiers proches dans le temps d'une entrée opérateur (corrélation temporelle
/// avec <see cref="SessionActivityLog.NearTechInput"/>), en ignorant le bruit système.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SessionFileWatcher : IDisposable
{
    // Fenêtre de corrélation avec l'entrée opérateur ; plafond des dossiers préexistants mémorisés.
    private const int GateMs = 3000;
    private const int SeedCap = 20000;
    private readonly SessionActivityLog _act;
    private readonly ILogger _log;
    private readonly List<FileSystemWatcher> _ws = new();
    private readonly object _wsLock = new();
    private readonly ConcurrentDictionary<string, byte> _dirs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// With 4096 slots and DropWrite, a burst loses the newest events instead of blocking the
    /// watcher thread; the single-reader option matches the one consumer task.
    /// </summary>
    private readonly Channel<(string Op, string Path, string? Old, long Tick)> _ch =
        Channel.CreateBounded<(string, string, string?, long)>(new BoundedChannelOptions(4096)
        { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });
    private Task? _consumer;
    private volatile bool _disposed;
    /// <summary>
    /// Set on the first watcher error, so the partial-list note is recorded at most once.
    /// </summary>
    private volatile bool _overflow;

    public SessionFileWatcher(SessionActivityLog act, ILogger log) { _act = act; _log = log; }

    /// <summary>roots = (chemin, récursif).</summary>
    public void Start(List<(string Path, bool Recursive)> roots)
    {
        // The consumer starts before any watcher, so pushed events always have a reader.
        _consumer = Task.Run(Consume);
        // Roots that differ only in case are watched once, and the first occurrence decides the
        // recursive flag.
        foreach (var r in roots.DistinctBy(r => r.Path.ToLowerInvariant()))
        {
            if (!Directory.Exists(r.Path)) continue;
            // Seeding comes before events are enabled, so folders that already existed are known
            // when a later delete arrives; a failure here only loses that knowledge.
            try { SeedDirs(r.Path); } catch { }
            try
            {
                var w = new FileSystemWatcher(r.Path)
                {
                    IncludeSubdirectories = r.Recursive,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                    InternalBufferSize = 64 * 1024
                };
                w.Created += (_, e) => Push("create", e.FullPath, null);
                w.Deleted += (_, e) => Push("delete", e.FullPath, null);
                w.Renamed += (_, e) => Push("rename", e.FullPath, e.OldFullPath);
                w.Error += (_, _) =>
                {
                    // The overflow note uses one of the log's limited file-operation slots.
                    if (!_overflow) { _overflow = true; try { _act.OnFileOp("note", "(liste partielle — activité fichiers trop dense)", false); } catch { } }
                };
                w.EnableRaisingEvents = true;
                lock (_wsLock)
                {
                    // Dispose déjà passé : le watcher ne doit pas survivre, et on arrête là.
                    if (_disposed) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } return; }
                    _ws.Add(w);
                }
            }
            catch (Exception ex) { _log.LogWarning(ex, "[files] watch {Root} KO", r.Path); }
        }
    }

    private void Push(string op, string path, string? old)
    {
        try
        {
            if (_disposed || IsNoise(path)) return;
            // The tick is taken when the event is raised, not when it is consumed, so queueing
            // delay cannot push it outside the correlation window.
            _ch.Writer.TryWrite((op, path, old, Environment.TickCount64)); // file pleine : l'événement est perdu
        }
        catch { }
    }

    private async Task Consume()
    {
        try
        {
            await foreach (var (op, path, old, t) in _ch.Reader.ReadAllAsync())
            {
                // Classify runs before the time gate, so the folder set stays current even for
                // events that are not logged.
                var isDir = Classify(op, path, old);
                // Example: an event at tick 10 000 with the last input at 8 500 gives d = 1 500 ≤
                // 3 000 and is logged. An input at 11 200 gives d = −1 200, which is below −1000,
                // so the event is dropped.
                if (!_act.NearTechInput(t, GateMs)) continue;
                var finalOp = op;
                // Example: C:\A\x.txt renamed to C:\B\x.txt has different parent folders and is
                // recorded as a move. C:\A\x.txt renamed to C:\A\y.txt stays a rename.
                if (op == "rename" && old != null && !string.Equals(Path.GetDirectoryName(old), Path.GetDirectoryName(path), StringComparison.OrdinalIgnoreCase))
                    finalOp = "move"; // renommage entre dossiers = déplacement
                _act.OnFileOp(finalOp, path, isDir, old);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns whether the path is a folder. For create and rename the path still exists, so the
    /// file system answers. For a delete the path is gone, so the known-folder set decides.
    /// </summary>
    private bool Classify(string op, string path, string? old)
    {
        if (op != "delete")
        {
            var d = Directory.Exists(path);
            if (d) _dirs[path] = 1;
            // After a rename the old folder name no longer exists, so it is dropped from the set.
            if (op == "rename" && old != null) _dirs.TryRemove(old, out _);
            return d;
        }
        // Removing the entry on delete keeps the set from keeping folders that are gone.
        if (_dirs.TryRemove(path, out _)) return true;
        // An unknown deleted path with an extension, such as report.docx, is treated as a file.
        if (Path.GetExtension(path).Length != 0) return false;
        var prefix = path.TrimEnd('\\') + "\\";
        foreach (var k in _dirs.Keys)
            if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        return true; // pas d'extension, arbo inconnue : traité comme un dossier
    }

    /// <summary>
    /// Fills the known-folder set up to SeedCap entries, a limit shared by all roots, and leaves
    /// out noise paths.
    /// </summary>
    private void SeedDirs(string root)
    {
        if (_dirs.Count >= SeedCap) return;
        // Skipping reparse points keeps the walk from following junctions into other trees.
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
        foreach (var d in Directory.EnumerateDirectories(root, "*", opts))
            if (!IsNoise(d + "\\")) { _dirs[d] = 1; if (_dirs.Count >= SeedCap) return; }
    }

    /// <summary>
    /// Builds the watch roots, all recursive: the console user's profile folders, their
    /// OneDrive-redirected copies, the public desktop, and every ready fixed drive except the
    /// Windows drive. Duplicates are left for Start to remove.
    /// </summary>
    public static List<(string Path, bool Recursive)> ResolveRoots()
    {
        var roots = new List<(string, bool)>();
        // The system drive comes from the Windows folder path, so C:\Windows gives C:\; the
        // literal is used only when that yields null.
        var sysDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
        // Racines : dossiers du profil de la session console, bureau public, disques fixes hors disque système.
        var prof = ActiveUserProfile();
        if (prof != null && Directory.Exists(prof))
        {
            // English and French folder names are both tried, and only those that exist are added.
            foreach (var sub in new[] { "Desktop", "Documents", "Downloads", "Bureau", "Téléchargements" })
            {
                var pth = Path.Combine(prof, sub);
                if (Directory.Exists(pth)) roots.Add((pth, true));
            }
            // OneDrive Known Folder Move : Bureau/Documents redirigés sous
            // %UserProfile%\OneDrive*\ — les racines ci-dessus peuvent alors être vides.
            try
            {
                foreach (var od in Directory.EnumerateDirectories(prof, "OneDrive*"))
                    foreach (var sub in new[] { "Desktop", "Documents", "Bureau" })
                    {
                        var pth = Path.Combine(od, sub);
                        if (Directory.Exists(pth)) roots.Add((pth, true));
                    }
            }
            catch { }
        }
        try
        {
            var pub = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            if (Directory.Exists(pub)) roots.Add((pub, true));
        }
        catch { }
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                // The system drive is skipped so its whole tree is not watched recursively; its
                // user folders are covered by the profile roots.
                if (string.Equals(d.RootDirectory.FullName, sysDrive, StringComparison.OrdinalIgnoreCase)) continue;
                roots.Add((d.RootDirectory.FullName, true));
            }
        }
        catch { }
        return roots;
    }

    [System.Runtime.InteropServices.DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    [System.Runtime.InteropServices.DllImport("userenv.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool GetUserProfileDirectory(IntPtr hToken, System.Text.StringBuilder path, ref int size);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// Profil de l'utilisateur de la session console active (pas celui du service, qui
    /// tourne en Local System).
    /// </summary>
    private static string? ActiveUserProfile()
    {
        var sid = UserSessionImpersonator.GetActiveConsoleSessionId();
        // Without a console session there is no profile, so no profile roots are added.
        if (sid is null) return null;
        IntPtr tok = IntPtr.Zero;
        try
        {
            // The token belongs to the console user, so the profile returned is that user's and
            // not the service account's.
            if (!WTSQueryUserToken(sid.Value, out tok) || tok == IntPtr.Zero) return null;
            // The buffer holds 520 characters; if the call fails, null is returned.
            int size = 520;
            var sb = new System.Text.StringBuilder(size);
            return GetUserProfileDirectory(tok, sb, ref size) ? sb.ToString() : null;
        }
        catch { return null; }
        finally { if (tok != IntPtr.Zero) { try { CloseHandle(tok); } catch { } } }
    }

    // Bruit qui noierait le rapport : emplacements système, corbeille, outillage de
    // développement et caches des navigateurs.
    private static readonly string[] NoiseSegments = {
        "\\appdata\\", "\\windows\\", "\\windows.old\\", "\\programdata\\", "\\program files",
        "\\$recycle.bin\\", "\\system volume information\\", "\\$winreagent\\", "\\recovery\\", "\\config.msi\\",
        "\\onedrivetemp\\",
        // Artefacts d'outillage dev (IDE, VCS, caches de build).
        "\\node_modules\\", "\\.git\\", "\\.svn\\", "\\.hg\\",
        "\\.vs\\", "\\.vscode\\", "\\.idea\\", "\\__pycache__\\", "\\.gradle\\", "\\.nuget\\", "\\.cache\\",
        // Caches web.
        "\\inetcache\\",
        "\\google\\chrome\\", "\\microsoft\\edge\\", "\\mozilla\\", "\\bravesoftware\\"
    };
    private static bool IsNoise(string path)
    {
        // Matching runs on the lowercased path, so every segment must be lowercase and use
        // backslashes. A caller that appends a trailing backslash lets a folder match a segment at
        // its own end, for example C:\x\.git plus \ matches \.git\.
        var ls = path.ToLowerInvariant();
        foreach (var s in NoiseSegments) if (ls.Contains(s)) return true;
        // The trailing backslash is trimmed so the folder's own name is tested against the prefix
        // and name rules.
        var name = Path.GetFileName(path.TrimEnd('\\'));
        if (string.IsNullOrEmpty(name)) return false;
        var ln = name.ToLowerInvariant();
        if (ln.StartsWith("~$") || ln.StartsWith("._") || ln.StartsWith(".~lock.")) return true;
        if (ln == "thumbs.db" || ln == "ehthumbs.db" || ln == "desktop.ini" || ln == ".ds_store") return true;
        switch (Path.GetExtension(ln))
        {
            case ".tmp": case ".etl": case ".dmp": case ".log":
            // Fichiers LevelDB : jamais du contenu opérateur.
            case ".ldb":
            // Téléchargements et temporaires applicatifs en cours.
            case ".temp": case ".part": case ".crdownload": case ".opdownload":
            // Fichiers annexes SQLite, prefetch, placeholders cloud.
            case ".sqlite-wal": case ".sqlite-shm":
            case ".partial": case ".download": case ".pf": case ".cloud" or ".cloudf":
            case ".sqlite-journal":
                return true;
        }
        return false;
    }

    public void Dispose()
    {
        List<FileSystemWatcher> snapshot;
        lock (_wsLock)
        {
            // Sous le même lock que le bloc d'Add : plus aucun watcher ne peut entrer dans
            // _ws après ce point, snapshot + Clear est propre contre l'autre thread.
            _disposed = true;
            snapshot = new List<FileSystemWatcher>(_ws);
            _ws.Clear();
        }
        // Watchers are stopped outside the lock, because the snapshot already isolates them from
        // Start.
        foreach (var w in snapshot) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
        // Completing the writer ends the consumer loop once queued events are read; Push also
        // stops writing once _disposed is set.
        _ch.Writer.TryComplete();
        // The wait is capped at 700 ms, so a slow consumer cannot hold up disposal.
        try { _consumer?.Wait(700); } catch { }
    }
}
