/*
 * Commands hand out ISRALogger instances through ILoggerMaker; the loggers are disposable, so
 * callers here wrap each one in a using declaration.
 */
using System;

namespace SelsaVio
{
    public interface ILoggerMaker
    {
        public ISRALogger MakeLogger();
    }
    public interface ISRALogger : IDisposable
    {
        void Verbose (string formatString, params object[] parameters);
        void Warning (string formatString, params object[] parameters);
        void Error (string formatString, params object[] parameters);
        void Exception (Exception exception);
        void SetOutput (string output);
    }
}
