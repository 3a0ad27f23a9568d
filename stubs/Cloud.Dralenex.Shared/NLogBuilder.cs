// Stand-in for the maker's shared library (Cloud.Dralenex.Shared): NLog set up in code.
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Cloud.Dralenex.Shared.Shared.Helpers;

/// <summary>Builds the NLog configuration: a daily file under the app data folder, optionally Sentry.</summary>
public class NLogBuilder
{
    private string _applicationName = "app";
    private LogLevel? _fileLevel;
    private (string Dsn, LogLevel Level, bool AttachStacktrace)? _sentry;

    public NLogBuilder WithApplicationName(string applicationName)
    {
        _applicationName = applicationName;
        return this;
    }

    public NLogBuilder WithFile(LogLevel level)
    {
        _fileLevel = level;
        return this;
    }

    public NLogBuilder WithSentry(string dsn, LogLevel level, bool attachStacktrace)
    {
        _sentry = (dsn, level, attachStacktrace);
        return this;
    }

    /// <summary>Applies the configuration, adding the targets to <paramref name="configuration"/> when given.</summary>
    public LoggingConfiguration Build(LoggingConfiguration? configuration)
    {
        configuration ??= new LoggingConfiguration();
        if (_fileLevel is { } level)
        {
            var folder = Environment.GetEnvironmentVariable("AppDataPath");
            if (string.IsNullOrWhiteSpace(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _applicationName);
            var file = new FileTarget("file")
            {
                FileName = Path.Combine(folder, "logs", _applicationName + "-${shortdate}.log"),
                Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}",
            };
            configuration.AddRule(level, LogLevel.Fatal, file);
        }
        if (_sentry is { } sentry)
        {
            configuration.AddSentry(options =>
            {
                options.Dsn = sentry.Dsn;
                options.MinimumEventLevel = sentry.Level;
                options.AttachStacktrace = sentry.AttachStacktrace;
            });
        }
        LogManager.Configuration = configuration;
        return configuration;
    }
}
