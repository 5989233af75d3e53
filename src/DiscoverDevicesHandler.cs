/*
 * Handles the "discoverDevices" command between a local and a peer array. It collects replicated
 * volume names, devices and host initiator groups through the replaceable helper object into
 * instance fields, and WriteResponseDetails later turns those fields into XML. The base class
 * drives the order: PrepareHandler sets up the arrays and adds warnings, ProcessCommand fills
 * every list in a fixed sequence, and WriteResponseDetails only reads them. ResetHandler empties
 * the per-command state so that one instance can serve later commands. When both arrays are Active
 * DR pods joined by a replica link, a separate pass sorts the pod's volumes by their failover
 * tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using PureStorage.FlashArray.Rest;
using PureStorage.FlashArray.Rest.Model;

namespace SelsaVio
{
    /// <summary>
    /// The attribute binds this handler to the "discoverDevices" command and requires both a local
    /// and a peer array. The inherited localArray and peerArray fields are used without null checks
    /// in every discovery step, so PrepareArrays must succeed before ProcessCommand runs.
    /// </summary>
    [SRMCommandHandler("discoverDevices", "ReplicatedDevices", "DiscoverDevicesParameters",
        RequiredArrays.LocalAndPeer)]
    internal class DiscoverDevicesHandler : SRMCommandHandlerBase
    {
        /// <summary>
        /// GetTargetGroupId adds this prefix to an ArrayId, so the key for a peer array always
        /// begins with "peer-of-".
        /// </summary>
        internal const string TargetKeyPrefix = "peer-of-";

        /// <summary>
        /// Names of replicated volumes on the local array, with local VVol ids removed;
        /// GenerateSourceDetails turns them into source devices.
        /// </summary>
        private HashSet<string> sourceVolumes = new HashSet<string>();
        /// <summary>
        /// Names of synchronously replicated volumes; this stays empty whenever either array is a
        /// pod.
        /// </summary>
        private HashSet<string> syncVolumes = new HashSet<string>();
        /// <summary>
        /// Names of replicated volumes on the peer array, with peer VVol ids removed.
        /// </summary>
        private HashSet<string> targetVolumes = new HashSet<string>();
        /// <summary>
        /// Local volumes found in the test-failover state, keyed by volume name.
        /// GetTestFailedOverAndFailedOverDevices fills this and GenerateTargetDetails reads it, so
        /// the first must run before the second.
        /// </summary>
        private Dictionary<string, Volume> testFailedOverSourceVolumes = new Dictionary<string, Volume>();
        /// <summary>
        /// Local volumes found in the failed-over state, keyed by name. It is filled and read at
        /// the same points as the test-failover dictionary.
        /// </summary>
        private Dictionary<string, Volume> failedOverSourceVolumes = new Dictionary<string, Volume>();
        /// <summary>
        /// Built by GenerateSourceDetails, which replaces the whole list; GenerateSyncDetails then
        /// appends the sync devices to it.
        /// </summary>
        private List<SourceDevice> sourceDevices = new List<SourceDevice>();
        private List<TargetDevice> targetDevices = new List<TargetDevice>();
        private List<FailedOverTargetDevice> testFailedOverDevices = new List<FailedOverTargetDevice>();
        private List<FailedOverTargetDevice> failedOverDevices = new List<FailedOverTargetDevice>();
        /// <summary>
        /// Grows through AddRange at several discovery steps and is written once at the end of the
        /// response. Nothing here removes duplicates, so a host connected to several volumes is
        /// added once for each volume.
        /// </summary>
        private List<InitiatorGroup> initiatorGroups = new List<InitiatorGroup>();

        /// <summary>
        /// After a successful Active DR pass, at most one of these five lists is non-empty;
        /// otherwise ProcessCommand returns an error.
        /// </summary>
        private List<SourceDevice> activeDRSourceDevicesReadyForFailover = new List<SourceDevice>();
        private List<SourceDevice> activeDRSourceDevicesDemoted = new List<SourceDevice>();
        private List<TargetDevice> activeDRTargetDevicesReadyForFailover = new List<TargetDevice>();
        private List<FailedOverTargetDevice> activeDRTargetDevicesFailedOver = new List<FailedOverTargetDevice>();
        private List<FailedOverTargetDevice> activeDRTargetDevicesTestFailedOver = new List<FailedOverTargetDevice>();
        /// <summary>
        /// -1 means no test-failover timestamp was found. WriteResponseDetails writes the stored
        /// value only when it is greater than zero, and writes the current UTC time otherwise.
        /// </summary>
        private long activeDRTargetDevicesTestFailedOverRpo = -1;

        internal const string PureRegisteredOUI = "62:4A:93:70";

        internal const string PureRegisteredOUIHex = "24-A9-37";


        /// <summary>
        /// VVol id tags read from each array at the start of ProcessCommand; the three volume
        /// getters drop any name found in these sets.
        /// </summary>
        private HashSet<string> localArrayVvols = new HashSet<string>();
        private HashSet<string> peerArrayVvols = new HashSet<string>();

        /// <summary>
        /// Every volume and device lookup in this class goes through this public field, so setting
        /// it to another DiscoverDevicesHelperBase changes all discovery results.
        /// </summary>
        public DiscoverDevicesHelperBase helper = new DiscoverDevicesHelperImpl();

        /// <summary>
        /// Replaces the listed collections with new empty ones and clears the test-failover
        /// timestamp, so device lists from a previous command are not written again.
        /// </summary>
        internal override void ResetHandler()
        {
            // The two VVol sets and the helper are not reset here; GetLocalAndPeerVvols overwrites
            // the VVol sets at the start of every ProcessCommand.
            sourceVolumes = new HashSet<string>();
            syncVolumes = new HashSet<string>();
            targetVolumes = new HashSet<string>();
            testFailedOverSourceVolumes = new Dictionary<string, Volume>();
            failedOverSourceVolumes = new Dictionary<string, Volume>();
            sourceDevices = new List<SourceDevice>();
            targetDevices = new List<TargetDevice>();
            testFailedOverDevices = new List<FailedOverTargetDevice>();
            failedOverDevices = new List<FailedOverTargetDevice>();
            initiatorGroups = new List<InitiatorGroup>();
            activeDRSourceDevicesReadyForFailover = new List<SourceDevice>();
            activeDRSourceDevicesDemoted = new List<SourceDevice>();
            activeDRTargetDevicesReadyForFailover = new List<TargetDevice>();
            activeDRTargetDevicesFailedOver = new List<FailedOverTargetDevice>();
            activeDRTargetDevicesTestFailedOver = new List<FailedOverTargetDevice>();
            // Restores the sentinel, so a timestamp from an earlier command cannot appear in the
            // next response.
            activeDRTargetDevicesTestFailedOverRpo = -1;
        }

        /// <summary>
        /// Adds one warning that names the logical array and its offline physical arrays joined by
        /// ", ". For example, ["A", "B"] becomes "A, B". An empty list adds no warning.
        /// </summary>
        private void AppendWarningIfArrayIsPodAndHasOfflineArrays(LogicalArray array)
        {
            List<string> offlineArraysOnPod = array.GetOfflinePhysicalArrays();
            if (offlineArraysOnPod.Count > 0)
            {
                string offlineArrayNames = string.Join(", ", offlineArraysOnPod.ToArray());
                AppendWarningParam(CustomCode.WarningOneOrMorePodArraysOffline, new string[]
                {
                    array.Name,
                    offlineArrayNames
                });
            }
        }
        
        /// <summary>
        /// Returns any failure from PrepareArrays at once, before any warning is added. After
        /// success, offline pod members are checked on both the local and the peer array.
        /// </summary>
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            CustomCode code = PrepareArrays(command);
            if (code != CustomCode.Success)
            {
                return code;
            }
            AppendWarningIfArrayIsPodAndHasOfflineArrays(localArray);
            AppendWarningIfArrayIsPodAndHasOfflineArrays(peerArray);
            return CustomCode.Success;
        }

        /// <summary>
        /// Adds warnings, without failing the command, for volumes whose names are too long. It
        /// reads sourceVolumes, targetVolumes and syncVolumes, so it is only useful after the three
        /// getters have run.
        /// </summary>
        private void CheckForLongVolumeNames()
        {
            // Source names are checked against local tagging support and target names against peer
            // tagging support. Both lists then go into the single async warning.
            var demotedVolumes = Utils.GetVolumesExceedingCharacterLimit(sourceVolumes, false, localArray.SupportsTagging());
            demotedVolumes.AddRange(Utils.GetVolumesExceedingCharacterLimit(targetVolumes, false,
                peerArray.SupportsTagging()));
            if (demotedVolumes.Count > 0)
            {
                string longVolumeNames = Utils.GetVolumeNamesAsList(demotedVolumes);
                // These suffixes appear only in the warning text.
                string longVolumeSuffixes = "-selsavio-demoted, -selsavio-failover, -selsavio-testFailover";
                string maxLength = Utils.GetMaxAllowedVolumeNameLength().ToString();
                AppendWarningParam(CustomCode.WarningAsyncReplicationVolumeNameIsTooLong,
                    new string[] {longVolumeNames, longVolumeSuffixes, maxLength});
            }
            // Sync names are checked with the flag set to true and with local tagging support
            // only.
            var consistencyGroupVolumes = Utils.GetVolumesExceedingCharacterLimit(syncVolumes, true, localArray.SupportsTagging());
            if (consistencyGroupVolumes.Count > 0)
            {
                string longVolumeNames = Utils.GetVolumeNamesAsList(consistencyGroupVolumes);
                string longVolumeSuffixes = "-selsavio-demoted, -selsavio-failover, -selsavio-testFailover";
                // The sync warning reports one more than the async limit. For example, if
                // GetMaxAllowedVolumeNameLength returns 50, this warning reports 51.
                string maxLength = (Utils.GetMaxAllowedVolumeNameLength() + 1).ToString();
                AppendWarningParam(CustomCode.WarningSyncReplicationVolumeNameIsTooLong,
                    new string[] {longVolumeNames, longVolumeSuffixes, maxLength});
            }
        }

        /// <summary>
        /// The order of these steps is required. The VVol sets must exist before the volume getters
        /// filter on them. GenerateSourceDetails replaces sourceDevices, and GenerateSyncDetails
        /// then appends to it. ReconnectSyncVolumes tests that combined count. The failed-over
        /// dictionaries must be filled before GenerateTargetDetails reads them.
        /// </summary>
        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                // Local and peer VVols
                GetLocalAndPeerVvols(command);

                // Source volumes
                GetSourceVolumes(command);
                // Sync volumes
                GetSyncVolumes(command);
                // Target volumes
                GetTargetVolumes(command);
                // Only adds warnings; discovery continues whatever it finds.
                CheckForLongVolumeNames();

                GenerateSourceDetails(command);
                GenerateSyncDetails(command);
                ReconnectSyncVolumes(command);
                GetTestFailedOverAndFailedOverDevices(command);
                GenerateTargetDetails(command);

                // On an error code, the lists filled by the earlier steps keep their contents
                // until ResetHandler runs.
                CustomCode customCode = GenerateActiveDRSourceAndTargetDetails(command);
                if (customCode != CustomCode.Success)
                {
                    return customCode;
                }

                return CustomCode.Success;
            }
        }


        /// <summary>
        /// Replaces the previous sets with the tag sets read from each array.
        /// </summary>
        private void GetLocalAndPeerVvols(SRMCommand command)
        {
            localArrayVvols = localArray.GetVvolIdTags(command);
            peerArrayVvols = peerArray.GetVvolIdTags(command);
        }

        void GetSourceVolumes(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                // Replaces the set with the helper's result, then removes any name present in the
                // local VVol set.
                sourceVolumes = helper.GetSourceVolumes(command, localArray, peerArray);
                
                // remove VVols
                sourceVolumes.RemoveWhere(v => localArrayVvols.Contains(v));
            }
        }

        void GetSyncVolumes(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                // If either array is a pod, sync discovery is skipped and the set is emptied. Pod
                // volumes go to the Active DR pass only when both arrays are pods, so a pair with
                // only one pod contributes no sync volumes.
                if (podNameToPodMap.ContainsKey(localArray.Name) || podNameToPodMap.ContainsKey(peerArray.Name))
                {
                    syncVolumes = new HashSet<string>();
                    return;
                }
                
                syncVolumes = helper.GetSyncVolumes(command, localArray, peerArray);

                // remove VVols on both arrays
                syncVolumes.RemoveWhere(v => localArrayVvols.Contains(v) || peerArrayVvols.Contains(v));
            }
        }

        void GetTargetVolumes(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                // Target discovery also receives the cached peer name. Only peer VVol ids are
                // removed, because these volumes live on the peer.
                targetVolumes = helper.GetTargetVolumes(command, localArray, peerArray, cachedPeerArrayName);

                // remove VVols on peer array
                targetVolumes.RemoveWhere(v => peerArrayVvols.Contains(v));
            }
        }

        private void GenerateSourceDetails(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                // Maps each source name to a volume object on the local array, which is either the
                // original or its demoted form.
                Dictionary<string, Volume> sourceVolumesAndDemoted =
                    helper.GetOriginalOrDemotedVolumes(command, sourceVolumes, localArray);
                var sourceVolumeReadWriteHosts =
                    helper.GetVolumeReadWriteHosts(command, sourceVolumesAndDemoted, localArray);

                // Every host connected read-write to a source volume is added to the shared
                // initiator group list.
                foreach (string key in sourceVolumeReadWriteHosts.Keys)
                {
                    var connectedHosts = sourceVolumeReadWriteHosts[key];
                    initiatorGroups.AddRange(connectedHosts);
                }

                // Assignment replaces the list, so GenerateSyncDetails must run after this step
                // for its devices to survive.
                sourceDevices = helper.GenerateSourceDetails(command, sourceVolumesAndDemoted,
                    sourceVolumeReadWriteHosts, localArray);
            }
        }

        private void ReconnectSyncVolumes(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                // The reconnect runs only when at least one source or sync device was found,
                // because GenerateSyncDetails has already appended to sourceDevices.
                if (sourceDevices.Count > 0)
                {
                    helper.ReconnectSyncVolumes(command, syncVolumes, localArray);
                }
            }
        }

        private void GenerateSyncDetails(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                // Needs both arrays and the filtered sync names; the resulting devices are
                // appended after the async source devices.
                var sourceConsistencyGroupDevices = helper.GenerateSyncDetails(
                    command,
                    syncVolumes,
                    localArray,
                    peerArray);
                sourceDevices.AddRange(sourceConsistencyGroupDevices);
            }
        }

        private void GenerateTargetDetails(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                // The failed-over dictionaries are passed so that target discovery can take into
                // account volumes already found in those states.
                targetDevices = helper.GetTargetDevices(command, targetVolumes, peerArray,
                    testFailedOverSourceVolumes, failedOverSourceVolumes);
            }
        }

        private void GetTestFailedOverAndFailedOverDevices(SRMCommand command)
        {
            using (command.MakeLogger())
            {
                // Both the failed-over and the test-failed-over sets are drawn from the local
                // volumes that name the cached peer as their source.
                var localArrayVolumesThatHavePeerAsSource =
                    helper.GetLocalArrayVolumesThatHavePeerAsSource(
                        command,
                        localArray,
                        cachedPeerArrayName
                    );
                testFailedOverSourceVolumes = helper.GetTestFailedOverVolumes(command,localArrayVolumesThatHavePeerAsSource,localArray);
                failedOverSourceVolumes = helper.GetFailedOverVolumes(command, localArrayVolumesThatHavePeerAsSource,localArray);
                var testFailedOverVolumeReadWriteHosts =
                    helper.GetVolumeReadWriteHosts(command, testFailedOverSourceVolumes, localArray);
                // Hosts of test-failed-over and failed-over volumes are added to the same
                // initiator group list as the source hosts.
                foreach (string key in testFailedOverVolumeReadWriteHosts.Keys)
                {
                    initiatorGroups.AddRange(testFailedOverVolumeReadWriteHosts[key]);
                }

                var failedOverVolumeReadWriteHosts =
                    helper.GetVolumeReadWriteHosts(command, failedOverSourceVolumes, localArray);
                foreach (string key in failedOverVolumeReadWriteHosts.Keys)
                {
                    initiatorGroups.AddRange(failedOverVolumeReadWriteHosts[key]);
                }

                // Both device lists are built from the same helper call, and each gets its own
                // volume map and host map.
                testFailedOverDevices =
                    helper.GetFailedOrTestFailedOverDevices(command, testFailedOverSourceVolumes,
                        testFailedOverVolumeReadWriteHosts, peerArray, cachedPeerArrayName);
                failedOverDevices = helper.GetFailedOrTestFailedOverDevices(command, failedOverSourceVolumes,
                    failedOverVolumeReadWriteHosts, peerArray, cachedPeerArrayName);
            }
        }

        /// <summary>
        /// If the 2 arrays are both pods, and the volumes are in synchronous consistency groups,
        /// try to see if any of the consistency groups have been promoted.
        /// </summary>
        private CustomCode GenerateActiveDRSourceAndTargetDetails(
            SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                // Runs only when both array names are pods. Otherwise it returns Success and
                // leaves the five Active DR lists empty.
                if (podNameToPodMap.ContainsKey(localArray.Name) &&
                    podNameToPodMap.ContainsKey(peerArray.Name))
                {
                    PodLogicalArray localPod = podNameToPodMap[localArray.Name];
                    PodLogicalArray remotePod = podNameToPodMap[peerArray.Name];
                    
                    // is this an Active DR pod pair?
                    bool hasActiveDRPods = localPod.IsActiveDRPod && remotePod.IsActiveDRPod;
                    // The pass continues only if both pods are Active DR and a replica link joins
                    // them; any other case falls through to Success.
                    PodReplicaLink replicaLinkForPodPair =
                        Utils.GetReplicaLinkBetweenPods(localPod, remotePod, logger);
                    if (hasActiveDRPods && replicaLinkForPodPair != null)
                    {
                        // A paused link stops discovery with an error before any volume is read.
                        if (replicaLinkForPodPair.Paused == true)
                        {
                            return CustomCode.ErrorReplicaLinkIsPaused;
                        }

                        // Names of volumes that have any NVMe connection on either side; these are
                        // later removed from the volume maps.
                        var nvmeOnlyVolumes = new HashSet<string>();

                        Dictionary<string,Volume> localVolumes = helper.GetAllVolumesOnPodAsDictionary(localPod);
                        Dictionary<string, List<InitiatorGroup>> localVolumesOnActiveDrPod = helper.GetVolumeReadWriteHosts(command, localVolumes, localArray);

                        foreach (string localVolumeKey in 
                                 localVolumesOnActiveDrPod.Keys)
                        {
                            var initiatorGroupsForVolume = localVolumesOnActiveDrPod[localVolumeKey];
                            // A single NVMe connection marks the whole volume, and none of its
                            // host groups are added to initiatorGroups.
                            if (initiatorGroupsForVolume.Any(connection => connection.IsViaNVMe()))
                            {
                                nvmeOnlyVolumes.Add(localVolumeKey);
                            }
                            else
                            {
                                initiatorGroups.AddRange(initiatorGroupsForVolume);
                            }
                        }

                        // The same NVMe sorting is applied to the peer pod's volumes on the peer
                        // array.
                        Dictionary<string,Volume> peerVolumes = helper.GetAllVolumesOnPodAsDictionary(remotePod);
                        var peerVolumesOnActiveDrPod = helper.GetVolumeReadWriteHosts(command, peerVolumes, peerArray);

                        foreach (string peerVolumeKey in 
                                 peerVolumesOnActiveDrPod.Keys)
                        {
                            var initiatorGroupsForVolume = peerVolumesOnActiveDrPod[peerVolumeKey];
                            if (initiatorGroupsForVolume.Any(connection => connection.IsViaNVMe()))
                            {
                                nvmeOnlyVolumes.Add(peerVolumeKey);
                            }
                            else
                            {
                                initiatorGroups.AddRange(initiatorGroupsForVolume);
                            }
                        }

                        // Remove NVMe only volumes from SUT -> Volume -> Initiator Groups dictionaries since connections
                        // via NVMe-oF are not currently supported and including them might cause issues if there are
                        // no connections found via iSCSI/FC.
                        foreach (string volumeKey in nvmeOnlyVolumes)
                        {
                            // Each marked name is removed from both maps, so a volume with NVMe on
                            // one side is dropped on both sides. The host maps used further down
                            // keep those entries.
                            localVolumes.Remove(volumeKey);
                            peerVolumes.Remove(volumeKey);
                        }

                        // Tags are gathered once for both pods and the replica link; the four
                        // lookups below filter this result by tag name and ArrayId.
                        Dictionary<string, Dictionary<string, string>> volumeTags =
                            helper.GetTagsOfVolumesOfActiveDRpod(localPod, remotePod,
                                replicaLinkForPodPair, localVolumes, peerVolumes);

                        // Every category below is drawn from localVolumes; peerVolumes is used
                        // only for the tag lookup.
                        Dictionary<string, Volume>
                            volumesTaggedWithFailoverOnLocalPod = helper.GetVolumesTaggedWith(
                                FailoverBase.FailoverTag,
                                localPod.ArrayId,
                                volumeTags,
                                localVolumes
                            );
                        Dictionary<string, Volume>
                            volumesTaggedWithTestFailoverOnLocalPod = helper.GetVolumesTaggedWith(
                                FailoverBase.TestFailoverTag, localPod.ArrayId, volumeTags, localVolumes);

                        // These use the remote pod's ArrayId, so they find local volumes whose tag
                        // names the peer side.
                        Dictionary<string, Volume>
                            localVolumesTaggedWithFailoverOnPeerPod = helper.GetVolumesTaggedWith(
                                FailoverBase.FailoverTag, remotePod.ArrayId, volumeTags, localVolumes
                            );
                        Dictionary<string, Volume>
                            localVolumesTaggedWithTestFailoverOnPeerPod = helper.GetVolumesTaggedWith(
                                FailoverBase.TestFailoverTag, remotePod.ArrayId, volumeTags, localVolumes);

                        // Local volumes with neither a failover nor a test-failover tag for the
                        // local ArrayId.
                        Dictionary<string, Volume> localVolumesUntaggedOnLocalPod = localVolumes
                            .Where(x => !volumesTaggedWithFailoverOnLocalPod.ContainsKey(x.Key) &&
                                        !volumesTaggedWithTestFailoverOnLocalPod.ContainsKey(x.Key))
                            .ToDictionary(x => x.Key, x => x.Value);


                        // Local volumes with neither tag for the remote ArrayId.
                        Dictionary<string, Volume> localVolumesUntaggedOnPeerPod = localVolumes.Where(x =>
                                !localVolumesTaggedWithFailoverOnPeerPod.ContainsKey(x.Key) &&
                                !localVolumesTaggedWithTestFailoverOnPeerPod.ContainsKey(x.Key))
                            .ToDictionary(x => x.Key, x => x.Value);


                        // if there are some tagged volumes on the local pod, fetch the test failover's recovery point
                        if (volumesTaggedWithTestFailoverOnLocalPod.Count > 0)
                        {
                            // The stored timestamp changes only when at least one volume carries a
                            // test-failover tag for the local ArrayId; otherwise the -1 sentinel
                            // stays.
                            activeDRTargetDevicesTestFailedOverRpo =
                                helper.ExtractTestFailoverTimestamp(
                                    FailoverBase.TestFailoverTag,
                                    localPod.ArrayId,
                                    volumeTags,
                                    localVolumes);
                        }


                        // Demoted means untagged for the local ArrayId but tagged failover for the
                        // remote one. For example, if "v3" carries only a failover tag naming the
                        // remote ArrayId, it lands here.
                        Dictionary<string, Volume> demotedVolumes = localVolumesUntaggedOnLocalPod
                            .Where(x => localVolumesTaggedWithFailoverOnPeerPod.ContainsKey(x.Key))
                            .ToDictionary(x => x.Key, x => x.Value);
                        // Failed over means tagged failover for the local ArrayId and untagged for
                        // the remote one. For example, if "v1" carries only a local failover tag,
                        // it lands here.
                        Dictionary<string, Volume> failedOverSourceVolumesToJoinTarget =
                            volumesTaggedWithFailoverOnLocalPod
                                .Where(x => localVolumesUntaggedOnPeerPod.ContainsKey(x.Key))
                                .ToDictionary(x => x.Key, x => x.Value);

                        Dictionary<string, Volume> activeDRSourceVolumesReadyForFailover = 
                            new Dictionary<string, Volume>();
                        Dictionary<string, Volume> activeDRTargetVolumesReadyForJoin = 
                            new Dictionary<string, Volume>();
                        // Volumes untagged for both ArrayIds are targets when the link is Inbound
                        // and sources when it is Outbound. For example, an untagged "v2" is a
                        // source on an Outbound link. If Direction matches neither value, both
                        // maps stay empty.
                        if (replicaLinkForPodPair.Direction == PodLogicalArray.Inbound)
                        {
                            activeDRTargetVolumesReadyForJoin = 
                                localVolumesUntaggedOnLocalPod
                                    .Where(x => localVolumesUntaggedOnPeerPod.ContainsKey(x.Key))
                                    .ToDictionary(x => x.Key, x => x.Value);
                        }
                        if (replicaLinkForPodPair.Direction == PodLogicalArray.Outbound)
                        {
                            activeDRSourceVolumesReadyForFailover = 
                                localVolumesUntaggedOnLocalPod
                                    .Where(x => localVolumesUntaggedOnPeerPod.ContainsKey(x.Key))
                                    .ToDictionary(x => x.Key, x => x.Value);
                        }

                        logger.Verbose("Found {0} source volumes.",
                            activeDRSourceVolumesReadyForFailover.Keys.Count);
                        logger.Verbose("Found {0} target volumes.",
                            activeDRTargetVolumesReadyForJoin.Keys.Count);
                        logger.Verbose("Found {0} failed over target volumes.",
                            failedOverSourceVolumesToJoinTarget.Keys.Count);
                        logger.Verbose("Found {0} demoted source volumes.", demotedVolumes.Keys.Count);
                        logger.Verbose("Found {0} test failed over target volumes.",
                            volumesTaggedWithTestFailoverOnLocalPod.Keys.Count);

                        // Ready and demoted sources both use the local host map, which still holds
                        // any NVMe-marked entries.
                        activeDRSourceDevicesReadyForFailover = helper.GenerateSourceDetails(command,
                            activeDRSourceVolumesReadyForFailover, localVolumesOnActiveDrPod, localArray);
                        activeDRSourceDevicesDemoted = helper.GenerateSourceDetails(command, demotedVolumes,
                            localVolumesOnActiveDrPod, localArray);
                        // Ready targets are built against the remote pod rather than an array.
                        activeDRTargetDevicesReadyForFailover = helper.GetActiveDRTargetDevices(command,
                            activeDRTargetVolumesReadyForJoin, remotePod);
                        // Failed-over and test-failed-over devices use the local host map together
                        // with the peer array and the cached peer name.
                        activeDRTargetDevicesFailedOver = helper.GetFailedOrTestFailedOverDevices(command,
                            failedOverSourceVolumesToJoinTarget, localVolumesOnActiveDrPod, peerArray,
                            cachedPeerArrayName);
                        activeDRTargetDevicesTestFailedOver = helper.GetFailedOrTestFailedOverDevices(command,
                            volumesTaggedWithTestFailoverOnLocalPod,
                            localVolumesOnActiveDrPod, peerArray, cachedPeerArrayName);

                        // only one of these devices should be present
                        int numberOfSourceOrTargetDevicesInActiveDrCg = 
                            (activeDRSourceDevicesReadyForFailover.Count > 0 ? 1 : 0) + 
                            (activeDRSourceDevicesDemoted.Count > 0 ? 1 : 0) + 
                            (activeDRTargetDevicesReadyForFailover.Count > 0 ? 1 : 0) + 
                            (activeDRTargetDevicesFailedOver.Count > 0 ? 1 : 0) +
                            (activeDRTargetDevicesTestFailedOver.Count > 0 ? 1 : 0);
                        // This counts categories, not devices. For example, three ready sources
                        // alone give 1 and pass, while three ready sources plus two demoted
                        // sources give 2 and return an error.
                        if (numberOfSourceOrTargetDevicesInActiveDrCg > 1)
                        {
                            logger.Error(
                                "{0} types of devices found in the consistency group {1}",
                                numberOfSourceOrTargetDevicesInActiveDrCg,
                                localPod.Name);
                            return CustomCode.ErrorMultipleDevicesInConsistencyGroup;
                        }
                    }
                }
                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Writes each section only when its list is non-empty. The order is sources, then target
        /// devices, then the Active DR groups. Initiator groups are always written last.
        /// </summary>
        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (command.MakeLogger())
            {
                if (sourceDevices.Count > 0)
                {
                    WriteSourceDevices(command, writer, sourceDevices);
                }

                // One TargetDevices element holds plain targets, test-failed-over devices and
                // failed-over devices, so it is opened if any of the three lists is non-empty.
                if (targetDevices.Count + testFailedOverDevices.Count + failedOverDevices.Count > 0)
                {
                    writer.WriteStartElement("TargetDevices");

                    foreach (TargetDevice td in targetDevices)
                    {
                        writer.WriteStartElement("TargetDevice");
                        writer.WriteAttributeString("key", td.key);
                        // The stretched flag controls both the stretchedStorage attribute and
                        // whether a WWN identity is written.
                        if (td.stretched)
                        {
                            writer.WriteAttributeString("stretchedStorage", "true");
                        }

                        writer.WriteElementString("Name", td.name);
                        if (td.stretched)
                        {
                            Utils.WriteWwnIdentity(writer, td.naaId);
                        }

                        writer.WriteEndElement(); // TargetDevice
                    }

                    foreach (FailedOverTargetDevice td in testFailedOverDevices)
                    {
                        writer.WriteStartElement("TargetDevice");
                        writer.WriteAttributeString("key", td.key);
                        writer.WriteElementString("Name", td.name);

                        // The snapshot id is the device key plus "-snap". For example, key "k1"
                        // gives "k1-snap".
                        writer.WriteStartElement("Snapshot");
                        writer.WriteAttributeString("id", td.key + "-snap");
                        Utils.WriteIdentity(writer, td.naaId, td.identifierType);
                        writer.WriteStartElement("RecoveryPoint");
                        writer.WriteAttributeString("id", "latest");
                        // Uses the local volume's creation time, formatted without a zone suffix.
                        // If Created has no value, it writes "n/a".
                        writer.WriteElementString("Time",
                            td.localVolume.Created.HasValue
                                ? td.localVolume.Created.Value.ToString("yyyy-MM-ddTHH':'mm':'ss")
                                : "n/a");
                        writer.WriteEndElement(); // RecoveryPoint
                        writer.WriteEndElement(); // Snapshot

                        writer.WriteEndElement(); // TargetDevice
                    }

                    foreach (FailedOverTargetDevice td in failedOverDevices)
                    {
                        writer.WriteStartElement("TargetDevice");
                        writer.WriteAttributeString("key", td.key);
                        // Unlike the other target kinds, failed-over devices also carry id and
                        // state attributes.
                        writer.WriteAttributeString("id", td.id);
                        writer.WriteAttributeString("state", td.state);
                        writer.WriteElementString("Name", td.name);
                        Utils.WriteIdentity(writer, td.naaId, td.identifierType);

                        writer.WriteEndElement(); // TargetDevice
                    }

                    writer.WriteEndElement(); // TargetDevices
                }

                if (activeDRSourceDevicesReadyForFailover.Count > 0)
                {
                    // The group id is the local ArrayId and the state is read-write. Its
                    // TargetGroup key comes from this class's GetTargetGroupId for the local
                    // array.
                    writer.WriteStartElement("ConsistencyGroups");
                    writer.WriteStartElement("ConsistencyGroup");
                    writer.WriteAttributeString("id", localArray.ArrayId);
                    // Ready for Active DR Failover
                    writer.WriteAttributeString("state", "read-write");
                    writer.WriteElementString("Name", localArray.Name);
                    writer.WriteStartElement("TargetGroup");
                    writer.WriteAttributeString("key", GetTargetGroupId(localArray));
                    writer.WriteEndElement(); // TargetGroup

                    WriteSourceDevices(command, writer, activeDRSourceDevicesReadyForFailover);

                    writer.WriteEndElement(); // Consistency Group
                    writer.WriteEndElement(); // ConsistencyGroups
                }

                // Same structure as the ready-for-failover group, but the state is read-only.
                if (activeDRSourceDevicesDemoted.Count > 0)
                {
                    writer.WriteStartElement("ConsistencyGroups");
                    writer.WriteStartElement("ConsistencyGroup");
                    writer.WriteAttributeString("id", localArray.ArrayId);
                    writer.WriteAttributeString("state", "read-only");
                    writer.WriteElementString("Name", localArray.Name);
                    writer.WriteStartElement("TargetGroup");
                    writer.WriteAttributeString("key", GetTargetGroupId(localArray));
                    writer.WriteEndElement(); // TargetGroup

                    WriteSourceDevices(command, writer, activeDRSourceDevicesDemoted);

                    writer.WriteEndElement(); // Consistency Group
                    writer.WriteEndElement(); // ConsistencyGroups
                }

                if (activeDRTargetDevicesReadyForFailover.Count > 0)
                {
                    // The key is built from the peer array, while the Name element is the local
                    // array's name.
                    writer.WriteStartElement("TargetGroups");
                    writer.WriteStartElement("TargetGroup");
                    writer.WriteAttributeString("key", GetTargetGroupId(peerArray));
                    writer.WriteElementString("Name", localArray.Name);
                    writer.WriteStartElement("TargetDevices");
                    
                    foreach (TargetDevice td in activeDRTargetDevicesReadyForFailover)
                    {
                        writer.WriteStartElement("TargetDevice");
                        writer.WriteAttributeString("key", td.key);
                        writer.WriteElementString("Name", td.name);
                        writer.WriteEndElement(); // TargetDevice
                    }

                    writer.WriteEndElement(); // TargetDevices
                    writer.WriteEndElement(); // TargetGroup
                    writer.WriteEndElement(); // TargetGroups
                }

                if (activeDRTargetDevicesFailedOver.Count > 0)
                {
                    writer.WriteStartElement("TargetGroups");
                    writer.WriteStartElement("TargetGroup");
                    // This section and the test-failover section build their keys with
                    // Utils.GetTargetGroupId, not with this class's GetTargetGroupId.
                    writer.WriteAttributeString("key", Utils.GetTargetGroupId(peerArray));
                    writer.WriteAttributeString("id", Utils.GetTargetGroupId(peerArray));
                    writer.WriteAttributeString("state", "read-write");
                    writer.WriteElementString("Name", localArray.Name);
                    writer.WriteStartElement("TargetDevices");
                    foreach (FailedOverTargetDevice td in activeDRTargetDevicesFailedOver)
                    {
                        writer.WriteStartElement("TargetDevice");
                        writer.WriteAttributeString("key", td.key);
                        writer.WriteAttributeString("id", td.id);
                        writer.WriteAttributeString("state", td.state);
                        Utils.WriteWwnIdentity(writer, td.naaId);
                        writer.WriteElementString("Name", td.name);
                        writer.WriteEndElement(); // TargetDevice
                    }

                    writer.WriteEndElement(); // TargetDevices
                    writer.WriteEndElement(); // TargetGroup
                    writer.WriteEndElement(); // TargetGroups
                }

                if (activeDRTargetDevicesTestFailedOver.Count > 0)
                {
                    writer.WriteStartElement("TargetGroups");
                    writer.WriteStartElement("TargetGroup");
                    writer.WriteAttributeString("key", Utils.GetTargetGroupId(peerArray));
                    writer.WriteElementString("Name", localArray.Name);
                    writer.WriteStartElement("TargetDevices");
                    foreach (FailedOverTargetDevice td in activeDRTargetDevicesTestFailedOver)
                    {
                        writer.WriteStartElement("TargetDevice");
                        writer.WriteAttributeString("key", td.key);
                        writer.WriteElementString("Name", td.name);
                        writer.WriteEndElement(); // TargetDevice
                    }

                    writer.WriteEndElement(); // TargetDevices

                    // A group-level snapshot whose id is the peer ArrayId plus "-snap". It lists
                    // each test-failed-over device again, with a per-device snapshot.
                    writer.WriteStartElement("Snapshot");
                    writer.WriteAttributeString("id", peerArray.ArrayId + "-snap");

                    // Write the TargetDevices contained in snapshot. Currently this is just a set of all test-failed
                    // over volumes.
                    writer.WriteStartElement("TargetDevices");
                    foreach (FailedOverTargetDevice td in activeDRTargetDevicesTestFailedOver)
                    {
                        writer.WriteStartElement("TargetDevice");
                        writer.WriteAttributeString("key", td.key);
                        writer.WriteStartElement("Snapshot");
                        writer.WriteAttributeString("id", td.key + "-snap");
                        Utils.WriteWwnIdentity(writer, td.naaId);
                        writer.WriteEndElement(); // Snapshot
                        writer.WriteEndElement(); // TargetDevice
                    }

                    writer.WriteEndElement(); // TargetDevices

                    writer.WriteStartElement("RecoveryPoint");
                    writer.WriteAttributeString("id", "latest");

                    // A stored timestamp greater than zero is formatted by Utils.GetTimeFromTicks.
                    // Otherwise the current UTC time is written with a "Z" suffix.
                    if (activeDRTargetDevicesTestFailedOverRpo > 0)
                    {
                        writer.WriteElementString("Time", Utils.GetTimeFromTicks(activeDRTargetDevicesTestFailedOverRpo));
                    }
                    else
                    {
                        writer.WriteElementString("Time", DateTime.UtcNow.ToString("yyyy-MM-ddTHH':'mm':'ssZ"));
                    }

                    writer.WriteEndElement(); // RecoveryPoint
                    writer.WriteEndElement(); // Snapshot
                    writer.WriteEndElement(); // TargetGroup
                    writer.WriteEndElement(); // TargetGroups
                }

                // Write all initiators connected to the consistency group
                InitiatorGroupHelper.WriteInitiatorGroups(command, initiatorGroups, writer);
            }
        }

        /// <summary>
        /// For example, an ArrayId of "abc" gives "peer-of-abc".
        /// </summary>
        internal static string GetTargetGroupId(LogicalArray array)
        {
            return TargetKeyPrefix + array.ArrayId;
        }

        /// <summary>
        /// The parameter hides the field of the same name, so this method writes whichever list is
        /// passed in. It serves both the ordinary source devices and the two Active DR source
        /// lists.
        /// </summary>
        private void WriteSourceDevices(
            SRMCommand command,
            XmlTextWriter writer,
            List<SourceDevice> sourceDevices)
        {
            writer.WriteStartElement("SourceDevices");
            foreach (SourceDevice sd in sourceDevices)
            {
                writer.WriteStartElement("SourceDevice");
                writer.WriteAttributeString("id", sd.id);
                writer.WriteAttributeString("state", sd.State);
                // Stretched devices get two fixed attributes: staticSitePreference is "false" and
                // stretchedStorage is "true".
                if (sd.stretched)
                {
                    writer.WriteAttributeString("staticSitePreference", "false");
                    writer.WriteAttributeString("stretchedStorage", "true");
                }

                writer.WriteElementString("Name", sd.name);
                writer.WriteStartElement("TargetDevice");
                // Each source device names its paired target by targetKey, which links it to a
                // TargetDevice key elsewhere in the response.
                writer.WriteAttributeString("key", sd.targetKey);
                writer.WriteEndElement(); // TargetDevice
                // The identity is written only for read-write devices.
                if (sd.readWrite)
                {
                    Utils.WriteIdentity(writer, sd.naaId, sd.identifierType);
                }

                writer.WriteEndElement(); // SourceDevice
            }

            writer.WriteEndElement(); // SourceDevices
        }
    }
}
