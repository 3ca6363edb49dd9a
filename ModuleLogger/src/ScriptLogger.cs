/*
 * Writes a test run's log to one file, either as plain text lines or as XML appended to an
 * existing results document, and ends the process when a test passes or fails. StartNewLog binds
 * five private delegates to the text or XML variants, opens the file through StartLog and starts
 * the stopwatch. Every later message goes from LogMessage to HandleMessage to WriteToTextFile,
 * which is the one place that touches the StreamWriter, under a lock. The error, warning and
 * comment counters are shared session state that the statistics writers report. A failing event or
 * LogEndScriptError writes statistics, the result and closing tags, then waits and exits or
 * throws; LogEndScriptSuccess exits with code 0.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml;
using System.Threading;

namespace ModuleLogger
{
    /// <summary>
    /// Chooses the file extension and the set of writer methods that StartNewLog binds.
    /// </summary>
    [Serializable]
    public enum LogType
    {
        PlainText = 0,
        XML
    }

    public class ScriptLogger
    {
        /// <summary>
        /// Created once when the class is first used; the constructor is private, so code outside
        /// the class reaches the logger through Instance.
        /// </summary>
        static ScriptLogger instance = new ScriptLogger();
        
        public static ScriptLogger Instance
        {
            get { return instance; }
        }

        public static bool State
        {
            get { return instance == null ? false : true; }
        }

        /// <summary>
        /// Decides how WaitForDelayedMsg ends a failed test: true throws an exception carrying the
        /// event text, false ends the process with exit code 1.
        /// </summary>
        public static bool ApplicationMode = false;

        public delegate void HandleMessageAction(TestEvent e);
        public delegate void LogFailAction();
        public delegate void LogFailActionDelegate();
        public delegate void LogStatisticsAction();
        public delegate void LogSuccessAction();
        public delegate void StartLogAction(string testName);

        /// <summary>
        /// LogMessage counts INFO and PASS as comments and never counts DEBUG_INFO;
        /// TestEvent.ToString indexes a name array by these numeric values, so reordering or
        /// inserting members shifts its labels.
        /// </summary>
        [Serializable]
        public enum MsgSeverity
        {
            COMMENT = 0,
            WARNING,
            DEBUG_INFO,
            ERROR,
            INFO,
            PASS
        };

        /// <summary>
        /// Process exit codes passed to Environment.Exit.
        /// </summary>
        readonly int ERR_TEST_SUCCEEDED = 0;
        readonly int ERR_TEST_FAILED = 1;
        /// <summary>
        /// Seconds that WaitForDelayedMsg keeps pumping messages; multiplied by 1000 to compare
        /// with milliseconds, so 2 gives about 2000 ms.
        /// </summary>
        readonly int DELAYED_MESSAGES_TIME = 2;

        StreamWriter m_sw; //Stream writer for log file.
        string m_file; //File path.
        Stopwatch m_stopWatch;
        bool m_debug;
        /// <summary>
        /// Serializes writes and flushes from any thread; WriteToTextFile is the only method that
        /// takes it.
        /// </summary>
        Object m_fileWritingLock = new Object();
        /// <summary>
        /// Cleared by StartNewLog and the Reset methods, raised by LogMessage and
        /// LogEndScriptError, and printed by the statistics writers.
        /// </summary>
        private int error_count;
        private int warning_count;
        private int comment_count;
        /// <summary>
        /// Closing tag of the XML root, written last by FinishLog; taken from the loaded document's
        /// root when appending, or set to the test_group tag for a new file.
        /// </summary>
        string docElement = string.Empty;
        Object m_errorWaitingLock = new Object();
        /// <summary>
        /// Called first by LogEndScriptError, before the error is counted or written and before the
        /// initialization check.
        /// </summary>
        public LogFailActionDelegate FailAction;

        /// <summary>
        /// Bound together by StartNewLog to either the text or the XML method set; they stay null
        /// until then, which is what LogMessage and LogEndScriptError test to detect an unstarted
        /// log.
        /// </summary>
        private StartLogAction StartLog;
        private HandleMessageAction HandleMessage;
        private LogSuccessAction LogSuccess;
        private LogFailAction LogFail;
        private LogStatisticsAction LogStatistics;
        /// <summary>
        /// Read by FinishLog to decide whether XML closing tags must be written.
        /// </summary>
        private LogType LogMode = LogType.PlainText;

        /// <summary>
        /// Flushes after every line so the file is complete up to the last message even if the
        /// process exits right after; does nothing when no writer is open, e.g. after FinishLog or
        /// a failed open.
        /// </summary>
        void WriteToTextFile(string message)
        {
            lock (m_fileWritingLock)
            {
                if (m_sw != null)
                {
                    m_sw.WriteLine(message);
                    m_sw.Flush();
                }
            }
        }

        private ScriptLogger()
        {
        }

        /// <summary>
        /// Closes the log if the object is collected while a file is still open; exceptions are
        /// swallowed because one escaping a finalizer ends the process.
        /// </summary>
        ~ScriptLogger()
        {
            try
            {
                FinishLog();
            }
            catch { }
        }

        /// <summary>
        /// Start a new log with defined name as a text log by default.
        /// </summary>
        /// <param name="file">File that is logged to.</param>
        /// <param name="testName">Started testcase.</param>
        public void StartNewLog(string file, string testName)
        {
            StartNewLog(file, testName, false, LogType.PlainText);
		}


        /// <summary>
        /// Start a new log with defined name.
        /// </summary>
        /// <param name="file">File that is logged to.</param>
        /// <param name="testName">Started testcase.</param>
        /// <param name="type">Log type.</param>
		public void StartNewLog(string file, string testName, LogType type) {
            // This overload turns debug output on.
            StartNewLog(file, testName, true, type);
		}

        /// <summary>
        /// Start a new log with defined name.
        /// </summary>
        /// <param name="file">File that is logged to.</param>
        /// <param name="testName">Started testcase.</param>
        /// <param name="debugMode">True if debug messages of this logger should be output to log file.</param>
        public void StartNewLog(string file, string testName, bool debugMode)
        {
            StartNewLog(file, testName, debugMode, LogType.PlainText);
        }

        /// <summary>
        /// Start a new log with defined name.
        /// </summary>
        /// <param name="file">File that is logged to.</param>
        /// <param name="testName">Started testcase.</param>
        /// <param name="debugMode">True if debug messages of this logger should be output to log file.</param>
        /// <param name="type">Log type.</param>
        public void StartNewLog(string file, string testName, bool debugMode, LogType type)
        {
            // Closes any log still open so its XML closing tags go to the old file before m_file
            // changes.
            if(m_sw != null)
                FinishLog();

            //Reset counters
            error_count = 0;
            warning_count = 0;
            comment_count = 0;

            m_debug = debugMode;

            ScriptLogger.Instance.LogMode = type;
            m_file = file;        

            // The extension is appended to the given path, e.g. "results" with XML becomes
            // "results.xml".
            switch (type)
            {
                
                case LogType.PlainText:
                    StartLog = StartTextLog;
                    HandleMessage = WriteTextEvent;
                    LogSuccess = LogSuccessText;
                    LogFail = LogFailText;
                    LogStatistics = LogStatisticsText;
                    m_file += ".log";
                    break;
                    
                case LogType.XML:
                    StartLog = StartXMLLog;
                    HandleMessage = WriteXMLEvent;
                    LogSuccess = LogSuccessXML;
                    LogFail = LogFailXML;
                    LogStatistics = LogStatisticsXML;
                    m_file += ".xml";
                    break;
            }

            // StartLog must open the file before LogEnvironmentSetting writes through
            // HandleMessage, and the stopwatch starts last so the reported runtime excludes setup.
            StartLog(testName);
            LogEnvironmentSetting();
            m_stopWatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Opens the XML file so each run appends one loop element: an existing document is loaded
        /// (repaired if truncated) and its root closing tag is cut off the end so new content lands
        /// inside the root, and FinishLog later writes that tag back from docElement; a new file
        /// gets the declaration, a stylesheet instruction and a test_group root.
        /// </summary>
        private void StartXMLLog(string testName)
        {

            XmlDocument doc = new XmlDocument();
            //if file already exists, we try to add a test script info to it.
            if (File.Exists(m_file))
            {
                //We also try to recover corrupted file.
                try
                {
                    doc.Load(m_file);
                }
                catch (XmlException e)
                {
                    // Repairs a file whose writer stopped before FinishLog: the parser's message
                    // lists the unclosed elements and a closing tag is appended for each. E.g.
                    // text "a, b. Line" after ": " is cut at the first period and split into "a,"
                    // and "b"; commas are stripped and two tabs with </a>, then one tab with </b>,
                    // are written.
                    Console.WriteLine("Corrupted XML file detected. Trying to recover...");
                   
                    Console.WriteLine("Detecting corrupted tags.");
                    StreamWriter rw=new StreamWriter(m_file,true);
                    // Any other parse failure ends here with an exception after the writer is
                    // closed.
                    if (!e.Message.Contains("Unexpected end of file has occurred. The following elements are not closed: "))
                    {
                        Console.WriteLine("File structure not recognized. Please delete "+m_file+" and try again.");
                        rw.Close();
                       throw new Exception("File structure not recognized. Please delete "+m_file+" and try again.");
                    }
                    string corruptedText = e.Message.Substring(e.Message.IndexOf(": ")+2);
                    
                    string[] corruptedTags=corruptedText.Substring(0,corruptedText.IndexOf(".")).Split(' ');
                    for (int k = 0; k < corruptedTags.Length; k++)
                    {
                        Console.WriteLine("Item found: " + corruptedTags[k]);
                        corruptedTags[k]=corruptedTags[k].Replace(",","");
                        rw.AutoFlush=true;
                        rw.Write(new string('\t', corruptedTags.Length-k));
                        rw.Write("</"+corruptedTags[k]+">\r\n");
                    }
                    rw.Close();
                    //Crashed file should now be ok.
                    try
                    {
                        // The repaired file is parsed again; if it still fails, the process ends
                        // with exit code 1.
                        doc.Load(m_file);
                        Console.WriteLine("File repaired successfully.");
                    }
                    catch (XmlException err)
                    {
                        Console.WriteLine("File repair was not successfull." + err.Message);
                        System.Environment.Exit(ERR_TEST_FAILED);
                    }
                }
                //root element of xml file
                docElement = "</" + doc.DocumentElement.Name + ">";
                
                try
                {
                    // Truncates the file just before its last '<', removing the root's closing
                    // tag. Each pass reads the byte at Length−n after seeking −n and leaves
                    // lastTagSymbol at n+1, so SetLength keeps Length−n bytes: for a file ending
                    // "</r>" the '<' is found at n=4 and those four bytes go.
                    using (System.IO.FileStream fs = new FileStream(m_file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        fs.Seek(-1, SeekOrigin.End);
                        int lastTagSymbol = 0;

                        while (fs.ReadByte() != '<')
                        {
                            fs.Seek(-lastTagSymbol, SeekOrigin.End);
                            lastTagSymbol++;
                        }

                        fs.SetLength(fs.Length - lastTagSymbol + 1);
                        fs.Close();
                        // Reopened for appending only after the FileStream is closed.
                        m_sw = File.AppendText(m_file);
                        m_sw.AutoFlush = true;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error opening XML file.");
                    e.Message.ToString();
                    System.Environment.Exit(ERR_TEST_FAILED);
                }
            }
            else
            {
                // well, we could just start new log.
                try
                {
                    // AppendText creates the missing file; the header and root start tag go first,
                    // with the test name escaped for use in an attribute.
                    m_sw = File.AppendText(m_file);
                    WriteToTextFile(
                       "<?xml version=\"1.0\"?>");
                    WriteToTextFile(
                        "<?xml-stylesheet type=\"text/css\" href=\"PAT_results.css\"?>");

                    docElement = "</test_group>";
                    WriteToTextFile("<test_group name=\"" + System.Security.SecurityElement.Escape(testName) +"\">");
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error opening XML file.");
                    e.Message.ToString();
                    System.Environment.Exit(ERR_TEST_FAILED);
                }
            }

            // Numbers this run by the child count of the loaded document's last node, so a root
            // already holding two children gives loop="2"; a new file starts at 0.
            if (doc.DocumentElement != null)
            {
                int loop = doc.LastChild.ChildNodes.Count;
                WriteToTextFile("\t<loop loop=\"" + loop + "\">");
            }
            else
            {
                WriteToTextFile("\t<loop loop=\"0\">");
            }
            SpecialXMLEvent("start", System.DateTime.Now.ToString());
        }

        /// <summary>
        /// Writes a simple element at event depth, e.g. ("start", t) gives two tabs then
        /// &lt;start&gt;t&lt;/start&gt;; msgText is inserted unchanged.
        /// </summary>
        private void SpecialXMLEvent(string name, string msgText)
        {
            WriteToTextFile("\t\t<" + name + ">" + msgText + "</" + name + ">");
        }

        /// <summary>
        /// Turns an event into indented lines inside the current loop element: the serializer
        /// output is reparsed to get compact InnerXml, and each "&gt;&lt;" boundary becomes a line
        /// break plus three tabs. E.g. &lt;event …&gt;&lt;string&gt;m&lt;/string&gt;&lt;/event&gt;
        /// gives the event tag at two tabs, the string line at three, and the closing tag at three
        /// until the last tab is removed to align it with the opening tag.
        /// </summary>
        public void WriteXMLEvent(TestEvent e)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(TestEvent));
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace keeps xmlns declarations off the
            // event element.
            namespaces.Add("", "");
            MemoryStream memoryStream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.OmitXmlDeclaration = true;
            settings.Encoding = System.Text.Encoding.UTF8;
            XmlWriter writer = XmlWriter.Create(memoryStream, settings);

            serializer.Serialize(writer, e, namespaces);

            memoryStream.Position = 0;
            XmlDocument doc = new XmlDocument();
            doc.Load(memoryStream);

            string xml = "\t\t" + doc.InnerXml.Replace("><", ">\r\n\t\t\t<");
            // removing extra space
            xml = xml.Remove(xml.LastIndexOf('\t'), 1);
            WriteToTextFile(xml);

            // Statistics go first because LogFail closes the file through FinishLog and later
            // writes would be dropped; WaitForDelayedMsg then exits or throws, so a failing event
            // never returns from here.
            if (e.TestFail)
            {
                LogStatistics();
                LogFail();
                WaitForDelayedMsg(e);
            }
        }

        /// <summary>
        /// Appends to an existing file after a 50-dash separator, or creates a new one. A non-empty
        /// name is quoted with a trailing space, e.g. "Login" gives "Test 'Login' starts in " plus
        /// the timestamp; a null or empty name gives "Test starts in ". Open errors are only
        /// printed, leaving m_sw null so later writes do nothing.
        /// </summary>
        private void StartTextLog(string testName)
        {
            try
            {
                if (File.Exists(m_file))
                {
                    m_sw = File.AppendText(m_file);
                    WriteToTextFile(new String('-', 50));
                } else
                {
                    m_sw = new StreamWriter(m_file);
                    m_sw.AutoFlush = true;
                }

                if (testName != null && testName.Length > 0)
                    testName = "'" + testName + "' ";

                WriteToTextFile("Test " + testName + "starts in " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while opening log file: " + e.Message);
            }
        }

        /// <summary>
        /// Logs the culture, OS and runtime that a run's numbers and times depend on, as debug
        /// messages, so only in debug mode and counted nowhere.
        /// </summary>
        public void LogEnvironmentSetting()
        {
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            LogMessage(MsgSeverity.DEBUG_INFO, "Culture: " + culture.Name + ", decimal separator '" + culture.NumberFormat.NumberDecimalSeparator + "'.");
            LogMessage(MsgSeverity.DEBUG_INFO, "OS version: " + Environment.OSVersion + ".");
            LogMessage(MsgSeverity.DEBUG_INFO, "Runtime version: " + Environment.Version + ".");
        }

        /// <summary>
        /// Return error count of current log session.
        /// </summary>
        /// <returns>Error count.</returns>
        public int GetErrorCount()
        {
            return error_count;
        }

        /// <summary>
        /// Return warning count of current log session.
        /// </summary>
        /// <returns>Warning count.</returns>
        public int GetWarningCount()
        {
            return warning_count;
        }

        /// <summary>
        /// Return comment count of current log session.
        /// </summary>
        /// <returns>Comment count.</returns>
        public int GetCommentCount()
        {
            return comment_count;
        }

        /// <summary>
        /// Reset error count of current log session.
        /// </summary>
        public void ResetErrorCounter()
        {
            // The reset note is itself a COMMENT, so it raises comment_count; with nothing
            // counted, no note is written.
            if (error_count > 0)
            {
                LogMessage(MsgSeverity.COMMENT, "Error counter was reset. " + error_count.ToString() + " error(s) have been counted since last reset.");
            }
            error_count = 0;
        }

        /// <summary>
        /// Reset warning count of current log session.
        /// </summary>
        public void ResetWarningCounter()
        {
            if (warning_count > 0)
            {
                LogMessage(MsgSeverity.COMMENT, "Warning counter was reset. " + warning_count.ToString() + " warning(s) have been counted since last reset.");
            }
            warning_count = 0;
        }

        /// <summary>
        /// Reset comment, warning and error counter.
        /// </summary>
        public void ResetCounters()
        {
            // Comments are reset first, so the notes from the warning and error resets are counted
            // afterwards: starting from 5 comments, 2 warnings and 1 error, this ends with 2
            // comments and no warnings or errors.
            ResetCommentCounter();
            ResetWarningCounter();
            ResetErrorCounter();
        }

        /// <summary>
        /// Reset comment count of current log session.
        /// </summary>
        public void ResetCommentCounter()
        {
            if (comment_count > 0)
            {
                LogMessage(MsgSeverity.COMMENT, "Comment counter was reset. " + comment_count.ToString() + " comment(s) have been counted since last reset.");
            }
            comment_count = 0;
        }

        /// <summary>
        /// Log statistics at the end of the File.
        /// To call before LogSuccess() or LogFail().
        /// </summary>
        private void LogStatisticsText()
        {
            // The text is built before LogMessage counts it, so the reported comment count
            // excludes this line, which then raises comment_count by one.
            LogMessage(MsgSeverity.COMMENT, "Test statistics: " + comment_count.ToString() + " comment(s), " + warning_count.ToString() + " warning(s), " + error_count.ToString() + " error(s).");
        }

        /// <summary>
        /// Log statistics at the end of the File.
        /// To call before LogSuccess() or LogFail().
        /// </summary>
        private void LogStatisticsXML()
        {
            // The runtime is rebuilt from whole components, dropping ticks below a millisecond:
            // 1.2345678 s elapsed prints as 00:00:01.2340000. Unlike the text variant, this writes
            // directly and counts nothing.
            WriteToTextFile("\t\t<stats comments=\"" + comment_count.ToString() + "\" " +
                "warnings=\"" + warning_count.ToString() + "\" " +
                "errors=\"" + error_count.ToString() + "\" " +
                "runtime=\"" + new System.TimeSpan(m_stopWatch.Elapsed.Days, m_stopWatch.Elapsed.Hours, m_stopWatch.Elapsed.Minutes, m_stopWatch.Elapsed.Seconds, m_stopWatch.Elapsed.Milliseconds) +
                "\"/>");
        }

        /// <summary>
        /// Write a defined event to Text File.
        /// </summary>
        /// <param name="e">Event to be written.</param>
        private void WriteTextEvent(TestEvent e)
        {
            // The line, statistics and FAILED result are written, closing the file; if writing
            // throws, the file is still closed, and either way WaitForDelayedMsg ends the run.
            if (e.TestFail)
            {
                try
                {
                    WriteToTextFile(e.ToString());
                    LogStatistics();
                    LogFail();
                }
                catch (Exception err)
                {
                    Console.WriteLine("Error while writing to log file: " + err + ".");
                    FinishLog();
                }
                WaitForDelayedMsg(e);
            }
            else
            {
                try
                {
                    WriteToTextFile(e.ToString());
                }
                catch (Exception err)
                {
                    Console.WriteLine("Error while writing to log file: " + err + ".");
                    FinishLog();
                }
            }
        }

        /// <summary>
        /// Keeps the Windows Forms message loop running for DELAYED_MESSAGES_TIME seconds in 15 ms
        /// steps so queued UI work still runs, then ends the test; it never returns normally.
        /// </summary>
        private void WaitForDelayedMsg(TestEvent e)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            do
            {
                Thread.Sleep(15);
                Application.DoEvents();
            } while (sw.ElapsedMilliseconds <= DELAYED_MESSAGES_TIME * 1000);

            if (ApplicationMode)
            {
                throw new Exception(e.ToString());
            }
            else
            {
                System.Environment.Exit(ERR_TEST_FAILED);
            }
        }



        /// <summary>
        /// Log a message with defined severity.
        /// </summary>
        /// <param name="severity">Severity level of message.</param>
        /// <param name="message">Message to be written to log.</param>
        public void LogMessage(MsgSeverity severity, String message)
        {
            // Throws until StartNewLog has bound a handler.
            if (HandleMessage == null)
            {
                throw new Exception("<ScriptLogger> Logging class have not been initialized yet!");
            }
            //Count messages
            switch (severity)
            {
                case MsgSeverity.COMMENT:
                case MsgSeverity.INFO:
                case MsgSeverity.PASS:
                    comment_count++;
                    break;
                case MsgSeverity.WARNING:
                    warning_count++;
                    break;
                case MsgSeverity.DEBUG_INFO:
                    // Debug messages return before the handler in non-debug mode, so they are
                    // neither written nor counted; in debug mode they are written but still not
                    // counted.
                    if (!m_debug)
                    {
                        return; //Prevent debug info if in non-debug mode
                    }
                    break;
                case MsgSeverity.ERROR:
                    error_count++;
                    break;
            }

            // Messages logged here never carry data or the fail flag, so they never take the
            // failure path.
            HandleMessage(new TestEvent(severity, message, "",false));
        }
             
        /// <summary>
        /// Print last message, log statistics and end log file.
        /// Exit with error code 1.
        /// User module specific messages have to be implemented elsewhere.
        /// </summary>
        public void LogEndScriptError(string message)
        {
            // FailAction runs before the initialization check, so it fires even when no log was
            // started.
            if (FailAction != null)
            {
                FailAction();
            }
            error_count++;
            if (HandleMessage == null)
            {
                throw new Exception("<ScriptLogger> Logging class have not been initialized yet!");
            }
            // The fail flag routes to the failure branch: statistics, the fail result, file
            // closed, then exit code 1 or an exception in ApplicationMode.
            HandleMessage(new TestEvent(MsgSeverity.ERROR, message, "",true));
        }

        /// <summary>
        /// Needs a started log, since LogStatistics and m_stopWatch are unset before StartNewLog.
        /// Statistics go before LogSuccess because LogSuccess closes the file.
        /// </summary>
        public void LogEndScriptSuccess()
        {
            LogStatistics();
            m_stopWatch.Stop();

            //Log test end and close stream writer.
            LogSuccess();

            System.Environment.Exit(ERR_TEST_SUCCEEDED);
        }

        private void LogSuccessText()
        {
            WriteToTextFile("Test PASSED.");
            WriteToTextFile("Test runtime " + new System.TimeSpan(m_stopWatch.Elapsed.Days, m_stopWatch.Elapsed.Hours, m_stopWatch.Elapsed.Minutes, m_stopWatch.Elapsed.Seconds, m_stopWatch.Elapsed.Milliseconds));
            FinishLog();
        }

        private void LogSuccessXML()
        {
            WriteToTextFile("\t\t<result result=\"pass\"/>");
            FinishLog();
        }

        private void LogFailText()
        {
            WriteToTextFile("Test FAILED.");
            WriteToTextFile("Test runtime " + new System.TimeSpan(m_stopWatch.Elapsed.Days, m_stopWatch.Elapsed.Hours, m_stopWatch.Elapsed.Minutes, m_stopWatch.Elapsed.Seconds, m_stopWatch.Elapsed.Milliseconds));
            FinishLog();
        }

        private void LogFailXML()
        {
            WriteToTextFile("\t\t<result result=\"fail\"/>");
            FinishLog();
        }

        /// <summary>
        /// Finish log writing to file and close the file.
        /// </summary>
        private void FinishLog()
        {
            // In XML mode the loop element and then the root are closed, restoring the tag
            // StartXMLLog cut off; once the writer is nulled, a second call writes nothing because
            // WriteToTextFile skips a null writer.
            switch (ScriptLogger.Instance.LogMode)
            {
                case LogType.XML:
                    WriteToTextFile("\t</loop>");
                    WriteToTextFile(docElement);
                    break;
                case LogType.PlainText:
                    break;
            }

            if (m_sw != null)
            {
                m_sw.Close();
                m_sw = null;
            }
        }
    }
}
