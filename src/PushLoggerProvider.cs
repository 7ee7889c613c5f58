using Microsoft.Extensions.Logging;

namespace SyteVex;

/// <summary>Entrée de journal poussée vers le hub (/api/agent/logs, ou avec le heartbeat).</summary>
public sealed record LogEntry(string ts, string level, string category, string message, string? exception);

/// <summary>
/// Fournisseur de journalisation qui verse chaque entrée dans le PushLoggerSink ; l'envoi
/// reste l'affaire du sink (lot, backoff).
/// </summary>
public sealed class PushLoggerProvider : ILoggerProvider
{
    private readonly PushLoggerSink _sink;

    public PushLoggerProvider(PushLoggerSink sink) => _sink = sink;

    public ILogger CreateLogger(string categoryName) => new Journal(_sink, categoryName);

    public void Dispose() { }

    private sealed class Journal(PushLoggerSink sink, string categorie) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            sink.Enqueue(new LogEntry(DateTime.UtcNow.ToString("o"), logLevel.ToString(), categorie,
                formatter(state, exception), exception?.ToString()));
        }
    }
}
