/*
 * Checks that NLogFileLogger writes only the levels its trace level allows, including exception
 * text logged at Error.
 */
using IXVEVO.Displays.Log;
using System;
using System.Diagnostics.Tracing;
using System.IO;
using Xunit;

namespace IXVEVO.Hinch.Host.Configuration.Tests
{
    public class NLogFileLoggerTests
    {
        [Fact]
        public void TraceLevelFiltersWhatIsWritten()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // An empty logger name falls back to the file name; with Error as the trace level,
            // Verbose (5) is greater than Error (2) and is dropped.
            var errorLogger = new NLogFileLogger(folder, "error.log", EventLevel.Error, true, "");
            errorLogger.WriteLog(EventLevel.Verbose, "verbose line");
            errorLogger.WriteLog(EventLevel.Error, "error line");
            errorLogger.LogException(new InvalidOperationException("broken job"));
            var written = File.ReadAllText(Path.Combine(folder, "error.log"));
            Assert.DoesNotContain("verbose line", written);
            Assert.Contains("error line", written);
            Assert.Contains("System.InvalidOperationException: broken job", written);

            // LogAlways lets every level through, even though Verbose's value is greater than
            // LogAlways' zero.
            new NLogFileLogger(folder, "all.log", EventLevel.LogAlways, true, "").WriteLog(EventLevel.Verbose, "verbose line");
            Assert.Contains("verbose line", File.ReadAllText(Path.Combine(folder, "all.log")));
        }
    }
}
