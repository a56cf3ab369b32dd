// Stand-in for the product's framework (Welririx.Core.Logging): named loggers, a level filter, a rolling
// file appender and a one-line layout, with only the members that the journal run calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Welririx.Core.Logging.Appender;
using Welririx.Core.Logging.Layout;
using Welririx.Core.Logging.Logger;

namespace Welririx.Core.Logging
{
    /// <summary>
    /// Levels of a logged event, least serious first.
    /// </summary>
    public enum LogLevel
    {
        Info = 0,
        Warn = 1,
        Error = 2,
    }

    /// <summary>
    /// Writes events of a level.
    /// </summary>
    public interface ILogger
    {
        void Log(LogLevel level, string message);
    }

    /// <summary>
    /// A named log.
    /// </summary>
    public interface ILog
    {
        ILogger Logger { get; }

        void Warn(string message);
    }

    /// <summary>
    /// Hands out one log per name.
    /// </summary>
    public static class LogService
    {
        private static readonly ConcurrentDictionary<string, ILog> _logs = new ConcurrentDictionary<string, ILog>();

        public static ILog GetLogger(string name) => _logs.GetOrAdd(name, n => new Log(new DefaultLogger()));

        private class Log : ILog
        {
            public Log(ILogger logger)
            {
                Logger = logger;
            }

            public ILogger Logger { get; }

            public void Warn(string message) => Logger.Log(LogLevel.Warn, message);
        }
    }
}

namespace Welririx.Core.Logging.Logger
{
    /// <summary>
    /// Drops events below its level and passes each kept one to its appenders.
    /// </summary>
    public class DefaultLogger : ILogger
    {
        private readonly List<RollingFileAppender> _appenders = new List<RollingFileAppender>();

        public LogLevel LogLevel { get; set; }

        public void AddAppender(RollingFileAppender appender)
        {
            lock (_appenders)
            {
                _appenders.Add(appender);
            }
        }

        public void Log(LogLevel level, string message)
        {
            if (level < LogLevel)
            {
                return;
            }
            var time = DateTime.Now;
            lock (_appenders)
            {
                _appenders.ForEach(a => a.Append(time, level, message));
            }
        }
    }
}

namespace Welririx.Core.Logging.Layout
{
    /// <summary>
    /// Formats an event as time, level and message on one line.
    /// </summary>
    public class ResultLayout
    {
        public string Format(DateTime time, LogLevel level, string message) =>
            time.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level.ToString().ToUpperInvariant() + message;
    }
}

namespace Welririx.Core.Logging.Appender
{
    /// <summary>
    /// Appends each event to FileName; rolling by minute, an event in a new minute first moves the old
    /// file aside under a name with its minute.
    /// </summary>
    public class RollingFileAppender
    {
        /// <summary>
        /// How often the file rolls.
        /// </summary>
        public enum RollingMode
        {
            Never = 0,
            Minute = 1,
        }

        public string FileName { get; set; }

        public RollingMode RollingStyle { get; set; }

        public ResultLayout Layout { get; set; }

        public void Append(DateTime time, LogLevel level, string message)
        {
            lock (this)
            {
                var minute = File.Exists(FileName) ? File.GetLastWriteTime(FileName) : time;
                if (RollingStyle == RollingMode.Minute && minute.ToString("yyyyMMddHHmm") != time.ToString("yyyyMMddHHmm"))
                {
                    File.Move(FileName, FileName + "." + minute.ToString("yyyyMMdd-HHmm"), true);
                }
                File.AppendAllText(FileName, Layout.Format(time, level, message) + Environment.NewLine);
            }
        }
    }
}
