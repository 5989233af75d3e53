/*
 * Sets up per-command logging on top of System.Diagnostics.Trace: a factory adds a timestamped log
 * file listener, an optional response file listener and a buffered transcript listener, and hands
 * out named loggers that write through Trace. The factory constructor installs the file listener
 * before it opens the session logger, so the first session line already reaches the file.
 * Disposing the factory writes the buffered transcript and the session end line, then detaches and
 * closes the listeners. Each SelsaVioLogger filters by level, masks Password element text,
 * prefixes time, session name and level initial, and writes one flushed Trace line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;

namespace SelsaVio
{
    /// <summary>
    /// Owns the listeners it adds to the global Trace.Listeners collection and removes them again
    /// in Dispose, so the log file stays open for the factory's whole lifetime.
    /// </summary>
    public sealed class SelsaVioLoggerFactory : IDisposable
    {
        /// <summary>
        /// Threshold handed to every logger MakeLogger builds; the SelsaVioUnitTest value switches
        /// MakeLogger to loggers that discard everything.
        /// </summary>
        private readonly LogLevel logLevel;
        /// <summary>
        /// Brackets the whole run with start and end lines; set to null in Dispose so a second
        /// Dispose skips the transcript and end line.
        /// </summary>
        private SelsaVioLogger sessionLogger;
        /// <summary>
        /// Stays null when no log path is given or the file cannot be created; SRMCommand.LogFile
        /// reports it in error responses.
        /// </summary>
        public string logFile { get; private set; }
        private TraceSource pureRestTraceSource;
        private TextWriterTraceListener logFileListener;
        private ResponseFileTraceListener responseFileListener;
        public SelsaVioLoggerFactory(string commandName, LogLevel logLevel, string logPath = null, string responseFile = null)
        {
            this.logLevel = logLevel;
            // Must run before the session logger is built, because that logger's constructor
            // writes its start line through Trace straight away.
            SetupLogging(logPath, commandName);
            // Uses Trivia as its own threshold rather than the command's level, and replaces the
            // default Entering/Exiting lines with session start and end lines.
            sessionLogger = new SelsaVioLogger(
                "Logging session for " + commandName,
                LogLevel.Trivia,
                "*** Session started at log level " + logLevel.ToString() + " ***",
                "*** Session ended ***");

            LogSystemInfo();

            // The response listener is added only when an output file name is given; without one
            // no response file is written.
            if (!String.IsNullOrEmpty(responseFile))
            {
                responseFileListener = new ResponseFileTraceListener(responseFile, sessionLogger);
                Trace.Listeners.Add(responseFileListener);
            }
        }

        private void SetupLogging(string logPath, string commandName)
        {
            // With no path, only the listeners already on Trace receive output and logFile stays
            // null.
            if (string.IsNullOrEmpty(logPath))
            {
                Trace.WriteLine("Log path is empty.");
                return;
            }

            // Clean up old logs.
            try
            {
                var di = new DirectoryInfo(logPath);
                foreach (var fileInfo in di.GetFiles("*.log"))
                {
                    // Deletes .log files created more than 30 days before now, judged by creation
                    // time rather than last write time.
                    if (DateTime.Now - (new TimeSpan(30, 0, 0, 0)) > fileInfo.CreationTime)
                    {
                        fileInfo.Delete();
                    }
                }
            }
            catch (Exception exception)
            {
                // A cleanup failure, such as the folder not existing yet on a first run, is only
                // traced; the directory is created below and setup carries on.
                Trace.WriteLine("Failed to clean up log folder: " + exception);
            }

            // The name joins the command name, a local timestamp with up to seven trailing
            // fractional-second digits (F trims trailing zeros), and a new GUID, so two runs
            // started in the same instant still get distinct files.
            string fileName = string.Format(
                "{0}_{1}-{2}.log",
                commandName,
                DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-FFFFFFF", CultureInfo.InvariantCulture),
                Guid.NewGuid());

            try
            {
                Directory.CreateDirectory(logPath);
                logFile = Path.Combine(logPath, fileName);
                // StreamWriter creates the file; Trace.AutoFlush and the Flush in Log push each
                // line out as it is written.
                logFileListener = new TextWriterTraceListener(new StreamWriter(logFile));
                Trace.Listeners.Add(logFileListener);

                pureRestTraceSource = new TraceSource("PureStorage.Rest");
                // The listener's constructor also registers itself as
                // RestLibraryTraceListener.Instance, which Dispose reads to dump the buffered
                // text.
                pureRestTraceSource.Listeners.Add(new RestLibraryTraceListener());
            }
            catch (Exception exception)
            {
                // Reset so LogFile never reports a path whose writer was not opened.
                logFile = null;
                Trace.WriteLine("Failed to create log writer: " + exception);
            }
        }

        /// <summary>
        /// Order matters: the transcript and end line are written while the file listener is still
        /// attached, and that listener is removed and closed last.
        /// </summary>
        public void Dispose()
        {
            if (sessionLogger != null)
            {
                if (RestLibraryTraceListener.Instance != null)
                {
                    sessionLogger.Verbose("Rest Library transcript:");
                    sessionLogger.Verbose("{0}", RestLibraryTraceListener.Instance);
                    // Emptied after being copied into the log so it is not written again.
                    RestLibraryTraceListener.Instance.Clear();
                }
                sessionLogger.Dispose();
                sessionLogger = null;
            }

            // Closing the source flushes and closes its listeners; the field is not cleared, so
            // repeated Dispose calls close it again.
            if(pureRestTraceSource != null)
            {
                pureRestTraceSource.Close();
            }

            if (responseFileListener != null)
            {
                Trace.Listeners.Remove(responseFileListener);
                responseFileListener = null;
            }

            if (logFileListener != null)
            {
                Trace.Listeners.Remove(logFileListener);
                // Disposing the listener closes the StreamWriter and with it the log file.
                logFileListener.Dispose();
                logFileListener = null;
            }
        }

        /// <summary>
        /// Loggers are named "File.cs:Method", for example "Program.cs:ParseCommand", and each
        /// writes an Entering line on creation and Exiting on Dispose.
        /// </summary>
        public ISRALogger MakeLogger(string memberName, string sourceFilePath)
        {
            if (logLevel == LogLevel.SelsaVioUnitTest)
            {
                return new FakeLogger();
            }
            else
            {
                return new SelsaVioLogger(Path.GetFileName(sourceFilePath) + ":" + memberName, logLevel);
            }
        }

        private void LogSystemInfo()
        {
            sessionLogger.Verbose("SRA version: {0}", Utils.GetAssemblyAttribute<AssemblyInformationalVersionAttribute>("InformationalVersion"));
            sessionLogger.Verbose("Log path: {0}", logFile);
            sessionLogger.Verbose("Machine name: {0}", System.Environment.MachineName);
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, giving 32 or 64 here.
            sessionLogger.Verbose("Process is {0}-Bit.", IntPtr.Size * 8);
            if (IntPtr.Size != 8)
            {
                sessionLogger.Warning("Running as a non-64-Bit process is not supported.");
            }
            sessionLogger.Verbose("CLR version: {0}", System.Environment.Version);
            sessionLogger.Verbose("Operating System: {0}", System.Environment.OSVersion);
        }
    }

    /// <summary>
    /// No-op logger returned for the SelsaVioUnitTest level; every call is discarded, including
    /// SetOutput.
    /// </summary>
    public class FakeLogger : ISRALogger
    {
        public void Verbose(string formatString, params object[] parameters) { }
        public void Warning(string formatString, params object[] parameters) { }
        public void Error(string formatString, params object[] parameters) { }
        public void Exception(Exception exception) { }
        public void SetOutput(string output) { }
        public void Dispose() { }
    }

    /// <summary>
    /// Writes only two-argument Write calls, such as the one made by SelsaVioLogger.SetOutput, to
    /// the response file; every other Trace call is ignored.
    /// </summary>
    sealed class ResponseFileTraceListener : TraceListener
    {
        string responseFileName = null;
        ISRALogger errorLogger = null;

        public ResponseFileTraceListener(string responseFileName, ISRALogger errorLogger)
        {
            this.responseFileName = responseFileName;
            this.errorLogger = errorLogger;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        /// <summary>
        /// The message must be well-formed XML; each call recreates the file, so the last response
        /// written wins. On failure the error goes to the session logger, whose Trace.WriteLine
        /// this listener ignores, so logging the failure cannot loop back here.
        /// </summary>
        public override void Write(string message, string category)
        {
            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(message);

                using (var writer = new XmlTextWriter(responseFileName, Encoding.UTF8))
                {
                    // Formatting.None writes the document without added indentation or line
                    // breaks.
                    writer.Formatting = Formatting.None;
                    xdoc.WriteTo(writer);
                }
            }
            catch (Exception exc)
            {
                errorLogger.Error("Cannot write response to {0}.", responseFileName);
                errorLogger.Exception(exc);
            }
        }
        /// <summary>
        /// Ignoring one-argument writes keeps ordinary log lines out of the response file.
        /// </summary>
        public override void Write(string message)
        {
            return;
        }
        public override void WriteLine(string message)
        {
            return;
        }
    }

    sealed class RestLibraryTraceListener : TraceListener
    {
        /// <summary>
        /// Static, so the most recently constructed listener is the one the factory's Dispose
        /// reads.
        /// </summary>
        static RestLibraryTraceListener instance = null;
        public static RestLibraryTraceListener Instance {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Accumulates everything written to this listener until Clear; ToString returns the whole
        /// buffer.
        /// </summary>
        private StringBuilder restLibraryLog;

        public RestLibraryTraceListener()
        {
            instance = this;
            restLibraryLog = new StringBuilder();
        }

        public override void Write(string message)
        {
            restLibraryLog.Append(message);
        }

        public override void WriteLine(string message)
        {
            restLibraryLog.AppendLine(message);
        }

        public override string ToString()
        {
            return restLibraryLog.ToString();
        }

        public void Clear()
        {
            // Setting Length to zero empties the buffer while keeping its allocated capacity.
            restLibraryLog.Length = 0;
        }
        
    }

    /// <summary>
    /// Constructing writes the entry line and disposing writes the exit line, so wrapping a method
    /// body in a using block brackets it in the log.
    /// </summary>
    public sealed class SelsaVioLogger : ISRALogger
    {
        private readonly string sessionName;
        private readonly LogLevel minLogLevel;
        private readonly string exitMessage;
        internal SelsaVioLogger(string sessionName, LogLevel minLogLevel, string entryMessage = "Entering", string exitMessage = "Exiting")
        {
            this.sessionName = sessionName;
            this.minLogLevel = minLogLevel;
            this.exitMessage = exitMessage;

            VerboseVerbatim(entryMessage);
        }

        public void Dispose()
        {
            VerboseVerbatim(exitMessage);
        }

        public void Verbose(string formatString, params object[] parameters)
        {
            Log(LogLevel.Verbose, formatString, parameters);
        }

        public void Warning(string formatString, params object[] parameters)
        {
            Log(LogLevel.Warning, formatString, parameters);
        }

        public void Error(string formatString, params object[] parameters)
        {
            Log(LogLevel.Error, formatString, parameters);
        }

        public void Exception(Exception exception)
        {
            // Logs the full ToString text at Error level, including the type, message, stack trace
            // and inner exceptions.
            Error("{0}", exception.ToString());
        }

        public void SetOutput(string output)
        {
            // Trace.Write with a category calls each listener's Write(message, category): the
            // response listener saves the XML, while text listeners receive "Setting output: "
            // followed by the message.
            Trace.Write(output, "Setting output");
            // Ends the line in text listeners; the response listener ignores WriteLine.
            Trace.WriteLine("");
        }

        private void VerboseVerbatim(string message)
        {
            // Passing the message as an argument rather than as the format string keeps braces in
            // it from being parsed as placeholders.
            Verbose("{0}", message);
        }

        private void Log(LogLevel logLevel, string formatString, params object[] parameters)
        {
            // Entries below this logger's threshold are dropped before formatting.
            if (logLevel < minLogLevel)
            {
                return;
            }

            string message = string.Format(formatString, parameters);
            // Masks each Password element separately, because the lazy match stops at the first
            // closing tag: "<Password>abc</Password>" becomes "<Password>***</Password>"; the tag
            // match ignores case.
            message = Regex.Replace(message, @"(<Password>)(.*?)(</Password>)", "$1***$3", RegexOptions.IgnoreCase); //mask password

            string[] metaInfo = new string[3];
            metaInfo[0] = DateTime.Now.ToString(CultureInfo.InvariantCulture);
            metaInfo[1] = sessionName;
            // Only the first letter of the level name is kept: Verbose gives "V", Warning "W",
            // Error "E".
            metaInfo[2] = logLevel.ToString()[0].ToString();
            
            // Produces lines such as "[time,Program.cs:Main,E] message", with the time in
            // invariant culture format.
            Trace.WriteLine(string.Format("[{0}] {1}", string.Join(",", metaInfo), message));
            Trace.Flush();
        }
    }
}
