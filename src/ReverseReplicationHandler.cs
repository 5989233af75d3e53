/*
 * Carries out a reverse-replication request on the local array once volumes have been failed over
 * to it. PrepareHandler prepares both arrays, sorts the requested device ids into target and
 * stretched sets, and records at most one consistency group id. ProcessCommand then works through
 * the target volumes in a fixed order: it deletes idempotency snapshots on the peer, renames each
 * volume back to its base name, mirrors the peer's pgroups onto the local array, and removes the
 * peer's helper pgroups. The reverseResults map is filled during these steps and read by
 * WriteResponseDetails, which reports one result per requested device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;
using SelsaVio.Handlers;

namespace SelsaVio
{
    /// <summary>
    /// Handler for the reverseReplication command.
    /// </summary>
    [SRMCommandHandler(
        commandName: "reverseReplication",
        rootElement: "ReverseReplicationResults",
        parameterName: "ReverseReplicationParameters",
        reqArrays: RequiredArrays.LocalAndPeer)]
    class ReverseReplicationHandler : SRMCommandHandlerBase
    {
        
        /// <summary>
        /// Name of the local fallback pgroup that MirrorPGroups creates or reuses when no usable
        /// peer pgroup can be mirrored for a volume.
        /// </summary>
        internal const string SelsaVioDefaultProtectionGroup = "SelsaVioDefaultProtectionGroup";
        /// <summary>
        /// Tag key that RenameVolumes removes from each volume it renames or finds already renamed.
        /// The field is public and static but not readonly.
        /// </summary>
        public static string failedToRemoveTagKey = "failedToRemoveFromPgroupWhenReversingReplication";
        /// <summary>
        /// Every non-empty device id from the request, including ids later found invalid. Only this
        /// set drives the Devices section of the response, so each requested id is echoed back
        /// exactly once.
        /// </summary>
        private readonly HashSet<string> inputTargetVolumes = new HashSet<string>();
        /// <summary>
        /// Valid, non-stretched device ids. These are the volumes that get renamed, moved into
        /// pgroups and cleaned up. Being a HashSet, duplicate ids in the request collapse to one
        /// entry.
        /// </summary>
        private readonly HashSet<string> targetVolumes = new HashSet<string>();
        /// <summary>
        /// Valid device ids whose volume is stretched on the local array. They skip renaming and
        /// pgroup work and are simply marked Success.
        /// </summary>
        private readonly HashSet<string> stretchedVolumes = new HashSet<string>();
        /// <summary>
        /// Stays null unless the request holds exactly one consistency group with a non-empty id.
        /// When it is null, tag removal and the ConsistencyGroups response node are both skipped.
        /// </summary>
        private string inputConsistencyGroup;
        /// <summary>
        /// Result per device id, keyed by the id as given in the request, so the response writer
        /// can look it up from inputTargetVolumes.
        /// </summary>
        private Dictionary<string, ReverseResult> reverseResults = new Dictionary<string, ReverseResult>();
        /// <summary>
        /// Public and assignable, so another ReverseReplicationHelperBase can be swapped in before
        /// ProcessCommand runs.
        /// </summary>
        public ReverseReplicationHelperBase helper = new ReverseReplicationHelperImpl();
        /// <summary>
        /// Prepares the arrays and parses the devices and consistency groups of the request.
        /// </summary>
        /// <param name="command"></param>
        /// <returns>Returns Success, or the first error code encountered.</returns>
        internal override CustomCode PrepareHandler(SRMCommand command)
            {
            // Stops at the first failing step and returns its code. Arrays are prepared first
            // because ParseTargetDevices reads localArray to test whether a volume is stretched.
            using (var logger = command.MakeLogger())
            {
                var prepareResult = this.PrepareArrays(command);
                if (prepareResult != CustomCode.Success)
                {
                    return prepareResult;
                }
                prepareResult = this.ParseTargetDevices(command);
                if (prepareResult != CustomCode.Success)
                {
                    return prepareResult;
                }
                prepareResult = this.ParseConsistencyGroups(command);
                if (prepareResult != CustomCode.Success)
                {
                    return prepareResult;
                }
                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Process the reverseReplication command.
        /// </summary>
        /// <param name="command">The reverseReplication command.</param>
        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            // The steps run in order and share state. RenameVolumes records a result for every
            // target volume, and MirrorPGroups reads each one through the dictionary indexer.
            // Mapping then uses only the names that were renamed, and cleanup uses only the
            // pgroups that were mirrored.
            using (var logger = command.MakeLogger())
            {
                // Only remove snapshots after array-sent snapshot has completed its job of transferring the volume.
                this.DeleteSnapshotsFromPrepareReverseReplication(command);
                // Returns base names only for volumes renamed now or on an earlier run. Volumes
                // that failed or were not found are left out of every later step.
                var renamedOriginalVolumeNames = this.RenameVolumes(command);
                // Keyed by base volume name, for example a target id whose base is vol1 maps vol1
                // to its preferred source pgroup name.
                var originalNameToPreferredSourcePgroup = this.MapFailedOverVolumeToPreferredSourcePgroup(command, renamedOriginalVolumeNames);
                // Returns peer-side pgroup names, with any helper prefix still on them.
                // CleanSourcePGroups needs that prefix to recognise them.
                var mirroredPGroups = this.MirrorPGroups(command, originalNameToPreferredSourcePgroup);
                // Runs after mirroring so that only helper pgroups whose volumes now sit in a
                // local pgroup are destroyed.
                this.CleanSourcePGroups(command, mirroredPGroups);
                this.CleanupLeftoverDemotedVolumes(command);

                // Stretched volumes are marked Success without any array calls.
                ProcessStretchedVolumes(command);
                // Device results are already recorded at this point. A tag-removal failure changes
                // only the returned code.
                var removeTagResult = RemoveTagsFromActiveDRVolumes(command);
                if (removeTagResult != CustomCode.Success) { return removeTagResult; }
                return CustomCode.Success;
            }
        }

        private void ProcessStretchedVolumes(SRMCommand command) 
        {
            using (var logger = command.MakeLogger())
            {
                // Every stretched id gets Success, whatever state the volume is in.
                foreach(string id in stretchedVolumes) {
                    reverseResults[id] = ReverseResult.Success;
                }
                return;
            }
        }

        private void CleanupLeftoverDemotedVolumes(SRMCommand command){
            // Delegates to the helper with the target volumes, the peer array and the physical
            // name of the local array's current REST client.
            helper.CleanupLeftoverDemotedVolumes(command, targetVolumes, peerArray, localArray.GetPhysicalArrayNameOfCurrentRestClient());

        }

        private CustomCode RemoveTagsFromActiveDRVolumes(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // With no consistency group in the request there is nothing to untag, and the
                // method succeeds.
                if (inputConsistencyGroup != null)
                {
                    // Both arrays must be found by name in podNameToPodMap. Otherwise a
                    // consistency group in the request is rejected as a bad array pair.
                    bool localAndPeerArePods = podNameToPodMap.ContainsKey(localArray.Name) &&
                                               podNameToPodMap.ContainsKey(peerArray.Name);
                    if (localAndPeerArePods)
                    {
                        var localPod = podNameToPodMap[localArray.Name];
                        var peerPod = podNameToPodMap[peerArray.Name];
                        // The peer target extracted from the consistency group id must equal the
                        // peer pod's ArrayId.
                        bool matchesInputId = Utils.ExtractPeerTarget(inputConsistencyGroup) == peerPod.ArrayId;
                        bool podsAreActiveDR = localPod.IsActiveDRPod && peerPod.IsActiveDRPod;
                        var replicaLink = Utils.GetReplicaLinkBetweenPods(localPod, peerPod, logger);
                        // A missing replica link makes this false. The link must also run from the
                        // local pod to the peer pod, not the other way round.
                        bool sameDirectionAsTest = replicaLink != null && (replicaLink.LocalPod.Id.Equals(localPod.ArrayId) &&
                                                    replicaLink.RemotePod.Id.Equals(peerPod.ArrayId));
                        // All three checks must hold before any volume is untagged.
                        if (podsAreActiveDR && matchesInputId && sameDirectionAsTest)
                        {
                            // Untagging covers every volume in the local pod, not only the
                            // requested devices.
                            var localVolumesUnderPod = localPod.GetVolumes();
                            var volumeIdentifiers = new List<string>();
                            foreach(var item in localVolumesUnderPod){
                                volumeIdentifiers.Add(item.Name);
                            }
                            logger.Verbose("Removing all tags of failed over volumes");
                            localPod.UntagVolumes(FailoverBase.FailoverTag, volumeIdentifiers);
                        }
                        else
                        {
                            // Any single failed check ends up here and reports ErrorBadArrayPair
                            // with the local array id appended.
                            logger.Error("Either the inconsistency Group Id doesn't match the input array Id, " +
                                         "or the local and/or peer arrays are not active dr pods.");
                            AppendErrorParam(localArray.ArrayId);
                            return CustomCode.ErrorBadArrayPair;
                        }

                    }
                    else
                    {
                        logger.Error("A consistency group is given as input but the arrays are not both pods.");
                        AppendErrorParam(localArray.ArrayId);
                        return CustomCode.ErrorBadArrayPair;
                    }
                }
                return CustomCode.Success;
            }
        }
        /// <summary>
        /// Extracts the ids of volumes to fail back.  If a volume is invalid (does not end with the suffix in EntityIdentifier) then the id is ignored.
        /// </summary>
        /// <param name="command"></param>
        /// <returns>Returns Success unless a device node has no id; otherwise the error code is returned.</returns>
        private CustomCode ParseTargetDevices(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // A request without Device nodes becomes an empty array, so parsing succeeds with
                // all three sets empty.
                var devices = command.Parameters.Devices ?? new SRMCommand.Device[0];

                logger.Verbose("There are {0} <Device> node(s).", devices.Length);
                foreach (var device in devices)
                {
                    var volumeId = device.Id;
                    // An empty id aborts parsing at once. Ids seen before it stay in the sets, but
                    // PrepareHandler returns the error.
                    if (string.IsNullOrEmpty(volumeId))
                    {
                        logger.Error("The <Device> node does not have an id attribute.");
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }
                    else
                    {
                        logger.Verbose("Found target device {0}", volumeId);
                        // The id is added before validation, so an invalid id still gets a Device
                        // node. Because no result is ever stored for it, the response reports it
                        // as FailedVolumeNotFound.
                        inputTargetVolumes.Add(volumeId);
                        if (!Utils.IsValidPeerDeviceId(volumeId))
                        {
                            logger.Warning("{0} is not a valid target key - ignored.", volumeId);
                        }
                        else if (Utils.VolumeIsStretched(localArray, volumeId))
                        {
                            logger.Verbose("Found stretched device {0}", volumeId);
                            stretchedVolumes.Add(volumeId);
                        }
                        else
                        {
                            logger.Verbose("Found target volume {0}", volumeId);
                            targetVolumes.Add(volumeId);
                        }
                    }
                }

                return CustomCode.Success;

            }
        }

        private CustomCode ParseConsistencyGroups(SRMCommand command) {
            using (var logger = command.MakeLogger())
            {
                // A missing ConsistencyGroups list counts as zero groups, which is a success that
                // leaves inputConsistencyGroup null.
                var consistencyGroups = command.Parameters.ConsistencyGroups ?? new SRMCommand.ConsistencyGroup[0];
                logger.Verbose("Found {0} <ConsistencyGroup> node(s):", consistencyGroups.Length);
                if (consistencyGroups.Length == 1)
                {
                    var groupid = consistencyGroups[0].Id;
                    // An empty group id reports the same error code as a device with no id.
                    if (string.IsNullOrEmpty(groupid))
                    {
                        logger.Error("The <ConsistencyGroup> node does not have an id attribute.");
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }
                    else
                    {
                        logger.Verbose("Found ConsistencyGroup with id {0}: ", groupid);
                        inputConsistencyGroup = groupid;
                    }
                }
                else if (consistencyGroups.Length > 1)
                {
                    logger.Error("Found more than one consistency group in request.");
                    return CustomCode.ErrorMultipleConsistencyOrTargetGroupsFound;
                }
                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Removes the -selsavio-failover suffix from device Ids.
        /// </summary>
        /// <param name="command"></param>
        private HashSet<string> RenameVolumes(SRMCommand command)
        {
            // Return the original names of volumes that were successfully renamed
            var originalVolumeNames = new HashSet<string>();
            using (var logger = command.MakeLogger())
            {
                // Each target volume ends this loop with exactly one result: Success, FailedRename
                // or FailedVolumeNotFound.
                logger.Verbose("Attempting to rename {0} volumes.", targetVolumes.Count);

                foreach (var targetVolumeName in targetVolumes)
                {
                    // The base name, taken from the peer device id, is the name the volume gets
                    // after renaming.
                    var originalVolumeName = Utils.ExtractPeerVolumeName(targetVolumeName);
                    // A volume named "<base>-selsavio-failover" is the normal case. If only
                    // "<base>" exists, an earlier run already renamed it, and the else branch
                    // finishes the cleanup, which keeps reruns idempotent.
                    var volume = Utils.VolumeExistsOnArray(logger, localArray, originalVolumeName + FailoverBase.NewVolumeSuffixFailover, null);
                    if (volume != null)
                    {
                        var newVolumeName = originalVolumeName;
                        try
                        {
                            // Remove the "selsavio-failover-" string and leave the original volume name in place.
                            volume = localArray.RenameVolumeFromRest2(volume.Name, newVolumeName);
                            localArray.UntagVolumes(failedToRemoveTagKey, new List<string> { volume.Name });
                            localArray.UntagVolumes(PrepareFailoverHandler.DemotedVolumeTag, new List<string> { volume.Name });
                            localArray.UntagVolumes(FailoverBase.TestFailoverTag, new List<string> { volume.Name });
                            reverseResults[targetVolumeName] = ReverseResult.Success;
                            originalVolumeNames.Add(originalVolumeName);
                        }
                        catch (PureRestException e)
                        {
                            // Any REST failure in the rename or in one of the untag calls marks
                            // FailedRename. The base name is then left out of the returned set,
                            // and MirrorPGroups skips the volume.
                            logger.Error("Failed rename for {0} on {1}", volume.Name, cachedLocalArrayId);
                            logger.Exception(e);
                            reverseResults[targetVolumeName] = ReverseResult.FailedRename;
                        }
                    }
                    else
                    {
                        // If rename has already happened previously, we don't need to do it again.
                        var originalVolume = Utils.VolumeExistsOnArray(logger, localArray, originalVolumeName, null);
                        if(originalVolume != null)
                        {
                            logger.Verbose("Already renamed failed over volume to {0}", originalVolumeName);
                            // If the rest call had multiple parts to it, we wouldn't need to redo these specific parts.
                            localArray.UntagVolumes(FailoverBase.FailoverTag, new List<string> { originalVolumeName });
                            localArray.UntagVolumes(failedToRemoveTagKey, new List<string> { originalVolume.Name});
                            localArray.UntagVolumes(PrepareFailoverHandler.DemotedVolumeTag, new List<string> { originalVolume.Name});
                            localArray.UntagVolumes(FailoverBase.TestFailoverTag, new List<string> { originalVolume.Name });
                            reverseResults[targetVolumeName] = ReverseResult.Success;
                            originalVolumeNames.Add(originalVolumeName);
                        }
                        else
                        {
                            // Neither the suffixed name nor the base name exists locally. The
                            // missing volume is reported as FailedVolumeNotFound.
                            logger.Error("Could not find failed over volume {0}{1} on {2} for rename.",originalVolumeName,FailoverBase.NewVolumeSuffixFailover , cachedLocalArrayId);
                            reverseResults[targetVolumeName] = ReverseResult.FailedVolumeNotFound;
                        }
                    }
                }
                return originalVolumeNames;
            }
        }

        private Volume GetDemotedVolumeOnPeerSite(SRMCommand command, string volumeName) {
            using (var logger = command.MakeLogger())
            {
                var originalVolumeName = Utils.ExtractPeerVolumeName(volumeName);
                // A demoted volume is looked for first under "<base>-selsavio-demoted". Failing
                // that, it is looked for under its original name, accepted only if it carries the
                // "selsavio-demoted" tag.
                var demotedVolumeName = originalVolumeName + PrepareFailoverHandler.DemotedVolumeSuffix;
                // A null result from VolumeExistsOnArray means the name is absent, and the code
                // falls back to the base name.
                var demotedVolume = Utils.VolumeExistsOnArray(logger, peerArray, demotedVolumeName, null);
                if (demotedVolume != null)
                {
                    return demotedVolume;
                }
                else
                {
                    logger.Verbose("Couldn't find demoted volume {0} on peer site.", demotedVolumeName);
                    var originalVolume = Utils.VolumeExistsOnArray(logger, peerArray, originalVolumeName, null);
                    if (originalVolume == null)
                    {
                        logger.Verbose("Couldn't find volume with original name {0} on peer site.", originalVolumeName);
                        return null;
                    }
                    else 
                    {
                        // Tags are fetched for this single volume. A volume with no entry in the
                        // result is treated the same as one without the demoted tag.
                        var tagsOfVolume = peerArray.GetTagsOfVolumes(new HashSet<string>() {originalVolumeName});
                        if (tagsOfVolume.ContainsKey(originalVolumeName) && tagsOfVolume[originalVolumeName].ContainsKey(PrepareFailoverHandler.DemotedVolumeTag))
                        {
                            logger.Verbose("Found existing demoted volume that has the demoted tag");
                            return originalVolume;
                        }
                        else
                        {
                            logger.Verbose("Existing volume {0} does not have demoted tag.", originalVolumeName);
                            return null;
                        }
                    }
                }
            }
        }

        private void DeleteSnapshotsFromPrepareReverseReplication(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // Only target volumes are considered. Stretched volumes never have their snapshots
                // touched.
                foreach (var volumeName in targetVolumes)
                {
                    var demotedVolume = GetDemotedVolumeOnPeerSite(command, volumeName);
                    if (demotedVolume != null)
                    {
                        // Picks the newest snapshot whose name contains the PreparedForReverse
                        // marker. Older matching snapshots are left alone, so at most one snapshot
                        // per volume is deleted.
                        var lastSnap = peerArray.GetVolumeSnapshots(demotedVolume.Name)
                            .Where(snap => snap.Name.Contains(PrepareReverseReplicationHandler.PreparedForReverse))
                            .OrderByDescending(snap => snap.Created).ToList()
                            .FirstOrDefault();
                        if (lastSnap != null)
                        {
                            logger.Verbose("Deleting snapshot {0} used for idempotency on volume {1}.", lastSnap.Name,
                                demotedVolume.Name);
                            // A snapshot that already has a TimeRemaining value is not destroyed
                            // again, but eradication is attempted either way. This destroy call
                            // sits outside the try, so an exception from it leaves the method.
                            if (!lastSnap.TimeRemaining.HasValue)
                            {
                                peerArray.DestroyVolumeSnapshot(lastSnap.Name);
                            }

                            try
                            {
                                // A failed eradication only logs warnings, and the loop moves on
                                // to the next volume.
                                peerArray.EradicateVolumeSnapshot(lastSnap.Name);
                            }
                            catch (PureRestException e)
                            {
                                logger.Warning(
                                    "Failed to eradicate idempotency snapshot in reverse replication.");
                                logger.Warning("Exception message: {0}", e.Message);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Given original volume names, map volume to the pgroup that was the
        /// preferred source pgroup at the time of failover.
        /// </summary>
        /// <param name="command"></param>
        /// <returns>Returns a mapping from original volume name to preferred source pgroup name.</returns>
        private Dictionary<string, string> MapFailedOverVolumeToPreferredSourcePgroup(SRMCommand command, HashSet<string> originalVolumeNames)
        {
            using (var logger = command.MakeLogger())
            {
                var originalNameToPreferredSourcePgroup = new Dictionary<string, string>();
                // An empty input returns an empty map without calling the array.
                if (originalVolumeNames.Count > 0)
                {
                    // Maps each base volume name to a pgroup id. The values can repeat when
                    // several volumes share one pgroup.
                    var volumeSourcePgroupIdMapping = localArray
                        .GetVolumeToPreferredTargetPgroupMapping(originalVolumeNames, localArray.ArrayId);
                    // Get the pgroup name that's the preferred source pgroup (only relevant for snap-based)
                    var preferredSourcePGroups = localArray.GetProtectionGroupsByPgroupIdsFromRest2Client(command, volumeSourcePgroupIdMapping.Values.ToList());
                    // Each fetched pgroup is matched against every mapping entry. A volume whose
                    // pgroup id is not among the fetched pgroups gets no entry.
                    foreach (var pgroup in preferredSourcePGroups)
                    {
                        foreach(var mapping in volumeSourcePgroupIdMapping)
                        {
                            var originalDeviceId = mapping.Key;
                            var pgroupId = mapping.Value;
                            if (pgroupId == pgroup.Id)
                            {
                                // Removes the "<peer array name>:" prefix, so a name such as
                                // peerA:daily is stored as daily.
                                var pureSourcePGroupName = Utils.RemovePrefix(pgroup.Name, peerArray.Name + ":");
                                originalNameToPreferredSourcePgroup[originalDeviceId] = pureSourcePGroupName;
                                logger.Verbose("Pgroup {0} is the preferred source pgroup for failed-over volume {1}", pureSourcePGroupName, originalDeviceId);
                            }
                        }
                    }
                }

                return originalNameToPreferredSourcePgroup;
            }
        }

        /// <summary>
        /// Takes selsavio-* and adds volume to that pgroup on local, creating a new pgroup if needed
        /// </summary>
        /// <param name="command"></param>
        /// <returns>Returns a set which contains the names of selsavio-* pgroups that we successfully mirrored.</returns>
        private HashSet<string> MirrorPGroups(SRMCommand command, Dictionary<string, string> originalNameToPreferredSourcePgroup)
        {
           using (var logger = command.MakeLogger())
            {
                var mirroredPGroups = new HashSet<string>();
                logger.Verbose("Getting protection groups for {0} volume(s).", targetVolumes.Count);
                // The peer's active pgroups and their member lists are fetched once and reused for
                // every volume.
                var peerPgroups = Utils.GetActiveLocalProtectionGroups(command, peerArray);
                var volumesInProtectionGroupsOnPeer = peerArray.GetProtectionGroupVolumesFromRest2Client(peerPgroups.Select(p => p.Name).ToList());
                // Array default pgroup names decide both whether a lone membership counts and
                // whether a pgroup's schedule is updated.
                var arrayDefaultPgroupNames = peerArray.GetArrayDefaultProtectionGroupNamesFromRest2Client();
                foreach (var volumeName in targetVolumes)
                {
                    // Uses the indexer, which depends on RenameVolumes having stored an entry for
                    // every target volume. FailedRename and FailedVolumeNotFound volumes are
                    // skipped.
                    if (reverseResults[volumeName] != ReverseResult.Success)
                    {
                        logger.Warning("Volume {0} was not successfully reversed. Ignored.", volumeName);
                    } else 
                    {
                        var volumeBaseName = Utils.ExtractPeerVolumeName(volumeName);

                        // Check that volume exists locally
                        if (Utils.VolumeExistsOnArray(logger, localArray, volumeBaseName, null) == null)
                        {
                            logger.Error("Volume {0} does not exist locally.", volumeName);
                            reverseResults[volumeName] = ReverseResult.FailedVolumeNotFound;
                            continue;
                        }

                        try
                        {
                            var foundPgroupForVolume = false;
                            // If no demoted volume is found on the peer, no pgroup is searched,
                            // and the volume goes to the fallback pgroup.
                            var demotedVolumeOnPeer = GetDemotedVolumeOnPeerSite(command, volumeName);
                            if (demotedVolumeOnPeer != null)
                            {
                                var demotedVolumeOnPeerName = demotedVolumeOnPeer.Name;
                                logger.Verbose("Checking {0} pgroups on array {1} for ones that contain {2}",
                                    peerPgroups.Count, cachedPeerArrayId, demotedVolumeOnPeerName);
                                var pGroupsContainingCurrentDevice = new List<ProtectionGroup>();
                                foreach (var pGroup in peerPgroups)
                                {
                                    var pGroupName = pGroup.Name;
                                    logger.Verbose("Checking {0} protection group on {1} for volume {2}", pGroupName,
                                        cachedPeerArrayId, demotedVolumeOnPeerName);
                                    // Builds the member names of this one pgroup from the
                                    // membership list fetched earlier.
                                    var devicesOnSource = (from p in volumesInProtectionGroupsOnPeer
                                            where p.Group.Name == pGroupName
                                            select p.Member.Name)
                                        .ToHashSet();
                                    if (devicesOnSource.Contains(demotedVolumeOnPeerName))
                                    {
                                        logger.Verbose("Found {0} in protection group {1}", demotedVolumeOnPeerName,
                                            pGroupName);
                                        pGroupsContainingCurrentDevice.Add(pGroup);
                                    }
                                }

                                // A demoted volume that sits in one array default pgroup and
                                // nothing else has no real user pgroup to carry over.
                                // foundPgroupForVolume stays false, so the volume falls through to
                                // SelsaVioDefaultProtectionGroup and is reported as WarningPgroup.
                                if (pGroupsContainingCurrentDevice.Count == 1 &&
                                    arrayDefaultPgroupNames.Contains(pGroupsContainingCurrentDevice[0].Name))
                                {
                                    logger.Verbose(
                                        "Since pgroup {0} is the only pgroup found that contains {1} and an array default pgroup, it's not a valid pgroup to mirror.",
                                        pGroupsContainingCurrentDevice[0].Name, demotedVolumeOnPeerName);
                                }
                                else
                                {
                                    foreach (var pGroup in pGroupsContainingCurrentDevice)
                                    {
                                        var pGroupName = pGroup.Name;
                                        // Drops the "selsavio-" helper prefix so the local pgroup
                                        // gets the user's original name. For example,
                                        // "selsavio-daily" is mirrored to a local "daily".
                                        pGroupName = Utils.RemovePrefix(pGroupName, PrepareFailoverHandler.FailoverHelperPGroupPrefix);
                                        // The local target pgroup takes the logical form of the
                                        // name with its prefix removed, as the peer array derives
                                        // it.
                                        var targetPGroupName = peerArray.GetLogicalName(pGroupName);
                                        // True only when the mapping step recorded a preferred
                                        // pgroup for this volume and its name equals the target
                                        // name.
                                        var pGroupNameIsPreferred =
                                            originalNameToPreferredSourcePgroup.ContainsKey(volumeBaseName) &&
                                            originalNameToPreferredSourcePgroup[volumeBaseName] == targetPGroupName;

                                        // When failing over from PGS_v4 array to PGS_v3 array, we need to check if
                                        // the origin local default pgroup id exists on the destination pg – if not,
                                        // then we should NOT update the pgroup’s snapshot and replication schedule.
                                        bool shouldUpdateExistingPgroups = false;
                                        // For an array default pgroup, the schedule and targets
                                        // are updated only if it is the volume's preferred pgroup.
                                        // For any other pgroup they are always updated.
                                        if(arrayDefaultPgroupNames.Contains(pGroupName))
                                        {
                                            shouldUpdateExistingPgroups = pGroupNameIsPreferred;
                                        }
                                        else
                                        {
                                            // Not local array default pgroup, good to reset RP/SP
                                            shouldUpdateExistingPgroups = true;
                                        }
                                        logger.Verbose("{0} the schedule and targets of pgroup {1}.", shouldUpdateExistingPgroups ? "Will update" : "Skip updating", pGroupName);
                                        var localPGroup = Utils.GetOrCreateProtectionGroup(command, targetPGroupName,
                                            localArray, peerArray, pGroup, shouldUpdateExistingPgroups);
                                        logger.Verbose("Adding {0} to protection group {1}", volumeBaseName,
                                            localPGroup.Name);

                                        // A volume that is already a member counts as mirrored, so
                                        // nothing is added and the step stays repeatable.
                                        if (Utils.GetVolumesInProtectionGroup(command, localArray, localPGroup.Name)
                                            .Contains(volumeBaseName))
                                        {
                                            logger.Verbose("PGroup {0} already contains volume {1}", localPGroup.Name,
                                                volumeBaseName);
                                            // The peer name is recorded, helper prefix included,
                                            // because CleanSourcePGroups selects pgroups by that
                                            // prefix.
                                            mirroredPGroups.Add(pGroup.Name);
                                            foundPgroupForVolume = true;
                                        }
                                        else
                                        {
                                            try
                                            {
                                                localArray.AddVolumesToPgroup(localPGroup.Name,
                                                    new string[] {volumeBaseName});
                                                mirroredPGroups.Add(pGroup.Name);
                                                foundPgroupForVolume = true;
                                            }
                                            catch (PureRestException e)
                                            {
                                                logger.Error("Cannot add volume {0} to pgroup {1}", volumeBaseName,
                                                    localPGroup.Name);
                                                logger.Exception(e);
                                            }
                                        }

                                        // The preferred-pgroup tag is set only when this
                                        // particular pgroup was both mirrored and preferred.
                                        if (foundPgroupForVolume && pGroupNameIsPreferred)
                                        {
                                            // The name is built from the local array name and the
                                            // preferred pgroup's logical name, then looked up on
                                            // the peer array.
                                            var preferredPgroupName =
                                                $"{localArray.Name}:{localArray.GetLogicalName(originalNameToPreferredSourcePgroup[volumeBaseName])}";
                                            logger.Verbose("Looking for preferred pgroup {0} on array {1}",
                                                preferredPgroupName, peerArray.Name);
                                            var foundPreferredPgroup = peerArray.GetProtectionGroupsByPgroupNamesFromRest2Client(
                                                command, new List<string> {preferredPgroupName});
                                            // Exactly one match is required to tag. A null result,
                                            // no match or several matches only log.
                                            if (foundPreferredPgroup != null && foundPreferredPgroup.Count == 1)
                                            {
                                                localArray.TagPreferredPgroup(peerArray.ArrayId,
                                                    foundPreferredPgroup[0].Id, new List<string> {volumeBaseName});
                                                logger.Verbose(
                                                    "Tag volume {0} with key preferred-pgroup-{1} and value {2}, which means please look for preferred pgroup {3} on array {4}",
                                                    volumeBaseName, peerArray.ArrayId, foundPreferredPgroup[0].Id,
                                                    preferredPgroupName, peerArray.Name);
                                            } else
                                            {
                                                logger.Verbose("Failed to find preferred pgroup {0} on array {1}",
                                                    preferredPgroupName, peerArray.Name);
                                            }
                                        }
                                    }
                                }
                            }

                            // Reached when no demoted volume was found, when only an array default
                            // pgroup held it, or when every add failed.
                            if (!foundPgroupForVolume)
                            {
                                logger.Warning(
                                    "Could not find valid protection group for {0} on {1}. Creating a SRA default protection group {2}",
                                    volumeName,
                                    cachedPeerArrayId, SelsaVioDefaultProtectionGroup);
                                // No pgroup found for our volume. Create default pgroup with no scheduled
                                // snapshot/replication and add volume to the pgroup.
                                var localPGroup = Utils.GetOrCreateProtectionGroup(command,
                                    SelsaVioDefaultProtectionGroup, localArray, peerArray,
                                    null, true);
                                logger.Verbose("Adding {0} to protection group {1}", volumeBaseName,
                                    localPGroup.Name);
                                // This add is not wrapped in its own try. A failure here is caught
                                // below and turns the result into FailedProtectionGroup.
                                localArray.AddVolumesToPgroup(localPGroup.Name,
                                    new string[] { volumeBaseName });
                                // Admittedly, this is not really a warning, it is a success, but we would like
                                // to log it somehwere.
                                reverseResults[volumeName] = ReverseResult.WarningPgroup;
                            } else
                            {
                                reverseResults[volumeName] = ReverseResult.Success;
                            }

                        }
                        catch (PureRestException e)
                        {
                            // Raised by GetOrCreateProtectionGroup, by the fallback add, or by any
                            // other REST call in the try not handled further in.
                            reverseResults[volumeName] = ReverseResult.FailedProtectionGroup;
                            logger.Error("Failed to create pgroup or add volume to pgroup: {0}", volumeName);
                            logger.Exception(e);
                        }
                    }
                }
                return mirroredPGroups;
            }
        }

        /// <summary>
        /// Removes from the peer array as many selsavio-* pgroups given as possible.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="mirroredPGroups">The selsavio-* pgroups of the peer array that were successfully mirrored.</param>
        private void CleanSourcePGroups(SRMCommand command, IEnumerable<string> mirroredPGroups)
        {
            using (var logger = command.MakeLogger())
            {
                // Only selsavio-* pgroups created during mirroring need to be cleaned.
                foreach (string pGroup in mirroredPGroups)
                {
                    // Mirrored pgroups without the helper prefix are the user's own and are left
                    // on the peer.
                    if (pGroup.StartsWith(PrepareFailoverHandler.FailoverHelperPGroupPrefix))
                    {
                        logger.Verbose("Eradicating helper pgroup {0}", pGroup);
                        // The pgroup is first marked destroyed and then deleted to eradicate it.
                        // Only a failed delete is caught, so a failed destroy propagates out of
                        // ProcessCommand.
                        peerArray.rest2Client.API.Patch_ProtectionGroups(new ProtectionGroup(destroyed: true),
                            names: new List<string> { pGroup });
                        try
                        {
                            peerArray.rest2Client.API.Delete_ProtectionGroups(names: new List<string> { pGroup });
                        }
                        catch (PureRestException)
                        {
                            // The pgroup stays destroyed but not eradicated, and the remaining
                            // pgroups are still processed.
                            logger.Warning("Failed to eradicate helper pgroup {0}.", pGroup);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Appends the response nodes for the reverseReplication command.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="writer"></param>
        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (var logger = command.MakeLogger())
            {
                // The ConsistencyGroup node is written with Success whenever a group id was
                // parsed. It is not based on the tag-removal outcome.
                if (inputConsistencyGroup != null)
                {
                    writer.WriteStartElement("ConsistencyGroups");
                    writer.WriteStartElement("ConsistencyGroup");
                    writer.WriteAttributeString("id", inputConsistencyGroup);
                    writer.WriteElementString("Success", "");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                // Devices are listed from inputTargetVolumes, so invalid and stretched ids appear
                // alongside target volumes.
                if (inputTargetVolumes.Count > 0)
                {
                    writer.WriteStartElement("Devices");
                    foreach (var volumeId in inputTargetVolumes)
                    {
                        writer.WriteStartElement("Device");
                        writer.WriteAttributeString("id", volumeId);
                        // An id with no stored result is reported as FailedVolumeNotFound. For
                        // example, an id that fails Utils.IsValidPeerDeviceId never gets a result.
                        var result = reverseResults.ContainsKey(volumeId)
                            ? reverseResults[volumeId]
                            : ReverseResult.FailedVolumeNotFound;

                        var arrayName = cachedLocalArrayName;

                        if (result == ReverseResult.FailedVolumeNotFound)
                        {
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotFindVolume, volumeId, arrayName);
                        }
                        else if (result == ReverseResult.FailedRename)
                        {
                            // A rename failure reports the base name, the requested id and the
                            // local array name.
                            var originalVolumeName = Utils.ExtractPeerVolumeName(volumeId);
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotRenameVolume, originalVolumeName, volumeId, arrayName);
                        }
                        else if (result == ReverseResult.FailedProtectionGroup)
                        {
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotCreatePgroup, volumeId, arrayName);
                        }
                        else
                        {
                            // Success and WarningPgroup both write a Success element. A warning
                            // about the missing pgroup, naming the peer array, is added only for
                            // WarningPgroup.
                            writer.WriteElementString("Success", "");
                            if (result == ReverseResult.WarningPgroup)
                            {
                                command.errorWriter.StartWarningsTag(writer);
                                command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningCannotFindPgroup, volumeId, cachedPeerArrayName);
                                command.errorWriter.EndWarningsTag(writer);
                            }
                        }

                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Resets the handler between operations.
        /// </summary>
        internal override void ResetHandler()
        {
            // Gives the next operation an empty result map. Any device not processed again is then
            // reported as FailedVolumeNotFound.
            reverseResults = new Dictionary<string, ReverseResult>();
        }
        /// <summary>
        /// One value per device. Every value except WarningPgroup and Success maps to a distinct
        /// error code in WriteResponseDetails.
        /// </summary>
        enum ReverseResult
        {
            Success,
            WarningPgroup,
            FailedRename,
            FailedProtectionGroup,
            FailedVolumeNotFound,
        }
    }


}
