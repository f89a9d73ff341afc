/*
 * Stand-in for the host's logging (EPiServer.Logging): LogManager hands out loggers that write warnings
 * and errors to the console.
 */
using Microsoft.Extensions.Logging;

namespace EPiServer.Logging;

public interface ILogger
{
    void Log(LogLevel level, string message, Exception? exception = null);

    bool IsEnabled(LogLevel level);
}

public static class LogManager
{
    /// <summary>
    /// Only Warning and above reach the console here, so the Debug and Information extension calls
    /// are dropped; the public EPiServer logging takes its levels from the host's logging
    /// configuration.
    /// </summary>
    private static readonly ILoggerFactory Factory =
        LoggerFactory.Create(b => b.AddSimpleConsole().SetMinimumLevel(LogLevel.Warning));

    public static ILogger GetLogger(Type type) => new ForwardingLogger(Factory.CreateLogger(type.FullName ?? type.Name));

    private sealed class ForwardingLogger(Microsoft.Extensions.Logging.ILogger target) : ILogger
    {
        public void Log(LogLevel level, string message, Exception? exception = null) =>
            target.Log(level, exception, "{Message}", message);

        public bool IsEnabled(LogLevel level) => target.IsEnabled(level);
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
