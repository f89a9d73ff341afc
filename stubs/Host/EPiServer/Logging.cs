/*
 * Stand-in for the host's logging (EPiServer.Logging): LogManager hands out loggers that write to the
 * site's Microsoft.Extensions.Logging pipeline once the site has set LogManager.Factory.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace EPiServer.Logging;

public interface ILogger
{
    void Log(Microsoft.Extensions.Logging.LogLevel level, string message, Exception? exception = null);

    bool IsEnabled(Microsoft.Extensions.Logging.LogLevel level);
}

public static class LogManager
{
    public static ILoggerFactory Factory { get; set; } = NullLoggerFactory.Instance;

    public static ILogger GetLogger(Type type) => new ForwardingLogger(type.FullName ?? type.Name);

    private sealed class ForwardingLogger(string category) : ILogger
    {
        /// <summary>Logs of a site that has stopped go nowhere (tests start several sites in one process).</summary>
        private Microsoft.Extensions.Logging.ILogger Target
        {
            get
            {
                try
                {
                    return Factory.CreateLogger(category);
                }
                catch (ObjectDisposedException)
                {
                    return NullLogger.Instance;
                }
            }
        }

        public void Log(Microsoft.Extensions.Logging.LogLevel level, string message, Exception? exception = null) =>
            Target.Log(level, exception, "{Message}", message);

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel level) => Target.IsEnabled(level);
    }
}

public static class LoggerExtensions
{
    public static void Debug(this ILogger logger, string message) => logger.Log(LogLevel.Debug, message);

    public static void Information(this ILogger logger, string message) => logger.Log(LogLevel.Information, message);

    public static void Warning(this ILogger logger, string message) => logger.Log(LogLevel.Warning, message);

    public static void Error(this ILogger logger, string message, Exception? exception = null) =>
        logger.Log(LogLevel.Error, message, exception);

    public static bool IsDebugEnabled(this ILogger logger) => logger.IsEnabled(LogLevel.Debug);
}
