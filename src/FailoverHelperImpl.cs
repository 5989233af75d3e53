/*
 * Carries out the array-side steps of failing volumes over to a local array: matching hosts to
 * access groups through their initiator identifiers, picking a fully replicated snapshot for each
 * target volume, creating or reusing volumes from those snapshots for real and test failovers,
 * connecting them to hosts or host groups, and handling volumes in stretched pods. The steps meet
 * through dictionaries passed between calls. GetVolumeSnapshotsToBeRecovered yields the
 * volume-to-snapshot map that FailoverVolume indexes, so a volume must appear there before it is
 * failed over. MapAccessGroupToHosts yields the access-group-to-hosts map that
 * ConnectVolumeToAccessGroup and ConnectStretchedVolume read alongside a device-to-access-group
 * map. Whether the array supports tagging decides how failed-over and demoted volumes are marked:
 * by tags on the original name, or by a name suffix.
 */
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using System.Linq;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;
using PureStorage.Rest2;

namespace SelsaVio
{
    /// <summary>
    /// Its overrides are reached through FailoverHelperBase. The class declares no fields, so each
    /// call works only on the command, arrays and maps passed in, and nothing carries over between
    /// calls.
    /// </summary>
    public class FailoverHelperImpl : FailoverHelperBase
    {
        /// <summary>
        /// Looks the group up with the indexer, so accessGroupId must be a key of accessGroups; the
        /// only caller passes keys taken from that same dictionary. Membership is decided by
        /// List.Contains, which uses StoragePort's equality, so a port built fresh from a type
        /// string and an id matches a listed port only if that type compares by value.
        /// </summary>
        private bool AccessGroupContainsPort(SRMCommand command,
            string accessGroupId,
            StoragePort port,
            Dictionary<string, List<StoragePort>> accessGroups)
        {
            using (var logger = command.MakeLogger())
            {
                if (accessGroups[accessGroupId].Contains(port))
                {
                    logger.Verbose("Access group {0} contains {1} port {2}",
                      accessGroupId, port.type.ToString(), port.id);
                    return true;
                }

                logger.Verbose("Access group {0} does not contain {1} port {2}",
                  accessGroupId, port.type.ToString(), port.id);

                return false;
            }
        }

        /// <summary>
        /// Scans groups in the dictionary's enumeration order and returns the first key whose list
        /// holds the port. A port listed under several groups is therefore credited only to the
        /// first group found.
        /// </summary>
        private string FindPortInAccessGroups(SRMCommand command,
            StoragePort port,
            Dictionary<string, List<StoragePort>> accessGroups)
        {
            using (var logger = command.MakeLogger())
            {
                foreach (var accessGroupId in accessGroups.Keys)
                {
                    logger.Verbose("Inspecting access group {0}", accessGroupId);

                    if (AccessGroupContainsPort(command, accessGroupId, port, accessGroups))
                    {
                        logger.Verbose("Access group {0} contains {1} port {2}",
                               accessGroupId, port.type.ToString(), port.id);
                        return accessGroupId;
                    }
                }

                logger.Verbose("Could not find an access group containing {0} port {1}",
                    port.type.ToString(), port.id);

                // Null is the not-found signal that MapAccessGroupToHosts checks before recording
                // a host.
                return null;
            }
        }

