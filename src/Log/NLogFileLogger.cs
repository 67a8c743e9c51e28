using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Diagnostics.Tracing;
using System.IO;

namespace IXVEVO.Displays.Log
{
    /// <summary>
    /// Writes time, level and message lines to one file through NLog. LogAlways writes every level;
    /// any other trace level writes that level and the more severe ones.
    /// </summary>
    public class NLogFileLogger : ILogger
    {
        // NLog's level for each EventLevel, indexed by its value (LogAlways, Critical, Error,
        // Warning, Informational, Verbose).
        private static readonly LogLevel[] Levels =
            { LogLevel.Info, LogLevel.Fatal, LogLevel.Error, LogLevel.Warn, LogLevel.Info, LogLevel.Debug };

        private readonly Logger logger;
        private readonly EventLevel traceLevel;

        public NLogFileLogger(string logFolder, string logFileName, EventLevel traceLevel, bool append, string loggerName)
        {
            this.traceLevel = traceLevel;
            Directory.CreateDirectory(logFolder);
            var target = new FileTarget(logFileName)
            {
                FileName = Path.Combine(logFolder, logFileName),
                Layout = "${longdate} ${level:uppercase=true} ${message}",
                DeleteOldFileOnStartup = !append,
                KeepFileOpen = false,
            };
            var factory = new LogFactory();
            var config = new LoggingConfiguration(factory);
            config.AddRuleForAllLevels(target);
            factory.Configuration = config;
            logger = factory.GetLogger(string.IsNullOrEmpty(loggerName) ? logFileName : loggerName);
        }

        public void WriteLog(EventLevel level, string message)
        {
            if (traceLevel == EventLevel.LogAlways || level <= traceLevel)
            {
                logger.Log(Levels[(int)level], message);
            }
        }

        public void LogException(Exception ex)
        {
            WriteLog(EventLevel.Error, $"{ex.GetType()}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
        }
    }
}
