/*
 * Runs "testFailoverStart" on the local array only. PrepareHandler parses the target array, target
 * devices and target groups, in that order, and returns the first failure code. It then reads
 * access groups. ProcessCommand marks every target volume PodIsStretched when the local array is a
 * stretched pod. Otherwise it runs the FailoverBase steps in test mode, and WriteResponseDetails
 * writes the shared failover response in the same mode.
 */
using System;
using System.Xml;

using PureStorage.FlashArray.Rest.Model;

namespace SelsaVio
{
    [SRMCommandHandler("testFailoverStart", "TestFailoverStartResults", "TestFailoverStartParameters", RequiredArrays.LocalOnly)]
    class TestFailoverStartHandler : FailoverBase
    {
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                {
                    CustomCode code = ParseTargetArrayForFailover(command);
                    if (code != CustomCode.Success)
                    {
                        return code;
                    }
                }
                {
                    CustomCode code = ParseTargetDevicesForFailover(command);
                    if (code != CustomCode.Success)
                    {
                        return code;
                    }
                }
                {
                    CustomCode code = ParseTargetGroupsForFailover(command);
                    if (code != CustomCode.Success)
                    {
                        return code;
                    }
                }
                ParseAccessGroups(command);
                return CustomCode.Success;
            }
        }

        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                if (localArray.IsStretchedPod())
                {
                    foreach (String inputVolumeName in inputTargetVolumes)
                    {
                        // Results are keyed by the peer volume name derived from each input target
                        // name.
                        failoverResult[Utils.ExtractPeerVolumeName(inputVolumeName)] = FailoverHelperBase.FailoverResult.PodIsStretched;
                    }
                }
                else
                {
                    // Hosts are resolved before any volume is connected, and snapshots to recover
                    // are chosen before new volumes are created from them. The true argument
                    // selects test mode, and new volumes are named with
                    // NewVolumeSuffixTestFailover.
                    MapAccessGroupToHosts(command);
                    GetVolumeSnapshotsToBeRecovered(command);
                    CreateAndConnectNewVolumes(command, true, NewVolumeSuffixTestFailover);
                    ConnectStretchedVolumes(command, true);
                    PromoteConnectAndTagActiveDRVolumes(command, true);
                }
            }

            return CustomCode.Success;
        }

        /// <summary>
        /// This handler keeps no fields of its own to clear.
        /// </summary>
        internal override void ResetHandler()
        {
        }

        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                WriteResponseDetails(command, writer, true);
            }
        }
    }
}
