/*
 * Stops a test failover on the local array by handling the testFailoverStop command.
 * PrepareHandler parses the target array, target devices and target groups. ProcessCommand first
 * removes the test-failover copy of each plain and stretched target volume, recording each target
 * name in a success set or a failure set. For an ActiveDR target group it then checks the local
 * pod's state through the helper, and it disconnects the pod's volumes and demotes the pod when
 * the pod is in test failover. The outcome is kept as error and warning codes.
 * WriteResponseDetails turns those sets into TargetGroups and TargetDevices XML. ResetHandler
 * replaces the result sets between runs.
 */
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using static SelsaVio.TestFailoverStopHelperBase;


namespace SelsaVio
{
    [SRMCommandHandler("testFailoverStop", "TestFailoverStopResults", "TestFailoverStopParameters", RequiredArrays.LocalOnly)]
    internal class TestFailoverStop : FailoverBase
    {
        /// <summary>
        /// Holds target names whose test-failover volume was eradicated. A target with no
        /// test-failover volume is also added here, because the not-found branch falls through to
        /// the success step.
        /// </summary>
        HashSet<String> successfulEradications = new HashSet<string>();
        /// <summary>
        /// Holds target names whose cleanup threw a REST error; they are reported with
        /// ErrorCannotDeleteVolume in the response.
        /// </summary>
        HashSet<String> failedToEradicateVolumes = new HashSet<string>();

        /// <summary>
        /// The three parse steps run in order, and the first code other than Success is returned at
        /// once, so the later steps are skipped.
        /// </summary>
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                CustomCode paramCheck = ParseTargetArrayForFailover(command);
                if (paramCheck != CustomCode.Success)
                {
                    return paramCheck;
                }
                paramCheck = ParseTargetDevicesForFailover(command);
                if (paramCheck != CustomCode.Success)
                {
                    return paramCheck;
                }
                paramCheck = ParseTargetGroupsForFailover(command);
                if (paramCheck != CustomCode.Success)
                {
                    return paramCheck;
                }
                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Volume cleanup failures never change the returned code; they only show up in the
        /// response. Only DemoteActiveDRPod can make the command fail, and it does so when the
        /// local array is not an ActiveDR pod.
        /// </summary>
        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // Only PureRestException is caught per target inside this step. Any other
                // exception leaves ProcessCommand before the pod is handled.
                RemoveFailedoverVolumes(command);

                CustomCode activeDRCleanupStatus = DemoteActiveDRPod(command);
                if (activeDRCleanupStatus != CustomCode.Success)
                {
                    return activeDRCleanupStatus;
                }

