/*
 * Handles the command registered as UnknownCommand. Preparation always succeeds. Processing adds
 * the command name and its log file (an empty string when null) as error parameters and returns
 * ErrorUnknownCommand. No response details are written, and there is nothing to reset.
 */
using System.Xml;

namespace SelsaVio
{
    [SRMCommandHandler("UnknownCommand", null, null, RequiredArrays.None)]
    internal class UnknownCommandHandler : SRMCommandHandlerBase
    {
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            return CustomCode.Success;
        }

        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                AppendErrorParam(command.Name);
                AppendErrorParam(command.LogFile ?? "");
                return CustomCode.ErrorUnknownCommand;
            }
        }

        internal override void ResetHandler()
        {
        }

        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
        }
    }
}
