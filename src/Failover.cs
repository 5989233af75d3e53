/*
 * Runs a failover command. Preparation parses the target array, devices and groups from the
 * command, stopping at the first parse error, then reads access groups. Processing either marks
 * each requested volume as blocked when the local pod is stretched, or runs the recovery steps in
 * sequence. The response is written afterwards. ResetHandler clears the per-command state in the
 * inherited collections.
 */
using System.Collections.Generic;
using System.Xml;
using PureStorage.FlashArray.Rest.Model;

namespace SelsaVio
{
    [SRMCommandHandler(
        "failover",
        "FailoverResults",
        "FailoverParameters",
        RequiredArrays.LocalOnly)]
    internal class Failover : FailoverBase
    {
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using var logger = command.MakeLogger();
            CustomCode parseError;
            // Each parse returns a code, and any non-success code ends preparation at once, so the
            // later parses do not run.
            parseError = ParseTargetArrayForFailover(command);
            if (parseError != CustomCode.Success)
                return parseError;

            parseError = ParseTargetDevicesForFailover(command);
            if (parseError != CustomCode.Success)
                return parseError;

            parseError = ParseTargetGroupsForFailover(command);
            if (parseError != CustomCode.Success)
                return parseError;

            // Its result is not checked, so access-group parsing cannot fail preparation.
            ParseAccessGroups(command);

            return CustomCode.Success;
        }

        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using var logger = command.MakeLogger();

            // localArray must already be set; the null-forgiving operator skips the check. On a
            // stretched pod, no volume is changed and each target's peer volume name is recorded
            // as PodIsStretched.
            if (localArray!.IsStretchedPod())
            {
                foreach (var targetVolumeName in inputTargetVolumes)
                    failoverResult[Utils.ExtractPeerVolumeName(targetVolumeName)] = FailoverHelperBase.FailoverResult.PodIsStretched;
            }
            else
            {
                MapAccessGroupToHosts(command);

                GetVolumeSnapshotsToBeRecovered(command);

                CreateAndConnectNewVolumes(command, false, NewVolumeSuffixFailover);

                ConnectStretchedVolumes(command, false);

                DisconnectStretchedVolumesAtProtectedSite(command);

                PromoteConnectAndTagActiveDRVolumes(command, false);
            }

            // The step results are not checked above, so every step runs; a raised
            // errorsDuringFailover flag turns the result into PartialSuccess.
            return errorsDuringFailover ? CustomCode.PartialSuccess : CustomCode.Success;
        }

        internal override void ResetHandler()
        {
            // New collections per command keep one command's results from carrying into the next.
            failedOverVolumeWwns = new Dictionary<string, string>();
            failedOverVolumeNguids = new Dictionary<string, string>();
            accessGroupToHostMap = new Dictionary<string, List<Host>>();
            targetVolumeToVolumeSnapshot = new Dictionary<string, VolumeSnapshot>();
            failoverResult = new Dictionary<string, FailoverHelperBase.FailoverResult>();
            deviceToIGroupMap = new Dictionary<string, List<InitiatorGroup>>();
            stretchedVolumesNotDisconnected = new HashSet<string>();
            errorsDuringFailover = false;
        }

        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using var logger = command.MakeLogger();
            // Delegates to the shared overload with false, the same flag value passed to the
            // processing steps.
            WriteResponseDetails(command, writer, false);
        }
    }
}
