/*
 * Sends warning-level and higher log entries from the SIPSorcery library to a caller-supplied text
 * sink. Install registers a logger factory once per process. Its loggers format each entry with
 * level, category, message and any exception, then pass the single string to the delegate.
 */
using Microsoft.Extensions.Logging;
using SIPSorcery;

namespace EvsaLin;

/// <summary>
/// Routes SIPSorcery's internal logging into our log file.
/// </summary>
public static class SipSorceryLogBridge
{
    static bool _installed;

    public static void Install(Action<string> log)
    {
        // Later calls are ignored, so the delegate from the first call stays in use for the rest
        // of the process.
        if (_installed) return;
        _installed = true;
        LogFactory.Set(new BridgeLoggerFactory(log));
    }

    sealed class BridgeLoggerFactory : ILoggerFactory
    {
        readonly Action<string> _log;
        public BridgeLoggerFactory(Action<string> log) { _log = log; }
        public ILogger CreateLogger(string categoryName) => new BridgeLogger(categoryName, _log);
        public void AddProvider(ILoggerProvider provider) { }
        public void Dispose() { }
    }

    sealed class BridgeLogger : ILogger
    {
        readonly string _category;
        readonly Action<string> _log;

        public BridgeLogger(string category, Action<string> log)
        {
            _category = category;
            _log = log;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Debug, trace and information entries are dropped; Warning, Error and Critical pass.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            var line = "SIPSorcery [" + logLevel + "] " + _category + ": " + formatter(state, exception);
            if (exception != null) line += "\n" + exception;

            _log(line);
        }
    }
}
