/*
 * Implements the sync-once helper against the arrays. MapSourceToPGroups scans active local
 * pgroups that target the peer and records which requested volumes each holds. It then picks one
 * pgroup per volume, favoring the volume's preferred target pgroup as found by
 * MapSourceToPreferredPgroup. GetOngoingSync finds the matching pgroup on the peer and returns its
 * first unfinished transfer. SyncPgroup and VolumeIsStretched pass straight through to Utils.
 */
using PureStorage.FlashArray.Rest.Model;
using System.Collections.Generic;
using System.Linq;
using System;

namespace SelsaVio
{
    public class SyncOnceHelperImpl : SyncOnceHelperBase
    {
        /// <summary>
        /// Returns null when the peer has no matching pgroup or when every transfer it lists has a
        /// Completed value. Otherwise it returns the first entry without one, in the order the peer
        /// array returns them.
        /// </summary>
        public override ProtectionGroupSnapshotTransfer GetOngoingSync(
            SRMCommand command,
            ProtectionGroup localPgroup,
            LogicalArray localArray,
            LogicalArray peerArray)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                ProtectionGroup peerPGroup = Utils.GetPeerProtectionGroup(command, localArray, peerArray, localPgroup.Name);
                if (null == peerPGroup)
                {
                    logger.Warning("Cannot find the peer pgroup for pgroup {0}", localPgroup.Name);
                    return null;
                }

                IList<ProtectionGroupSnapshotTransfer> protectionGroupSnapshotTransfer = peerArray.GetProtectionGroupSnapshotTransfer(peerPGroup.Name);
                logger.Verbose("Pgroup {0} has {1} status entries.", peerPGroup.Name, protectionGroupSnapshotTransfer.Count);
                foreach (ProtectionGroupSnapshotTransfer status in protectionGroupSnapshotTransfer)
                {
                    logger.Verbose("Found a snapshot {0}", status.Name);
                    if (status.Completed != null)
                    {
                        logger.Verbose("Snapshot {0} has completed.", status.Name);
                        continue;
                    }
                    else
                    {
                        logger.Verbose("Snapshot {0} has not completed. Progress: {1}", status.Name, status.Progress);
                        return status;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Each source volume maps to one local pgroup that replicates to the peer; volumes that are
        /// in no such pgroup get no entry.
        /// </summary>
        public override Dictionary<string, ProtectionGroup> MapSourceToPGroups(SRMCommand command, LogicalArray localArray, LogicalArray peerArray, HashSet<string> sourceVolumeIds)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                Dictionary<string, ProtectionGroup> sourceVolumeToPGroupsMapping = new Dictionary<string, ProtectionGroup>();

                // An empty set returns an empty mapping without any array calls.
                if (sourceVolumeIds.Count > 0)
                {
                    // A source volume can sit in several replicating pgroups, so every one is
                    // collected before choosing.
                    Dictionary<string, List<ProtectionGroup>> sourceToLocalPGroups = new Dictionary<string, List<ProtectionGroup>>();
                    // Actual array volume name to source id, so preferred pgroups can be looked up
                    // by real names and the results keyed back by source id.
                    Dictionary<string, string> volumeNameToSourceMapping = new Dictionary<string, string>();

                    foreach (ProtectionGroup localPGroup in Utils.GetActiveLocalProtectionGroups(command, localArray))
                    {
                        logger.Verbose("Inspecting pgroup {0}", localPGroup.Name);
                        // A snapshot of a pgroup that does not replicate to the peer never reaches it.
                        if (!Utils.PGroupTargetsArray(command, localArray.GetProtectionGroupTargetsFromRest2Client(new List<string>() { localPGroup.Name }), peerArray))
                        {
                            continue;
                        }
                        
                        HashSet<string> volumesInPgroup = Utils.GetVolumesInProtectionGroup(command, localArray, localPGroup.Name, null);
                        logger.Verbose("PGroup {0} has {1} volume(s).", localPGroup.Name, volumesInPgroup.Count);
                        foreach (var volume in volumesInPgroup)
                        {
                            logger.Verbose("Inspecting volume {0}", volume);
                            // Strips the "-selsavio-demoted" suffix so a volume carrying it matches
                            // its source id.
                            var fixedVolumeName = Utils.RemoveSuffix(volume, PrepareFailoverHandler.DemotedVolumeSuffix);
                            if (sourceVolumeIds.Contains(fixedVolumeName))
                            {
                                logger.Verbose("PGroup {0} contains volume {1}", localPGroup.Name, volume);
                                if (!sourceToLocalPGroups.ContainsKey(fixedVolumeName))
                                {
                                    sourceToLocalPGroups[fixedVolumeName] = new List<ProtectionGroup>();
                                }
                                sourceToLocalPGroups[fixedVolumeName].Add(localPGroup);
                                volumeNameToSourceMapping[volume] = fixedVolumeName;
                            }
                        }
                    }

                    Dictionary<string, string> sourceToPreferredPGroup = MapSourceToPreferredPgroup(
                        command,
                        localArray,
                        peerArray,
                        volumeNameToSourceMapping);

                    foreach (KeyValuePair<string, List<ProtectionGroup>> pair in sourceToLocalPGroups)
                    {
                        List<ProtectionGroup> localPgroups = pair.Value;
                        // By default the last pgroup found holding the volume is chosen, following
                        // the order GetActiveLocalProtectionGroups returned.
                        ProtectionGroup selectedPGroup = localPgroups.Last();
                        String source = pair.Key;
                        // A preference applies only if it names one of the volume's candidate
                        // pgroups. For example, with candidates pgA then pgB, a preference for pgA
                        // selects pgA, while a preference for pgC keeps pgB.
                        if (sourceToPreferredPGroup.ContainsKey(source))
                        {
                            foreach (ProtectionGroup localPgroup in localPgroups)
                            {
                                if (localPgroup.Name.Equals(sourceToPreferredPGroup[source]))
                                {
                                    selectedPGroup = localPgroup;
                                    logger.Verbose("Volume {0} has a valid preferred pgroup configuration. Its preferred pgroup is {1}", source, localPgroup.Name);
                                    break;
                                }
                            }
                        }
                        sourceVolumeToPGroupsMapping[source] = selectedPGroup;
                    }
                }

                return sourceVolumeToPGroupsMapping;
            }
        }

