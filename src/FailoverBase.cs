/*
 * Runs a storage failover or test failover for one request and writes its XML response. The parse
 * methods fill shared instance maps from the request's target devices, single target group and
 * access groups. For plain target devices, volumes are recovered from replicated snapshots, or
 * stretched volumes are connected, and then attached to hosts. For a target group, the local pod
 * is promoted, tagged and its volumes connected. Each step reads fields filled by earlier ones, so
 * ParseAccessGroups must precede MapAccessGroupToHosts, and GetVolumeSnapshotsToBeRecovered must
 * precede CreateAndConnectNewVolumes. WriteResponseDetails runs last and turns failoverResult and
 * the identity maps into per-device and per-group elements, errors and warnings.
 */
using PureStorage.FlashArray.Rest.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace SelsaVio
{
    /// <summary>
    /// Holds the per-command state shared by the failover steps. No field is ever cleared, so
    /// reusing an instance for a second command would carry over the first command's volumes and
    /// results.
    /// </summary>
    abstract class FailoverBase : SRMCommandHandlerBase
    {
        /// <summary>
        /// Name suffixes for volumes created from snapshots. NewVolumeSuffixFailover is also quoted
        /// in the warning written when a name is too long to take a suffix.
        /// </summary>
        internal const string NewVolumeSuffixTestFailover = "-selsavio-testFailover";
        internal const string NewVolumeSuffixFailover = "-selsavio-failover";

        internal const string TestFailoverTag = "selsavio-testFailover";
        internal const string FailoverTag = "selsavio-failover";

        /// <summary>
        /// Set to true whenever connecting a recovered or target-group volume to its access groups
        /// fails.
        /// </summary>
        internal bool errorsDuringFailover = false;
        /// <summary>
        /// Keyed by peer volume name, the name extracted from a device key. Holds the NAA
        /// identifier that is written as the WWN identity in the response.
        /// </summary>
        internal Dictionary<string, string> failedOverVolumeWwns = new Dictionary<string, string>();
        /// <summary>
        /// NGUID identifiers keyed by peer volume name. The device response prefers these over
        /// failedOverVolumeWwns when a volume has both.
        /// </summary>
        internal Dictionary<string, string> failedOverVolumeNguids = new Dictionary<string, string>();
        /// <summary>
        /// Holds every TargetDevice key from the request, including keys that fail validation, so
        /// each one gets its own response element.
        /// </summary>
        internal HashSet<string> inputTargetVolumes = new HashSet<string>();
        /// <summary>
        /// Peer volume names that are not stretched; these go through snapshot recovery. Stretched
        /// ones go to stretchedVolumes instead.
        /// </summary>
        internal HashSet<string> targetVolumes = new HashSet<string>();
        internal HashSet<string> stretchedVolumes = new HashSet<string>();
        /// <summary>
        /// Stretched volumes whose TargetDevice carried isolationRequired exactly equal to "true".
        /// </summary>
        internal HashSet<string> stretchedVolumesIsolationIsRequired = new HashSet<string>();
        /// <summary>
        /// Those of stretchedVolumesIsolationIsRequired that could not be disconnected on the
        /// protected site; they get no disconnected warning.
        /// </summary>
        internal HashSet<string> stretchedVolumesNotDisconnected = new HashSet<string>();
        /// <summary>
        /// Maps an access group id to its initiator ports. Repeated AccessGroup nodes with the same
        /// id add to one list.
        /// </summary>
        internal Dictionary<string, List<StoragePort>> accessGroups = new Dictionary<string, List<StoragePort>>();
        /// <summary>
        /// Built by the helper from accessGroups and replaced as a whole by MapAccessGroupToHosts.
        /// </summary>
        internal Dictionary<string, List<Host>> accessGroupToHostMap = new Dictionary<string, List<Host>>();
        /// <summary>
        /// Maps a peer volume name to the access group ids listed under its TargetDevice node. A
        /// repeated volume keeps only the last node's set.
        /// </summary>
        internal Dictionary<string, HashSet<string>> deviceToAccessGroupMap = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Filled only on the path without a target group. Its keys are the volumes that
        /// CreateAndConnectNewVolumes fails over.
        /// </summary>
        internal Dictionary<string, VolumeSnapshot> targetVolumeToVolumeSnapshot = new Dictionary<string, VolumeSnapshot>();
        /// <summary>
        /// Holds the outcome for each volume, shared by both paths. A device whose volume has no
        /// entry here is reported as CannotFindSnapshot.
        /// </summary>
        protected Dictionary<string, FailoverHelperBase.FailoverResult> failoverResult = new Dictionary<string, FailoverHelperBase.FailoverResult>();
        /// <summary>
        /// Records the read-write host connections found for each volume after it has been
        /// connected.
        /// </summary>
        internal Dictionary<string, List<InitiatorGroup>> deviceToIGroupMap = new Dictionary<string, List<InitiatorGroup>>();

        /// <summary>
        /// Non-null only when the request has exactly one TargetGroup with a valid key. Its
        /// presence switches snapshot recovery off and the pod promotion path on.
        /// </summary>
        internal string activeDRTargetGroupKey;
        internal Dictionary<string, HashSet<string>> activeDRDeviceToAccessGroupMap = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Parallel to activeDRTargetVolumes: entry i is the device key and entry i there is the
        /// peer volume name extracted from it.
        /// </summary>
        internal List<string> activeDRTargetDeviceKeys = new List<string>();
        internal List<string> activeDRTargetVolumes = new List<string>();
        internal string activeDrRecoveryPointTime;
        /// <summary>
        /// Sets are used, so each kind of error or warning appears once no matter how many volumes
        /// hit it. WriteResponseDetails checks them by membership.
        /// </summary>
        internal HashSet<FailoverHelperBase.FailoverResult> ErrorsOfActiveDRFailover = new HashSet<FailoverHelperBase.FailoverResult>();
        internal HashSet<FailoverHelperBase.FailoverResult> WarningsOfActiveDRFailover = new HashSet<FailoverHelperBase.FailoverResult>();
        /// <summary>
        /// Stays null until PromoteConnectAndTagActiveDRVolumes runs on the target-group path.
        /// </summary>
        internal List<string> nonTargetDeviceVolumes;

        /// <summary>
        /// Public and assignable, so another FailoverHelperBase implementation can be set before
        /// the steps run.
        /// </summary>
        public FailoverHelperBase helper = new FailoverHelperImpl();

        /// <summary>
        /// Opens a logger scope around PrepareArrays and returns its code unchanged.
        /// </summary>
        internal CustomCode ParseTargetArrayForFailover(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                return PrepareArrays(command);
            }
        }

        /// <summary>
        /// Fills inputTargetVolumes, targetVolumes, stretchedVolumes and deviceToAccessGroupMap
        /// from the TargetDevice nodes. It stops at the first device with an empty key and returns
        /// that error, but keeps everything already recorded for earlier devices.
        /// </summary>
        internal CustomCode ParseTargetDevicesForFailover(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                var targetDevices = command.Parameters.TargetDevices ?? new SRMCommand.TargetDevice[] { };
                logger.Verbose("There are {0} <TargetDevice> node(s).", targetDevices.Length);

                foreach (SRMCommand.TargetDevice device in targetDevices)
                {
                    var deviceKey = device.Key;
                    if (string.IsNullOrEmpty(deviceKey))
                    {
                        logger.Error("The <TargetDevice> node does not have a key attribute.");
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }

                    logger.Verbose("Found target device {0}", deviceKey);
                    // The key is recorded before validation, so an invalid key still gets a
                    // response element. Having no failoverResult entry, it is reported as
                    // CannotFindSnapshot.
                    this.inputTargetVolumes.Add(deviceKey);
                    if (!Utils.IsValidPeerDeviceId(deviceKey))
                    {
                        logger.Warning("{0} does not appear to be a valid target key - ignored.", deviceKey);
                        continue;
                    }
                    var peerVolume = Utils.ExtractPeerVolumeName(deviceKey);
                    // Whether the volume is stretched is decided against localArray. Stretched
                    // volumes skip snapshot recovery and are later connected by
                    // ConnectStretchedVolumes.
                    if (Utils.VolumeIsStretched(this.localArray, peerVolume))
                    {
                        logger.Verbose("Found stretched target volume {0}", peerVolume);
                        this.stretchedVolumes.Add(peerVolume);
                        // The comparison is case-sensitive, so "True" or "TRUE" do not request
                        // isolation.
                        if (!string.IsNullOrEmpty(device.IsolationRequired) && device.IsolationRequired.Equals("true"))
                        {
                            logger.Warning("isolationRequired is set for stretched volume {0}.", peerVolume);
                            this.stretchedVolumesIsolationIsRequired.Add(peerVolume);
                        }
                    }
                    else
                    {
                        logger.Verbose("Found target volume {0}", peerVolume);
                        this.targetVolumes.Add(peerVolume);
                    }

                    var accessGroups = device.AccessGroups ?? new SRMCommand.AccessGroup[] { };
                    logger.Verbose("Found {0} <AccessGroup> nodes", accessGroups.Length);
                    HashSet<string> accessGroupsOfDevice = new HashSet<string>();
                    foreach (SRMCommand.AccessGroup accessGroup in accessGroups)
                    {
                        string accessGroupId = accessGroup.Id;
                        if (string.IsNullOrEmpty(accessGroupId))
                        {
                            logger.Warning("Device {0} has an <AccessGroup> node that does not have an id attribute - ignored", deviceKey);
                            continue;
                        }
                        logger.Verbose("Found access group {0} for volume {1}", accessGroupId, peerVolume);
                        accessGroupsOfDevice.Add(accessGroupId);
                    }
                    // Every valid device gets an entry here, empty if it listed no usable access
                    // groups. The assignment overwrites, so a duplicate peer volume keeps the
                    // later device's groups.
                    this.deviceToAccessGroupMap[peerVolume] = accessGroupsOfDevice;
                }
            }

            return CustomCode.Success;
        }

        /// <summary>
        /// Zero TargetGroup nodes returns Success with activeDRTargetGroupKey left null, and more
        /// than one is an error. With exactly one, a missing key and a key that fails
        /// IsValidPeerTarget both return ErrorEmptyOrMissingDeviceID.
        /// </summary>
        internal CustomCode ParseTargetGroupsForFailover(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                SRMCommand.TargetGroup[] targetGroups = command.Parameters.TargetGroups ?? new SRMCommand.TargetGroup[] { };
                logger.Verbose("Found {0} <TargetGroup> node(s).", targetGroups.Length);

                if (targetGroups.Length == 1)
                {
                    string targetGroupKey = targetGroups[0].Key;
                    if (string.IsNullOrEmpty(targetGroupKey) || !Utils.IsValidPeerTarget(targetGroupKey))
                    {
                        logger.Error("The <TargetGroup> node does not have an key attribute.");
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }

                    logger.Verbose("Found TargetGroup with key {0}: ", targetGroupKey);
                    this.activeDRTargetGroupKey = targetGroupKey;
                    
                    // A group with no TargetDevice nodes still sets the key, leaving the device
                    // lists empty.
                    if (targetGroups[0].TargetDevices == null)
                    {
                        return CustomCode.Success;
                    }

                    foreach (SRMCommand.TargetDevice device in targetGroups[0].TargetDevices)
                    {
                        if (!Utils.IsValidPeerDeviceId(device.Key))
                        {
                            logger.Warning("{0} does not appear to be a valid target key - ignored.", device.Key);
                            continue;
                        }

                        var peerVolumeName = Utils.ExtractPeerVolumeName(device.Key);
                        logger.Verbose("Found target volume {0}", peerVolumeName);
                        // The key and the volume name are added together, keeping the two lists
                        // aligned index by index.
                        this.activeDRTargetDeviceKeys.Add(device.Key);
                        this.activeDRTargetVolumes.Add(peerVolumeName);

                        var accessGroups = device.AccessGroups ?? new SRMCommand.AccessGroup[] { };
                        HashSet<string> accessGroupsOfDevice = new HashSet<string>();
                        foreach (SRMCommand.AccessGroup accessGroup in accessGroups)
                        {
                            logger.Verbose("Found access group {0} for volume {1}", accessGroup.Id, peerVolumeName);
                            accessGroupsOfDevice.Add(accessGroup.Id);
                        }
                        this.activeDRDeviceToAccessGroupMap[peerVolumeName] = accessGroupsOfDevice;
                    }
                }
                else if (targetGroups.Length > 1)
                {
                    logger.Error("Found more than one target group in request.");
                    return CustomCode.ErrorMultipleConsistencyOrTargetGroupsFound;
                }
            }
            return CustomCode.Success;
        }

        /// <summary>
        /// Builds accessGroups from the request's top-level AccessGroup nodes. Nodes without an id,
        /// and initiators missing an id or a type, are skipped with a warning.
        /// </summary>
        internal void ParseAccessGroups(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                var srmAccessGroups = command.Parameters.AccessGroups ?? new SRMCommand.AccessGroup[] { };
                logger.Verbose("There are {0} <AccessGroup> node(s)", srmAccessGroups.Length);

                foreach (SRMCommand.AccessGroup srmAccessGroup in srmAccessGroups)
                {
                    var accessGroupId = srmAccessGroup.Id;
                    if (string.IsNullOrEmpty(accessGroupId))
                    {
                        logger.Warning("id attribute not present - ignored.");
                        continue;
                    }

                    var srmInitiators = srmAccessGroup.Initiators ?? new SRMCommand.Initiator[] { };
                    logger.Verbose("Access Group {0} has {1} <Initiator> node(s)", accessGroupId, srmInitiators.Length);

                    List<StoragePort> storagePortList = null;
                    // A repeated access group id extends the existing list rather than replacing
                    // it. For example, two nodes for the same id with two initiators each give
                    // four ports.
                    if (this.accessGroups.ContainsKey(accessGroupId))
                    {
                        storagePortList = this.accessGroups[accessGroupId];
                    }
                    else
                    {
                        storagePortList = new List<StoragePort>();
                    }
                    foreach (SRMCommand.Initiator srmInitiator in srmInitiators)
                    {
                        if (string.IsNullOrEmpty(srmInitiator.Id) || string.IsNullOrEmpty(srmInitiator.Type))
                        {
                            logger.Warning("id or type attribute not present - ignored");
                            continue;
                        }
                        StoragePort storagePort = new StoragePort(srmInitiator.Type, srmInitiator.Id);
                        storagePortList.Add(storagePort);
                        logger.Verbose("Found initiator {0}({1}) for Access Group {2}", storagePort.id, storagePort.type.ToString(), accessGroupId);
                    }
                    this.accessGroups[accessGroupId] = storagePortList;
                }
            }
        }

        /// <summary>
        /// Must run after ParseAccessGroups, because the helper maps hosts from the accessGroups
        /// collected there.
        /// </summary>
        internal void MapAccessGroupToHosts(SRMCommand command)
        {
            this.accessGroupToHostMap = this.helper.MapAccessGroupToHosts(command, this.localArray, this.accessGroups);
        }

        internal void GetVolumeSnapshotsToBeRecovered(SRMCommand command)
        {
            // On the target-group path the snapshot map stays empty, so CreateAndConnectNewVolumes
            // then does nothing.
            if (this.activeDRTargetGroupKey == null)
            {
                this.targetVolumeToVolumeSnapshot = this.helper.GetVolumeSnapshotsToBeRecovered(command, this.targetVolumes, this.localArray);
            }
        }

        /// <summary>
        /// For each volume with a snapshot to recover, the helper creates or reuses the failed-over
        /// volume. The volume is then connected to its access groups and the identity it will
        /// report is recorded. Every volume gets a failoverResult entry, including ones the helper
        /// could not fail over.
        /// </summary>
        internal void CreateAndConnectNewVolumes(SRMCommand command, bool isTest, string suffix)
        {
            using (var logger = command.MakeLogger())
            {
                foreach (String vol in this.targetVolumeToVolumeSnapshot.Keys)
                {
                    var result = this.helper.FailoverVolume(command, vol, isTest, suffix, this.localArray, this.targetVolumeToVolumeSnapshot);
                    var overallResult = result.Item1;
                    var foVol = result.Item2;
                    // Recorded before the null check, so a helper failure code reaches the
                    // response for this device.
                    this.failoverResult[vol] = overallResult;
                    if (foVol == null) {
                        logger.Error("Cannot fail over volume {0}", vol);
                        continue;
                    }
                    // An already existing failed-over volume gets its WWN here even if its host
                    // connection below then fails.
                    if (overallResult == FailoverHelperBase.FailoverResult.SuccessWithExistingVolume) {
                        this.failedOverVolumeWwns[vol] = Utils.GetVolumeNAAIdentifier(foVol);
                    }

                    // DisableHostGroupConnectionOnFailover at its default 0 gives true, so host
                    // groups are tried first. Any other value connects to hosts only.
                    var connectToHostGroupFirst = Utils.GetSetting<int>("DisableHostGroupConnectionOnFailover", 0) == 0;
                    logger.Verbose("Host/host group connection setting: {0}", connectToHostGroupFirst ? "Prioritize host group" : "Host only");

                    if (!this.helper.ConnectVolumeToAccessGroup(command, vol, foVol, connectToHostGroupFirst, this.localArray, this.deviceToAccessGroupMap, this.accessGroupToHostMap))
                    {
                        // Overrides the helper's result, so the response shows a host-connection
                        // warning instead of a plain success.
                        this.failoverResult[vol] = FailoverHelperBase.FailoverResult.SuccessWithFailedConnection;
                        this.errorsDuringFailover = true;
                        logger.Error("Could not connect volume {0}", foVol.Name);
                    }
                    else
                    {
                        var connections = this.localArray.GetReadWriteHosts(logger, foVol.Name, new InitiatorGroupHelper(), new VolumeConnectivityHelper(), null, null, true);
                        if (connections != null)
                        {
                            // If any connection is over NVMe, no WWN is recorded. An NGUID is
                            // recorded only when NvmeSupport is enabled and the name contains no
                            // "::". Otherwise the response writes no identity unless the
                            // existing-volume branch already stored a WWN.
                            if (connections.Any(connection => connection.IsViaNVMe()))
                            {
                                if (Utils.GetSetting<bool>("NvmeSupport", false) && !foVol.Name.Contains("::"))
                                {
                                    this.failedOverVolumeNguids[vol] = Utils.GetVolumeNguidIdentifier(foVol);
                                }
                            }
                            else
                            {
                                this.failedOverVolumeWwns[vol] = Utils.GetVolumeNAAIdentifier(foVol);
                            }
                        }
                    }
                    // The connections are looked up again whether or not the connect call
                    // succeeded, and stored for this volume.
                    this.deviceToIGroupMap[vol] = this.localArray.GetReadWriteHosts(logger, foVol.Name, new InitiatorGroupHelper(), new VolumeConnectivityHelper(), null, null, true);
                }
            }
        }

        /// <summary>
        /// For each isolation-required stretched volume, tags it and disconnects it on the peer
        /// array at the protected site. Failures here never change failoverResult or
        /// errorsDuringFailover; they only keep the volume out of the disconnected warning.
        /// </summary>
        internal void DisconnectStretchedVolumesAtProtectedSite(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // Stretched volumes missing from this map have no known peer array on the
                // protected site, so they are added to stretchedVolumesNotDisconnected below.
                var volumeToPhysicalArrayMap = this.helper.GetPodArraysOnPeerSiteOfStretchVolumes(this.localArray, this.stretchedVolumesIsolationIsRequired, this.arrayIdToPhysicalArrayMap, this.detectedLocalArrays);
                foreach (var volume in this.stretchedVolumesIsolationIsRequired)
                {
                    if (volumeToPhysicalArrayMap.ContainsKey(volume))
                    {
                        logger.Warning("Disconnecting stretched volume {0} on protected site.", volume);
                        var peerArrayOnProtectedSite = volumeToPhysicalArrayMap[volume];
                        var result = this.helper.TagAndDisconnectStretchedVolumeFromArray(command, volume, peerArrayOnProtectedSite);
                        if (result != FailoverHelperBase.FailoverResult.Success)
                        {
                            logger.Warning("Failed to disconnect volume on peer array");
                            this.stretchedVolumesNotDisconnected.Add(volume);
                        }
                    }
                    else
                    {
                        logger.Warning("Peer array of stretched volume {0} not found", volume);
                        this.stretchedVolumesNotDisconnected.Add(volume);
                    }
                }
            }
        }

        /// <summary>
        /// Every stretched volume gets the helper's result. Its WWN and host connections are
        /// recorded only when the helper returns a volume. Unlike recovered volumes, no NVMe check
        /// is made here, so the identity is always a WWN.
        /// </summary>
        internal void ConnectStretchedVolumes(SRMCommand command, bool isTest = false)
        {
            using (var logger = command.MakeLogger())
            {
                foreach (string stretchedVolumeName in this.stretchedVolumes)
                {
                    var result = this.helper.ConnectStretchedVolume(command, this.localArray, stretchedVolumeName, this.deviceToAccessGroupMap, this.accessGroupToHostMap, isTest);
                    var overallResult = result.Item1;
                    var stretchedVol = result.Item2;

                    this.failoverResult[stretchedVolumeName] = overallResult;
                    if (stretchedVol != null)
                    {
                        this.failedOverVolumeWwns[stretchedVolumeName] = Utils.GetVolumeNAAIdentifier(stretchedVol);
                        this.deviceToIGroupMap[stretchedVolumeName] = this.localArray.GetReadWriteHosts(logger, stretchedVol.Name, new InitiatorGroupHelper(), new VolumeConnectivityHelper(), null, null, true);
                    }
                }
            }
        }

        /// <summary>
        /// Connects each target-group volume that exists on localArray to its access groups from
        /// activeDRDeviceToAccessGroupMap. A missing volume is marked CannotFindVolume both per
        /// volume and in ErrorsOfActiveDRFailover.
        /// </summary>
        private void ConnectActiveDRTargetDevices(SRMCommand command, string activeDRTargetGroupKey)
        {
            using (var logger = command.MakeLogger())
            {
                foreach (string activeDRVolumeName in this.activeDRTargetVolumes)
                {
                    var activeDRVolume = Utils.VolumeExistsOnArray(logger, this.localArray, activeDRVolumeName);
                    if (activeDRVolume != null)
                    {
                        logger.Verbose("Connecting volume {0}", activeDRVolumeName);
                        var connectToHostGroupFirst = Utils.GetSetting<int>("DisableHostGroupConnectionOnFailover", 0) == 0;
                        logger.Verbose("Host/host group connection setting: {0}", connectToHostGroupFirst ? "Prioritize host group" : "Host only");

                        if (!this.helper.ConnectVolumeToAccessGroup(command, activeDRVolumeName, activeDRVolume, connectToHostGroupFirst, this.localArray, this.activeDRDeviceToAccessGroupMap, this.accessGroupToHostMap))
                        {
                            // The failed connection is recorded three ways: per volume for the
                            // warning text, as a group warning so the warnings block is written,
                            // and in errorsDuringFailover.
                            this.failoverResult[activeDRVolumeName] = FailoverHelperBase.FailoverResult.SuccessWithFailedConnection;
                            this.WarningsOfActiveDRFailover.Add(FailoverHelperBase.FailoverResult.SuccessWithFailedConnection);
                            this.errorsDuringFailover = true;
                            logger.Error("Could not connect volume {0}", activeDRVolume.Name);
                        }
                        else
                        {
                            this.failedOverVolumeWwns[activeDRVolumeName] = Utils.GetVolumeNAAIdentifier(activeDRVolume);
                            this.failoverResult[activeDRVolumeName] = FailoverHelperBase.FailoverResult.Success;
                        }
                    }
                    else
                    {
                        logger.Error("Cannot find volume {0} on local pod.", activeDRVolumeName);
                        this.failoverResult[activeDRVolumeName] = FailoverHelperBase.FailoverResult.CannotFindVolume;
                        this.ErrorsOfActiveDRFailover.Add(FailoverHelperBase.FailoverResult.CannotFindVolume);
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when a target group was parsed. First it checks the pod for volumes outside
        /// the request, then settles promotion, records the recovery point time, tags the volumes,
        /// and finally connects them. An early return leaves the volumes unconnected and without
        /// failoverResult entries.
        /// </summary>
        internal void PromoteConnectAndTagActiveDRVolumes(SRMCommand command, bool isTestFailover)
        {
            using (var logger = command.MakeLogger())
            {
                if (this.activeDRTargetGroupKey != null)
                {
                    PodLogicalArray targetPod = this.podNameToPodMap[localArray.Name];
                    this.nonTargetDeviceVolumes = this.helper.GetNonTargetDeviceVolumesOfPod(command, targetPod, this.activeDRTargetVolumes);
                    var foundNonTargetDeviceVolumes = nonTargetDeviceVolumes.Count() >= 1;

                    // Extra volumes in the pod stop a test failover with an error. A real failover
                    // continues and only records a warning.
                    if (isTestFailover & foundNonTargetDeviceVolumes)
                    {
                        logger.Error("Found volumes that are not target devices in local pod");
                        this.ErrorsOfActiveDRFailover.Add(FailoverHelperBase.FailoverResult.FoundNonTargetDeviceVolumesInTargetPod);
                        return;
                    }
                    else
                    {
                        if (foundNonTargetDeviceVolumes)
                        {
                            this.WarningsOfActiveDRFailover.Add(FailoverHelperBase.FailoverResult.FoundNonTargetDeviceVolumesInTargetPod);
                        }
                    }

                    // Both states are read up front. The promotion status is consulted only when
                    // the pod is not already in failover state.
                    bool isActiveDRPodInFailoverState = Utils.ActiveDRPodIsInFailoverState(command, targetPod);
                    bool isActiveDRPodAlreadyPromoted = targetPod.GetPromotionStatus() == PodLogicalArray.Promoted;
                    if (isActiveDRPodInFailoverState)
                    {
                        // A pod already in failover state is treated as success with a warning;
                        // promotion and tagging are both skipped.
                        logger.Warning("Pod {0} is already in failover state.", targetPod.Name);
                        this.WarningsOfActiveDRFailover.Add(FailoverHelperBase.FailoverResult.SuccessWithAlreadyPromotedTargetPod);
                    }
                    else
                    {
                        if (isActiveDRPodAlreadyPromoted)
                        {
                            logger.Error("Pod {0} is already promoted but not in failover state.", targetPod.Name);
                            this.ErrorsOfActiveDRFailover.Add(FailoverHelperBase.FailoverResult.TargetPodAlreadyPromotedButNotInFailoverState);
                            // A pod that is promoted but not in failover state is an error, and
                            // nothing is connected.
                            return;
                        }
                        else
                        {
                            logger.Verbose("Promoting pod " + targetPod.ArrayId);
                            if (!targetPod.Promote(command))
                            {
                                logger.Error("Fail to promote pod {0} within the designated timeout period.", targetPod.Name);
                                this.ErrorsOfActiveDRFailover.Add(FailoverHelperBase.FailoverResult.FailedToPromoteTargetPod);
                                return;
                            }
                        }
                    }

                    var recoveryPointTime = this.helper.GetRecoveryPoint(command, targetPod);
                    if (recoveryPointTime.HasValue)
                    {
                        // The returned time is formatted as it is, with no time-zone conversion,
                        // and a literal Z is appended.
                        this.activeDrRecoveryPointTime = ((DateTime)recoveryPointTime).ToString("yyyy-MM-ddTHH':'mm':'ssZ");
                    }
                    else
                    {
                        logger.Warning("Failed to get replica link RPO.");
                        // Without a replica link recovery point, the current UTC time is
                        // reported with the same Z suffix.
                        this.activeDrRecoveryPointTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH':'mm':'ssZ");
                    }

                    bool isTagSuccessful = false;
                    if (!isActiveDRPodInFailoverState)
                    {
                        // Tagging runs only for a pod promoted in this call. Failure adds only a
                        // warning and does not stop the volumes from being connected.
                        isTagSuccessful = this.helper.TagVolumesForFailover(command, targetPod, isTestFailover, this.activeDRTargetVolumes);
                    }
                    else
                    {
                        isTagSuccessful = true;
                    }
                    if (!isTagSuccessful)
                    {
                        this.WarningsOfActiveDRFailover.Add(FailoverHelperBase.FailoverResult.SuccessWithFailedTagging);
                    }

                    this.ConnectActiveDRTargetDevices(command, this.activeDRTargetGroupKey);
                }
            }
        }

        /// <summary>
        /// Writes one error per volume, with the volume name and, when given, the array name as
        /// message parameters.
        /// </summary>
        private void WriteErrorForVolumes(SRMCommand command, CustomCode error, XmlTextWriter writer, List<string> volumes, string additionalArrayNameParameter = null)
        {
            foreach (var vol in volumes)
            {
                List<string> parameters = new List<string>
                {
                    vol
                };
                if (additionalArrayNameParameter != null)
                {
                    parameters.Add(additionalArrayNameParameter);
                }
                command.errorWriter.AppendSingleError(writer, error, parameters.ToArray());
            }
        }

        /// <summary>
        /// Same as WriteErrorForVolumes but writes warnings.
        /// </summary>
        private void WriteWarningForVolumes(SRMCommand command, CustomCode error, XmlTextWriter writer, List<string> volumes, string additionalArrayNameParameter = null)
        {
            foreach (var vol in volumes)
            {
                List<string> parameters = new List<string>
                {
                    vol
                };
                if (additionalArrayNameParameter != null)
                {
                    parameters.Add(additionalArrayNameParameter);
                }
                command.errorWriter.AppendSingleWarning(writer, error, parameters.ToArray());
            }
        }

        /// <summary>
        /// Scans failoverResult and returns every volume name whose outcome equals result, in the
        /// dictionary's enumeration order.
        /// </summary>
        private List<string> GetAllVolumesWhichHaveResult(FailoverHelperBase.FailoverResult result)
        {
            var volumeNames = new List<string>();
            foreach (var keyValue in this.failoverResult)
            {
                if (keyValue.Value == result)
                {
                    volumeNames.Add(keyValue.Key);
                }
            }
            return volumeNames;
        }

        /// <summary>
        /// Writes the TargetGroups element when a target group was parsed and the TargetDevices
        /// element when device keys were given; a request with both gets both. Each section reads
        /// the results recorded by the earlier steps.
        /// </summary>
        internal void WriteResponseDetails(SRMCommand command, XmlTextWriter writer, bool isTestFailover)
        {
            using (var logger = command.MakeLogger())
            {
                if (this.activeDRTargetGroupKey != null)
                {
                    // The group element is written even when failover failed, and the error is
                    // nested inside it.
                    writer.WriteStartElement("TargetGroups");
                    writer.WriteStartElement("TargetGroup");
                    writer.WriteAttributeString("key", this.activeDRTargetGroupKey);
                    
                    // Only the first matching error in this order is written: already promoted but
                    // not in failover state, missing volumes, extra volumes in a test failover,
                    // then failed promotion.
                    if (this.ErrorsOfActiveDRFailover.Contains(FailoverHelperBase.FailoverResult.TargetPodAlreadyPromotedButNotInFailoverState))
                    {
                        command.errorWriter.AppendSingleError(writer, CustomCode.ErrorTargetPodIsAlreadyPromotedButNotInFailoverState, new string[] { this.localArray.Name });
                    }
                    else if (this.failoverResult.ContainsValue(FailoverHelperBase.FailoverResult.CannotFindVolume))
                    {
                        var volumeNames = this.GetAllVolumesWhichHaveResult(FailoverHelperBase.FailoverResult.CannotFindVolume);
                        this.WriteErrorForVolumes(command, CustomCode.ErrorCannotFindVolume, writer, volumeNames, this.localArray.Name);
                    }
                    else if (this.ErrorsOfActiveDRFailover.Contains(FailoverHelperBase.FailoverResult.FoundNonTargetDeviceVolumesInTargetPod))
                    {
                        var nonTargetVolumeNamesList = this.helper.GetVolumeNamesAsList(this.nonTargetDeviceVolumes, 3);
                        var customWriterParameters = new string[] { this.localArray.Name, nonTargetVolumeNamesList };
                        command.errorWriter.AppendSingleError(writer, CustomCode.ErrorTargetPodContainsNonTargetDeviceVolumes, customWriterParameters);
                    }
                    else if (this.ErrorsOfActiveDRFailover.Contains(FailoverHelperBase.FailoverResult.FailedToPromoteTargetPod))
                    {
                        command.errorWriter.AppendSingleError(writer, CustomCode.ErrorFailedToPromoteTargetPod, new string[] { this.localArray.Name });
                    }
                    else
                    {
                        // A real failover marks the group read-write. A test failover instead
                        // wraps the contents in a Snapshot element whose id is the group key plus
                        // "-snap", closed at the end of this branch.
                        if (!isTestFailover)
                        {
                            writer.WriteAttributeString("id", this.activeDRTargetGroupKey);
                            writer.WriteAttributeString("state", "read-write");
                        }
                        if (isTestFailover)
                        {
                            writer.WriteStartElement("Snapshot");
                            writer.WriteAttributeString("id", this.activeDRTargetGroupKey + "-snap");
                        }

                        writer.WriteStartElement("RecoveryPoint");
                        writer.WriteAttributeString("id", "latest");
                        writer.WriteElementString("Time", this.activeDrRecoveryPointTime);
                        writer.WriteEndElement();

                        writer.WriteStartElement("TargetDevices");

                        // Devices are written in request order. A key whose volume has no
                        // failoverResult entry is left out.
                        foreach (string activeDRTargetDeviceKey in activeDRTargetDeviceKeys)
                        {
                            string peerVolumeName = Utils.ExtractPeerVolumeName(activeDRTargetDeviceKey);

                            if (this.failoverResult.ContainsKey(peerVolumeName))
                            {
                                writer.WriteStartElement("TargetDevice");
                                writer.WriteAttributeString("key", activeDRTargetDeviceKey);
                                if (!isTestFailover)
                                {
                                    writer.WriteAttributeString("id", activeDRTargetDeviceKey);
                                    writer.WriteAttributeString("state", "read-write");
                                }
                                if (isTestFailover)
                                {
                                    writer.WriteStartElement("Snapshot");
                                    writer.WriteAttributeString("id", peerVolumeName);
                                }
                                // Only WWN identities are written for target-group devices; no
                                // NGUID is recorded on this path.
                                if (this.failedOverVolumeWwns.ContainsKey(peerVolumeName))
                                {
                                    Utils.WriteWwnIdentity(writer, this.failedOverVolumeWwns[peerVolumeName]);
                                }
                                else
                                {
                                    logger.Verbose("No Identity written out for {0} because it is not exposed to initiator", peerVolumeName);
                                }
                                if (isTestFailover)
                                {
                                    // Closes the per-device Snapshot before the TargetDevice
                                    // element itself is closed.
                                    writer.WriteEndElement();
                                }
                                writer.WriteEndElement();
                            }
                        }
                        writer.WriteEndElement();
                        if (isTestFailover)
                        {
                            writer.WriteEndElement();
                        }
                    }
                    // Warnings are written only when no group error was recorded. A missing
                    // volume, for example, suppresses even a connection warning for another
                    // volume.
                    if (this.ErrorsOfActiveDRFailover.Count == 0 && this.WarningsOfActiveDRFailover.Count > 0)
                    {
                        command.errorWriter.StartWarningsTag(writer);
                        if (this.WarningsOfActiveDRFailover.Contains(FailoverHelperBase.FailoverResult.SuccessWithAlreadyPromotedTargetPod))
                        {
                            command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningPodAlreadyPromoted, new string[] { this.localArray.Name });
                        }
                        // This scans all of failoverResult, so a failed connection on any volume
                        // in it produces a warning here.
                        if (this.failoverResult.ContainsValue(FailoverHelperBase.FailoverResult.SuccessWithFailedConnection))
                        {
                            var volumeNames = this.GetAllVolumesWhichHaveResult(FailoverHelperBase.FailoverResult.SuccessWithFailedConnection);
                            this.WriteWarningForVolumes(command, CustomCode.WarningHostConnectionFailed, writer, volumeNames);
                        }
                        if (this.WarningsOfActiveDRFailover.Contains(FailoverHelperBase.FailoverResult.FoundNonTargetDeviceVolumesInTargetPod))
                        {
                            var nonTargetVolumeNamesList = this.helper.GetVolumeNamesAsList(this.nonTargetDeviceVolumes, 3);
                            var customWriterParameters = new string[] { this.localArray.Name, nonTargetVolumeNamesList };
                            command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningTargetPodContainsNonTargetDeviceVolumes, customWriterParameters);
                        }
                        if (this.WarningsOfActiveDRFailover.Contains(FailoverHelperBase.FailoverResult.SuccessWithFailedTagging))
                        {
                            // Falls back to the text "srm/sra/log" when the command has no log
                            // file path.
                            command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningFailedToTagVolumeInTargetPod, new string[] { this.localArray.Name, command.LogFile ?? "srm/sra/log" });
                        }
                        command.errorWriter.EndWarningsTag(writer);
                    }
                    // Closes TargetGroup and then TargetGroups.
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }

                // Every input key gets a TargetDevice element, valid or not. At most one error, or
                // one warning, is written per device, picked from its failoverResult entry.
                if (this.inputTargetVolumes.Count > 0)
                {
                    writer.WriteStartElement("TargetDevices");

                    foreach (string device in this.inputTargetVolumes)
                    {
                        writer.WriteStartElement("TargetDevice");
                        writer.WriteAttributeString("key", device);

                        string volumeName = null;
                        if (Utils.IsValidPeerDeviceId(device))
                        {
                            volumeName = Utils.ExtractPeerVolumeName(device);
                        }

                        // A key that could not be parsed, or a volume with no result (no
                        // completed replicated snapshot was found for it), is reported as
                        // CannotFindSnapshot.
                        FailoverHelperBase.FailoverResult result = !String.IsNullOrEmpty(volumeName) && this.failoverResult.ContainsKey(volumeName) ? this.failoverResult[volumeName] : FailoverHelperBase.FailoverResult.CannotFindSnapshot;
                        // Uses the inherited cachedLocalArrayName, not localArray.Name, as the
                        // array name in device errors.
                        var currentArrayName = cachedLocalArrayName;
                        if (result == FailoverHelperBase.FailoverResult.TestFailoverVolumeExists)
                        {
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorTestFailoverStartInProgress, device, currentArrayName);
                        }
                        else if (result == FailoverHelperBase.FailoverResult.VolumeCreationFailed)
                        {
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotCreateVolume, device, currentArrayName);
                        }
                        else if (result == FailoverHelperBase.FailoverResult.CannotFindSnapshot)
                        {
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotFindSnapshot, device, currentArrayName);
                        }
                        else if (result == FailoverHelperBase.FailoverResult.VolumeNotDisconnected)
                        {
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorVolumeNotDisconnected, device, currentArrayName);
                        }
                        else if (result == FailoverHelperBase.FailoverResult.CannotGetStretchedVolume)
                        {
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotFindVolume, device, currentArrayName);
                        }
                        else if (result == FailoverHelperBase.FailoverResult.PodIsStretched)
                        {
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorPodIsStretched);
                        }
                        else if (result == FailoverHelperBase.FailoverResult.AsyncVolumeExceedsCharacterLimit)
                        {
                            // The message parameters are the volume name and the name length
                            // limit.
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorAsyncReplicationVolumeNameIsTooLong, volumeName, Utils.GetMaxAllowedVolumeNameLength().ToString());
                        }
                        else if (result == FailoverHelperBase.FailoverResult.SyncVolumeExceedsCharacterLimit)
                        {
                            // The limit reported for synchronous replication is one more than the
                            // asynchronous limit; for example, a limit of 63 is reported as 64.
                            int maxVolumeNamesLength = Utils.GetMaxAllowedVolumeNameLength() + 1;
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorSyncReplicationVolumeNameIsTooLong, volumeName, maxVolumeNamesLength.ToString());
                        }
                        else
                        {
                            // In this branch volumeName is never null. A null name yields
                            // CannotFindSnapshot, which was already handled above.
                            if (!isTestFailover)
                            {
                                writer.WriteAttributeString("id", device);
                                writer.WriteAttributeString("state", "read-write");
                            }
                            VolumeSnapshot snap = null;

                            // Stretched volumes have no entry in targetVolumeToVolumeSnapshot.
                            // They therefore report their own name as the snapshot id and recovery
                            // point name, with the current UTC time.
                            bool anyVolumeToRecover = targetVolumeToVolumeSnapshot.TryGetValue(volumeName, out snap);
                            if (isTestFailover)
                            {
                                writer.WriteStartElement("Snapshot");
                                if (anyVolumeToRecover)
                                {
                                    writer.WriteAttributeString("id", snap.Name);
                                }
                                else
                                {
                                    writer.WriteAttributeString("id", volumeName);
                                }
                            }
                            if (this.failedOverVolumeNguids.ContainsKey(volumeName))
                            {
                                Utils.WriteNguidIdentity(writer, this.failedOverVolumeNguids[volumeName]);
                            }
                            else if (this.failedOverVolumeWwns.ContainsKey(volumeName))
                            {
                                Utils.WriteWwnIdentity(writer, this.failedOverVolumeWwns[volumeName]);
                            }
                            else
                            {
                                logger.Verbose("No Identity written out for {0} because it is not exposed to initiator", device);
                            }

                            writer.WriteStartElement("RecoveryPoint");
                            writer.WriteAttributeString("id", "latest");
                            if (anyVolumeToRecover)
                            {
                                writer.WriteElementString("Name", snap.Name);
                                // A snapshot without a creation time reports "n/a" rather than a
                                // time.
                                writer.WriteElementString("Time", snap.Created != null ? snap.Created.Value.ToString("yyyy-MM-ddTHH':'mm':'ssZ") : "n/a");
                            }
                            else
                            {
                                writer.WriteElementString("Name", volumeName);
                                writer.WriteElementString("Time", DateTime.UtcNow.ToString("yyyy-MM-ddTHH':'mm':'ssZ"));
                            }

                            writer.WriteEndElement();
                            if (isTestFailover)
                            {
                                writer.WriteEndElement();
                            }
                            // Only one warning is written per device, in this order. The isolation
                            // warning is therefore dropped when one of the three results above
                            // applies.
                            if (result == FailoverHelperBase.FailoverResult.SuccessWithExistingVolume)
                            {
                                command.errorWriter.StartWarningsTag(writer);
                                command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningDeviceAlreadyFailedOver, new string[] { volumeName });
                                command.errorWriter.EndWarningsTag(writer);
                            }
                            else if (result == FailoverHelperBase.FailoverResult.SuccessWithFailedConnection)
                            {
                                command.errorWriter.StartWarningsTag(writer);
                                command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningHostConnectionFailed, new string[] { volumeName });
                                command.errorWriter.EndWarningsTag(writer);
                            }
                            else if (result == FailoverHelperBase.FailoverResult.SuccessWithoutAppendingFailoverSuffix)
                            {
                                command.errorWriter.StartWarningsTag(writer);
                                // Only a real failover keeps the plain name (a test failover of a
                                // too-long name fails instead), so the real-failover suffix is named.
                                command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningVolumeNameIsTooLongUnableToAppendSuffix, device, NewVolumeSuffixFailover, Utils.GetMaxAllowedVolumeNameLength().ToString());
                                command.errorWriter.EndWarningsTag(writer);
                            }
                            else if (this.stretchedVolumesIsolationIsRequired.Contains(volumeName) && !this.stretchedVolumesNotDisconnected.Contains(volumeName))
                            {
                                command.errorWriter.StartWarningsTag(writer);
                                command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningStretchedVolumeDisconnectedOnProtectedSite, new string[] { device });
                                command.errorWriter.EndWarningsTag(writer);
                            }
                        }
                        // Closes this TargetDevice; the next line closes the whole TargetDevices
                        // list.
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
        }
    }
}
