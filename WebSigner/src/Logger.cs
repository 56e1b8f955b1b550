using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace WebSigner
{
    /// <summary>
    /// App log over NLog, written to websigner.log in the personal folder. Declared in namespace
    /// WebSigner so that it wins over NLog.Logger where NLog is imported.
    /// </summary>
    public static class Logger
    {
        private static readonly NLog.Logger _log;

        /// <summary>
        /// Full path of the log file, in the personal folder as it is at each write.
        /// </summary>
        public static string LogFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "websigner.log");

        /// <summary>
        /// Configures NLog on first use. The configuration is NLog's global one, so
        /// NLog.Extensions.Logging users (SignalR) write to the same file.
        /// </summary>
        static Logger()
        {
            var fileTarget = new FileTarget("websignerFile")
            {
                FileName = Layout.FromMethod(e => LogFilePath),
                Layout = "${longdate} ${level:uppercase=true} ${message}${onexception:inner= ${exception:format=tostring}}",
                // Reopened for each write, so a deleted log file is created again.
                KeepFileOpen = false
            };
            var config = new LoggingConfiguration();
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, fileTarget);
            LogManager.Configuration = config;
            _log = LogManager.GetLogger("WebSigner");
        }

        public static void Debug(string message)
        {
            _log.Debug(message);
        }

        public static void Info(string message)
        {
            _log.Info(message);
        }

        public static void Error(string message)
        {
            _log.Error(message);
        }

        public static void Error(string message, Exception exception)
        {
            _log.Error(exception, message);
        }
    }
}
