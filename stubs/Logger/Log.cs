// Stand-in for the maker's logger library (Logger.Log4Net): hands every call on to log4net.
using System;
using log4net.Config;

namespace Logger.Log4Net
{
    public class Log : ILog
    {
        private static readonly object ConfigureLock = new object();
        private static bool _configured;
        private readonly log4net.ILog _log;

        /// <summary>
        /// log4net is configured once per process from the program's config file (its
        /// &lt;log4net&gt; section), so the program's own log4net loggers write to the same file.
        /// </summary>
        public Log()
        {
            lock (ConfigureLock)
            {
                if (!_configured)
                {
                    XmlConfigurator.Configure();
                    _configured = true;
                }
            }

            _log = log4net.LogManager.GetLogger("ModuleTestTool");
        }

        public void Debug(string message, string methodName = null) => _log.Debug(Format(message, methodName));

        public void Debug(string message, Exception exception, string methodName = null) => _log.Debug(Format(message, methodName), exception);

        public void Info(string message, string methodName = null) => _log.Info(Format(message, methodName));

        public void Error(string message, string methodName = null) => _log.Error(Format(message, methodName));

        public void Error(string message, Exception exception, string methodName = null) => _log.Error(Format(message, methodName), exception);

        private static string Format(string message, string methodName)
        {
            return string.IsNullOrEmpty(methodName) ? message : $"[{methodName}] {message}";
        }
    }
}
