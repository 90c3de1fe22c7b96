/*
 * One shared LogFactory holds the log file path and the minimum level. Every FileLogger it creates
 * writes through its Write method. Write drops lines below MinLevel, adds a timestamp, the level
 * and the logger name, and appends the line to the file under a lock. When the file cannot be
 * written, the line goes to the error console instead. Changing LogFile or MinLevel affects
 * loggers that already exist, because they read the factory each time.
 */
namespace Qualero.LineGene.Commons.Log
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// 日志级别.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// The numbers set the order of levels, and Write compares them to drop lines below
        /// MinLevel.
        /// </summary>
        Debug = 0,
        Info = 1,
        Warn = 2,
        Error = 3,
    }

    /// <summary>
    /// 日志管理: 所有记录器写入同一个文本文件 (默认在程序目录的 logs\LineGene.log).
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// All loggers from LogManager share this single factory and its settings.
        /// </summary>
        private static readonly LogFactory factory = new LogFactory();

        public static LogFactory Default
        {
            get { return factory; }
        }

        /// <summary>
        /// 为调用此方法的类创建记录器.
        /// </summary>
        public static ILogger GetCurrentClassLogger()
        {
            // Frame 1 is the method that called GetCurrentClassLogger. Its declaring type names
            // the logger. When no type is found, "Default" is used.
            var method = new StackFrame(1, false).GetMethod();
            var type = method == null ? null : method.DeclaringType;
            return factory.GetLogger(type == null ? "Default" : type.FullName);
        }
    }

    /// <summary>
    /// 记录器工厂, 保存日志文件路径和最低级别.
    /// </summary>
    public class LogFactory
    {
        private readonly object syncRoot = new object();

        public LogFactory()
        {
            // The default path is logs\LineGene.log under the application's base directory.
            LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "LineGene.log");
            // Debug lines are dropped by default. Set MinLevel to Debug to keep them.
            MinLevel = LogLevel.Info;
        }

        public string LogFile { get; set; }

        public LogLevel MinLevel { get; set; }

        public ILogger GetLogger(string name)
        {
            // Each call creates a new logger. Loggers hold no settings of their own; they read
            // them from this factory.
            return new FileLogger(this, name);
        }

        public ILogger GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        internal void Write(LogLevel level, string name, string message)
        {
            // The level is checked before the line is formatted or the lock is taken.
            if (level < MinLevel)
                return;
            // The line has a local timestamp to the millisecond, the level in capitals in
            // brackets, the logger name and then the message.
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}",
                DateTime.Now, level.ToString().ToUpperInvariant(), name, message);
            // The lock makes appends from threads sharing this factory happen one at a time.
            lock (syncRoot)
            {
                try
                {
                    var dir = Path.GetDirectoryName(LogFile);
                    // The directory is created on every write, so a deleted logs folder comes
                    // back.
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // An IO or access failure sends the line to the error console. Other
                    // exceptions propagate to the caller.
                    Console.Error.WriteLine(line);
                }
                catch (UnauthorizedAccessException)
                {
                    Console.Error.WriteLine(line);
                }
            }
        }
    }

    internal class FileLogger : ILogger
    {
        private readonly LogFactory factory;

        public FileLogger(LogFactory factory, string name)
        {
            this.factory = factory;
            Name = name;
        }

        public string Name { get; private set; }

        public bool IsDebugEnabled
        {
            get { return factory.MinLevel <= LogLevel.Debug; }
        }

        public bool IsInfoEnabled
        {
            get { return factory.MinLevel <= LogLevel.Info; }
        }

        public void Debug(string message) { factory.Write(LogLevel.Debug, Name, message); }

        public void Debug(string format, params object[] args) { Write(LogLevel.Debug, format, args); }

        public void Info(string message) { factory.Write(LogLevel.Info, Name, message); }

        public void Info(string format, params object[] args) { Write(LogLevel.Info, format, args); }

        public void Warn(string message) { factory.Write(LogLevel.Warn, Name, message); }

        public void Warn(string format, params object[] args) { Write(LogLevel.Warn, format, args); }

        public void Error(string message) { factory.Write(LogLevel.Error, Name, message); }

        public void Error(string format, params object[] args) { Write(LogLevel.Error, format, args); }

        /// <summary>
        /// A null exception logs an empty message.
        /// </summary>
        public void Error(Exception ex) { factory.Write(LogLevel.Error, Name, ex == null ? "" : ex.ToString()); }

        private void Write(LogLevel level, string format, object[] args)
        {
            // Checking the level first skips string.Format for levels that are dropped.
            if (level < factory.MinLevel)
                return;
            // With no arguments, the format is logged as it is, so braces in plain text are not
            // parsed.
            factory.Write(level, Name, args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
