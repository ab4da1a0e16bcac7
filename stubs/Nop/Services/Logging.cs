// Stand-in for nopCommerce (Nop.Services.Logging): log rows, also written to the host's console log.
using Microsoft.Extensions.Logging;
using Nop.Core.Domain.Logging;
using Nop.Data;
using LogLevel = Nop.Core.Domain.Logging.LogLevel;

namespace Nop.Services.Logging;

public interface ILogger
{
    Task InformationAsync(string message, Exception exception = null);
    Task ErrorAsync(string message, Exception exception = null);
}

public class DefaultLogger(IRepository<Log> logs, ILoggerFactory loggerFactory) : ILogger
{
    private readonly Microsoft.Extensions.Logging.ILogger _console = loggerFactory.CreateLogger("Nop");

    private Task InsertAsync(LogLevel level, string message, Exception exception)
    {
        _console.Log((Microsoft.Extensions.Logging.LogLevel)((int)level / 10), exception, "{Message}", message);
        // Only the level, messages and time are stored; nopCommerce also records the customer, IP
        // address and page and referrer URLs.
        return logs.InsertAsync(new Log { LogLevel = level, ShortMessage = message, FullMessage = exception?.ToString() ?? string.Empty, CreatedOnUtc = DateTime.UtcNow });
    }

    public Task InformationAsync(string message, Exception exception = null) => InsertAsync(LogLevel.Information, message, exception);
    public Task ErrorAsync(string message, Exception exception = null) => InsertAsync(LogLevel.Error, message, exception);
}
