// Stand-in for Windows' Event Log logger (AddEventLog, EventLogSettings) in a build not on
// Windows, where the Event Log is not here: each entry is written with its source and level to
// standard error.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.EventLog;

namespace Microsoft.Extensions.Logging.EventLog
{
    public class EventLogSettings
    {
        public string? SourceName { get; set; }
        public Func<string, LogLevel, bool>? Filter { get; set; }
    }

    internal sealed class StandardErrorEventLogProvider(EventLogSettings settings) : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new Logger(categoryName, settings);
        public void Dispose() { }

        private sealed class Logger(string category, EventLogSettings settings) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel level) =>
                level != LogLevel.None && (settings.Filter?.Invoke(category, level) ?? true);
            public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex,
                Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(level)) return;
                var text = formatter(state, ex) + (ex is null ? "" : Environment.NewLine + ex);
                Console.Error.WriteLine($"[EventLog {settings.SourceName ?? "Application"}] {level}: {text}");
            }
        }
    }
}

namespace Microsoft.Extensions.Logging
{
    public static class EventLoggerFactoryExtensions
    {
        public static ILoggingBuilder AddEventLog(this ILoggingBuilder builder, Action<EventLogSettings> configure)
        {
            var settings = new EventLogSettings();
            // Runs configure now, and each call adds another provider. The library defers
            // configure to options and registers once.
            configure(settings);
            builder.Services.AddSingleton<ILoggerProvider>(new StandardErrorEventLogProvider(settings));
            return builder;
        }
    }
}