        /// <summary>
        /// Builds the reverse lookup from access group id to the hosts behind it. Each host defined
        /// on the array is taken in turn, and each of its initiator identifiers, wrapped as a
        /// StoragePort of type iSCSI, FC or NVMe, is matched against the port lists in
        /// accessGroups. A host whose ports fall in two groups appears in both lists. Groups
        /// matched by no host are absent from the result, and ConnectVolumeToAccessGroup later
        /// treats such a group as an error.
        /// </summary>
        public override Dictionary<string, List<Host>> MapAccessGroupToHosts(SRMCommand command,
            LogicalArray localArray,
            Dictionary<string, List<StoragePort>> accessGroups)
        {
            using (var logger = command.MakeLogger())
            {
                var result = new Dictionary<string, List<Host>>();

                // Hosts come from the array itself, so a host not defined on this array never
                // appears in the result, even if its ports sit in an access group.
                var hosts = localArray.GetHostsOfCurrentRest2Client();
                logger.Verbose("There are {0} host(s)", hosts.Count);

                foreach (var host in hosts)
                {
                    // found is set per host and not reset between port types, so once any port has
                    // matched, no later port type logs the warning.
                    var found = false;

                    // The keys double as the type strings given to StoragePort, so they must match
                    // the type values used when accessGroups was filled. A null or empty
                    // identifier list adds no entry, and a host with no identifiers at all skips
                    // the loop and logs no warning.
                    var hostPorts = new Dictionary<string, List<string>>();
                    if (host.Iqns?.Count > 0) hostPorts.Add("iSCSI", new List<string>(host.Iqns));
                    if (host.Wwns?.Count > 0) hostPorts.Add("FC", new List<string>(host.Wwns));
                    if (host.Nqns?.Count > 0) hostPorts.Add("NVMe", new List<string>(host.Nqns));

                    foreach (var pair in hostPorts)
                    {
                        var portType = pair.Key;
                        var portIds = pair.Value;

                        // Every identifier is tried, not just the first. For example, a host with
                        // WWNs w1 in group G1 and w2 in group G2 ends up in both G1's and G2's
                        // lists.
                        for (var i = 0; i < pair.Value.Count; ++i)
                        {
                            var accessGroupId =
                                FindPortInAccessGroups(command, new StoragePort(portType, portIds[i]), accessGroups);

                            if (accessGroupId != null)
                            {
                                logger.Verbose("Access group {0} represents host {1}",
                                    accessGroupId, host.Name);

                                // Gets or creates the group's list, so hosts found in separate
                                // iterations accumulate under one key.
                                var hostList = (result.ContainsKey(accessGroupId)) ?
                                  result[accessGroupId] : new List<Host>();
                                hostList.Add(host);
                                result[accessGroupId] = hostList;

                                found = true;
                            }
                        }

                        // The check sits inside the port-type loop, so a host with no match so far
                        // logs this warning once for each port type processed before a match, if
                        // any, is found.
                        if (!found)
                        {
                            logger.Warning("Could not find an access group for host {0}", host.Name);
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Keeps, per target volume, the snapshot with the greatest Created value offered so far. A
        /// candidate replaces the stored one only when strictly newer, so on equal times the first
        /// one stored wins. GetVolumeSnapshotsToBeRecovered calls this once per remote array for
        /// each volume that found a snapshot, which is how results from several source arrays are
        /// reconciled into one entry.
        /// </summary>
        private void StoreSnapshot(ISRALogger logger, string targetVolume,
            VolumeSnapshot snapshot,
            Dictionary<string, VolumeSnapshot> targetVolumeToVolumeSnapshot)
        {
            if (!targetVolumeToVolumeSnapshot.ContainsKey(targetVolume))
            {
                logger.Verbose("The snapshot for volume {0} is {1}. Created:{2}",
                  targetVolume, snapshot.Name, snapshot.Created);

                targetVolumeToVolumeSnapshot[targetVolume] = snapshot;
            }
            else
            {
                if (targetVolumeToVolumeSnapshot[targetVolume].Created < snapshot.Created)
                {
                    logger.Verbose("More recent snapshot found for volume {0} is {1}. Created:{2}",
                      targetVolume, snapshot.Name, snapshot.Created);

                    targetVolumeToVolumeSnapshot[targetVolume] = snapshot;
                }
                else
                {
                    logger.Verbose("Already have a later snapshot {0} for volume {1}",
                      targetVolumeToVolumeSnapshot[targetVolume].Name, targetVolume);
                }
            }
        }

        /// <summary>
        /// Picks, for each target volume, the snapshot to restore from: the newest replicated
        /// snapshot of that volume whose containing protection-group snapshot has finished
        /// transferring. When the newest snapshot carries a preferred-group tag for a known group,
        /// candidates are first narrowed to that group. Volumes with no qualifying snapshot are
        /// left out of the result. An empty targetVolumes set, or no active remote protection
        /// groups, yields an empty dictionary.
        /// </summary>
        public override Dictionary<string, VolumeSnapshot> GetVolumeSnapshotsToBeRecovered(SRMCommand command,
            HashSet<string> targetVolumes,
            LogicalArray localArray)
        {
            using (var logger = command.MakeLogger())
            {
                Dictionary<string, VolumeSnapshot> volumeNameToSnapshot = new Dictionary<string, VolumeSnapshot>();

                logger.Verbose("There are {0} target volume(s)", targetVolumes.Count);

                // Only active remote protection groups contribute. Their Source names become the
                // remote arrays searched below, and their names feed the id-to-name map used to
                // resolve the preferred-group tag.
                List<ProtectionGroup> protectionGroups = Utils.GetActiveRemoteProtectionGroups(command, localArray);

                Dictionary<string, string> pGroupIdToNameMap =
                    GetPgroupIdToNameMapping(command,
                      localArray,
                      protectionGroups
                        .Select(pgroup => pgroup.Name)
                        .ToList());

                // The set keeps each remote array once even when several groups replicate from it,
                // so each array's snapshots are scanned once. Groups whose Source has a null name
                // are dropped without a log line.
                var remoteArrayNames = new HashSet<string>();
                foreach (var pgroup in protectionGroups)
                {
                    // A remote group without a Source is logged as misidentified and contributes
                    // no array.
                    if (pgroup.Source == null)
                    {
                        logger.Warning("PG {0} incorrectly identified as remote PG", pgroup.Name);
                    }
                    else if (pgroup.Source.Name != null && !remoteArrayNames.Contains(pgroup.Source.Name))
                    {
                        logger.Verbose("Extracted remote array {0}", pgroup.Source);
                        remoteArrayNames.Add(pgroup.Source?.Name);
                    }
                }

                foreach (var remoteArrayName in remoteArrayNames)
                {
                    // Replicated snapshot sources are named as the array name, a colon, then the
                    // volume name. For remote array A the prefix is "A:", and target volume v1 is
                    // then matched as "A:v1".
                    var volumeSourceSearchPattern = $"{remoteArrayName}:";

                    logger.Verbose("Looking for volumes with source {0}", volumeSourceSearchPattern);

                    // The full snapshot list is fetched again for every remote array. The prefix
                    // filter, compared case-insensitively and skipping snapshots with no source
                    // name, then keeps only those whose source lies on the current array.
                    var allVolumeSnapshots = localArray.GetAllVolumeSnapshots();
                    logger.Verbose("Found {0} volume snapshots", allVolumeSnapshots.Count);

                    var volumeSnapshotsReplicatedFromProtectedArray = allVolumeSnapshots.ToList().FindAll(s => s.Source != null
                      && !string.IsNullOrEmpty(s.Source.Name)
                      && s.Source.Name.StartsWith(volumeSourceSearchPattern, StringComparison.OrdinalIgnoreCase));

                    logger.Verbose("Found {0} volume snapshots replicated from protected array",
                      volumeSnapshotsReplicatedFromProtectedArray.Count);

                    // These caches are created per remote array and shared by all its target
                    // volumes. A protection-group snapshot found incomplete, or whose status
                    // lookup failed, is then skipped for every other volume it contains rather
                    // than queried again, so no volume is restored from a group snapshot already
                    // rejected for another.
                    HashSet<string> pGroupSnapshotsFoundIncompleteReplication = new HashSet<string>();
                    HashSet<string> pGroupSnapshotsFoundFailedReplicationLookup = new HashSet<string>();
                    Dictionary<string, string> volumeSnapshotToAlternateSourceMapping = new Dictionary<string, string>();

                    // The call is given an empty list. If it throws, the error is logged and the
                    // empty dictionary stays in place, which turns off the alternate-source search
                    // for every volume of this array.
                    try
                    {
                      volumeSnapshotToAlternateSourceMapping = localArray.GetVolumeSnapshotToAlternateSourceMapping(new List<string> { });
                    }
                    catch(Exception e)
                    {
                      logger.Error("Exception message: {0}", e.Message);
                    }
                    logger.Verbose("Found {0} volume snapshots tagged with alternate-source-name", volumeSnapshotToAlternateSourceMapping.Count);

                    foreach (var targetVolume in targetVolumes)
                    {
                        string volumeName = String.Format("{0}{1}", volumeSourceSearchPattern, targetVolume);
                        // Also matches snapshots whose source volume was renamed with the demoted
                        // suffix on the remote array, e.g. "A:v1-selsavio-demoted".
                        string demotedVolumeName = String.Format("{0}{1}{2}", volumeSourceSearchPattern, targetVolume, PrepareFailoverHandler.DemotedVolumeSuffix);
                        logger.Verbose("searching for snapshot with source {0} or {1}", volumeName, demotedVolumeName);

                        var snapshotsOfNamedVolume =
                            volumeSnapshotsReplicatedFromProtectedArray
                            .FindAll(s => s.Source.Name.Equals(volumeName, StringComparison.OrdinalIgnoreCase)
                            || s.Source.Name.Equals(demotedVolumeName, StringComparison.OrdinalIgnoreCase));

                        logger.Verbose("found {0} snapshots with source {1} or {2}", snapshotsOfNamedVolume.Count, volumeName, demotedVolumeName);

                        // Snapshots whose alternate-source tag equals the "A:v1" form are added on
                        // top of the source-name matches; the demoted name is not compared against
                        // the tag. The tag search runs over every snapshot, not only those kept by
                        // the source prefix filter.
                        if(volumeSnapshotToAlternateSourceMapping.Count>0){
                          var snapshotsOfNamedVolumeWithAlternateSourceNameTag = 
                            allVolumeSnapshots.ToList().FindAll(s => 
                                volumeSnapshotToAlternateSourceMapping.ContainsKey(s.Name) && 
                                volumeSnapshotToAlternateSourceMapping[s.Name].Equals(volumeName, StringComparison.OrdinalIgnoreCase));
                          snapshotsOfNamedVolume.AddRange(snapshotsOfNamedVolumeWithAlternateSourceNameTag);
                          logger.Verbose("Found {0} volume snapshots tagged with {1} as its alternate source", snapshotsOfNamedVolumeWithAlternateSourceNameTag.Count, volumeName);
                        }

                        // Newest first, so index 0 is the most recent candidate and the validation
                        // loop below tries snapshots from newest to oldest.
                        var sortedSnapshots = 
                            snapshotsOfNamedVolume.OrderByDescending(s => s.Created).ToList();

                        var preferredSnapshots = new List<VolumeSnapshot>();
                        // Only the newest snapshot's tag is read. Its value is treated as a
                        // protection group id and takes effect only if it appears in
                        // pGroupIdToNameMap, which holds active remote groups. Any error in this
                        // lookup is logged and leaves preferredSnapshots empty.
                        if(sortedSnapshots.Count>0){
                          string snapshotName = sortedSnapshots[0].Name;
                          try
                          {
                            Dictionary<string, string> preferredPGroupNameDictionary =
                              localArray.GetVolumeSnapshotToPreferredPGroupMapping(new List<string> { snapshotName }, localArray.ArrayId);
                            if (preferredPGroupNameDictionary.ContainsKey(snapshotName))
                            {
                              string preferredPGroupId = preferredPGroupNameDictionary[snapshotName];
                              
                              if(!string.IsNullOrEmpty(preferredPGroupId) && pGroupIdToNameMap.ContainsKey(preferredPGroupId)){
                                string preferredPGroupName = pGroupIdToNameMap[preferredPGroupId];
                                logger.Verbose("Volume has the preferred pGroup tag. The preferred pGroup is {0}", preferredPGroupName);

                                preferredSnapshots = 
                                      sortedSnapshots.FindAll(s => Utils.ExtractContainingPgroup(s.Name) == preferredPGroupName).OrderByDescending(s => s.Created).ToList();
                                logger.Verbose("Found {0} snapshots from preferred pGroup {1}", preferredSnapshots.Count, preferredPGroupName);
                              }
                            }
                          }
                          catch (Exception e)
                          {
                            logger.Verbose("Encountering the following error when fetching tags for volume snapshot {0}", snapshotName);
                            logger.Error("Exception message: {0}", e.Message);
                          }
                        }

                        VolumeSnapshot latestSnapshot = null;
                        // An empty preferred list, whether from no tag, an unknown group id or no
                        // snapshot from that group, falls back to every candidate.
                        var allSnapshots = preferredSnapshots.Count > 0 ? preferredSnapshots: sortedSnapshots;

                        foreach (var snapshot in allSnapshots)
                        {
                            logger.Verbose("Checking {0} is a valid latest snapshot for {1}",
                              snapshot.Name, targetVolume);

                            // Several volume snapshots can share one containing group snapshot,
                            // which is why the status checks and both caches key on this name
                            // rather than on the volume snapshot.
                            var pGroupSnapshotName = Utils.ExtractContainingPGSnapshot(snapshot.Name);

                            if (pGroupSnapshotsFoundIncompleteReplication.Contains(pGroupSnapshotName))
                            {
                                logger.Verbose("PG snapshot {0} was found not completely replicated before... ignoring again to keep data consistence", pGroupSnapshotName);
                            }
                            else if (pGroupSnapshotsFoundFailedReplicationLookup.Contains(pGroupSnapshotName))
                            {
                                logger.Verbose("Failed to get replication status of PG snapshot {0} before... ignoring again to keep data consistence", pGroupSnapshotName);
                            }
                            else
                            {
                                logger.Verbose("Checking that PG snapshot {0} is completely replicated", pGroupSnapshotName);
                                try
                                {
                                    // Only the first transfer entry is read, and a non-null
                                    // Completed marks the group snapshot as fully replicated. The
                                    // first such candidate in newest-first order wins and ends the
                                    // search. An empty transfer result throws at the index and is
                                    // then handled by the catch as a failed lookup.
                                    if (localArray.GetProtectionGroupSnapshotTransfer(pGroupSnapshotName)[0].Completed != null)
                                    {
                                        logger.Verbose("Verifed that PG snapshot {0} is completely replicated", pGroupSnapshotName);
                                        latestSnapshot = snapshot;
                                        logger.Verbose("Latest snapshot for {0} is {1}", targetVolume, snapshot.Name);
                                        break;
                                    }
                                    
                                    // Reached only when Completed is null; the group snapshot is
                                    // remembered so other volumes of this remote array skip it.
                                    pGroupSnapshotsFoundIncompleteReplication.Add(pGroupSnapshotName);
                                    logger.Verbose("PG snapshot {0} is not completely replicated ... ignoring", pGroupSnapshotName);
                                }
                                catch (Exception replicationTransferError)
                                {
                                  // Lookup failures are cached as well, so a single failed status
                                  // call excludes that group snapshot for all remaining volumes of
                                  // this remote array.
                                  pGroupSnapshotsFoundFailedReplicationLookup.Add(pGroupSnapshotName);
                                  logger.Verbose("Encountering the following error when fetching replication status for PG snapshot {0}", pGroupSnapshotName);
                                  logger.Error("Exception message: {0}", replicationTransferError.Message);
                                }
                            }
                        }

                        // When every candidate is rejected nothing is stored, so the volume stays
                        // absent unless another remote array supplies a snapshot.
                        if (latestSnapshot != null)
                        {
                            StoreSnapshot(logger, targetVolume, latestSnapshot, volumeNameToSnapshot);
                        }
                    }
                }

                return volumeNameToSnapshot;
            }
        }

        /// <summary>
        /// Resolves the given group names to their details and maps each id to its name. Groups
        /// with a null Id are skipped, and a repeated id keeps the last name seen.
        /// GetVolumeSnapshotsToBeRecovered looks up the preferred-group tag value in this map by
        /// id.
        /// </summary>
        private Dictionary<string, string> GetPgroupIdToNameMapping(ILoggerMaker command, 
            LogicalArray localArray,
            List<string> pgroupNames)
        {
            Dictionary<string, string> pGroupIdToNameMapping = new Dictionary<string, string>();

            List < ProtectionGroup > detailedPGList = localArray.GetProtectionGroupsByPgroupNamesFromRest2Client(command, pgroupNames);

            foreach(var pGroup in detailedPGList)
            {
              if(pGroup.Id != null){
                pGroupIdToNameMapping[pGroup.Id] = pGroup.Name; 
              }
            }

            return pGroupIdToNameMapping;
        }

        /// <summary>
        /// Returns the volume named volumeName only if it exists and its tags contain the key
        /// volumeTag, whatever that tag's value. A missing volume, a volume with no tag entry, or
        /// one lacking that key gives null.
        /// </summary>
        private static Volume GetVolumeTaggedWith(SRMCommand command, LogicalArray localArray,
            string volumeName,
            string volumeTag)
        {
            using (var logger = command.MakeLogger())
            {
                var existingVolume = Utils.VolumeExistsOnArray(logger, localArray, volumeName, null, false);
                if (existingVolume == null)
                {
                    return null;
                }
                logger.Verbose("Found existing volume {0}.", volumeName);

                var tagsOfVolumes = localArray.GetTagsOfVolumes(new HashSet<string> { volumeName });

                if (tagsOfVolumes.ContainsKey(volumeName) && tagsOfVolumes[volumeName].ContainsKey(volumeTag))
                {
                    logger.Verbose("Existing volume {0} has tag {1}.", volumeName, volumeTag);
                    return existingVolume;
                }
                else
                {
                    logger.Verbose("Existing volume doesn't have tag.");
                    return null;
                }
            }
        }

        /// <summary>
        /// Finds a volume left by an earlier step. When a suffixed name is in use, so the two names
        /// differ, a volume under that name is accepted as is, with no tag check. Otherwise, or
        /// when it is absent, the base name is accepted only if it carries volumeTag. For example,
        /// with suffix S and names v1 and v1S, an existing v1S is returned directly; else v1 is
        /// returned only if tagged.
        /// </summary>
        internal static Volume GetVolumeWithSuffixOrVolumeWithTag(SRMCommand command, LogicalArray localArray,
            string volumeName,
            string volumeNameWithSuffix,
            string volumeTag)
        {
            using (var logger = command.MakeLogger())
            {
                // Equal names mean no suffix was applied, as FailoverVolume arranges when the
                // array supports tagging or when the suffix would make the name too long.
                if (volumeName != volumeNameWithSuffix)
                {
                    var existingVolume = Utils.VolumeExistsOnArray(logger, localArray, volumeNameWithSuffix, null, false);
                    if (existingVolume != null)
                    {
                        logger.Verbose("Found existing volume {0} with suffix.", volumeNameWithSuffix);
                        return existingVolume;
                    }

                    logger.Verbose("Volume {0} not found.", volumeNameWithSuffix);
                }

                return GetVolumeTaggedWith(command, localArray, volumeName, volumeTag);
            }
        }

        /// <summary>
        /// Reuses a demoted volume instead of creating a new one. The volume is overwritten in
        /// place from the chosen snapshot, then marked as failed over. Any existing host connection
        /// stops the process with VolumeNotDisconnected before the overwrite, so data is only
        /// replaced on an unconnected volume.
        /// </summary>
        private Tuple<FailoverHelperBase.FailoverResult, Volume> HandleFailoverWithExistingDemotedVolume(SRMCommand command,
            LogicalArray localArray,
            Volume existingDemotedVolume,
            string snapshotName,
            string baseVolumeName,
            string newVolumeName)
        {
            using (var logger = command.MakeLogger())
            {
                logger.Verbose("Found demoted volume {0}", existingDemotedVolume.Name);

                if (localArray.GetAllConnections(existingDemotedVolume.Name, new VolumeConnectivityHelper()).Count > 0)
                {
                    logger.Error("Volume {0} has existing connections.", existingDemotedVolume.Name);
                    return new Tuple<FailoverResult, Volume>(FailoverResult.VolumeNotDisconnected, null);
                }

                logger.Verbose("Overwriting demoted volume {0}", existingDemotedVolume.Name);
                // The volume is recreated from snapshotName under its current name with overwrite
                // set. The returned volume is not kept, so existingDemotedVolume is still the
                // object fetched before the overwrite.
                localArray.CreateVolume(command,
                  existingDemotedVolume.Name, snapshotName, overwrite: true);

                // With tagging, the volume gets the failover tag, is renamed to baseVolumeName if
                // it still ends in the demoted suffix, and then loses the demoted tag. The untag
                // uses the name returned by the rename, so it must come after it. Without tagging,
                // the volume is instead renamed to newVolumeName when that differs from the base
                // name, replacing its current name with the failover-suffixed one.
                if (localArray.SupportsTagging())
                {
                    logger.Verbose("Tagging volume {0} with failover tag.", existingDemotedVolume.Name);
                    localArray.TagVolumes(FailoverBase.FailoverTag,
                      new List<string> { existingDemotedVolume.Name }, null);

                    // rename back to the original name if not done so already
                    if (existingDemotedVolume.Name.EndsWith(PrepareFailoverHandler.DemotedVolumeSuffix))
                    {
                        logger.Verbose("Removing demoted suffix from volume name.");
                        existingDemotedVolume = localArray.RenameVolumeFromRest2(existingDemotedVolume.Name, baseVolumeName);
                    }

                    logger.Verbose("Removing demoted tag from volume.");
                    localArray.UntagVolumes(PrepareFailoverHandler.DemotedVolumeTag,
                      new List<string> { existingDemotedVolume.Name });
                }
                else if (!baseVolumeName.Equals(newVolumeName))
                {
                    logger.Verbose("Renaming demoted volume {0} to {1}", existingDemotedVolume.Name, newVolumeName);
                    existingDemotedVolume = localArray.RenameVolumeFromRest2(existingDemotedVolume.Name, newVolumeName);
                }

                return new Tuple<FailoverResult, Volume>(FailoverResult.Success,
                  existingDemotedVolume);
            }
        }

        /// <summary>
        /// Returns the volume under newVolumeName only when it exists and has a TimeRemaining
        /// value, which this code treats as pending eradication. No volume, or one with no
        /// TimeRemaining, gives null.
        /// </summary>
        private Volume GetVolumePendingEradication(SRMCommand command,
            LogicalArray localArray,
            string newVolumeName)
        {
            using (var logger = command.MakeLogger())
            {
                var existingVolume = Utils.VolumeExistsOnArray(logger, localArray,
                  newVolumeName, null, true);

                if (existingVolume == null || existingVolume.TimeRemaining == null)
                {
                    return null;
                }

                logger.Verbose("Volume {0} is pending eradication.", newVolumeName);

                return existingVolume;
            }
        }

        /// <summary>
        /// Produces the failed-over volume for a planned migration or disaster recovery by trying,
        /// in order: a volume already failed over, found by suffixed name or failover tag; a
        /// demoted volume to overwrite; and finally a new volume from the snapshot. Because the
        /// existing-volume check comes first, a rerun returns the earlier volume as
        /// SuccessWithExistingVolume instead of creating another.
        /// </summary>
        private Tuple<FailoverHelperBase.FailoverResult, Volume> HandlePlannedMigrationOrDisasterRecovery(
            SRMCommand command,
            string oldVolumeName,
            string newVolumeName,
            LogicalArray localArray,
            Dictionary<string, VolumeSnapshot> targetVolumeToVolumeSnapshot)
        {
            using (var logger = command.MakeLogger())
            {
                var existingVolume = GetVolumeWithSuffixOrVolumeWithTag(command, localArray,
                  oldVolumeName,
                  newVolumeName,
                  FailoverBase.FailoverTag);

                if (existingVolume != null)
                {
                    logger.Warning("Volume {0} already exists on {1}.",
                      existingVolume.Name, localArray.Name);
                    return new Tuple<FailoverResult, Volume>(FailoverResult.SuccessWithExistingVolume,
                      existingVolume);
                }

                // The indexer throws KeyNotFoundException when oldVolumeName has no snapshot, so
                // callers must pass only volumes present in the map from
                // GetVolumeSnapshotsToBeRecovered. The lookup comes after the existing-volume
                // check, so a rerun for a volume already failed over does not depend on it.
                VolumeSnapshot snapshotForSourceVolume = targetVolumeToVolumeSnapshot[oldVolumeName];
                logger.Verbose("The snapshot for target volume {0} is {1}", oldVolumeName, snapshotForSourceVolume.Name);
                // Demoted volumes are found either under the base name plus the demoted suffix, or
                // under the base name when it carries the demoted tag.
                var existingDemotedVolume = GetVolumeWithSuffixOrVolumeWithTag(command, localArray,
                  oldVolumeName,
                  oldVolumeName + PrepareFailoverHandler.DemotedVolumeSuffix,
                  PrepareFailoverHandler.DemotedVolumeTag);

                if (existingDemotedVolume != null)
                {
                    // This path lies outside the try below, so a PureRestException raised while
                    // reusing the demoted volume propagates to the caller instead of becoming
                    // VolumeCreationFailed.
                    return HandleFailoverWithExistingDemotedVolume(command, localArray, existingDemotedVolume,
                        snapshotForSourceVolume.Name, oldVolumeName, newVolumeName);
                }
                else
                {
                    logger.Verbose("Cannot find existing demoted volume.");
                }

                try
                {
                    var overwrite = false;
                    // When newVolumeName is pending eradication, it is recovered first and the
                    // create then runs with overwrite set, replacing the recovered volume's
                    // contents with the snapshot.
                    var volumePendingEradication = GetVolumePendingEradication(command, localArray, newVolumeName);
                    if (volumePendingEradication != null)
                    {
                        logger.Warning("Volume {0} is pending eradication. Recovering and overwriting volume.", volumePendingEradication.Name);
                        localArray.RecoverVolume(newVolumeName);
                        overwrite = true;
                    }

                    var newVolume = localArray
                                      .CreateVolume(command,
                                                    newVolumeName,
                                                    snapshotForSourceVolume.Name,
                                                    overwrite);

                    logger.Verbose("Created volume {0} from snapshot {1}", newVolume.Name, snapshotForSourceVolume.Name);

                    // The failover tag is what GetVolumeWithSuffixOrVolumeWithTag looks for on a
                    // later run to recognise this volume on the base name.
                    if (localArray.SupportsTagging())
                    {
                        localArray.TagVolumes(FailoverBase.FailoverTag,
                          new List<string> { newVolume.Name }, null);

                        logger.Verbose("Tagged volume {0} with {1}.",
                          newVolume.Name, FailoverBase.FailoverTag);
                    }

                    return new Tuple<FailoverResult, Volume>(FailoverResult.Success,
                      newVolume);
                }
                catch (PureRestException)
                {
                    // A REST error from recovery, creation or tagging becomes VolumeCreationFailed
                    // with no volume; exceptions of other types propagate.
                    return new Tuple<FailoverResult, Volume>(FailoverResult.VolumeCreationFailed, null);
                }
            }
        }

        /// <summary>
        /// True only when the tags read under the logical name include the demoted tag with a value
        /// equal to localArrayId. The comparison is ordinal and case-sensitive, so a volume demoted
        /// for another array does not qualify.
        /// </summary>
        private bool ExistingVolumeIsDemotedVolume(Dictionary<string, Dictionary<string, string>> tagsOfVolumes,
          string logicalNameOfVolume,
          string localArrayId)
        {
          return tagsOfVolumes.ContainsKey(logicalNameOfVolume) &&
            tagsOfVolumes[logicalNameOfVolume].ContainsKey(PrepareFailoverHandler.DemotedVolumeTag) &&
            tagsOfVolumes[logicalNameOfVolume][PrepareFailoverHandler.DemotedVolumeTag].Equals(localArrayId);
        }

        /// <summary>
        /// Creates the test failover volume from the chosen snapshot and, where supported, tags it
        /// with the test failover tag. An existing volume under the test name is reused only if it
        /// is pending eradication, and then recovered first, or if it was demoted for this array.
        /// Anything else fails with TestFailoverVolumeExists. With tagging, FailoverVolume passes
        /// the source name as the test name, so a demoted volume left on this array under that name
        /// is an expected occupant.
        /// </summary>
        private Tuple<FailoverHelperBase.FailoverResult, Volume> HandleTestFailover(SRMCommand command,
            LogicalArray localArray,
            string volumeName,
            string testFailoverVolumeName,
            Dictionary<string, VolumeSnapshot> targetVolumeToVolumeSnapshot)
        {
            using (var logger = command.MakeLogger())
            {
              Volume existingVolumeInTestFailover = Utils.VolumeExistsOnArray(logger, localArray,
                  testFailoverVolumeName, null, true);
              bool overwrite = false;
              if (existingVolumeInTestFailover != null)
              {
                if (existingVolumeInTestFailover.TimeRemaining != null)
                {
                  // one possible cause: testFailoverStop fails to clean up the test failover volume because of safemode.
                  overwrite = true;
                  logger.Warning("Volume {0} exists and is pending eradication. Assumption: we failed to eradicate this volume in testFailoverStop because of safemode. Recovering volume.", existingVolumeInTestFailover.Name);
                  localArray.RecoverVolume(existingVolumeInTestFailover.Name);
                }
                else
                {
                  // Tags are fetched by the array volume name but read back under the logical name
                  // that GetLogicalName returns for it.
                  Dictionary<string, Dictionary<string, string>> tagsOfVolumes = localArray.GetTagsOfVolumes(new HashSet<string> { existingVolumeInTestFailover.Name });
                  string logicalNameOfVolume = localArray.GetLogicalName(existingVolumeInTestFailover.Name);
                  if (!ExistingVolumeIsDemotedVolume(tagsOfVolumes, logicalNameOfVolume, localArray.ArrayId))
                  {
                    logger.Error("Volume {0} already exists on {1}. Failing the testFailover of this volume.", testFailoverVolumeName, localArray.Name);
                    return new Tuple<FailoverResult, Volume>(FailoverResult.TestFailoverVolumeExists, null);
                  }
                  logger.Warning("Overwriting existing demoted volume {0} on local array for testFailover.", existingVolumeInTestFailover.Name);
                  overwrite = true;
                }
              }

              // Same precondition as in HandlePlannedMigrationOrDisasterRecovery: a volume missing
              // from the map throws KeyNotFoundException.
              VolumeSnapshot snapshotForSourceVolume = targetVolumeToVolumeSnapshot[volumeName];
              logger.Verbose("The snapshot for target volume {0} is {1}", volumeName, snapshotForSourceVolume.Name);

              try
              {
                  logger.Verbose("Test failing over to volume {0}", testFailoverVolumeName);
                  Volume newTestFailoverVolume = localArray.CreateVolume(command,
                      testFailoverVolumeName,
                      snapshotForSourceVolume.Name, overwrite);
                  if (localArray.SupportsTagging())
                  {
                      localArray.TagVolumes(FailoverBase.TestFailoverTag,
                      new List<string> { newTestFailoverVolume.Name }, null);
                  }

                  return new Tuple<FailoverResult, Volume>(FailoverResult.Success,
                    newTestFailoverVolume);
              }
              catch (PureRestException pre)
              {
                  // Only REST errors from creation or tagging are mapped to VolumeCreationFailed;
                  // the recovery above sits outside the try, so its errors propagate.
                  logger.Error("Failed to create new volume {0}", testFailoverVolumeName);
                  logger.Exception(pre);
                  return new Tuple<FailoverResult, Volume>(FailoverResult.VolumeCreationFailed, null);
              }
            }
        }

        /// <summary>
        /// Fails over one asynchronously replicated volume: it decides the target name, sends the
        /// work to the test or the real path, and adjusts the result code. On arrays with tagging
        /// the name never changes and suffix is ignored, since tags mark the volume there; without
        /// tagging the suffix does that job.
        /// </summary>
        public override Tuple<FailoverHelperBase.FailoverResult, Volume> FailoverVolume(SRMCommand command,
            string volumeName,
            bool isTest,
            string suffix,
            LogicalArray localArray,
            Dictionary<string, VolumeSnapshot> targetVolumeToVolumeSnapshot)
        {
          using (var logger = command.MakeLogger())
          {
              string oldVolumeName = volumeName;
              string newVolumeName = oldVolumeName;
              // Records that a real failover dropped the suffix because of the length limit, so
              // the result can be rewritten at the end.
              bool suffixNotAppended = false;

              // Example without tagging: v1 with suffix S becomes v1S. If that name exceeds the
              // length limit, a real failover keeps v1 and reports
              // SuccessWithoutAppendingFailoverSuffix when it succeeds, while a test failover
              // stops at once with AsyncVolumeExceedsCharacterLimit.
              if (!localArray.SupportsTagging())
              {
                  newVolumeName = volumeName + suffix;
                  bool exceedsMaxLength = Utils.VolumeNameExceedsMaxLength(volumeName, suffix);
                  if (!isTest && exceedsMaxLength)
                  {
                      suffixNotAppended = true;
                      newVolumeName = oldVolumeName;
                  }
                  if (isTest && exceedsMaxLength)
                  {
                      return new Tuple<FailoverResult, Volume>(FailoverResult.AsyncVolumeExceedsCharacterLimit, null);
                  }
              }

              Tuple <FailoverHelperBase.FailoverResult, Volume> result;
              if (isTest)
              {
                  result = HandleTestFailover(command, localArray, oldVolumeName, newVolumeName, targetVolumeToVolumeSnapshot);
              }
              else
              {
                  result = HandlePlannedMigrationOrDisasterRecovery(
                    command,
                    oldVolumeName,
                    newVolumeName,
                    localArray,
                    targetVolumeToVolumeSnapshot);
              }

              // Only a plain Success is rewritten; SuccessWithExistingVolume and failure codes
              // pass through unchanged even when the suffix was dropped.
              if (result.Item1 == FailoverResult.Success && suffixNotAppended)
              {
                  return new Tuple<FailoverResult, Volume>(FailoverResult.SuccessWithoutAppendingFailoverSuffix, result.Item2);
              }

              return result;
          }
        } 

        public override bool DisconnectVolume(SRMCommand command,
            LogicalArray localArray,
            Volume volume)
        {
            // Disconnects by volume name; the result comes straight from Utils.DisconnectVolume.
            return Utils.DisconnectVolume(command, localArray, volume.Name);
        }

        /// <summary>
        /// Connects the volume to the first host group, in listed order, that has host as a member,
        /// and returns true. False means no group contains the host, and the caller then connects
        /// the host directly. connectedHostgroupList is shared with ConnectVolumeToAccessGroup: a
        /// group already in it counts as done without a new connection, and newly connected groups
        /// are added, so other hosts of the same group are covered by one connection.
        /// </summary>
        private bool ConnectToParentHGroup(SRMCommand command,
            Volume volume,
            Host host,
            HashSet<string> connectedHostgroupList,
            LogicalArray localArray)
        {
            using (var logger = command.MakeLogger())
            {
                var hostgroupConnections =
                    localArray.GetHostGroupsOfCurrentRest2Client();

                // Each returned entry pairs one group with one member, so a group repeats once per
                // member; the log therefore counts distinct group names.
                logger.Verbose("There are {0} host group(s).",
                    hostgroupConnections.Select(obj => obj.Group.Name).Distinct().ToHashSet().Count);

                foreach (var hostgroupConnection in hostgroupConnections)
                {
                    // The loop returns on the first matching group, so a host that belongs to
                    // several groups gets the volume through only one of them.
                    if (hostgroupConnection?.Member?.Name == host.Name)
                    {
                        logger.Verbose("Hostgroup {0} contains host {1}",
                            hostgroupConnection.Group.Name,
                            host.Name);

                        if (connectedHostgroupList.Contains(hostgroupConnection.Group.Name)) 
                        {
                            logger.Verbose("Volume {0} already connected to hostgroup {1}",
                                volume.Name, hostgroupConnection.Group.Name);
                            return true;
                        } 
                        else 
                        {
                            // The group is recorded only after ConnectVolumeToHostGroup returns.
                            // If it throws, the exception reaches the caller's catch and the group
                            // stays unrecorded.
                            var conn =
                                localArray.ConnectVolumeToHostGroup(command,
                                                                    volume.Name,
                                                                    hostgroupConnection.Group.Name,
                                                                    new VolumeConnectivityHelper()); 
                            connectedHostgroupList.Add(hostgroupConnection.Group.Name);
                            logger.Verbose("Successfully connected volume {0} to hostgroup {1} at LUN {2}",
                                volume.Name,
                                hostgroupConnection.Group.Name,
                                conn.Lun);
                            return true;
                        }
                    }
                    else
                    {
                        logger.Verbose("Hostgroup {0} does not contain host {1} so not attaching volume {2} to hostgroup",
                                    hostgroupConnection.Group.Name,
                                    host.Name,
                                    volume.Name);
                    }
                }

                logger.Verbose("No hostgroups found that contain host {0}", host.Name);

                return false;
            }
        }

        /// <summary>
        /// Exposes a failed-over volume to every host behind the access groups recorded for
        /// volumeName, preferring a host-group connection when connectToHostGroup is set and
        /// falling back to a direct host connection. Existing host and host-group connections are
        /// read first, so repeated runs skip them. It returns false at the first access group with
        /// no known host or the first REST error other than EntityExists; connections made before
        /// that point remain.
        /// </summary>
        public override bool ConnectVolumeToAccessGroup(SRMCommand command,
            string volumeName,
            Volume failedOverVolume,
            bool connectToHostGroup,
            LogicalArray localArray,
            Dictionary<string, HashSet<string>> deviceToAccessGroupMap,
            Dictionary<string, List<Host>> accessGroupToHostMap)
        {
            using (var logger = command.MakeLogger())
            {
                // Both sets are shared by every access group and host in this call, and the
                // host-group set also by ConnectToParentHGroup.
                var connectedHostgroupList = new HashSet<string> { };
                var connectedHostList = new HashSet<string> { };
                // If reading the current connections fails, the error is logged at verbose level
                // and the sets keep whatever was gathered. Later connects may then meet
                // EntityExists, which is treated as success below.
                try
                {
                    var allConnections = localArray.GetAllConnections(failedOverVolume.Name, new VolumeConnectivityHelper());
                    var hostConnections = localArray.GetHostConnections(allConnections);
                    var hostgroupConnections = localArray.GetHostGroupConnections(allConnections);
                    foreach (var hostConnection in hostConnections)
                    {
                        connectedHostList.Add(hostConnection.Item2.Host.Name);
                    }
                    foreach (var hostgroupConnection in hostgroupConnections)
                    {
                        connectedHostgroupList.Add(hostgroupConnection.Item2.HostGroup.Name);
                    }
                }
                catch (Exception e)
                {
                    logger.Verbose("Error fetching the connection map for volume {0}", failedOverVolume.Name);
                    logger.Verbose("Exception message: {0}", e.Message);
                }

                // The indexer requires volumeName to be a key of deviceToAccessGroupMap and throws
                // otherwise. For stretched test failovers this key is the original volume name,
                // not the name of failedOverVolume.
                var accessGroupIds =
                  deviceToAccessGroupMap[volumeName];

                logger.Verbose("There are {0} access group(s) to connect to.", accessGroupIds.Count);

                foreach (var accessGroupId in accessGroupIds)
                {
                    // An access group missing from accessGroupToHostMap, which is what happens
                    // when MapAccessGroupToHosts matched no host to it, ends the method with
                    // false.
                    if (!accessGroupToHostMap.ContainsKey(accessGroupId))
                    {
                        logger.Error("Cannot identify a host corresponding to access group {0}", accessGroupId);
                        return false;
                    }

                    foreach (var host in accessGroupToHostMap[accessGroupId])
                    {
                        logger.Verbose("Access group {0} corresponds to {1}",
                                                       accessGroupId, host.Name);

                        if (connectedHostList.Contains(host.Name))
                        {
                            logger.Verbose("Already connected to host {0}", host.Name);
                            continue;
                        }
                        // The host is marked before the attempt, so a host listed under several
                        // access groups is tried only once.
                        connectedHostList.Add(host.Name);

                        try
                        {
                            // Short-circuit order matters. With connectToHostGroup false, the
                            // host-group step is skipped entirely. With it true, a direct
                            // connection is made only when ConnectToParentHGroup finds no group
                            // containing the host.
                            if (!connectToHostGroup || !ConnectToParentHGroup(command, failedOverVolume, host, connectedHostgroupList, localArray))
                            {
                                Utils.ConnectVolumeToHost(command,
                                  localArray, failedOverVolume.Name, host.Name);

                                logger.Verbose("Successfully connected volume {0} to host {1}",
                                    failedOverVolume.Name, host.Name);
                            }                 
                        }
                        catch (PureRestException pre)
                        {
                            // EntityExists means the connection is already present, so it counts
                            // as success and the loop goes on. Any other REST error stops with
                            // false, while non-REST exceptions propagate.
                            if (pre.ErrorCode == PureRestErrorCode.EntityExists)
                            {
                                logger.Verbose("Volume {0} already connected to host {1}",
                                  failedOverVolume.Name, host.Name);
                            }
                            else
                            {
                                logger.Error("Failed to connect volume {0}",
                                  failedOverVolume.Name);
                                logger.Exception(pre);

                                return false;
                            }
                        }
                    }
                }

                logger.Verbose("Succesfully connected volume {0}",
                  failedOverVolume.Name);

                return true;
            }
        }

        /// <summary>
        /// Handles a volume in a stretched pod. A real failover finds the volume on the local array
        /// and connects it; a test failover first copies it to a separate test volume and connects
        /// that copy. A connection failure still returns the volume, with
        /// SuccessWithFailedConnection, so the caller learns the volume exists but is not exposed
        /// to its hosts.
        /// </summary>
        public override Tuple<FailoverHelperBase.FailoverResult, Volume> ConnectStretchedVolume(SRMCommand command,
            LogicalArray localArray,
            string volumeName,
            Dictionary<string, HashSet<string>> deviceToAccessGroupMap,
            Dictionary<string, List<Host>> accessGroupToHostMap,
            bool isTest)
        {
            using (var logger = command.MakeLogger())
            {
                Volume failedOverVolume = null;

                var overwriteVolume = false;
                
                if (isTest)
                {
                    //the stretch volume name might contain :: which is not valid for volume names being created on a local array
                    //we need to ensure that we use a pure sanitized name while creating a volume on a local array
                    string sanitizedStretchVolumeName = Utils.ReplaceDoubleColonWithDash(volumeName);
                    // The length check applies to the sanitized name, while the test volume name
                    // is then built by Utils from the unsanitized volumeName and the array's
                    // tagging support.
                    if (Utils.VolumeNameExceedsMaxLength(sanitizedStretchVolumeName))
                    {
                      logger.Error("Stretched volume {0} exceeds character limit", sanitizedStretchVolumeName);
                      return new Tuple<FailoverResult, Volume>(FailoverResult.SyncVolumeExceedsCharacterLimit, null);
                    }

                    string testFailoverStretchVolumeName = Utils.GetTestFailoverNameForStretchedVolume(volumeName, localArray.SupportsTagging());
                    Volume existingVolumeInTestFailover = Utils.VolumeExistsOnArray(logger, localArray,
                        testFailoverStretchVolumeName, null, true);
                    // Unlike HandleTestFailover, no exception is made for demoted volumes. Only a
                    // volume pending eradication is recovered and overwritten; any other existing
                    // volume fails the test.
                    if(existingVolumeInTestFailover!=null)
                    {
                      if (existingVolumeInTestFailover.TimeRemaining != null)
                      {
                        // one possible cause: testFailoverStop fails to clean up the test failover volume because of safemode.
                        logger.Warning("Volume {0} exists and is pending eradication. Assumption: we failed to eradicate this volume in testFailoverStop because of safemode. Recovering volume.", existingVolumeInTestFailover.Name);
                        localArray.RecoverVolume(existingVolumeInTestFailover.Name);
                        overwriteVolume = true;
                      }
                      else
                      {
                        logger.Error("Volume {0} already exists on {1}. Failing the testFailover of this volume.", testFailoverStretchVolumeName, localArray.Name);
                        return new Tuple<FailoverResult, Volume>(FailoverResult.TestFailoverVolumeExists, null);
                      }
                    }

                    try
                    {
                        logger.Verbose("Prepare test failing over to volume {0}", testFailoverStretchVolumeName);
                        // The stretched volume volumeName itself is passed as the source rather
                        // than a snapshot name.
                        failedOverVolume = localArray.CreateVolume(command,
                                                        testFailoverStretchVolumeName,
                                                        volumeName,
                                                        overwriteVolume);
                        if (localArray.SupportsTagging())
                        {
                          localArray.TagVolumes(FailoverBase.TestFailoverTag,
                        new List<string> { failedOverVolume.Name }, null);
                        }
                        logger.Verbose("Created Test failing over volume {0}", testFailoverStretchVolumeName);
                    }
                    catch (PureRestException)
                    {
                        logger.Error("Failed to create test failover volume {0}", testFailoverStretchVolumeName);
                        return new Tuple<FailoverResult, Volume>(FailoverResult.VolumeCreationFailed, null);
                    }
                } 
                else 
                {
                    // For a real failover the stretched volume must already be present locally
                    // under volumeName; if it is absent the result is CannotGetStretchedVolume.
                    failedOverVolume = Utils.VolumeExistsOnArray(logger, localArray,
                      volumeName, null, false);
                    if (failedOverVolume == null)
                    {
                      logger.Error("Could not find stretched volume {0}", volumeName);
                      return new Tuple<FailoverResult, Volume>(FailoverResult.CannotGetStretchedVolume, null);
                    } 
                }

                // A missing setting counts as 0, which means host groups are preferred; any other
                // value connects hosts only.
                var prioritizingHostgroupConnection =
                    (Utils.GetSetting<int>("DisableHostGroupConnectionOnFailover", 0) == 0);
                logger.Verbose("Host/host group connection setting: {0}",

                    prioritizingHostgroupConnection ? "Prioritize host group" : "Host only");

                if (!ConnectVolumeToAccessGroup(command, volumeName, failedOverVolume,
                  prioritizingHostgroupConnection,
                  localArray,
                  deviceToAccessGroupMap,
                  accessGroupToHostMap))
                {
                    logger.Error("Could not connect stretched volume {0}",
                      failedOverVolume.Name);
                    return new Tuple<FailoverResult, Volume>(FailoverResult.SuccessWithFailedConnection,
                      failedOverVolume);
                }

                return new Tuple<FailoverResult, Volume>(FailoverResult.Success,
                    failedOverVolume);
            }
        }

        /// <summary>
        /// Tags the pod's volumes so that a failover can be told apart from a test failover. A test
        /// failover key carries the pod's timestamp: a timestamp of 12345 gives the test failover
        /// tag followed by "_12345", so each test run gets its own key. Any exception is logged and
        /// reported as false rather than thrown.
        /// </summary>
        public override bool TagVolumesForFailover(SRMCommand command,
            PodLogicalArray activeDRPod,
            bool isTestFailover,
            List<string> volumeNames)
        {
            using (var logger = command.MakeLogger())
            {
                string volumeTagKey;
                if (isTestFailover)
                {
                    long timestamp = activeDRPod.GetTimeStampFromRest2Client();
                    volumeTagKey = FailoverBase.TestFailoverTag + "_" + timestamp.ToString();
                }
                else
                {
                    volumeTagKey = FailoverBase.FailoverTag;
                }
                logger.Verbose("Tagging volumes with key {0} and value {1}.", volumeTagKey, activeDRPod.ArrayId);
                try
                {
                    activeDRPod.TagVolumes(volumeTagKey,
                      volumeNames, null);
                    return true;
                }
                catch (Exception e)
                {
                    logger.Error("Cannot tag volumes in Failover");
                    logger.Exception(e);
                    return false;
                }
            }
        }
        /// <summary>
        /// Reads only the first pod replica link. With no link or no recovery point, the ticks stay
        /// at -1, the DateTime constructor throws, and the method returns null.
        /// </summary>
        public override DateTime? GetRecoveryPoint(SRMCommand command, PodLogicalArray podLocalArray)
        {
            using (var logger = command.MakeLogger())
            {
                long timeStamp = -1;

                if (podLocalArray.AllPodReplicaLinks != null && podLocalArray.AllPodReplicaLinks.Count > 0 && podLocalArray.AllPodReplicaLinks[0] != null)
                {
                    // When present, the recovery point's ticks are kept, but the value is rebuilt
                    // below with DateTimeKind.Utc whatever kind the original had.
                    if (podLocalArray.AllPodReplicaLinks[0].RecoveryPoint != null)
                        timeStamp = ((DateTime)podLocalArray.AllPodReplicaLinks[0].RecoveryPoint).Ticks;
                }

                logger.Verbose("Recovery Timestamp is {0}.", timeStamp);

                try
                {

                    return new DateTime(timeStamp, DateTimeKind.Utc);
                }
                catch
                {
                    logger.Error("Failed to get recovery time from timestamp.");
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the logical names of pod volumes that are not in targetDevices, logging a
        /// warning for each. For example, pod volumes v1, v2 and v3 with targets v1 give v2 and v3.
        /// The query is lazy, so Count, the warning loop and ToList each enumerate it again and
        /// call GetLogicalName per pod volume each time, while GetVolumes itself is invoked once.
        /// </summary>
        public override List<string> GetNonTargetDeviceVolumesOfPod(SRMCommand command,
            PodLogicalArray pod,
            List<string> targetDevices)
        {
            using (var logger = command.MakeLogger())
            {
                var replicatedVolumeNames = pod.GetVolumes().Select(pureVolume => pod.GetLogicalName(pureVolume.Name));

                // Matching uses the set's default string equality, so it is exact and
                // case-sensitive.
                var targetDevicesSet = new HashSet<string>(targetDevices);
                IEnumerable<string> unknownReplicatedVolumes =
                    replicatedVolumeNames.Where(volumeName => !targetDevicesSet.Contains(volumeName));

                if (unknownReplicatedVolumes.Count() >= 1)
                {
                    foreach (var volumeName in unknownReplicatedVolumes) 
                    {
                        logger.Warning("Found volume {0} in pod which is not a targetDevice.", volumeName);
                    }
                }

                return unknownReplicatedVolumes.ToList();
            }
        }

        /// <summary>
        /// Joins names, cutting at count entries and adding a trailing ", ..." when more remain.
        /// The list a, b, c with count 2 gives "a, b, ...", and with count 3 gives "a, b, c". An
        /// empty list gives an empty string, and a negative count makes GetRange throw.
        /// </summary>
        public override string GetVolumeNamesAsList(List<string> volumeNames, int count)
        {
            if (volumeNames.Count > count)
            {
                var volumeSubList = volumeNames.GetRange(0, count);
                return String.Join(", ", volumeSubList) + ", ...";
            } 
            else
            {
                return String.Join(", ", volumeNames);
            }
        }

        public override FailoverResult TagAndDisconnectStretchedVolumeFromArray(SRMCommand command,
            string volumeName,
            PhysicalArray array)
        {
            using (var logger = command.MakeLogger())
            {
                try
                {
                    // Only REST errors are mapped to
                    // FailedToDisconnectStretchedVolumeOnProtectedSite; exceptions of other types
                    // propagate.
                    array.TagAndDisconnectVolumeFromAllHosts(
                      command, volumeName, new VolumeConnectivityHelper());
                }
                catch (PureRestException pre)
                {
                    logger.Error("Failed to tag and disconnect stretched volume on protected site.");
                    logger.Error("Exception message: {0}", pre.Message);
                    return FailoverResult.FailedToDisconnectStretchedVolumeOnProtectedSite;
                }
                return FailoverResult.Success;
            }
        }

        /// <summary>
        /// Returns the first pod member array, in pod.Arrays order, that is not a detected local
        /// array and whose id is in idToArrayMap. It returns null when every member is local or
        /// unknown. For a pod on arrays L and R, with L local and R in the map, R is returned.
        /// </summary>
        private PhysicalArray GetNonLocalArrayOfPod(
            Dictionary<string, PhysicalArray> idToArrayMap,
            List<LogicalArray> detectedLocalArrays,
            Pod pod)
        {
            foreach (var podArray in pod.Arrays)
            {
                // A pod array counts as local when any detected local array has the same id.
                bool isPodLocal = detectedLocalArrays.Where(a => a.ArrayId == podArray.Id).Count() > 0;
                bool knownId = idToArrayMap.ContainsKey(podArray.Id);

                if (!isPodLocal && knownId)
                {
                    return idToArrayMap[podArray.Id];
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a dictionary keyed by stretched volume name, with each volume's value being the
        /// peer array of its pod. Volumes with no pod, or with no known non-local peer, are left
        /// out. Add cannot meet a duplicate key because the names come from a set.
        /// </summary>
        public override Dictionary<string, PhysicalArray> GetPodArraysOnPeerSiteOfStretchVolumes(LogicalArray localArray,
          HashSet<string> stretchVolumes,
          Dictionary<string, PhysicalArray> idToArrayMap,
          List<LogicalArray> detectedLocalArrays)
        {
            Dictionary<string, PhysicalArray> stretchedPodToArray = new Dictionary<string, PhysicalArray>();
            foreach (var stretchVolume in stretchVolumes)
            {
                var pod = Utils.GetPodOfStretchedVolume(localArray, stretchVolume);

                if (pod != null)
                {
                    PhysicalArray stretchVolumePeerArray = GetNonLocalArrayOfPod(idToArrayMap, detectedLocalArrays, pod);
                    if (stretchVolumePeerArray != null)
                    {
                        stretchedPodToArray.Add(stretchVolume, stretchVolumePeerArray);
                    }
                }
            }

            return stretchedPodToArray;
        }
    }
}
