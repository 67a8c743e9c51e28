/*
 * Contract for writing a message at a trace level, or an exception, to a log.
 */
using System;
using System.Diagnostics.Tracing;

namespace IXVEVO.Displays.Log
{
    public interface ILogger
    {
        void WriteLog(EventLevel level, string message);
        void LogException(Exception ex);
    }
}
