/*
 * Appends timestamped, session-tagged lines to a per-day log file and swallows any failure, so
 * logging never throws to callers.
 */
namespace SyteVex.Remote;

/// <summary>Journal de la capture et de l'encodage — pour comprendre les lenteurs.</summary>
public static class RemoteLog
{
    private static readonly object _lock = new();
    private static string? _dir;

    private static string Dir()
    {
        // The folder is resolved once and cached; if the common application-data folder cannot be
        // created, the temp folder is used instead.
        if (_dir != null) return _dir;
        try
        {
            _dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Pelnetra", "logs");
            Directory.CreateDirectory(_dir);
        }
        catch { _dir = Path.GetTempPath(); }
        return _dir;
    }

    public static void Write(string sessionId, string message)
    {
        try
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Short(sessionId)}] {message}{Environment.NewLine}";
            string path = Path.Combine(Dir(), $"remote-{DateTime.Now:yyyyMMdd}.log");
            // The lock serialises appends from threads in this process.
            lock (_lock) File.AppendAllText(path, line, System.Text.Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Keeps at most the first eight characters, or uses eight dashes for a null or empty id.
    /// </summary>
    private static string Short(string id) => string.IsNullOrEmpty(id) ? "--------" : id[..Math.Min(8, id.Length)];
}
