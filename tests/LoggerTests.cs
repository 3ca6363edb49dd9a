/*
 * Checks the text and XML files written by the process-wide ScriptLogger. Runs that end with
 * LogEndScriptSuccess, which ends the process, are made by starting this test assembly as a
 * program under mono and reading the file it leaves. The other tests drive the shared Log directly
 * in application mode, where an end-script error throws instead of exiting. Each test starts its
 * logs in its own folder, then checks exact lines or queries the XML with XPath for loops, events,
 * statistics and results.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using ModuleLogger;
using Xunit;

namespace Testing_UserInterface.Tests
{
    public class LoggerTests : TestBase
    {
        /// <summary>
        /// This is the test assembly itself, whose entry point writes a fixed sequence of messages
        /// and ends with success.
        /// </summary>
        static readonly string TestProgram = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Testing_UserInterface.Tests.exe");

        /// <summary>Runs the logger program of this assembly, which ends with success.</summary>
        string[] RunLoggerProgram(string type, string extension)
        {
            // The path is passed without extension and the logger adds ".log" or ".xml"; a nonzero
            // exit code fails the test before the file is read.
            Assert.Equal(0, Run("mono", "\"" + TestProgram + "\" " + type + " \"" + InFolder("logger") + "\"", Folder));
            return File.ReadAllLines(InFolder("logger" + extension));
        }

        [Fact]
        public void TextLogRecordsMessagesStatisticsAndSuccess()
        {
            string[] lines = RunLoggerProgram("text", ".log");

            // Eight lines trace the program's five messages: the debug message is not written
            // outside debug mode, the pass is counted as a comment to give 2, and the run is still
            // PASSED though an error was logged. Each message line ends with a space after its
            // text.
            Assert.StartsWith("Test 'logger' starts in ", lines[0]);
            Assert.EndsWith("] a comment ", lines[1]);
            Assert.EndsWith("] a pass ", lines[2]);
            Assert.Contains("] (WW) a warning", lines[3]);
            Assert.Contains("] (EE) an error", lines[4]);
            Assert.Contains("] Test statistics: 2 comment(s), 1 warning(s), 1 error(s).", lines[5]);
            Assert.Equal("Test PASSED.", lines[6]);
            Assert.StartsWith("Test runtime ", lines[7]);
            Assert.Equal(8, lines.Length);
        }

        [Fact]
        public void NewXmlLogHoldsOneLoopWithEventsStatisticsAndPass()
        {
            RunLoggerProgram("xml", ".xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(InFolder("logger.xml"));

            Assert.Equal("test_group", doc.DocumentElement.Name);
            Assert.Equal("logger", doc.DocumentElement.GetAttribute("name"));
            XmlElement loop = (XmlElement)doc.SelectSingleNode("/test_group/loop[@loop='0']");
            Assert.Single(doc.SelectNodes("/test_group/loop"));
            // Unlike the text log, the XML log holds the debug message, yet the statistics stay at
            // 2, 1, 1, so the debug message is not counted.
            Assert.Equal("a comment", loop.SelectSingleNode("event[@severity='COMMENT'][string='a comment']/string").InnerText);
            Assert.Equal("a pass", loop.SelectSingleNode("event[@severity='PASS']/string").InnerText);
            Assert.Equal("a warning", loop.SelectSingleNode("event[@severity='WARNING']/string").InnerText);
            Assert.Equal("a debug message", loop.SelectSingleNode("event[@severity='DEBUG_INFO'][string='a debug message']/string").InnerText);
            Assert.Equal("an error", loop.SelectSingleNode("event[@severity='ERROR']/string").InnerText);
            XmlElement stats = (XmlElement)loop.SelectSingleNode("stats");
            Assert.Equal("2 1 1", stats.GetAttribute("comments") + " " + stats.GetAttribute("warnings") + " " + stats.GetAttribute("errors"));
            Assert.Equal("pass", ((XmlElement)loop.SelectSingleNode("result")).GetAttribute("result"));
        }

        [Fact]
        public void DebugModeLogRecordsTheEnvironmentAfterItsHeader()
        {
            // Debug mode adds three lines right after the header: the culture with its decimal
            // separator, the OS version and the runtime version.
            string[] lines = File.ReadAllLines(StartTextLog(true));

            Assert.StartsWith("Test 'test' starts in ", lines[0]);
            Assert.Contains("] (DD) Culture: " + System.Globalization.CultureInfo.CurrentCulture.Name + ", decimal separator '", lines[1]);
            Assert.Contains("] (DD) OS version: " + Environment.OSVersion + ".", lines[2]);
            Assert.Contains("] (DD) Runtime version: " + Environment.Version + ".", lines[3]);
        }

        [Fact]
        public void AppendingToATextLogWritesADividerAndAHeader()
        {
            string path = StartTextLog(false);
            Log.LogMessage(ScriptLogger.MsgSeverity.COMMENT, "first run");
            StartTextLog(false);
            Log.LogMessage(ScriptLogger.MsgSeverity.COMMENT, "second run");

            // Restarting on the same path appends and writes no statistics or result for the first
            // run: the header, "first run", a 50-dash divider, the new header and "second run"
            // make exactly five lines.
            string[] lines = File.ReadAllLines(path);
            Assert.Equal(5, lines.Length);
            Assert.Equal(new string('-', 50), lines[2]);
            Assert.StartsWith("Test 'test' starts in ", lines[3]);
            Assert.EndsWith("second run ", lines[4]);
        }

        [Fact]
        public void CountersSkipDebugMessagesOutsideDebugModeAndResetWithComments()
        {
            string path = StartTextLog(false);
            Log.LogMessage(ScriptLogger.MsgSeverity.COMMENT, "one");
            // INFO is counted as a comment, so COMMENT and INFO give the 2; DEBUG_INFO outside
            // debug mode is neither written nor counted.
            Log.LogMessage(ScriptLogger.MsgSeverity.INFO, "two");
            Log.LogMessage(ScriptLogger.MsgSeverity.WARNING, "three");
            Log.LogMessage(ScriptLogger.MsgSeverity.ERROR, "four");
            Log.LogMessage(ScriptLogger.MsgSeverity.DEBUG_INFO, "hidden");
            Assert.Equal(new[] { 2, 1, 1 }, new[] { Log.GetCommentCount(), Log.GetWarningCount(), Log.GetErrorCount() });

            // Each counter's reset logs how many were counted before it was zeroed, and the three
            // Contains checks below read those lines back.
            Log.ResetCounters();

            // The warning and error resets are logged as comments after the comment reset.
            Assert.Equal(new[] { 2, 0, 0 }, new[] { Log.GetCommentCount(), Log.GetWarningCount(), Log.GetErrorCount() });
            string text = File.ReadAllText(path);
            Assert.DoesNotContain("hidden", text);
            Assert.Contains("Comment counter was reset. 2 comment(s) have been counted since last reset.", text);
            Assert.Contains("Warning counter was reset. 1 warning(s) have been counted since last reset.", text);
            Assert.Contains("Error counter was reset. 1 error(s) have been counted since last reset.", text);
        }

        [Fact]
        public void EndScriptErrorLogsTheFailureAndThrowsInApplicationMode()
        {
            string path = StartTextLog(false);
            bool failActionRan = false;
            // Log is shared by all tests, so the action is cleared in finally before any later
            // test runs.
            Log.FailAction = () => failActionRan = true;
            try
            {
                // LogEndScriptError calls FailAction, writes the error, statistics, FAILED and
                // runtime lines, and in application mode throws with the error text in its
                // message.
                AssertEndsScript("(EE) it broke", () => Log.LogEndScriptError("it broke"));
            }
            finally
            {
                Log.FailAction = null;
            }

            Assert.True(failActionRan);
            string[] lines = File.ReadAllLines(path);
            Assert.Contains("] (EE) it broke", lines[1]);
            // The fresh log counts from zero, so only this error appears in the statistics.
            Assert.Contains("Test statistics: 0 comment(s), 0 warning(s), 1 error(s).", lines[2]);
            Assert.Equal("Test FAILED.", lines[3]);
            Assert.StartsWith("Test runtime ", lines[4]);
        }

        [Fact]
        public void SecondXmlStartAppendsALoopAndAFailureEndsIt()
        {
            string path = InFolder("run");
            Log.StartNewLog(path, "run", LogType.XML);
            Log.LogMessage(ScriptLogger.MsgSeverity.WARNING, "first");
            // Starting again on the same file adds loop 1 after loop 0, and loop 0 is left without
            // a result element, as checked below.
            Log.StartNewLog(path, "run", LogType.XML);
            AssertEndsScript("it failed", () => Log.LogEndScriptError("it failed"));

            XmlDocument doc = new XmlDocument();
            doc.Load(path + ".xml");
            Assert.Equal(new[] { "0", "1" }, doc.SelectNodes("/test_group/loop").Cast<XmlElement>().Select(l => l.GetAttribute("loop")));
            Assert.Null(doc.SelectSingleNode("/test_group/loop[@loop='0']/result"));
            XmlElement failure = (XmlElement)doc.SelectSingleNode("/test_group/loop[@loop='1']/event[@severity='ERROR']");
            // The error that ends the script carries failure="FATAL ERROR", and loop 1 closes with
            // result fail.
            Assert.Equal("FATAL ERROR", failure.GetAttribute("failure"));
            Assert.Equal("fail", ((XmlElement)doc.SelectSingleNode("/test_group/loop[@loop='1']/result")).GetAttribute("result"));
        }

        [Fact]
        public void CutOffXmlLogIsRepairedAndContinuedThenClosedByATextLog()
        {
            string path = InFolder("cut");
            // The log is cut off inside loop 0 with no closing tags, so it cannot be loaded as XML
            // until repaired.
            File.WriteAllText(path + ".xml", "<?xml version=\"1.0\"?>\r\n<test_group name=\"cut\">\r\n\t<loop loop=\"0\">\r\n\t\t<start>then</start>\r\n");
            // Starting the XML log closes this text log in its own mode.
            StartTextLog(false);
            // The repair keeps loop 0 with its start text and continues the file with a new loop
            // 1.
            Log.StartNewLog(path, "cut", LogType.XML);
            Log.LogMessage(ScriptLogger.MsgSeverity.WARNING, "after repair");
            // Starting a text log closes the XML log in its own mode.
            StartTextLog(false);

            XmlDocument doc = new XmlDocument();
            doc.Load(path + ".xml");
            Assert.Equal("then", doc.SelectSingleNode("/test_group/loop[@loop='0']/start").InnerText);
            Assert.Equal("after repair", doc.SelectSingleNode("/test_group/loop[@loop='1']/event[@severity='WARNING']/string").InnerText);
            // The closing tags written when the text log starts go to the XML file, and none of
            // them lands in test.log.
            Assert.DoesNotContain("</loop>", File.ReadAllText(InFolder("test.log")));
        }
    }
}
