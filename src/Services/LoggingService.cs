using System;
using Microsoft.Extensions.Logging;

namespace FCModHub.Services
{
    /// <summary>
    /// Plain-message logging for callers that hold no typed logger; it writes through Serilog.
    /// </summary>
    public class LoggingService : ILoggingService
    {
        private readonly ILogger<LoggingService> _logger;

        public LoggingService(ILogger<LoggingService> logger)
        {
            _logger = logger;
        }

        public void LogInformation(string message) => _logger.LogInformation("{Message}", message);

        public void LogWarning(string message) => _logger.LogWarning("{Message}", message);

        public void LogError(string message, Exception? ex = null) => _logger.LogError(ex, "{Message}", message);
    }
}
