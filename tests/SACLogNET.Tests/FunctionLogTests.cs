/*
 * Exercises FunctionLog and LogCTX by running an action, then comparing the lines it appended to
 * the log file with exact expected text. Records counts the existing lines first and returns only
 * the new ones, so nothing else may write that file during a test. Open rebuilds the
 * module::function[MTID n] prefix for the current managed thread. ExceptionValues rebuilds the
 * exception fields from the real exception, so expectations track actual stack traces. Dispose
 * puts the verbose level and enabled state back after every test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SACLogNET.Tests
{
    /// <summary>
    /// Calls the library as a program does and reads the records that the SACLog stand-in writes.
    /// LogCTX.logLevel and LogCTX.logEnabled are static, so the tests stay in this one class, which
    /// xunit runs one test at a time, and each test sets them back.
    /// </summary>
    public class FunctionLogTests : IDisposable
    {
        /// <summary>
        /// Resolved once for the run: SACLOG_FILE when non-empty, otherwise SACLog.log in the
        /// working directory.
        /// </summary>
        static readonly string LogFile = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SACLOG_FILE"))
            ? "SACLog.log" : Environment.GetEnvironmentVariable("SACLOG_FILE");

        /// <summary>
        /// xunit creates a new instance per test, so each test starts with a fresh "Net" logger.
        /// </summary>
        readonly LogCTX log = new LogCTX("Net");

        public void Dispose()
        {
            // Restores the most permissive level so a test that raises it, such as LevelGate,
            // cannot drop messages in later tests.
            LogCTX.logLevel = (int)FunctionLog.logLevel.logLevel_VERB;
            LogCTX.enableLog(1);
        }

        /// <summary>
        /// Expected record prefix, e.g. Net::Open[MTID 1] on managed thread 1. It matches because
        /// the FunctionLog calls run on the test's own thread.
        /// </summary>
        static string Open(string module = "Net")
        {
            return module + "::Open[MTID " + Environment.CurrentManagedThreadId + "]";
        }

        /// <summary>The records that action appends to the log.</summary>
        static string[] Records(Action action)
        {
            // Works by line count: with 10 existing lines and 3 appended, Skip(10) yields the 3
            // new ones; a missing file counts as 0.
            int before = File.Exists(LogFile) ? File.ReadAllLines(LogFile).Length : 0;
            action();
            return File.Exists(LogFile) ? File.ReadAllLines(LogFile).Skip(before).ToArray() : new string[0];
        }

        static Exception Thrown(Exception ex)
        {
            // Throwing fills StackTrace and TargetSite. A never-thrown exception has both null,
            // which WriteException_WritesEnterErrAndLeave expects as NULL.
            try { throw ex; }
            catch (Exception caught) { return caught; }
        }

        static string ExceptionValues(Exception ex)
        {
            // CR and LF are escaped so a record stays on one line. HResult is cast to uint, so a
            // code of -1 would print as 4294967295.
            return " Exception=\"" + ex.Message + "\" StackTrace=\"" + ex.StackTrace.Replace("\r", "\\r").Replace("\n", "\\n")
                + "\" TargetSite=\"" + ex.TargetSite + "\" HResult=" + (uint)ex.HResult;
        }

        [Fact]
        public void ModuleLogger_ReadsLevelAndStateFromSACLog_AndRenames()
        {
            // Non-default values make the assertions show that constructing a LogCTX enables
            // logging and resets the level to verbose.
            LogCTX.logLevel = (int)FunctionLog.logLevel.logLevel_ERR;
            LogCTX.logEnabled = false;

            var renamed = new LogCTX("Net");
            Assert.True(renamed.IsEnabled);
            Assert.Equal((int)FunctionLog.logLevel.logLevel_VERB, LogCTX.logLevel);

            // Renaming an existing logger changes the module in its later records.
            renamed.ETLOG_MODULE("Disk");
            Assert.Equal(new[] { "-> " + Open("Disk") }, Records(() => new FunctionLog(renamed, "Open")));
        }

        [Fact]
        public void Enter_WritesFunctionWithItsPairs()
        {
            var records = Records(() => new FunctionLog(log, "Open", "path", "a.txt", "count", 3));
            Assert.Equal(new[] { "-> " + Open() + " path=\"a.txt\" count=3" }, records);
        }

        [Fact]
        public void Messages_WriteCaptionAndPairsAtEachLevel()
        {
            var func = new FunctionLog(log, "Open");
            var records = Records(() =>
            {
                func.VERB("v", "n", 1);
                func.INFO("i");
                func.WARN("w");
                func.ERR("e", "s", "x");
            });
            Assert.Equal(new[] { ".. " + Open() + " v n=1", ".. " + Open() + " i", ".. " + Open() + " w", ".. " + Open() + " e s=\"x\"" }, records);
        }

        [Fact]
        public void Leave_WritesReturnCodeAndValues()
        {
            var records = Records(() =>
            {
                new FunctionLog(log, "Open").EXIT();
                new FunctionLog(log, "Open").EXIT("done", "yes");
                new FunctionLog(log, "Open").EXIT_ERR(5, "why", "full");
                var stored = new FunctionLog(log, "Open");
                // The stored code and pairs are written by a plain EXIT later, giving rv=3.
                stored.setRetValue(3, "why", "late");
                stored.EXIT();
            });
            // Only leave records are compared, because each new FunctionLog also writes an enter
            // record.
            Assert.Equal(new[] { "<- " + Open() + " rv=0", "<- " + Open() + " rv=0 done=\"yes\"",
                "<- " + Open() + " rv=5 why=\"full\"", "<- " + Open() + " rv=3 why=\"late\"" },
                records.Where(r => r.StartsWith("<-")));
        }

        [Fact]
        public void Except_WritesErrAndLeaveCarriesHResultAndValues()
        {
            var ex = Thrown(new InvalidOperationException("boom"));
            var func = new FunctionLog(log, "Open");
            var records = Records(() =>
            {
                // EXCEPT writes an error line captioned Exception. The following EXIT repeats
                // those values before its own and uses the signed HResult as rv, while the values
                // carry it unsigned.
                func.EXCEPT(ex, "file", "a.txt");
                func.EXIT("done", "no");
            });
            Assert.Equal(new[]
            {
                ".. " + Open() + " Exception" + ExceptionValues(ex) + " file=\"a.txt\"",
                "<- " + Open() + " rv=" + ex.HResult + ExceptionValues(ex) + " file=\"a.txt\" done=\"no\""
            }, records);
        }

        [Fact]
        public void WriteException_WritesEnterErrAndLeave()
        {
            var ex = new InvalidOperationException("once");
            // The module becomes EXCEPTION_Net and a full enter, error and leave triple is
            // written. The exception was never thrown, so stack trace and target site appear as
            // NULL.
            var records = Records(() => LogCTX.WriteException(ex, "Net", "Open"));
            Assert.Equal(new[]
            {
                "-> " + Open("EXCEPTION_Net"),
                ".. " + Open("EXCEPTION_Net") + " Exception Exception=\"once\" StackTrace=\"NULL\" TargetSite=\"NULL\" HResult=" + (uint)ex.HResult,
                "<- " + Open("EXCEPTION_Net") + " rv=" + ex.HResult + " Exception=\"once\" StackTrace=\"NULL\" TargetSite=\"NULL\" HResult=" + (uint)ex.HResult
            }, records);
        }

        [Fact]
        public void WriteException_EmptyFunctionNameBecomesFunction()
        {
            var records = Records(() => LogCTX.WriteException(new Exception(), "Net", ""));
            // An empty function name is replaced by "function".
            Assert.StartsWith("-> EXCEPTION_Net::function[MTID ", records[0]);
        }

        [Fact]
        public void EnableLog_TurnsLoggingOffAndOnForEveryModule()
        {
            var disk = new LogCTX("Disk");
            // A separately created module is turned off too, and neither enter, leave nor message
            // lines are written.
            LogCTX.enableLog(0);
            Assert.False(disk.IsEnabled);
            Assert.Empty(Records(() =>
            {
                new FunctionLog(log, "Open").EXIT();
                new FunctionLog(disk, "Open").INFO("off");
            }));

            LogCTX.enableLog(1);
            Assert.True(log.IsEnabled);
            // Two records: the enter and the leave.
            Assert.Equal(2, Records(() => new FunctionLog(log, "Open").EXIT()).Length);
        }

        [Fact]
        public void Values_AreTypedByTheirType()
        {
            // Expected typing: int -1 prints unsigned as 4294967295, long as is, strings quoted,
            // bytes as lowercase hex, a short quoted as text, null as "NULL". The #-named value is
            // masked, and a trailing name without a value gets "NULL".
            var records = Records(() => new FunctionLog(log, "Open", "i", -1, "l", 5000000000L, "s", "é",
                "b", new byte[] { 0x01, 0xff }, "o", (short)7, "n", null, "#pin", 1234, "odd"));
            Assert.Equal(new[] { "-> " + Open() + " i=4294967295 l=5000000000 s=\"é\" b=01ff o=\"7\" n=\"NULL\" #pin=*** odd=\"NULL\"" }, records);
        }

        [Fact]
        public void LevelGate_AtWarnDropsVerbAndInfo()
        {
            var func = new FunctionLog(log, "Open");
            // The level is raised after construction, so the gate is applied per message: VERB and
            // INFO are dropped, WARN and ERR kept.
            LogCTX.logLevel = (int)FunctionLog.logLevel.logLevel_WARN;
            var records = Records(() =>
            {
                func.VERB("v");
                func.INFO("i");
                func.WARN("w");
                func.ERR("e");
            });
            Assert.Equal(new[] { ".. " + Open() + " w", ".. " + Open() + " e" }, records);
        }

        [Fact]
        public void Leave_ExplicitCodeWinsAndStoredValuesComeFirst()
        {
            var func = new FunctionLog(log, "Open");
            // The explicit 5 overrides the stored 3, and the stored pairs come before the exit's
            // own.
            func.setRetValue(3, "why", "stored");
            var records = Records(() => func.EXIT_ERR(5, "done", "no"));
            Assert.Equal(new[] { "<- " + Open() + " rv=5 why=\"stored\" done=\"no\"" }, records);
        }

        [Fact]
        public void ExceptAndContinue_LeavesZeroWithoutExceptionValues()
        {
            var ex = Thrown(new InvalidOperationException("skip"));
            var func = new FunctionLog(log, "Open");
            // Despite this earlier EXCEPT, after EXCEPT_AND_CONTINUE the leave record has rv=0 and
            // no exception values.
            func.EXCEPT(new InvalidOperationException("earlier"));
            var records = Records(() =>
            {
                func.EXCEPT_AND_CONTINUE("going on", ex);
                func.EXIT();
            });
            Assert.Equal(new[] { ".. " + Open() + " going on" + ExceptionValues(ex), "<- " + Open() + " rv=0" }, records);
        }

        [Fact]
        public void ExceptInner_TakesTheInnerExceptionOneLevelOnly()
        {
            // Outer wraps inner, which wraps deepest. The records must carry inner's message and
            // HResult.
            var inner = new ArgumentException("inner", new FormatException("deepest"));
            var func = new FunctionLog(log, "Open");
            var records = Records(() =>
            {
                func.EXCEPT_INNER(new InvalidOperationException("outer", inner));
                func.EXIT();
            });
            Assert.Contains(" Exception=\"inner\" ", records[0]);
            Assert.StartsWith("<- " + Open() + " rv=" + inner.HResult + " Exception=\"inner\" ", records[1]);
        }
    }
}
