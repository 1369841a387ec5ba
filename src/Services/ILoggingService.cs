/*
 * Minimal logging contract with information, warning and error levels, where an error may carry an
 * exception.
 */
using System;

namespace FCModHub.Services
{
    public interface ILoggingService
    {
        void LogInformation(string message);
        void LogWarning(string message);
        void LogError(string message, Exception? ex = null);
    }
}
