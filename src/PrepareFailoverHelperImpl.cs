/*
 * Carries out the array operations for prepareFailover behind the PrepareFailoverHelperBase
 * interface. Volume disconnect, the volume-to-pgroup map and the stretched check are passed
 * straight to Utils; the other methods work on LogicalArray and PodLogicalArray objects directly.
 * Demotion marks a volume by tag or by rename, and helper pgroup creation restores pgroup
 * membership lost on disconnect under a prefixed name. The pod methods check, inspect and demote
 * an ActiveDR pod. Several methods catch PureRestException per volume or per pod and report
 * failure through their return values.
 */
using PureStorage.FlashArray.Rest;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelsaVio
{
    public class PrepareFailoverHelperImpl : PrepareFailoverHelperBase
    {
        /// <summary>
        /// Prepended to each lost pgroup's name to form the name of its helper pgroup.
        /// </summary>
        internal const string FailoverHelperPGroupPrefix = "selsavio-";
        public override bool DisconnectVolume(SRMCommand command, LogicalArray localArray, string volumeToDisconnect)
        {
            return Utils.DisconnectVolume(command, localArray, volumeToDisconnect);
        }

        public override Dictionary<string, HashSet<string>> GetReplicatedVolumes(SRMCommand command, LogicalArray localArray)
        {
            return Utils.GetReplicatedVolumes(command, localArray);
        }

        /// <summary>
        /// Helper function for isolating volume renaming
        /// for volumes not in active DR pods
        /// volumesToDemote are not vvols.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="localArray">LocalArray.</param>
        /// <param name="volumesToDemote">NonVvol volumes to demote.</param>
        public override HashSet<string> DemoteVolumes(ISRALogger logger, LogicalArray localArray, HashSet<string> volumesToDemote)
        {
            HashSet<string> demotedVolumes = new HashSet<string>();

            foreach (string sourceVolume in volumesToDemote)
            {
                // Null when the volume is not on the array under its original name.
                Volume sourceVolumeObject = Utils.VolumeExistsOnArray(logger, localArray, sourceVolume);

                string demotedVolumeName = sourceVolume + PrepareFailoverHandler.DemotedVolumeSuffix;

                // It doesn't exist locally.
                if (sourceVolumeObject == null)
                {
                    logger.Warning("Volume {0} does not exist locally.", sourceVolume);
                    // A suffixed copy means an earlier run already renamed the volume, so it is
                    // counted as demoted under the suffixed name.
                    Volume demotedVolumeOnArray = Utils.VolumeExistsOnArray(logger, localArray, demotedVolumeName);
                    if (demotedVolumeOnArray != null)
                    {
                        logger.Verbose("Volume {0} already demoted as {1}", sourceVolume, demotedVolumeName);
                        demotedVolumes.Add(demotedVolumeName);
                        continue;
                    }
                    logger.Warning("Volume {0} does not exist locally.", demotedVolumeName);
                    // When neither name exists, the volume is left out of the result.
                    continue;
                }

                try
                {
                    // Tagging keeps the name, so the result holds the logical name; without
                    // tagging the volume is renamed and the new suffixed name is recorded.
                    if (localArray.SupportsTagging())
                    {
                        localArray.TagVolumes(PrepareFailoverHandler.DemotedVolumeTag, new List<string>() { sourceVolumeObject.Name });

                        demotedVolumes.Add(localArray.GetLogicalName(sourceVolumeObject.Name));
                    }
                    else
                    {
                        sourceVolumeObject = localArray.RenameVolumeFromRest2(sourceVolumeObject.Name, demotedVolumeName);

                        demotedVolumes.Add(demotedVolumeName);
                    }
                }
                catch (PureRestException ex)
                {
                    // A failed tag or rename skips only this volume; the others are still tried.
                    logger.Error("Cannot mark volume {0} as demoted.", sourceVolume, demotedVolumeName);
                    logger.Exception(ex);
                    continue;
                }
            }

            return demotedVolumes;
        }

        /// <summary>
        /// Re-adds each disconnected volume to a prefixed copy of every pgroup it dropped out of,
        /// so "pg1" becomes "selsavio-pg1". Returns the volumes whose pgroups were all handled.
        /// </summary>
        public override HashSet<string> CreateHelperPGroup(SRMCommand command, Dictionary<string, HashSet<string>> originalVolumePGroupMap, LogicalArray localArray, HashSet<string> disconnectedVolumes)
        {
            using (var logger = command.MakeLogger())
            {
                HashSet<string> successfulMoves = new HashSet<string>();
                // Read now, after disconnection, to compare with the map the handler read before
                // it.
                Dictionary<string, HashSet<string>> currentVolumePGroupMap = Utils.GetReplicatedVolumes(command, localArray);

                foreach (string volumeName in disconnectedVolumes)
                {
                    // Volumes missing from the original map get an empty set, so they are counted
                    // successful with no pgroup work.
                    HashSet<string> lostParentPGroups = originalVolumePGroupMap.ContainsKey(volumeName) ? originalVolumePGroupMap[volumeName] : new HashSet<string>();
                    HashSet<string> existingParentPGroups = currentVolumePGroupMap.ContainsKey(volumeName) ? currentVolumePGroupMap[volumeName] : new HashSet<string>();
                    // ExceptWith changes the set stored in originalVolumePGroupMap itself. For
                    // example, original {pg1, pg2} and current {pg2} leave {pg1}, so only the
                    // helper group for pg1 is created or reused.
                    lostParentPGroups.ExceptWith(existingParentPGroups);

                    logger.Verbose("Volume {0} lost {1} parent pgroup(s).", volumeName, lostParentPGroups.Count);

                    try
                    {
                        foreach (string lostPGroup in lostParentPGroups)
                        {
                            // The original pgroup is looked up and passed to
                            // GetOrCreateProtectionGroup together with the helper name.
                            ProtectionGroup currentPgroup = localArray.GetProtectionGroupByName(lostPGroup);

                            // add prefix during move selsavio-pg1::volume-1
                            string helperPGroupName = FailoverHelperPGroupPrefix + lostPGroup;

                            // if the helper pgroup does not exist, create this pgroup with snap flag
                            ProtectionGroup helperPGroup = Utils.GetOrCreateProtectionGroup(command, helperPGroupName, localArray, null, currentPgroup, true);

                            // if the volume do not belong to the pgroup, add
                            // if it belongs pgroup we just keep the lost pgroup
                            // and move on to the Success path
                            var pgroupVolumes = localArray.GetProtectionGroupVolumesFromRest2Client(new List<string> { helperPGroupName });
                            // Pgroup members are listed under physical-array names, so the logical
                            // volume name is translated before comparing. An existing member is
                            // not added again, so a rerun adds nothing twice.
                            if (pgroupVolumes.Any(v => v.Member.Name == localArray.TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName)) == false)
                            {
                                logger.Verbose("Adding volume {0} to pgroup {1}", volumeName, helperPGroup.Name);
                                localArray.AddVolumesToPgroup(helperPGroup.Name, new string[] { localArray.TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName) });
                            }
                            else
                            {
                                logger.Verbose("Helper pgroup {0} already contains {1}", helperPGroup.Name, volumeName);
                            }
                        }

                        // Reached only when every lost pgroup was handled without a REST error.
                        successfulMoves.Add(volumeName);
                    }
                    catch (PureRestException ex)
                    {
                        // A failure on one pgroup stops the work for this volume; pgroups already
                        // changed stay changed, and the volume is left out of the result.
                        logger.Error("Cannot create helper pgroup for volume {0}.", volumeName);
                        logger.Exception(ex);
                    }
                }

                return successfulMoves;
            }
        }

        public override bool VolumeIsStretched(LogicalArray localArray, string sourceId)
        {
            return Utils.VolumeIsStretched(localArray, sourceId);
        }

        public override bool ConsistencyGroupIsValid(LogicalArray localArray, string consistencyGroupId, Dictionary<string, PodLogicalArray> podNameToPodMap)
        {
            // False when no pod is keyed by the local array's name, when the pod is not ActiveDR,
            // or when its array id differs.
            if (podNameToPodMap.ContainsKey(localArray.Name))
            {
                var localPod = podNameToPodMap[localArray.Name];
                if (localPod.IsActiveDRPod && localPod.ArrayId == consistencyGroupId)
                {
                    return true;
                }
            }
            return false;
        }
        public override Tuple<PrepareFailoverResult, PodLogicalArray> GetTargetPodStatus(SRMCommand command, PodReplicaLink podReplicaLink, Dictionary<string, PodLogicalArray> podNameToPodMap)
        {
            // No single replica link means there is no target pod to inspect.
            if (podReplicaLink == null)
            {
                return Tuple.Create<PrepareFailoverResult, PodLogicalArray>(PrepareFailoverResult.ReplicaLinkNotFound, null);
            }
            string targetPodName = podReplicaLink.RemotePod.Name.ToString();
            // The remote pod named by the link is not in podNameToPodMap.
            if (!podNameToPodMap.ContainsKey(targetPodName))
            {
                return Tuple.Create<PrepareFailoverResult, PodLogicalArray>(PrepareFailoverResult.TargetPodNotFound, null);
            }
            PodLogicalArray targetPod = podNameToPodMap[targetPodName];
            var targetPodIsPromoted = targetPod.GetPromotionStatus() == PodLogicalArray.Promoted;
            var targetPodIsInFailoverState = Utils.ActiveDRPodIsInFailoverState(command, targetPod);
            // Promoted and in failover state gives TargetPodAlreadyPromoted; promoted outside
            // failover state gives the error result; not promoted gives Success.
            if (targetPodIsPromoted)
            {
                if (!targetPodIsInFailoverState)
                {
                    return Tuple.Create(PrepareFailoverResult.TargetPodAlreadyPromotedButNotInFailoverState, targetPod);
                }
                else
                {
                    return Tuple.Create(PrepareFailoverResult.TargetPodAlreadyPromoted, targetPod);
                }
            }
            else
            {
                return Tuple.Create(PrepareFailoverResult.Success, targetPod);
            }
        }
        public override PodReplicaLink GetSinglePodReplicaLink(PodLogicalArray localPod)
        {
            List<PodReplicaLink> podReplicaLinks = localPod.GetAllPodReplicaLinks();
            // Zero links and several links both give null.
            if (podReplicaLinks.Count == 1)
            {
                return podReplicaLinks[0];
            }
            else
            {
                return null;
            }
        }
        public override Tuple<PrepareFailoverResult, string> DemoteSourcePod(SRMCommand command, PodLogicalArray localPod, bool useQuiesce)
        {
            using (var logger = command.MakeLogger())
            {
                // Result of the demotion.
                int numberOfItemsModified;
                try
                {
                    logger.Verbose("Demoting Source pod {0}.", localPod.Name);
                    // If useQuiesce is true, we don't skip quiesce.
                    bool skipQuiesce = !useQuiesce;
                    // Both flags are passed, so useQuiesce false demotes with quiesce skipped.
                    numberOfItemsModified = localPod.Demote(useQuiesce, skipQuiesce);
                }
                catch (PureRestException ex)
                {
                    logger.Error("Failed to demote source pod.");
                    logger.Error("Exception message: {0}", ex.Message);
                    logger.Error(ex.StackTrace);
                    // The REST message is returned so the handler can put it in the response.
                    return Tuple.Create(PrepareFailoverResult.FailedToDemoteSourcePod, ex.Message);
                }

                // Return different errors based on result.
                if (numberOfItemsModified == 1)
                {
                    // One modified item means the pod was demoted by this call.
                    logger.Verbose("Successfully demoted source pod {0}.", localPod.Name);
                    return Tuple.Create<PrepareFailoverResult, string>(PrepareFailoverResult.Success, null);
                }
                else if (numberOfItemsModified == 0)
                {
                    // Zero modified items means the pod was already demoted.
                    logger.Warning("Source pod {0} already demoted.", localPod);
                    return Tuple.Create<PrepareFailoverResult, string>(PrepareFailoverResult.SourcePodAlreadyDemoted, null);
                }
                // Any other count is returned as InvalidConsistencyGroup.
                logger.Error("Unexpected State of source pod.");
                return Tuple.Create<PrepareFailoverResult, string>(PrepareFailoverResult.InvalidConsistencyGroup, null);
            }
        }
        public override List<string> GetSourcePodVolumeNames(PodLogicalArray localPod)
        {
            // Names are converted so that DisconnectVolumes receives them in the same logical form
            // as the other demoted volumes.
            var volumes = localPod.GetVolumes();
            List<string> volumeNamesFromSourcePod = new List<string>();
            foreach (var volume in volumes)
            {
                // Parse the names of the volumes inside source pod and save into a list.
                // Returns the logical name of the volumes.
                volumeNamesFromSourcePod.Add(localPod.GetLogicalName(volume.Name));
            }
            return volumeNamesFromSourcePod;
        }
    }
}