        /// <summary>
        /// Asks the local array for each volume's preferred target pgroup id on the peer and
        /// fetches those pgroups from the peer. It turns each pgroup's name back into a local
        /// pgroup name, keyed by source id. If two array volumes share a source id, the one
        /// processed last sets the value.
        /// </summary>
        private Dictionary<string, string> MapSourceToPreferredPgroup(SRMCommand command, LogicalArray localArray, LogicalArray peerArray, Dictionary<String, String> volumeNameToSourceMapping)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                Dictionary<string, string> sourceVolumeIdToPreferredPgroup = new Dictionary<string, string>();
                Dictionary<string, string> targetPreferredPgroupIds = localArray.GetVolumeToPreferredTargetPgroupMapping(
                    volumeNameToSourceMapping.Keys.ToHashSet(),
                    peerArray.ArrayId);

                IList<ProtectionGroup> pgroups = peerArray.GetProtectionGroupsByPgroupIdsFromRest2Client(command, targetPreferredPgroupIds.Values.ToList());
                foreach (ProtectionGroup pgroup in pgroups)
                {
                    foreach (var pair in targetPreferredPgroupIds)
                    {
                        String volumeName = pair.Key;
                        if (pair.Value == pgroup.Id)
                        {
                            // Peer pgroup names carry the local array name and a colon; for
                            // example, "arr1:pg1" on local array "arr1" becomes "pg1".
                            String targetPreferredSourcePgroupName = Utils.RemovePrefix(pgroup.Name, localArray.Name + ":");
                            logger.Verbose("Target pgroup {0} with id {1} has {2} as its source pgroup.", pgroup.Name, pgroup.Id, targetPreferredSourcePgroupName);
                            String sourceId = volumeNameToSourceMapping[volumeName];
                            sourceVolumeIdToPreferredPgroup[sourceId] = targetPreferredSourcePgroupName;
                        }
                    }
                }
                return sourceVolumeIdToPreferredPgroup;
            }
        }

        public override ProtectionGroupSnapshot SyncPgroup(SRMCommand command, ProtectionGroup pgroup, String snapshotSuffix, LogicalArray localArray, LogicalArray peerArray)
        {
            using(command.MakeLogger())
            {
                return Utils.SyncPGroup(command, pgroup, snapshotSuffix, localArray, peerArray);
            }
        }

        public override bool VolumeIsStretched(SRMCommand command, String sourceDeviceId, LogicalArray localArray)
        {
            if (Utils.VolumeIsStretched(localArray, sourceDeviceId))
            {
                return true;
            }

            return false;
        }
    }
}
