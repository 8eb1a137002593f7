// Stand-in for BitFactory.Logging's Logger, CompositeLogger and LogSeverity: each Log* call goes to a Serilog logger
// that writes to a file; SeverityThreshold drops entries below it.
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace BitFactory.Logging
{
    public enum LogSeverity
    {
        Debug,
        Information,
        Warning,
        Error
    }

    public class Logger
    {
        private readonly LoggingLevelSwitch _level = new LoggingLevelSwitch(LogEventLevel.Information);
        private readonly ILogger _logger;

        public Logger(string logFilePath = null)
        {
            var configuration = new LoggerConfiguration().MinimumLevel.ControlledBy(_level);
            _logger = (logFilePath == null ? configuration : configuration.WriteTo.File(logFilePath)).CreateLogger();
        }

        public LogSeverity SeverityThreshold
        {
            get => (LogSeverity)(_level.MinimumLevel - LogEventLevel.Debug);
            set => _level.MinimumLevel = LogEventLevel.Debug + (int)value;
        }

        public void LogDebug(object item) => _logger.Debug("{Item}", item);

        public void LogInfo(object item) => _logger.Information("{Item}", item);

        public void LogWarning(object item) => _logger.Warning("{Item}", item);

        public void LogError(object item) => _logger.Error("{Item}", item);

        public void LogError(object category, object item) => _logger.Error("[{Category}] {Item}", category, item);
    }

    public class CompositeLogger : Logger
    {
        public CompositeLogger(string logFilePath = null) : base(logFilePath)
        {
        }
    }
}
