// Stand-in for the maker's Jalvavik.Monitoring framework (not to be had): monitoring written through ILogger.
using Microsoft.Extensions.Logging;

namespace Jalvavik.Monitoring.Abstract;

public interface IMonitoringService
{
    void LogException(string message, Exception exception);

    void LogWarning(string format, params object[] args);
}

public interface IMonitoringService<T> : IMonitoringService;

public class MonitoringService(ILoggerFactory loggerFactory) : IMonitoringService
{
    protected virtual ILogger Logger { get; } = loggerFactory.CreateLogger("Jalvavik.Monitoring");

    public void LogException(string message, Exception exception) => Logger.LogError(exception, "{Message}", message);

    public void LogWarning(string format, params object[] args) => Logger.LogWarning("{Message}", string.Format(format, args));
}

public class MonitoringService<T>(ILoggerFactory loggerFactory) : MonitoringService(loggerFactory), IMonitoringService<T>
{
    protected override ILogger Logger { get; } = loggerFactory.CreateLogger<T>();
}
