/*
 * A logger with Debug, Info, Warn and Error methods, each with a plain and a format overload, plus
 * an overload that takes an exception. IsDebugEnabled and IsInfoEnabled let callers skip building
 * costly messages.
 */
namespace Qualero.LineGene.Commons.Log
{
    using System;

    /// <summary>
    /// 日志记录器.
    /// </summary>
    public interface ILogger
    {
        string Name { get; }

        bool IsDebugEnabled { get; }

        bool IsInfoEnabled { get; }

        void Debug(string message);

        void Debug(string format, params object[] args);

        void Info(string message);

        void Info(string format, params object[] args);

        void Warn(string message);

        void Warn(string format, params object[] args);

        void Error(string message);

        void Error(string format, params object[] args);

        void Error(Exception ex);
    }
}
