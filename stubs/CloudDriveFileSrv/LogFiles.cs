// Part of the stand-in for the cloud-drive server (see Program.cs): its own log, written to daily
// files and pushed to the app's log view.
using CloudDriveSrv.Protos;
using Google.Protobuf.WellKnownTypes;
using MsLogLevel = Microsoft.Extensions.Logging.LogLevel;
using LogLevel = CloudDriveSrv.Protos.LogLevel;

namespace CloudDriveFileSrv;

/// <summary>
/// The stand-in's own log: one file a day in ServerConfig.LogDir (from the file log level of the
/// system settings up), and each line as a LogMessage push (from the realtime log level up).
/// </summary>
public sealed class LogFiles(ServerConfig config, PushHub push) : ILoggerProvider
{
    private readonly object _lock = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    private static LogLevel Of(MsLogLevel level) => level switch
    {
        MsLogLevel.Trace => LogLevel.Trace,
        MsLogLevel.Debug => LogLevel.Debug,
        MsLogLevel.Information => LogLevel.Info,
        MsLogLevel.Warning => LogLevel.Warn,
        _ => LogLevel.Error,
    };

    private void Write(MsLogLevel msLevel, string category, string message)
    {
        var level = Of(msLevel);
        var now = DateTime.UtcNow;
        if (level >= config.Settings.FileLogLevel)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(config.LogDir);
                File.AppendAllText(Path.Combine(config.LogDir, $"stand-in-{now:yyyyMMdd}.log"),
                    $"{now:yyyy-MM-dd HH:mm:ss.fff} {level} {category}: {message}{Environment.NewLine}");
            }
        }
        if (level >= config.Settings.RealtimeLogLevel)
            push.Send(new CloudDrivePushMessage
            {
                MessageType = CloudDrivePushMessage.Types.MessageType.LogMessage,
                LogMessage = new LogMessage
                {
                    Timestamp = Timestamp.FromDateTime(now), Level = (LogMessage.Types.LogLevel)level,
                    Target = category, Message = message,
                },
            });
    }

    private sealed class FileLogger(LogFiles files, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(MsLogLevel logLevel) => logLevel != MsLogLevel.None;

        public void Log<TState>(MsLogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception);
            if (exception != null) message += Environment.NewLine + exception;
            files.Write(logLevel, category, message);
        }
    }
}
