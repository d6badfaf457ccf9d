// Stand-in for the maker's logger library (Logger): the logging interface the program calls.
using System;

namespace Logger
{
    public interface ILog
    {
        void Debug(string message, string methodName = null);
        void Debug(string message, Exception exception, string methodName = null);
        void Info(string message, string methodName = null);
        void Error(string message, string methodName = null);
        void Error(string message, Exception exception, string methodName = null);
    }
}
