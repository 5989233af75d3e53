/*
 * Runs the "syncOnce" command, which starts one replication pass toward the peer array for the
 * requested volumes. PrepareHandler sets up both arrays and rejects a peer that reports a
 * stretched pod. ProcessCommand then reads the source devices and at most one consistency group,
 * and validates the consistency group's pods. Next it maps each non-stretched volume to a
 * protection group that replicates to the peer. Each distinct pgroup either reuses a transfer
 * already running on the peer or gets a new snapshot. The instance fields carry this state from
 * ProcessCommand to WriteResponseDetails, which turns them into the XML reply; ResetHandler clears
 * them between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using PureStorage.FlashArray.Rest.Model;

namespace SelsaVio
{
    [SRMCommandHandler("syncOnce", "SyncOnceResults", "SyncOnceParameters", RequiredArrays.LocalAndPeer)]
    class SyncOnceHandler : SRMCommandHandlerBase
    {
        /// <summary>
        /// Appended to a new GUID to form the full snapshot name that KickoffReplication passes to
        /// the helper's SyncPgroup.
        /// </summary>
        public const String SnapshotSuffix = "-selsavio";

        /// <summary>
        /// Volume, pgroup and snapshot work in this handler goes through this field, whose type is
        /// abstract, so another SyncOnceHelperBase can be assigned before ProcessCommand runs.
        /// </summary>
        public SyncOnceHelperBase helper = new SyncOnceHelperImpl();

        /// <summary>
        /// Non-stretched source device ids from the request; as a set, a repeated id is kept and
        /// reported once.
        /// </summary>
        private HashSet<String> sourceVolumeNames = new HashSet<string>();
        /// <summary>
        /// Stretched source device ids; as a list, a repeated id is kept each time and produces one
        /// SourceDevice element per occurrence.
        /// </summary>
        private List<String> stretchedVolumes = new List<string>();
        /// <summary>
        /// Source volumes that exist on the local array but have no pgroup mapping; filled by
        /// FindReplicationCandidates and read by WriteResponseDetails.
        /// </summary>
        private List<String> orphanedVolumes = new List<string>();
        /// <summary>
        /// Source volumes that have no mapping and that VolumeExistsOnArray does not find; each
        /// gets an ErrorCannotFindVolume in the reply.
        /// </summary>
        private List<String> missingVolumes = new List<string>();

        /// <summary>
        /// Distinct pgroups to sync, in the order their first volume was seen.
        /// </summary>
        private List<ProtectionGroup> replicationCandidates = new List<ProtectionGroup>();
        /// <summary>
        /// Pgroup name to the name of the snapshot this run created for it.
        /// </summary>
        private Dictionary<String, String> pgroupToSnapshotMapping = new Dictionary<string, string>();
        /// <summary>
        /// Pgroup name to a transfer that was already running on the peer, so no new snapshot was
        /// taken.
        /// </summary>
        private Dictionary<String, ProtectionGroupSnapshotTransfer> pgroupToSyncStatusMapping = new Dictionary<String, ProtectionGroupSnapshotTransfer>();
        /// <summary>
        /// Source volume id to its chosen pgroup; it stays empty when a consistency group is given,
        /// because MapSourcesToPGroups skips the helper then.
        /// </summary>
        private Dictionary<String, ProtectionGroup> volumeToPGroupMapping = new Dictionary<string, ProtectionGroup>();

        /// <summary>
        /// Id of the single ConsistencyGroup node in the request, or null when there is none; most
        /// checks branch on this being non-null.
        /// </summary>
        private string inputConsistencyGroup = null;
        /// <summary>
        /// Pod time from the local active-DR pod, written as the DeviceSync id for the consistency
        /// group; it is 0 after a reset when no time was read.
        /// </summary>
        private Int64 timestampFromPod = 0;

        /// <summary>
        /// Runs before ProcessCommand: PrepareArrays must succeed first, because the stretched-pod
        /// check needs peerArray to be set.
        /// </summary>
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                {
                    CustomCode code = PrepareArrays(command);
                    if (code != CustomCode.Success)
                    {
                        return code;
                    }
                }

                if (peerArray.IsStretchedPod())
                {
                    return CustomCode.ErrorPodIsStretched;
                }

                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Each step depends on state set by the one before, so they run in this order. The first
        /// four steps return on error before any snapshot exists. The last three always run, and
        /// KickoffReplication can throw.
        /// </summary>
        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                {
                    CustomCode code = GetSourceDevices(command);
                    if (code != CustomCode.Success)
                    {
                        return code;
                    }
                }

                {
                    CustomCode code = GetConsistencyGroups(command);
                    if (code != CustomCode.Success)
                    {
                        return code;
                    }
                }

                {
                    // Needs inputConsistencyGroup, which GetConsistencyGroups sets just above.
                    CustomCode code = CheckConsistencyGroupTargetPodStatusAndReplicaLink(command);
                    if (code != CustomCode.Success)
                    {
                        return code;
                    }
                }

                {
                    // Only sets timestampFromPod; if the pod time can't be read, the field keeps
                    // its current value and processing continues.
                    GetConsistencyGroupCurrentTime(command);
                }

                // The mapping feeds FindReplicationCandidates, whose candidate list feeds
                // KickoffReplication.
                MapSourcesToPGroups(command);
                FindReplicationCandidates(command);
                KickoffReplication(command);

                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Zero groups is valid and leaves inputConsistencyGroup null. Exactly one group is stored
        /// by its id, and an empty id returns an error. Two or more groups return
        /// ErrorMultipleConsistencyOrTargetGroupsFound.
        /// </summary>
        private CustomCode GetConsistencyGroups(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                // A request without ConsistencyGroups is treated as an empty array, so the
                // zero-group path applies.
                SRMCommand.ConsistencyGroup[] groups = command.Parameters.ConsistencyGroups ?? new SRMCommand.ConsistencyGroup[0];
                logger.Verbose("Found {0} <ConsistencyGroup> node(s):", groups.Length);

                if (groups.Length == 1)
                {
                    SRMCommand.ConsistencyGroup group = groups[0];
                    String id = group.Id;
                    if (String.IsNullOrEmpty(id))
                    {
                        logger.Error("The <ConsistencyGroup> node does not have an id attribute.");
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }

                    logger.Verbose("Found ConsistencyGroup with id {0}: ", id);
                    inputConsistencyGroup = id;
                }
                else if (groups.Length > 1)
                {
                    logger.Error("Found more than one consistency group in request.");
                    return CustomCode.ErrorMultipleConsistencyOrTargetGroupsFound;
                }
            }

            return CustomCode.Success;
        }

        /// <summary>
        /// Reads a time only when a consistency group was given, the local array's name is a key in
        /// podNameToPodMap, and that pod is an active-DR pod. A -1 from the pod means the array
        /// could not be reached.
        /// </summary>
        private CustomCode GetConsistencyGroupCurrentTime(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                if (inputConsistencyGroup != null && podNameToPodMap.ContainsKey(localArray.Name))
                {
                    PodLogicalArray localPod = podNameToPodMap[localArray.Name];
                    if (localPod.IsActiveDRPod)
                    {
                        Int64 timestamp = localPod.GetTimeStampFromRest2Client();
                        if (timestamp == -1)
                        {
                            return CustomCode.ErrorArrayUnreachable;
                        }
                        timestampFromPod = timestamp;
                    }
                }
            }

            return CustomCode.Success;
        }

        /// <summary>
        /// Applies only when a consistency group was given. Both arrays' names must be keys in
        /// podNameToPodMap, and the peer pod must be Demoted. A replica link must exist between the
        /// two pods and must not be paused. Any failure returns a code and, for most codes, an
        /// error parameter naming the array.
        /// </summary>
        private CustomCode CheckConsistencyGroupTargetPodStatusAndReplicaLink(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                if (inputConsistencyGroup != null)
                {
                    if (!podNameToPodMap.ContainsKey(peerArray.Name))
                    {
                        AppendErrorParam(peerArray.ArrayId);
                        return CustomCode.ErrorBadArrayPair;
                    }
                    if (!podNameToPodMap.ContainsKey(localArray.Name))
                    {
                        AppendErrorParam(localArray.ArrayId);
                        return CustomCode.ErrorBadArrayPair;
                    }
                    PodLogicalArray peerPod = podNameToPodMap[peerArray.Name];
                    PodLogicalArray localPod = podNameToPodMap[localArray.Name];
                    if (peerPod.GetPromotionStatus() != PodLogicalArray.Demoted)
                    {
                        logger.Error("A consistency group is given as input and the target pod of the operation is already promoted.");
                        AppendErrorParam(peerArray.Name);
                        return CustomCode.ErrorTargetPodIsAlreadyPromoted;
                    }
                    else
                    {
                        PodReplicaLink? replicaLink = Utils.GetReplicaLinkBetweenPods(localPod, peerPod, logger);
                        if (replicaLink == null)
                        {
                            logger.Error("There is no replica link between the local and peer pod.");
                            AppendErrorParam(peerArray.ArrayId);
                            return CustomCode.ErrorBadArrayPair;
                        }
                        // A link whose Paused value is unknown (null) is treated as not paused.
                        if (replicaLink.Paused.HasValue)
                        {
                            if (replicaLink.Paused.Value)
                            {
                                logger.Error("The replica link between the local and peer pod is paused.");
                                return CustomCode.ErrorReplicaLinkIsPaused;
                            }
                        }
                    }
                }
            }

            return CustomCode.Success;
        }

        /// <summary>
        /// Sorts each requested id into stretched or non-stretched. An empty id aborts at once,
        /// with the lists partly filled. After the loop, each group is checked against its
        /// name-length limit, non-stretched first.
        /// </summary>
        private CustomCode GetSourceDevices(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                SRMCommand.SourceDevice[] sourceDevices = command.Parameters.SourceDevices ?? new SRMCommand.SourceDevice[0];
                logger.Verbose("Found {0} <SourceDevice> node(s).", sourceDevices.Length);

                foreach (SRMCommand.SourceDevice device in sourceDevices)
                {
                    String sourceDeviceId = device.Id;
                    if (String.IsNullOrEmpty(sourceDeviceId))
                    {
                        logger.Error("The <SourceDevice> node does not have an id attribute.");
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }
                    
                    if (helper.VolumeIsStretched(command, sourceDeviceId, localArray))
                    {
                        logger.Verbose("No need to sync stretched device with id: {0}", sourceDeviceId);
                        stretchedVolumes.Add(sourceDeviceId);
                        continue;
                    }

                    logger.Verbose("Found device with id: {0}", sourceDeviceId);
                    sourceVolumeNames.Add(sourceDeviceId);
                }

                // If any names are too long, the error carries two parameters: the offending names
                // joined by ", ", then the maximum length.
                List<String> volumesExceedingCharacterLimit = Utils.GetVolumesExceedingCharacterLimit(sourceVolumeNames, false, localArray.SupportsTagging());
                if (volumesExceedingCharacterLimit.Count > 0)
                {
                    AppendErrorParam(String.Join(", ", volumesExceedingCharacterLimit));

                    int maxAllowedCharacters = Utils.GetMaxAllowedVolumeNameLength(null);
                    AppendErrorParam(maxAllowedCharacters.ToString());

                    return CustomCode.ErrorAsyncReplicationVolumeNameIsTooLong;
                }

                List<String> stretchedVolumesExceedingCharacterLimit = Utils.GetVolumesExceedingCharacterLimit(new HashSet<String>(stretchedVolumes), true, localArray.SupportsTagging());
                if (stretchedVolumesExceedingCharacterLimit.Count > 0)
                {
                    AppendErrorParam(String.Join(", ", stretchedVolumesExceedingCharacterLimit));

                    // Stretched volumes get a limit one higher than asynchronous ones; for
                    // example, a limit of 50 would be reported here as 51.
                    int maxAllowedCharacters = Utils.GetMaxAllowedVolumeNameLength(null) + 1;
                    AppendErrorParam(maxAllowedCharacters.ToString());

                    return CustomCode.ErrorSyncReplicationVolumeNameIsTooLong;
                }
            }

            return CustomCode.Success;
        }

        /// <summary>
        /// Without a consistency group, the helper picks one pgroup per non-stretched source
        /// volume. With one, the mapping stays empty, so FindReplicationCandidates reports every
        /// non-stretched volume as missing or orphaned.
        /// </summary>
        private void MapSourcesToPGroups(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                if (inputConsistencyGroup == null)
                {
                    volumeToPGroupMapping = helper.MapSourceToPGroups(command, localArray, peerArray, sourceVolumeNames);
                }
            }
        }

        /// <summary>
        /// Turns the per-volume mapping into a list of distinct pgroups. For example, if volumes a
        /// and b both map to pg1 and c maps to pg2, the candidates are pg1 then pg2.
        /// </summary>
        private void FindReplicationCandidates(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                HashSet<String> pgroupNames = new HashSet<String>();

                // Volumes with no mapping are sorted into missing (not on the array) or orphaned
                // (no pgroup replicating to the peer); both are reported per device, and neither
                // aborts the command.
                foreach (String volumeName in sourceVolumeNames)
                {
                    if (!volumeToPGroupMapping.ContainsKey(volumeName))
                    {
                        // A null result means the volume was not found on the local array.
                        if (null == Utils.VolumeExistsOnArray(logger, localArray, volumeName, null, false))
                        {
                            logger.Error("Volume {0} does not exist.", volumeName);
                            missingVolumes.Add(volumeName);
                        }
                        else
                        {
                            logger.Error("Volume {0} does not belong to a pgroup.", volumeName);
                            orphanedVolumes.Add(volumeName);
                        }
                        continue;
                    }

                    ProtectionGroup pgroup = volumeToPGroupMapping[volumeName];
                    String candidatePGroupName = pgroup.Name;
                    logger.Verbose("Choosing pgroup {0} for volume {1}", candidatePGroupName, volumeName);
                    // The name set removes duplicates while replicationCandidates keeps first-seen
                    // order.
                    if (!pgroupNames.Contains(candidatePGroupName))
                    {
                        logger.Verbose("Adding pgroup {0} as a replication candidate.", candidatePGroupName);
                        pgroupNames.Add(candidatePGroupName);
                        replicationCandidates.Add(pgroup);
                    }
                }
            }
        }

        /// <summary>
        /// For each candidate pgroup, either records a transfer already running on the peer or
        /// creates a new snapshot and records its name. A null snapshot throws, which stops the
        /// remaining pgroups, though entries already recorded stay in the maps.
        /// </summary>
        private void KickoffReplication(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                logger.Verbose("There are {0} replication candidate(s).", replicationCandidates.Count);
                foreach (ProtectionGroup pgroup in replicationCandidates)
                {
                    logger.Verbose("Kicking off replication for {0}", pgroup.Name);

                    // Skips a pgroup already recorded in either map, so no pgroup gets two entries
                    // or a second snapshot.
                    if (pgroupToSnapshotMapping.ContainsKey(pgroup.Name) ||
                        pgroupToSyncStatusMapping.ContainsKey(pgroup.Name))
                    {
                        continue;
                    }

                    ProtectionGroupSnapshotTransfer? ongoingSyncStatus = helper.GetOngoingSync(command, pgroup, localArray, peerArray);
                    if (null != ongoingSyncStatus)
                    {
                        logger.Verbose("PGroup {0} has an ongoing sync.", pgroup.Name);
                        pgroupToSyncStatusMapping.Add(pgroup.Name, ongoingSyncStatus);
                        continue;
                    }
                    logger.Verbose("PGroup {0} does not have an ongoing sync.", pgroup.Name);

                    // Snapshot name is a new GUID plus the suffix, for example "<guid>-selsavio".
                    ProtectionGroupSnapshot? snapshot = helper.SyncPgroup(command, pgroup, Guid.NewGuid().ToString() + SnapshotSuffix, localArray, peerArray);
                    if (null != snapshot)
                    {
                        logger.Verbose("Created snapshot {0} for pgroup {1}", snapshot.Name, pgroup.Name);
                        pgroupToSnapshotMapping.Add(pgroup.Name, snapshot.Name);
                    }
                    else
                    {
                        throw new System.Exception(String.Format("Cannot create snapshot for pgroup {0}", pgroup.Name));
                    }
                }
            }
        }

        /// <summary>
        /// The reply has an optional ConsistencyGroups element, then a SourceDevices element if any
        /// devices were requested. Each non-stretched device gets an error, or a sync status built
        /// from the two pgroup maps. Each stretched device is reported as complete.
        /// </summary>
        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                // Write out the ConsistencyGroup response.
                if (inputConsistencyGroup != null)
                {
                    writer.WriteStartElement("ConsistencyGroups");
                    writer.WriteStartElement("ConsistencyGroup");
                    writer.WriteAttributeString("id", inputConsistencyGroup);
                    writer.WriteStartElement("DeviceSync");
                    // The DeviceSync id is the pod time, and the status is always "inProgress"
                    // here.
                    writer.WriteAttributeString("id", timestampFromPod.ToString());
                    writer.WriteAttributeString("status", "inProgress");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // No SourceDevices element is written when the request named no devices.
                if (sourceVolumeNames.Count > 0 || stretchedVolumes.Count > 0)
                {
                    writer.WriteStartElement("SourceDevices");

                    foreach (String sourceVolumeName in sourceVolumeNames)
                    {
                        writer.WriteStartElement("SourceDevice");
                        writer.WriteAttributeString("id", sourceVolumeName);

                        // A volume sits in at most one of orphanedVolumes and missingVolumes,
                        // because FindReplicationCandidates adds it to only one.
                        if (orphanedVolumes.Contains(sourceVolumeName))
                        {
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorVolumeNotInPGroup, sourceVolumeName);
                        }
                        else if (missingVolumes.Contains(sourceVolumeName))
                        {
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotFindVolume, sourceVolumeName, cachedLocalArrayName);
                        }
                        else
                        {
                            // Every volume in neither error list has a mapping entry, because
                            // FindReplicationCandidates put each unmapped volume in one of those
                            // lists.
                            String pgroupName = volumeToPGroupMapping[sourceVolumeName].Name;

                            ProtectionGroupSnapshotTransfer syncInfo = null;
                            String snapshotName = null;
                            bool sawPrevSync = false;

                            if (pgroupToSnapshotMapping.ContainsKey(pgroupName))
                            {
                                snapshotName = pgroupToSnapshotMapping[pgroupName];
                                // A snapshot created in this run has no peer transfer record yet,
                                // so a record is built holding only its name and 0 progress for
                                // WriteSyncStatus.
                                syncInfo = new ProtectionGroupSnapshotTransfer(
                                    name: null,
                                    snapshot: snapshotName,
                                    created: null,
                                    dataTransferred: null,
                                    dataTransferFinished: null,
                                    totalDataToTransfer: null,
                                    progress: 0.0F,
                                    completed: null);
                            }
                            else if (pgroupToSyncStatusMapping.ContainsKey(pgroupName))
                            {
                                sawPrevSync = true;
                                syncInfo = pgroupToSyncStatusMapping[pgroupName];
                                // The transfer's own name is resolved to the matching snapshot
                                // name on the local array.
                                snapshotName = Utils.GetLocalSnapshotName(command, localArray, syncInfo.Name);
                            }

                            // Null when neither map has the pgroup, for example after
                            // KickoffReplication threw, or when the local snapshot name can't be
                            // resolved.
                            if (snapshotName == null)
                            {
                                command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotSnapshotPGroup, pgroupName, cachedPeerArrayName);
                            }
                            else
                            {
                                Utils.WriteSyncStatus(command, writer, snapshotName, syncInfo);
                                // A reused transfer also carries WarningSyncInProgress, so the
                                // caller can tell it was not started by this request.
                                if (sawPrevSync)
                                {
                                    command.errorWriter.StartWarningsTag(writer);
                                    command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningSyncInProgress);
                                    command.errorWriter.EndWarningsTag(writer);
                                }
                            }
                        }

                        writer.WriteEndElement();
                    }

                    // Stretched volumes need no snapshot; each is reported complete, with its own
                    // id as the DeviceSync id.
                    foreach (String stretchedVolume in stretchedVolumes)
                    {
                        writer.WriteStartElement("SourceDevice");
                        writer.WriteAttributeString("id", stretchedVolume);

                        writer.WriteStartElement("DeviceSync");
                        writer.WriteAttributeString("id", stretchedVolume);
                        writer.WriteAttributeString("status", "complete");
                        writer.WriteEndElement();

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Clears everything ProcessCommand fills, so each run starts from the request alone.
        /// </summary>
        internal override void ResetHandler()
        {
            sourceVolumeNames = new HashSet<string>();
            stretchedVolumes = new List<string>();
            inputConsistencyGroup = null;
            timestampFromPod = 0;
            orphanedVolumes = new List<string>();
            missingVolumes = new List<string>();
            replicationCandidates = new List<ProtectionGroup>();
            pgroupToSnapshotMapping = new Dictionary<string, string>();
            pgroupToSyncStatusMapping = new Dictionary<string, ProtectionGroupSnapshotTransfer>();
            volumeToPGroupMapping = new Dictionary<string, ProtectionGroup>();
        }
    }
}
