using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest2;
using System.Collections.Generic;
using System.Xml;

namespace SelsaVio
{
    /// <summary>
    /// This command is sent from a peer array to the current array, querying the status of the existing syncs. The Dell SRA will issue a querySyncStatus for all syncs
    /// to template and protection group objects on the peer array which does not show in the PureCentral GUI.
    /// For example, if a peer array posts a querySyncStatus request, this command will answer what the sync status of all array syncs with that peer array is.
    /// Note that it is necessary to reverse the array name part of the status when in this command because the object is renamed from the point of view of the remote peer.
    /// So that something like array:pgroup/snapshot becomes pgroup/snapshot.array.
    /// </summary>
    [SRMCommandHandler("querySyncStatus",
                       "QuerySyncStatusResults",
                       "QuerySyncStatusParameters",
                       RequiredArrays.LocalAndPeer)]
    class QuerySyncStatusHandler : SRMCommandHandlerBase
    {
        // This is the list of sync IDs we are asked to query. Note volume names are returned as keys, the status are indexed using sync IDs.
        // It is always better to use sync IDs as keys because different syncs from the same volume should have different status results.
        private Dictionary<string, string> queries = new Dictionary<string, string>();

        // This is the retrieved query results.
        private Dictionary<string, ProtectionGroupSnapshotTransfer> syncStatus = new Dictionary<string, ProtectionGroupSnapshotTransfer>();

        // This is the list of stretched volumes we got in our queries. All stretched volumes should return the same string.
        private List<string> stretchedVolumes = new List<string>();

        // This is the Id of the Consistency Group object being passed in, it may be null if the request is for Pods only.
        private string inputConsistencyGroup;

        // This is the status of the Active DR. It is consistency group level.
        private string activeDRSyncStatus;

        // This is the time stamp we are trying to querying, it may be null if the request is for Pods only.
        private long syncIdTimestamp;

        /// <summary>
        /// Arrays must be prepared first, because ParseQueries checks stretching against
        /// localArray. Each step stops on its first non-success code, so later parsing never runs
        /// after a failure.
        /// </summary>
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                var result = PrepareArrays(command);
                if (result != CustomCode.Success)
                    return result;

                result = ParseQueries(command);
                if (result != CustomCode.Success)
                    return result;