                return CustomCode.Success;
            }
        }

        /// <summary>
        /// The lookup runs in two stages. First it looks for a clone named as the target plus
        /// NewVolumeSuffixTestFailover. If no clone exists and the array supports tagging, it looks
        /// for the target volume itself carrying TestFailoverTag. The tag query runs only after the
        /// volume is known to exist. Null means neither was found.
        /// </summary>
        private PureStorage.FlashArray.Rest.Model.Volume GetTestFailoverVolume(SRMCommand command, LogicalArray localArray, string targetVolume)
        {
            using (var logger = command.MakeLogger())
            {
                var testFailoverClone = Utils.VolumeExistsOnArray(logger, localArray, targetVolume + NewVolumeSuffixTestFailover);
                if (testFailoverClone != null)
                {
                    logger.Verbose("Found test failover volume {0}.", testFailoverClone.Name);
                    return testFailoverClone;
                }

                //note that the following two cases are not necessarily errors because the volume may never have been cloned (test failover was never successfully run after the original create
                if (!localArray.SupportsTagging())
                {
                    logger.Verbose("Test failover volume not found.");
                    return null;
                }
                var volume = Utils.VolumeExistsOnArray(logger, localArray, targetVolume);
                if (volume == null)
                {
                    logger.Verbose("Test failover volume not found.");
                    return null;
                }
                var tagsOfVolumes = localArray.GetTagsOfVolumes(new HashSet<string>() { targetVolume });
                // The tag map is keyed by volume name and then by tag key. A missing volume entry
                // and a missing tag both count as untagged.
                if (!tagsOfVolumes.ContainsKey(targetVolume) || !tagsOfVolumes[targetVolume].ContainsKey(TestFailoverTag))
                {
                    logger.Verbose("Volume is missing test failover tag.");
                    return null;
                }

                logger.Verbose("Volume has test failover tag.");
                return volume;
            }

        }

        //disconnects existing test failover volume if it exists, whether it's tagged or not. Because this is destructive, we want to minimize the number of API calls made when nothing is found (i.e. perfer fast path of renames to detach API)
        private void RemoveFailedoverVolumes(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // Each target is handled independently, so one REST failure records that target
                // and moves on to the next.
                logger.Verbose("There are {0} target volume(s).", targetVolumes.Count);
                //handle regular volumes
                foreach (var targetVolume in targetVolumes)
                {
                    try
                    {
                        var testFailoverClone = GetTestFailoverVolume(command, localArray, targetVolume);
                        if (testFailoverClone != null)
                        {
                            logger.Verbose("Attempting to disconnect and eradicate volume {0} from array {1}", testFailoverClone.Name, cachedLocalArrayId);
                            // The name passed is the one found. For a tagged target this is the
                            // target volume itself, not a suffixed clone.
                            Utils.DisconnectAndEradicateVolume(command, localArray, testFailoverClone.Name);
                        }
                        else
                        {
                            logger.Verbose("Test failover volume does not exist for target volume {0} on array {1} - no need to disconnect and eradicate", targetVolume, cachedLocalArrayId);
                        }
                    }
                    catch (PureRestException e)
                    {
                        logger.Error("Failed to eradicate test failover volume for target {0} from array {1}", targetVolume, cachedLocalArrayId);
                        logger.Exception(e);
                        failedToEradicateVolumes.Add(targetVolume);
                        continue;
                    }
                    logger.Verbose("Successfully eradicated test failover volume for target {0} from array {1}", targetVolume, cachedLocalArrayId);
                    // Also reached when no test-failover volume existed, so "nothing to remove" is
                    // reported as success.
                    successfulEradications.Add(targetVolume);
                }
                //handle stretched volumes
                foreach (var stretchedVolume in stretchedVolumes)
                {
                    // The lookup uses the name returned by Utils.ReplaceDoubleColonWithDash. The
                    // success and failure sets record the original stretched name, and the
                    // response matching later compares against that name.
                    var targetFlattenedName = Utils.ReplaceDoubleColonWithDash(stretchedVolume);
                    try
                    {
                        var testFailoverClone = GetTestFailoverVolume(command, localArray, targetFlattenedName);
                        if (testFailoverClone != null)
                        {
                            logger.Verbose("Attempting to disconnect and eradicate stretched volume {0} from array {1}", testFailoverClone.Name, cachedLocalArrayId);
                            Utils.DisconnectAndEradicateVolume(command, localArray, testFailoverClone.Name);
                        }
                        else
                        {
                            logger.Verbose("Test failover volume does not exist for stretched volume {0} on array {1} - no need to disconnect and eradicate", stretchedVolume, cachedLocalArrayId);
                        }
                    }
                    catch (PureRestException e)
                    {
                        logger.Error("Failed to eradicate test failover volume for stretched target {0} from array {1}", stretchedVolume, cachedLocalArrayId);
                        logger.Exception(e);
                        failedToEradicateVolumes.Add(stretchedVolume);
                        continue;
                    }
                    logger.Verbose("Successfully eradicated test failover volume for stretched target {0} from array {1}", stretchedVolume, cachedLocalArrayId);
                    successfulEradications.Add(stretchedVolume);
                }

            }
        }

        /// <summary>
        /// Public and not readonly, so another TestFailoverStopHelperBase implementation can be
        /// assigned before ProcessCommand runs.
        /// </summary>
        public TestFailoverStopHelperBase testFailoverStopHelper = new TestFailoverStopHelperImpl();

        /// <summary>
        /// WriteResponseDetails looks for two specific codes in this set. Any other code added here
        /// would not be written.
        /// </summary>
        internal HashSet<CustomCode> errorsOfActiveDRTestFailoverCleanup = new HashSet<CustomCode>();

        /// <summary>
        /// Every code in this set is written under Warnings, but only when the target group is
        /// reported as Success.
        /// </summary>
        internal HashSet<CustomCode> warningsOfActiveDRTestFailoverCleanup = new HashSet<CustomCode>();


        /// <summary>
        /// Does nothing unless an ActiveDR target group was parsed. The pod is looked up by the
        /// local array's name. A missing pod, or a pod that is not ActiveDR, returns an error code.
        /// Every other outcome returns Success and records its problem in the error or warning set.
        /// Only the TargetPodInTestFailoverState status goes on to disconnect and demote.
        /// </summary>
        private CustomCode DemoteActiveDRPod(SRMCommand command)
        {
            using var logger = command.MakeLogger();
            
            
            if (activeDRTargetGroupKey != null)
            {
                if (!podNameToPodMap.ContainsKey(localArray.Name))
                {
                    logger.Error("local array is not a pod.");
                    return CustomCode.ErrorConsistencyGroupMismatchOrNonActiveDRPod;
                }

                var pod = podNameToPodMap[localArray.Name];
                if (!pod.IsActiveDRPod)
                {
                    logger.Error("local array is not an active dr pod.");
                    return CustomCode.ErrorConsistencyGroupMismatchOrNonActiveDRPod;
                }

                // The volume list is fetched once and used both for the status check and for the
                // disconnect step.
                var allPodVolumes = localArray.GetVolumes();
                var podStatus = testFailoverStopHelper.GetActiveDRTargetPodStatus(command, pod, allPodVolumes);
                if (podStatus == ActiveDRTargetPodStatus.TargetPodPromotedButNotInFailoverState)
                {
                    logger.Error("Target pod {0} is promoted but not in failover state.", pod.Name);
                    errorsOfActiveDRTestFailoverCleanup.Add(CustomCode.ErrorTargetPodPromotedAndNotInTestFailoverState);
                    return CustomCode.Success;
                }
                else if (podStatus == ActiveDRTargetPodStatus.TargetPodDemotedButNotAllVolumesDisconnected)
                {
                    logger.Warning("Target pod {0} is already demoted but some volumes have host connections.", pod.Name);
                    warningsOfActiveDRTestFailoverCleanup.Add(CustomCode.WarningTargetPodDemotedAndSomeVolumesHaveConnections);
                    return CustomCode.Success;
                }
                else if (podStatus == ActiveDRTargetPodStatus.TargetPodAlreadyInTestFailoverStoppedState)
                {
                    logger.Warning("Test failover of pod {0} is already cleaned up.", pod.Name);
                    warningsOfActiveDRTestFailoverCleanup.Add(CustomCode.WarningTargetPodAlreadyInTestFailoverStoppedState);
                    return CustomCode.Success;
                }

                

                // first, disconnect volumes, then demote the pod again
                var res = testFailoverStopHelper.DisconnectVolumesAndDemotePod(command, allPodVolumes, pod);

                // FailedToDisconnectSomeVolumes becomes a warning and TargetPodAlreadyDemoted
                // becomes an error. Success adds nothing, so the group is then written as Success.
                if (res == CleanupResult.FailedToDisconnectSomeVolumes)
                {
                    warningsOfActiveDRTestFailoverCleanup.Add(CustomCode.WarningFailedToDisconnectSomeVolumesDuringTestFailoverCleanup);
                }
                if (res == CleanupResult.TargetPodAlreadyDemoted)
                {
                    errorsOfActiveDRTestFailoverCleanup.Add(CustomCode.ErrorTargetPodAlreadyDemoted);
                }
                
            }


            return CustomCode.Success;
        }


        /// <summary>
        /// Writes the Warnings element only when there is at least one warning. Because the codes
        /// are in a set, each code is written at most once.
        /// </summary>
        private void AddActiveDRWarnings(SRMCommand command, XmlTextWriter writer)
        {
            if (warningsOfActiveDRTestFailoverCleanup.Count > 0)
            {
                writer.WriteStartElement("Warnings");
                foreach (var warning in warningsOfActiveDRTestFailoverCleanup)
                {
                    command.errorWriter.AppendSingleWarning(writer, warning, localArray.Name);
                }
                writer.WriteEndElement(); //Warnings
            }
        }
        
        /// <summary>
        /// For the target group, the promoted-but-not-in-test-failover error takes priority over
        /// the already-demoted error, and warnings are written only on Success. Each input target
        /// device is written in input order with one result.
        /// </summary>
        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using var logger = command.MakeLogger();

            if (activeDRTargetGroupKey != null) 
            {
                writer.WriteStartElement("TargetGroups");

                writer.WriteStartElement("TargetGroup");
                writer.WriteAttributeString("key", activeDRTargetGroupKey);

                // When this error is present, TestFailoverTag is passed as an extra error
                // parameter along with the array name.
                if (errorsOfActiveDRTestFailoverCleanup.Contains(CustomCode.ErrorTargetPodPromotedAndNotInTestFailoverState))
                {
                    command.errorWriter.AppendSingleError(writer, CustomCode.ErrorTargetPodPromotedAndNotInTestFailoverState, localArray.Name, TestFailoverTag);
                }
                else if (errorsOfActiveDRTestFailoverCleanup.Contains(CustomCode.ErrorTargetPodAlreadyDemoted))
                {
                    command.errorWriter.AppendSingleError(writer, CustomCode.ErrorTargetPodAlreadyDemoted, localArray.Name);

                }
                else
                {
                    writer.WriteElementString("Success", "");
                    AddActiveDRWarnings(command, writer);
                }
                writer.WriteEndElement(); // TargetGroup
                                          
                writer.WriteEndElement(); //TargetGroups
            }

            if (inputTargetVolumes.Count > 0)
            {
                writer.WriteStartElement("TargetDevices");
                foreach (var inputVolumeName in inputTargetVolumes)
                {
                    writer.WriteStartElement("TargetDevice");
                    writer.WriteAttributeString("key", inputVolumeName);
                    // An input name matches a recorded name either exactly or when it ends with
                    // ":" plus that name. For example, input "arr1:vol1" matches a recorded
                    // "vol1". Success is checked before failure.
                    if (successfulEradications.Any(volumeName => inputVolumeName.EndsWith(":" + volumeName)) ||
                        successfulEradications.Any(volumeName => inputVolumeName.Equals(volumeName)))
                    {
                        writer.WriteElementString("Success", "");
                    }
                    else if (failedToEradicateVolumes.Any(volumeName => inputVolumeName.EndsWith(":" + volumeName)) ||
                             failedToEradicateVolumes.Any(volumeName => inputVolumeName.Equals(volumeName)))
                    {
                        command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotDeleteVolume, inputVolumeName, cachedLocalArrayName);
                    }
                    else
                    {
                        // Reached only when the input name matches nothing in either set.
                        command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotFindVolume, inputVolumeName, cachedLocalArrayName);
                    }
                    writer.WriteEndElement(); // TargetDevice

                }
                writer.WriteEndElement(); // TargetDevices
            }
        }

        /// <summary>
        /// The result sets are reset here; the parsed input is kept.
        /// </summary>
        internal override void ResetHandler()
        {
            // New sets are assigned rather than cleared, so any reference taken earlier still sees
            // the old contents.
            successfulEradications = new HashSet<string>();
            failedToEradicateVolumes = new HashSet<string>();
            errorsOfActiveDRTestFailoverCleanup = new HashSet<CustomCode>();
            warningsOfActiveDRTestFailoverCleanup = new HashSet<CustomCode>();
        }

    }
}
