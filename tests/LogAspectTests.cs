/*
 * Checks the log lines that the woven decorator adds around handler methods, capturing NLog
 * messages in a memory target. One test reads the Init, Enter and Exit lines of a SetIso call with
 * its argument. The other checks that a throwing call logs an Exception line carrying the
 * exception's message, and that the exception still reaches the caller.
 */
using Manager.CameraHandlers;
using NLog;
using NLog.Targets;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Manager.Tests
{
    public class LogAspectTests
    {
        private readonly MemoryTarget _log = new MemoryTarget { Layout = "${message}" };

        public LogAspectTests()
        {
            // The target is added to the current configuration, which is then assigned back so
            // that NLog applies the new rule; each test instance adds its own target.
            var config = LogManager.Configuration;
            config.AddRuleForAllLevels(_log);
            LogManager.Configuration = config;
        }

        [Fact]
        public void DecoratedCallLogsInitEnterAndExitWithItsArguments()
        {
            CanonCameraHandler.Instance.Connect();
            // Clears Connect's own lines so that only SetIso's remain.
            _log.Logs.Clear();

            CanonCameraHandler.Instance.SetIso("400");

            // Cuts each line after its first ']' and the character that follows it, leaving the
            // text from the log type onward.
            var lines = _log.Logs.Select(line => line.Substring(line.IndexOf(']') + 2)).ToArray();
            Assert.Equal(new[] { "Init", "Enter", "Exit" }.Select(type => type + ": Manager.CameraHandlers.CanonCameraHandler.SetIso | Params: 400"), lines);
            CanonCameraHandler.Instance.Disconnect();
        }

        [Fact]
        public void DecoratedCallThatThrowsLogsTheExceptionAndRethrowsIt()
        {
            string missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".jpg");

            var thrown = Assert.ThrowsAny<Exception>(() => CanonCameraHandler.RotateImageIfNeeded(missing));

            Assert.EndsWith("Exception: Manager.CameraHandlers.CanonCameraHandler.RotateImageIfNeeded | Params: " + thrown.Message, _log.Logs.Last());
        }
    }
}
