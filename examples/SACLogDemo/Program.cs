/*
 * Runs one traced call of the "Demo" module through every message level, an exception, an error
 * exit and a standalone exception record. It then switches logging off and on, and prints where
 * the log file is. The FunctionLog takes its module and enabled state from the LogCTX created
 * first. Logging is switched back on before the path is printed.
 */
using System;
using System.IO;
using SACLogNET;

namespace SACLogDemo
{
    /// <summary>
    /// Traces one function call of a "Demo" module through SACLog, then prints where the log went.
    /// </summary>
    class Program
    {
        static void Main()
        {
            LogCTX log = new LogCTX("Demo");
            Console.WriteLine("Logging enabled: " + log.IsEnabled);

            // Arguments after the function name are name/value pairs. The tests expect values
            // typed by their type and a value whose name starts with # written as ***.
            var open = new FunctionLog(log, "Open", "path", "a.txt", "count", 3, "size", 5000000000L,
                "blob", new byte[] { 0x01, 0xff }, "#pin", "1234", "ok", true);
            open.VERB("verbose", "step", 1);
            open.INFO("info", "step", 2);
            open.WARN("warning", "step", 3);
            open.ERR("error", "step", 4);
            try
            {
                File.OpenRead("missing.txt");
            }
            catch (Exception ex)
            {
                open.EXCEPT(ex, "file", "missing.txt");
            }
            open.EXIT_ERR(7, "done", "no");

            LogCTX.WriteException(new InvalidOperationException("one-off failure"), "Demo", "Close");

            // While logging is off, the FunctionLog below should write nothing, as the EnableLog
            // test asserts for two modules.
            LogCTX.enableLog(0);
            Console.WriteLine("Logging enabled after enableLog(0): " + log.IsEnabled);
            var off = new FunctionLog(log, "WhileOff");
            off.INFO("not written");
            off.EXIT();
            LogCTX.enableLog(1);
            Console.WriteLine("Logging enabled after enableLog(1): " + log.IsEnabled);

            // Same rule the tests use: SACLOG_FILE when set and non-empty, else SACLog.log
            // resolved against the working directory.
            string file = Environment.GetEnvironmentVariable("SACLOG_FILE");
            Console.WriteLine("Log written to " + Path.GetFullPath(string.IsNullOrEmpty(file) ? "SACLog.log" : file));
        }
    }
}