                result = ParseConsistencyGroups(command);
                if (result != CustomCode.Success)
                    return result;
            }
            return CustomCode.Success;
        }

        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // Volume syncs are resolved before the consistency-group status. The two fill
                // separate fields, and both are read only when the response is written.
                GetSyncStatus(command);
                GetActiveDRStatus(command);
                return CustomCode.Success;
            }
        }

        private CustomCode ParseConsistencyGroups(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                var consistencyGroups = command.Parameters.ConsistencyGroups ?? new SRMCommand.ConsistencyGroup[] { };
                logger.Verbose("Found {0} <ConsistencyGroup> node(s):", consistencyGroups.Length);

                // With zero groups, inputConsistencyGroup stays null and the request is treated as
                // pods only, so no ConsistencyGroups element is written.
                if (consistencyGroups.Length == 1)
                { 
                    logger.Verbose("Found ConsistencyGroup with id {0}: ", consistencyGroups[0].Id);
                    var id = consistencyGroups[0].Id;
                    var syncId = consistencyGroups[0].SyncId;

                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(syncId))
                        return CustomCode.ErrorEmptyOrMissingDeviceID;

                    inputConsistencyGroup = id;
                    // long.Parse throws on non-numeric text. The value is later compared with
                    // RecoveryPoint.Ticks, so the sync ID is expected to be a tick count.
                    syncIdTimestamp = long.Parse(syncId);
                }
                // Error case. Should never happen due to request arguments constraints
                else if (consistencyGroups.Length > 1)
                {
                    logger.Error("Found more than one consistency group in request.");
                    return CustomCode.ErrorMultipleConsistencyOrTargetGroupsFound;
                }
            }
            return CustomCode.Success;
        }

        private CustomCode ParseQueries(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                var sourceDevices = command.Parameters.SourceDevices ?? new SRMCommand.SourceDevice[] { };
                logger.Verbose("Found {0} <SourceDevice> node(s).", sourceDevices.Length);

                foreach (var device in sourceDevices)
                {
                    var id = device.Id;
                    var syncId = device.SyncId;

                    // Check for stretched volumes
                    if (Utils.VolumeIsStretched(localArray, id))
                    {
                        stretchedVolumes.Add(id);
                        continue;
                    }

                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(syncId))
                    {
                        logger.Error("The <SourceDevice> node id or syncId attribute is missing.");
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }

                    logger.Verbose("Device {0}'s sync {1} is queried.", id, syncId);

                    // A repeated device id overwrites its earlier sync ID, so only the last one
                    // listed for that volume is queried and reported.
                    queries[id] = syncId;
                }
            }
            return CustomCode.Success;
        }

        private void GetActiveDRStatus(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                if (inputConsistencyGroup != null)
                {
                    // Pod names are flattened when returned from WWN to local Id
                    var sourcePod = podNameToPodMap[localArray.Name];
                    var destPod = podNameToPodMap[peerArray.Name];
                    PodReplicaLink activeDRLink = Utils.GetReplicaLinkBetweenPods(sourcePod, destPod, logger);
                    // The group counts as a whole stretched pod only when the requested id equals
                    // the source pod's ArrayId.
                    var allPodStretched = sourcePod.ArrayId == inputConsistencyGroup;
                    var activeDrConfigured = destPod.IsActiveDRPod;

                    // Write out DeviceSync
                    if (allPodStretched && activeDrConfigured && activeDRLink != null)
                    {
                        // Checks time stamp
                        if (activeDRLink.RecoveryPoint.HasValue)
                        {
                            // Timestamp on the protection group becomes "RecoveryPoint" in PodReplicaLink
                            if (activeDRLink.RecoveryPoint.HasValue)
                                if (activeDRLink.RecoveryPoint.Value.Ticks >= syncIdTimestamp)
                                {
                                    activeDRSyncStatus = "complete";
                                    return;
                                }
                        }
                        // The link exists but has no recovery point, or an older one, so the sync
                        // is reported as still running. If the pod conditions above fail, the
                        // status stays null and an error is written instead.
                        activeDRSyncStatus = "inProgress";
                    }
                }
            }
        }

        private void GetSyncStatus(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                logger.Verbose("There are {0} queries.", queries.Count);

                foreach (var volumeName in queries.Keys)
                {
                    var syncId = queries[volumeName];

                    logger.Verbose("Querying sync status for device {0}'s sync {1}", volumeName, syncId);

                    GetSyncStatusBySnapshot(command, syncId);
                }
            }
        }

        private void GetSyncStatusBySnapshot(SRMCommand command, string syncId)
        {
            using (var logger = command.MakeLogger())
            {
                logger.Verbose("Querying the status for sync ID {0}", syncId);

                // Several volumes can share one sync ID, so the array is queried only once per
                // sync ID.
                if (syncStatus.ContainsKey(syncId))
                {
                    logger.Verbose("Already found status for sync ID {0}", syncId);
                    return;
                }

                ProtectionGroup srcPGroup = null;

                // Try looking it up in protection groups first.
                if (syncId.Contains("."))
                {
                    var srcSnapshotName = syncId.Substring(0, syncId.IndexOf('.'));
                    srcSnapshotName = localArray.GetLogicalName(srcSnapshotName);

                    srcPGroup = Utils.GetPeerProtectionGroup(command, localArray, peerArray, srcSnapshotName);
                }

                // Invalid sync ID
                if (srcPGroup == null)
                {
                    // The unresolved sync ID gets no entry in syncStatus, so the response reports
                    // ErrorCannotFindSyncStatus for it.
                    logger.Warning("Invalid SyncID {0}", syncId);
                    return;
                }

                // Now we found the src PGroup, let's find all transfers
                var protectionGroupTransfers = peerArray.GetProtectionGroupSnapshotTransfer(srcPGroup.Name);
                logger.Verbose("Pgroup {0} has {1} status entries.", srcPGroup.Name, protectionGroupTransfers.Count);

                foreach (var protectionGroupTransfer in protectionGroupTransfers)
                {
                    // The expected transfer name is built from the whole sync ID, not from the
                    // group name alone. The first transfer that matches is kept.
                    var peerGroupName = Utils.GetRemoteObjectName(localArray, localArray.GetLogicalName(syncId));
                    if (protectionGroupTransfer.Name == peerGroupName)
                    {
                        logger.Verbose("Found status for sync ID {0}", syncId);
                        syncStatus[syncId] = protectionGroupTransfer;
                        return;
                    }
                }

                logger.Error("Cannot find status for sync ID {0}.", syncId);
            }
        }

        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (var logger = command.MakeLogger())
            {
                // Write consistency groups
                if (inputConsistencyGroup != null)
                {
                    writer.WriteStartElement("ConsistencyGroups");
                    writer.WriteStartElement("ConsistencyGroup");
                    writer.WriteAttributeString("id", inputConsistencyGroup);

                    // Write out Active DR Sync Status
                    if (activeDRSyncStatus != null)
                    {
                        writer.WriteStartElement("DeviceSync");
                        writer.WriteAttributeString("id", syncIdTimestamp.ToString());
                        writer.WriteAttributeString("status", activeDRSyncStatus);
                        writer.WriteEndElement();
                    }
                    else // Should never hit this error
                        command.errorWriter.AppendSingleError(
                                            writer,
                                            CustomCode.ErrorCannotFindSyncStatus,
                                            syncIdTimestamp.ToString(),
                                            cachedLocalArrayName, cachedPeerArrayName);

                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // SourceDevices is emitted only when at least one regular or stretched volume was
                // queried.
                if (queries.Keys.Count > 0 || stretchedVolumes.Count > 0)
                {
                    writer.WriteStartElement("SourceDevices");

                    foreach (var deviceID in queries.Keys)
                    {
                        writer.WriteStartElement("SourceDevice");
                        writer.WriteAttributeString("id", deviceID);

                        var syncId = queries[deviceID];

                        // I am introducing complexity into version 5.0.0 to 
                        // guard against the array returning the wrong sync results.
                        // Although it should not happen, we may miss the sync ID
                        // hance this check.
                        if (syncStatus.ContainsKey(syncId))
                        {
                            Utils.WriteSyncStatus(command, writer, syncId, syncStatus[syncId]);
                        }
                        else
                        {
                            command.errorWriter.AppendSingleError(
                                                writer,
                                                CustomCode.ErrorCannotFindSyncStatus,
                                                syncId,
                                                cachedLocalArrayName, cachedPeerArrayName);
                        }
                        writer.WriteEndElement();
                    }

                    foreach (var deviceID in stretchedVolumes)
                    { 
                        writer.WriteStartElement("SourceDevice");
                        writer.WriteAttributeString("id", deviceID);
                        writer.WriteStartElement("DeviceSync");
                        // A stretched volume has no sync ID, so its own id is reused as the
                        // DeviceSync id.
                        writer.WriteAttributeString("id", deviceID);
                        writer.WriteAttributeString("status", "complete");
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
        }

        internal override void ResetHandler()
        {
            // Only the retrieved statuses are cleared here. The queries, stretched volumes and
            // consistency group are parsed once by PrepareHandler and must outlive each run.
            syncStatus = new Dictionary<string, ProtectionGroupSnapshotTransfer>();
            activeDRSyncStatus = null;
        }
    }
}
