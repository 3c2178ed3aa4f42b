using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;
using ObdaZo.Launcher.Infrastructure;

namespace ObdaZo.Launcher;

public sealed partial class SafeFileLoggerProvider : ILoggerProvider
{
    private readonly string _path = Path.Combine(LauncherStoragePath.Current, "logs", "launcher.log");
    public ILogger CreateLogger(string categoryName) => new SafeFileLogger(_path, categoryName);
    public void Dispose()
    {
        // The provider owns no operating-system handle; each write is done by BoundedLogFile.
    }

    private sealed partial class SafeFileLogger(string path, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Trace and Debug are dropped here regardless of configured filters.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
        public void Log<TState>(LogLevel level, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(level)) return;
            var baseLine = formatter(state, exception);
            // Redaction runs before anything reaches disk; the message and the exception cause are
            // masked separately.
            var message = Redact(baseLine);
            if (exception is not null)
            {
                // Never append the exception's StackTrace: it can contain local
                // install paths. Keep only the type and, at most,
                // the first 600 redacted characters of the base message.
                var cause = Redact(exception.GetBaseException().Message);
                // The 600-character cap applies to the redacted base-exception message, not to the
                // logged line as a whole.
                if (cause.Length > 600) cause = cause[..600];
                message += $" · {exception.GetType().Name}: {cause}";
            }

            try
            {
                // BoundedLogFile's defaults bound the log at 8 MiB with three archives.
                BoundedLogFile.Append(path,
                    $"{DateTime.UtcNow:O} {level} {category} {message}{Environment.NewLine}");
            }
            catch (IOException) { /* Logging must fail open; the app is the source of truth. */ }
            catch (UnauthorizedAccessException) { /* A read-only log directory must not crash the app. */ }
        }
        private static string Redact(string value) => Secrets().Replace(value, "[REDACTED]");
        /// <summary>
        /// Masks only the value after "bearer ", "access_token" or "token" plus separators, and
        /// only runs of 16 or more token characters; shorter values pass through.
        /// </summary>
        [GeneratedRegex(@"(?i)(bearer\s+|access_token[""':=\s]+|token[""':=\s]+)[A-Za-z0-9._~+\-/=]{16,}")]
        private static partial Regex Secrets();
    }
}
