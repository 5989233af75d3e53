/*
 * Entry point: resets Trace to a single default listener, reads an XML command from standard
 * input, rewrites selected element names, deserializes it into SRMCommand and dispatches it by
 * name to a handler type found by reflection. Tag rewriting and handler lookup both scan the
 * executing assembly for types that pass IsValidHandler and read their SRMCommandHandlerAttribute.
 * An exception escaping a handler is logged and turned into an error response through the
 * command's ErrorWriter, with a code chosen from the exception, before the command and its logging
 * are disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using static SelsaVio.Utils;
using static SelsaVio.CustomCode;

using PureRestException = PureStorage.Rest.PureRestException;
using PureRestErrorCode = PureStorage.Rest.PureRestErrorCode;

namespace SelsaVio
{
    internal sealed class SelsaVio : IDisposable
    {
        private static void Main(string[] args)
        {
            using (var program = new SelsaVio())
            {
                var command = program.ParseCommand();
                // A command that failed to parse ends the run without any response being written.
                if (command == null)
                {
                    return;
                }

                using (command)
                {
                    // The catch sits inside using (command), so the command's logger factory and
                    // its response file listener are still attached when the error response is
                    // written.
                    try
                    {
                        program.HandleCommand(command);
                    }
                    catch (Exception exception)
                    {
                        // A fresh logger is made because the handler's own loggers are already
                        // disposed; if nothing logged yet, this call also creates the factory and
                        // the log file.
                        using (var logger = command.MakeLogger())
                        {
                            if (exception is PureRestException)
                            {
                                logger.Error("Encountered REST library exception:");
                            }
                            else
                            {
                                logger.Error("Unexpected exception:");
                            }

                            logger.Exception(exception);
                            // The error response carries the mapped code, the full exception text
                            // and the log file path, or the placeholder when no file is logged.
                            logger.SetOutput(command.errorWriter.MakeError(program.ExceptionToErrorCode(exception), exception.ToString(), command.LogFile));
                        }
                    }
                    return;
                }
            }
        }

        public SelsaVio()
        {
            // AutoFlush writes each line through at once, and the global lock serializes listener
            // calls across threads.
            Trace.AutoFlush = true;
            Trace.UseGlobalLock = true;
            // Clearing drops any listeners added by configuration, so output starts from one
            // default listener and the factory adds the rest.
            Trace.Listeners.Clear();
            Trace.Listeners.Add(new DefaultTraceListener());
        }

        public void Dispose() { }

        private CustomCode ExceptionToErrorCode(Exception exception)
        {
            // Every branch below reassigns this, so Success is never returned.
            CustomCode errorCode = CustomCode.Success;

            if (exception is PureRestException)
            {
                // Any REST library exception whose code is not matched below keeps this general
                // code; for example WebExceptionRaised becomes ErrorArrayUnreachable, while other
                // codes stay ErrorPureException.
                errorCode = CustomCode.ErrorPureException;

                var restException = exception as PureRestException;
                switch(restException.ErrorCode)
                {
                    case PureRestErrorCode.WebExceptionRaised:
                        errorCode = CustomCode.ErrorArrayUnreachable;
                        break;
                    case PureRestErrorCode.ApiTokenBodyParamNotExists:
                        errorCode = CustomCode.ErrorArrayUnauthorized;
                        break;
                    case PureRestErrorCode.AclToken403Retry:
                        errorCode = CustomCode.ErrorArrayInsufficientPermissions;
                        break;
                    default:
                        break;
                };
            }
            else
            {
                // Every non-REST exception maps to the same unhandled-exception code.
                errorCode = CustomCode.ErrorUnhandledException;
            }

            return errorCode;
        }

        // This function replaces namespace prefixed custom elements with simple tags.
        // .Net de-serializer auto-strips namespace prefix from unknown namespaces.
        // Memonic namespace prefixes are still used in requests from SRM Server.
        internal string TransformInput(StringBuilder input)
        {
            // These two elements are rewritten to the plain names that ReplicationSettings binds
            // to.
            ReplaceTag(input, "purestorage:Host", "Host");
            ReplaceTag(input, "purestorage:HostGroup", "HostGroup");

            foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (IsValidHandler(type))
                {
                    // Each handler's own parameter element, when its attribute names one, is
                    // renamed to the single element name that SRMCommand.Parameters binds to; a
                    // null parameterName is skipped.
                    string parameterName = GetCommandAttribute(type).parameterName;
                    if (parameterName != null)
                    {
                        ReplaceTag(input, parameterName, SRMCommand.SelsaVioParameters);
                    }
                }
            }

            return input.ToString();
        }

        private SRMCommand ParseCommand()
        {
            // Read XML from stdin.
            string line;
            var builder = new StringBuilder();
            // Reads until end of input, so the caller must close standard input after sending the
            // command.
            while ((line = Console.ReadLine()) != null)
            {
                builder.AppendLine(line);
            }
            string input = TransformInput(builder);

            // Parse the command without a logger (no command name yet).
            SRMCommand command = null;
            try
            {
                var serializer = new XmlSerializer(typeof(SRMCommand));
                // Uses the serializer's default for elements it does not recognize, which are
                // skipped rather than rejected.
                command = serializer.Deserialize(new StringReader(input)) as SRMCommand;
            }
            catch (Exception e)
            {
                // No logger exists yet because MakeLogger needs the deserialized name and
                // settings, so the masked input and error go only to the default listener.
                Trace.WriteLine("Input from SRM: " + Regex.Replace(input, @"(<Password>)(.*?)(</Password>)", "$1***$3", RegexOptions.IgnoreCase));
                Trace.WriteLine("Exception: " + e);
                return null;
            }

            // This first MakeLogger call creates the factory and log file; the input is logged
            // with Password text masked by Log.
            using (var logger = command.MakeLogger())
            {
                logger.Verbose("Received input: {0}", input);
                return command;
            }
        }

        private void HandleCommand(SRMCommand command)
        {
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (IsValidHandler(type))
                {
                    var attribute = GetCommandAttribute(type);
                    // Names are compared exactly and case-sensitively, and the first matching type
                    // in GetTypes order handles the command.
                    if (attribute.commandName == command.Name)
                    {
                        // The handler type needs a public parameterless constructor for
                        // Activator.CreateInstance to build it.
                        var handler = Activator.CreateInstance(type) as SRMCommandHandlerBase;
                        handler.HandleCommand(command);
                        return;
                    }
                }
            }
            // Reached only when no handler's command name equals the command's Name.
            new UnknownCommandHandler().HandleCommand(command);
        }
    }
}
