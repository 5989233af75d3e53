/*
 * Declares the array operations the sync-once command needs: checking whether a volume is
 * stretched, choosing one replicating pgroup per source volume, finding a transfer still running
 * on the peer, and creating a replication snapshot. SyncOnceHandler calls these through its helper
 * field.
 */
using PureStorage.FlashArray.Rest.Model;
using System;
using System.Collections.Generic;

namespace SelsaVio
{
    public abstract class SyncOnceHelperBase
    {
        public abstract bool VolumeIsStretched(SRMCommand command, String sourceDeviceId, LogicalArray localArray);

        public abstract Dictionary<string, ProtectionGroup> MapSourceToPGroups(
            SRMCommand command,
            LogicalArray localArray,
            LogicalArray peerArray,
            HashSet<string> sourceVolumeIds);

        public abstract ProtectionGroupSnapshotTransfer GetOngoingSync(
            SRMCommand command,
            ProtectionGroup localPgroup,
            LogicalArray localArray,
            LogicalArray peerArray);

        /// <summary>
        /// Despite its name, snapshotSuffix receives the full snapshot name built by the caller.
        /// </summary>
        public abstract ProtectionGroupSnapshot SyncPgroup(
            SRMCommand command,
            ProtectionGroup pgroup,
            String snapshotSuffix,
            LogicalArray localArray,
            LogicalArray peerArray);
    }
}
