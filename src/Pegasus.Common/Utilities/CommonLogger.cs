/*
 * Hands out loggers that all come from one process-wide factory, which is built when the class is
 * first used. Entries below Information are dropped, and the extensions log a bare message at a
 * fixed level.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Pegasus.Common.Utilities
{
    /// <summary>Hands out the loggers of the engine; they write to standard error.</summary>
    public static class CommonLogger
    {
        /// <summary>
        /// Setting the threshold at Trace sends every level to standard error, so nothing goes to
        /// standard output.
        /// </summary>
        private static readonly ILoggerFactory Factory = LoggerFactory.Create(builder => builder
            .SetMinimumLevel(LogLevel.Information)
            .AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));

        public static ILogger GetCurrent(string name)
        {
            return Factory.CreateLogger(name);
        }

        public static ILogger GetCurrent(Type type)
        {
            return Factory.CreateLogger(type);
        }

        public static ILogger<T> GetCurrent<T>()
        {
            return Factory.CreateLogger<T>();
        }
    }

    public static class CommonLoggerExtensions
    {
        /// <summary>
        /// On loggers from the factory above, these Debug entries never appear because the minimum
        /// level is Information.
        /// </summary>
        public static void LogDebug(this ILogger logger, string message)
        {
            logger.Log(LogLevel.Debug, message);
        }

        public static void LogInformation(this ILogger logger, string message)
        {
            logger.Log(LogLevel.Information, message);
        }

        public static void LogError(this ILogger logger, string message)
        {
            logger.Log(LogLevel.Error, message);
        }
    }
}
