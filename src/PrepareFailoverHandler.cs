/*
 * Runs the prepareFailover step on the local array. It marks each requested source volume as
 * demoted, demotes an ActiveDR pod when a consistency group is given, disconnects the demoted
 * volumes and re-adds them to prefixed helper protection groups, then writes per-group and
 * per-device results as XML. PrepareHandler runs first: it connects the arrays and caches tagging
 * support. ProcessCommand then parses the input and calls the steps in a fixed order, each step
 * filling HashSet fields that later steps and WriteResponseDetails read. Volume and pod operations
 * are delegated to the helper field, a PrepareFailoverHelperBase that can be replaced.
 */
using PureStorage.FlashArray.Rest;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace SelsaVio
{
    /// <summary>
    /// Needs only the local array; the writes made here go to localArray or to the local pod.
    /// </summary>
    [SRMCommandHandler("prepareFailover", "PrepareFailoverResults", "PrepareFailoverParameters", RequiredArrays.LocalOnly)]
    class PrepareFailoverHandler : SRMCommandHandlerBase
    {
        /// <summary>
        /// Prefix for helper protection group names; the helper implementation builds those names
        /// from its own constant of the same value.
        /// </summary>
        internal const string FailoverHelperPGroupPrefix = "selsavio-";
        /// <summary>
        /// Applied instead of a rename when the local array supports tagging, so the demoted volume
        /// keeps its name.
        /// </summary>
        internal const string DemotedVolumeTag = "selsavio-demoted";
        /// <summary>
        /// Appended to the volume name when tagging is unsupported, so "vol1" becomes
        /// "vol1-selsavio-demoted".
        /// </summary>
        internal const string DemotedVolumeSuffix = "-selsavio-demoted";

        /// <summary>
        /// Source device ids that are not in stretched pods and therefore go through demotion; each
        /// one gets a SourceDevice element in the response.
        /// </summary>
        private HashSet<string> inputSourceVolumes = new HashSet<string>();
        /// <summary>
        /// Ids in stretched pods; they are not touched and are reported as Success.
        /// </summary>
        private HashSet<string> skippedSourceVolumes = new HashSet<string>();
        /// <summary>
        /// Names after demotion as returned by the helper: the logical name when tagged, the
        /// suffixed name when renamed. Names of a demoted ActiveDR pod's volumes are added later.
        /// </summary>
        private HashSet<string> demotedVolumes = new HashSet<string>();
        /// <summary>
        /// Volumes the disconnect step went through without a REST error; this set is the input to
        /// helper pgroup creation.
        /// </summary>
        private HashSet<string> disconnectedVolumes = new HashSet<string>();
        /// <summary>
        /// Volumes whose lost pgroups were all recreated under the prefix; a SourceDevice is
        /// reported as Success only if its expected demoted name is in this set.
        /// </summary>
        private HashSet<string> successfulVolumes = new HashSet<string>();
        /// <summary>
        /// Volumes for which DisconnectVolume returned false, read as an earlier prepareFailover
        /// run; they get a warning but still count as success.
        /// </summary>
        private HashSet<string> alreadyPreparedVolumes = new HashSet<string>();
        /// <summary>
        /// Source volumes whose name plus the demoted suffix would be too long; they are not
        /// renamed but are still disconnected, and are reported as errors.
        /// </summary>
        private HashSet<string> volumeNamesExceedingMaxLength = new HashSet<string>();
        /// <summary>
        /// Id of the single consistency group in the request, or null when none was given; null
        /// skips the pod steps and the ConsistencyGroups XML.
        /// </summary>
        private string inputConsistencyGroup;
        /// <summary>
        /// Cached so WriteResponseDetails can predict each volume's demoted name without asking the
        /// array again.
        /// </summary>
        private bool localArraySupportsTagging;

        /// <summary>
        /// Error results of the pod path; WriteResponseDetails reports at most one of them, checked
        /// in a fixed order.
        /// </summary>
        internal HashSet<PrepareFailoverHelperBase.PrepareFailoverResult> ErrorsOfActiveDRPrepareFailover = new HashSet<PrepareFailoverHelperBase.PrepareFailoverResult>();
        /// <summary>
        /// Non-fatal pod results (target already promoted, source already demoted), written as
        /// warnings under a successful group.
        /// </summary>
        internal HashSet<PrepareFailoverHelperBase.PrepareFailoverResult> WarningsOfActiveDRPrepareFailover = new HashSet<PrepareFailoverHelperBase.PrepareFailoverResult>();
        /// <summary>
        /// Set only for the promoted-but-not-in-failover error, so the message can name the remote
        /// pod.
        /// </summary>
        internal string nameOfActiveDRTargetPod = "";
        /// <summary>
        /// Set only when the source pod demotion threw, carrying the REST message into the
        /// response.
        /// </summary>
        internal string errorMessageOfActiveDRDemotion = "";

        /// <summary>
        /// Public and assignable, so another PrepareFailoverHelperBase can replace the REST-backed
        /// default.
        /// </summary>
        public PrepareFailoverHelperBase helper = new PrepareFailoverHelperImpl();

        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                // no go if we can't talk to the arrays
                CustomCode prepResult = PrepareArrays(command);
                // A failure from PrepareArrays is returned unchanged, and tagging support is then
                // never read.
                if (prepResult != CustomCode.Success)
                    return prepResult;

                // Read once here because WriteResponseDetails needs it after the work is done;
                // DemoteVolumes queries the array again itself.
                localArraySupportsTagging = localArray.SupportsTagging();

                return CustomCode.Success;
            }
        }

        // we should do all the write operations here
        // rest of the restore will be happening on the target array SRA
        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // A missing device id stops the command before any array change is made.
                CustomCode result = ParseSourceDevicesForPrepareFailover(command);
                if (result != CustomCode.Success)
                    return result;

                // More than one consistency group, or one without an id, also stops the command
                // before any change.
                result = ParseConsistencyGroupsForPrepareFailover(command);
                if (result != CustomCode.Success)
                {
                    return result;
                }
                // Runs whether or not a consistency group was given; with no source devices the
                // helper receives an empty set.
                DemoteVolumes(command);

                // Returns at once when no consistency group was given; otherwise the pod's volume
                // names join demotedVolumes and are disconnected below as well.
                DemoteActiveDRPod(command);

                logger.Verbose("Getting original volume-pgroup relation.");
                // Read after demotion but before disconnection. CreateHelperPGroup compares this
                // map with one read after disconnection to find which pgroups each volume dropped
                // out of, so reading it after DisconnectVolumes would leave nothing lost to
                // compare.
                Dictionary<string, HashSet<string>> originalVolumePGroupMap = helper.GetReplicatedVolumes(command, localArray);

                DisconnectVolumes(command);

                // Acts only when no consistency group was given.
                CreateHelperPGroup(command, originalVolumePGroupMap);

                // Per-volume failures do not change this code; they are recorded in the sets and
                // surface in WriteResponseDetails.
                return CustomCode.Success;
            }
        }

        private CustomCode ParseSourceDevicesForPrepareFailover(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // With no SourceDevice nodes the array is empty, the loop does nothing and the
                // result is Success.
                SRMCommand.SourceDevice[] sourceDevices = command.Parameters.SourceDevices ?? new SRMCommand.SourceDevice[0];
                logger.Verbose("There are {0} <SourceDevice> node(s).", sourceDevices.Length);
                foreach (SRMCommand.SourceDevice sourceDevice in sourceDevices)
                {
                    string sourceDeviceId = sourceDevice.Id;
                    // One missing id fails the whole command; ids added earlier stay in the sets.
                    if (string.IsNullOrEmpty(sourceDeviceId))
                    {
                        logger.Error("The <SourceDevice> node does not have an id attribute.");
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }

                    logger.Verbose("Found target device {0}", sourceDeviceId);
                    // Volumes in stretched pods get no array work here and are later reported as
                    // Success.
                    if (helper.VolumeIsStretched(localArray, sourceDeviceId))
                    {
                        logger.Verbose("Skip target device {0} since it belongs to a stretched pod", sourceDeviceId);
                        skippedSourceVolumes.Add(sourceDeviceId);
                        continue;
                    }

                    // The HashSet drops duplicate ids, so each volume is processed and reported
                    // once.
                    inputSourceVolumes.Add(sourceDeviceId);
                }
            }

            return CustomCode.Success;
        }

        private CustomCode ParseConsistencyGroupsForPrepareFailover(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                SRMCommand.ConsistencyGroup[] consistencyGroups = command.Parameters.ConsistencyGroups ?? new SRMCommand.ConsistencyGroup[0];
                logger.Verbose("Found {0} <ConsistencyGroup> node(s):", consistencyGroups.Length);

                // Zero groups is valid and leaves inputConsistencyGroup null, exactly one is
                // accepted, and two or more is an error.
                if (consistencyGroups.Length == 1)
                {
                    string consistencyGroupId = consistencyGroups[0].Id;
                    if (string.IsNullOrEmpty(consistencyGroupId))
                    {
                        logger.Error("The <ConsistencyGroup> node does not have an id attribute.");
                        // Uses the same missing-id code as for source devices.
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }
                    logger.Verbose("Found ConsistencyGroup with id: {0} ", consistencyGroupId);

                    inputConsistencyGroup = consistencyGroupId;
                }
                else if (consistencyGroups.Length > 1)
                {
                    logger.Error("Found more than one consistency group in request.");
                    return CustomCode.ErrorMultipleConsistencyOrTargetGroupsFound;
                }
            }

            return CustomCode.Success;
        }

        private void DemoteVolumes(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // Passes the array's tagging support to the length check, and the result replaces
                // the field.
                volumeNamesExceedingMaxLength = new HashSet<string>(Utils.GetVolumesExceedingCharacterLimit(inputSourceVolumes, false, localArray.SupportsTagging()));

                foreach (var volume in volumeNamesExceedingMaxLength)
                {
                    string volumeExpectedRename = volume + DemotedVolumeSuffix;
                    logger.Error("Cannot rename volume {0} to {1}. {1} exceeds the max character limit.", volume, volumeExpectedRename);
                }

                // A copy, so removing the too-long names leaves inputSourceVolumes intact for the
                // response.
                var volumesSafeToDemote = new HashSet<string>(inputSourceVolumes);
                volumesSafeToDemote.ExceptWith(volumeNamesExceedingMaxLength);

                // Replaces demotedVolumes; volumes the helper could not find or could not mark are
                // simply absent.
                demotedVolumes = helper.DemoteVolumes(logger, localArray, volumesSafeToDemote);
            }
        }

        private void DemoteActiveDRPod(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // The pod path runs only when the request named a consistency group.
                if (inputConsistencyGroup == null)
                {
                    return;
                }
                // True only if a pod is keyed by the local array's name, is an ActiveDR pod and
                // has an ArrayId equal to the group id.
                if (!helper.ConsistencyGroupIsValid(localArray, inputConsistencyGroup, podNameToPodMap))
                {
                    logger.Error("Invalid consistency group");
                    ErrorsOfActiveDRPrepareFailover.Add(PrepareFailoverHelperBase.PrepareFailoverResult.InvalidConsistencyGroup);
                    return;
                }
                // This lookup cannot miss, because ConsistencyGroupIsValid returned true only when
                // the key exists.
                var localPod = podNameToPodMap[localArray.Name];
                // Null unless the pod has exactly one replica link. GetTargetPodStatus then
                // returns ReplicaLinkNotFound, which, like TargetPodNotFound and Success, leads to
                // a quiesced demotion below.
                var sourceReplicaLink = helper.GetSinglePodReplicaLink(localPod);
                (PrepareFailoverHelperBase.PrepareFailoverResult targetPodStatus, _) = helper.GetTargetPodStatus(command, sourceReplicaLink, podNameToPodMap);

                logger.Verbose("Target pod status is: {0}.", targetPodStatus);
                bool useQuiesce = true;
                // A promoted target outside failover state stops the pod path before the source
                // pod is changed; the remote pod's name goes into the error.
                if (targetPodStatus == PrepareFailoverHelperBase.PrepareFailoverResult.TargetPodAlreadyPromotedButNotInFailoverState)
                {
                    ErrorsOfActiveDRPrepareFailover.Add(targetPodStatus);
                    nameOfActiveDRTargetPod = sourceReplicaLink.RemotePod.Name;
                    return;
                }

                else if (targetPodStatus == PrepareFailoverHelperBase.PrepareFailoverResult.TargetPodAlreadyPromoted)
                {
                    // A target already promoted and in failover state leads to a demotion without
                    // quiesce, plus a warning.
                    WarningsOfActiveDRPrepareFailover.Add(targetPodStatus);
                    useQuiesce = false;
                }

                // Names are read before demotion and are added to demotedVolumes only if the
                // demotion succeeds or finds the pod already demoted.
                List<string> volumeNamesFromSourcePod = helper.GetSourcePodVolumeNames(localPod);

                (PrepareFailoverHelperBase.PrepareFailoverResult sourceDemotionResult, string errorMessage) = helper.DemoteSourcePod(command, localPod, useQuiesce);
                // On failure nothing is added to demotedVolumes, so none of the pod's volumes are
                // disconnected.
                if (sourceDemotionResult == PrepareFailoverHelperBase.PrepareFailoverResult.FailedToDemoteSourcePod)
                {
                    ErrorsOfActiveDRPrepareFailover.Add(sourceDemotionResult);
                    errorMessageOfActiveDRDemotion = errorMessage;
                    return;
                }
                if (sourceDemotionResult == PrepareFailoverHelperBase.PrepareFailoverResult.SourcePodAlreadyDemoted)
                {
                    WarningsOfActiveDRPrepareFailover.Add(sourceDemotionResult);
                }
                // For both Success and AlreadyDemoted, add volume names from pod to demotedVolumes
                demotedVolumes.UnionWith(volumeNamesFromSourcePod);
            }
        }

        private void DisconnectVolumes(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // include the volumes that are not demoted because their names are too long
                var volumesToDisconnect = demotedVolumes;
                // volumesToDisconnect is the same set object as demotedVolumes, not a copy, so the
                // too-long names also end up in demotedVolumes.
                volumesToDisconnect.UnionWith(volumeNamesExceedingMaxLength);
                foreach (string volumeName in volumesToDisconnect)
                {
                    try
                    {
                        // A false return is read as the volume being disconnected by an earlier
                        // run. The volume is still added to disconnectedVolumes below, so it still
                        // gets its helper pgroups.
                        if (!helper.DisconnectVolume(command, localArray, volumeName))
                        {
                            logger.Warning("Already performed prepareFailover for volume {0}", volumeName);
                            alreadyPreparedVolumes.Add(volumeName);
                        }

                        logger.Verbose("Successfully disconnected volume {0}", volumeName);
                        disconnectedVolumes.Add(volumeName);
                    }
                    catch (PureRestException ex)
                    {
                        // A REST failure leaves the volume out of disconnectedVolumes, so it gets
                        // no helper pgroup and is reported as an error; the loop moves on to the
                        // next volume.
                        logger.Error("Cannot disconnect volume {0}.", volumeName);
                        logger.Exception(ex);
                    }
                }
            }
        }

        // duplicate protection groups with added prefix (containing name list of original protection group)
        private void CreateHelperPGroup(SRMCommand command, Dictionary<string, HashSet<string>> originalVolumePGroupMap)
        {
            // With a consistency group, successfulVolumes stays empty.
            if (inputConsistencyGroup == null)
            {
                successfulVolumes = helper.CreateHelperPGroup(command, originalVolumePGroupMap, localArray, disconnectedVolumes);
                // Too-long volumes were disconnected but not renamed; removing them here makes the
                // response report the length error for them.
                successfulVolumes.ExceptWith(volumeNamesExceedingMaxLength);
            }
        }

        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (var logger = command.MakeLogger())
            {
                // The ConsistencyGroups element is written only when the request named a group.
                if (inputConsistencyGroup != null)
                {
                    writer.WriteStartElement("ConsistencyGroups");
                    writer.WriteStartElement("ConsistencyGroup");
                    writer.WriteAttributeString("id", inputConsistencyGroup);
                    // At most one error is written, in this priority: invalid group, then target
                    // promoted outside failover state, then failed source demotion.
                    if (ErrorsOfActiveDRPrepareFailover.Contains(PrepareFailoverHelperBase.PrepareFailoverResult.InvalidConsistencyGroup))
                    {
                        command.errorWriter.AppendSingleError(writer, CustomCode.ErrorConsistencyGroupMismatchOrNonActiveDRPod);
                    }
                    else if (ErrorsOfActiveDRPrepareFailover.Contains(PrepareFailoverHelperBase.PrepareFailoverResult.TargetPodAlreadyPromotedButNotInFailoverState))
                    {
                        command.errorWriter.AppendSingleError(writer, CustomCode.ErrorTargetPodIsAlreadyPromotedButNotInFailoverState, nameOfActiveDRTargetPod);
                    }
                    else if (ErrorsOfActiveDRPrepareFailover.Contains(PrepareFailoverHelperBase.PrepareFailoverResult.FailedToDemoteSourcePod))
                    {
                        command.errorWriter.AppendSingleError(writer, CustomCode.ErrorFailedToDemoteSourcePod, localArray.Name, errorMessageOfActiveDRDemotion);
                    }
                    else
                    {
                        // No recorded error means Success, including results such as
                        // ReplicaLinkNotFound that DemoteActiveDRPod puts into neither set.
                        writer.WriteElementString("Success", "");

                        if (WarningsOfActiveDRPrepareFailover.Count > 0)
                        {
                            command.errorWriter.StartWarningsTag(writer);
                            bool targetPodAlreadyPromoted = WarningsOfActiveDRPrepareFailover.Contains(PrepareFailoverHelperBase.PrepareFailoverResult.TargetPodAlreadyPromoted);
                            bool sourcePodAlreadyDemoted = WarningsOfActiveDRPrepareFailover.Contains(PrepareFailoverHelperBase.PrepareFailoverResult.SourcePodAlreadyDemoted);
                            // The skip-quiesce warning is written only when the source was not
                            // already demoted; an already demoted source gets its own warning
                            // instead.
                            if (targetPodAlreadyPromoted && !sourcePodAlreadyDemoted)
                            {
                                command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningPodDemotedWithSkipQuiesce, localArray.Name);
                            }
                            if (sourcePodAlreadyDemoted)
                            {
                                command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningPodAlreadyDemoted, localArray.Name);
                            }
                            command.errorWriter.EndWarningsTag(writer);
                        }
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                if (inputSourceVolumes.Count > 0 || skippedSourceVolumes.Count > 0)
                {
                    writer.WriteStartElement("SourceDevices");
                    foreach (string outputSourceVolume in inputSourceVolumes)
                    {
                        writer.WriteStartElement("SourceDevice");
                        writer.WriteAttributeString("id", outputSourceVolume);

                        // depending on if the volume can or cannot be tagged,
                        // the demoted volume will be renamed or not
                        //
                        // concatenate demoted suffix if different name from original
                        string expectedDemotedVolumeName = localArraySupportsTagging ? outputSourceVolume : outputSourceVolume + DemotedVolumeSuffix;
                        // if we failed to discard the suffix when necessary, use the original name
                        if (!localArraySupportsTagging && Utils.VolumeNameExceedsMaxLength(outputSourceVolume, DemotedVolumeSuffix) && volumeNamesExceedingMaxLength.Contains(outputSourceVolume))
                        {
                            // A too-long volume on an array without tagging was never renamed, so
                            // its original name is the one the later sets hold.
                            expectedDemotedVolumeName = outputSourceVolume;
                        }

                        // For example, without tagging, source "vol1" passes only if
                        // "vol1-selsavio-demoted" is in successfulVolumes. That set is filled only
                        // on the path with no consistency group.
                        if (!successfulVolumes.Contains(expectedDemotedVolumeName))
                        {
                            // A too-long volume gets the length error, citing the suffix and the
                            // maximum length; any other miss is reported as not found on the local
                            // array.
                            if (volumeNamesExceedingMaxLength.Contains(outputSourceVolume))
                            {
                                command.errorWriter.AppendSingleError(writer, CustomCode.ErrorVolumeNameIsTooLongUnableToAppendSuffix, outputSourceVolume, DemotedVolumeSuffix, Utils.GetMaxAllowedVolumeNameLength().ToString());
                            }
                            else
                            {
                                command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotFindVolume, outputSourceVolume, cachedLocalArrayName);
                            }
                        }
                        else
                        {
                            writer.WriteElementString("Success", "");
                            // Already-prepared volumes still count as Success, with a warning that
                            // failover preparation is in progress.
                            if (alreadyPreparedVolumes.Contains(expectedDemotedVolumeName))
                            {
                                command.errorWriter.StartWarningsTag(writer);
                                command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningPrepareFailoverInProgress, outputSourceVolume);
                                command.errorWriter.EndWarningsTag(writer);
                            }
                        }
                        writer.WriteEndElement();
                    }
                    // Stretched-pod volumes are reported as Success with no checks.
                    foreach (string skippedSourceVolume in skippedSourceVolumes)
                    {
                        writer.WriteStartElement("SourceDevice");
                        writer.WriteAttributeString("id", skippedSourceVolume);
                        writer.WriteElementString("Success", "");
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Replaces the four outcome sets with empty ones; the parsed inputs and the other fields
        /// are not reset here.
        /// </summary>
        internal override void ResetHandler()
        {
            demotedVolumes = new HashSet<string>();
            disconnectedVolumes = new HashSet<string>();
            successfulVolumes = new HashSet<string>();
            alreadyPreparedVolumes = new HashSet<string>();
        }
    }
}
