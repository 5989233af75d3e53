/*
 * Finds the replicated volumes shared by a local array and its peer and sorts them into source,
 * sync, target, failed-over and test-failed-over devices. Source volumes are the replicated set,
 * minus any with an ignore tag. Target volumes come from the local array's remote protection
 * groups whose source is the peer; these are matched against the peer's pgroups, and the peer
 * array is queried again when a pgroup is not found. Every name list passes through FilterVolumes.
 * The names are then resolved to Volume objects, given their read-write hosts from connection and
 * host lists fetched once, and turned into device records with an NGUID or WWN identifier. Pod tag
 * lookups, tag-based selection, timestamp parsing and reconnecting disconnected sync volumes are
 * handled here too.
 */
using System.Collections.Generic;
using PureStorage.FlashArray.Rest.Model;
using System;
using PureStorage.Rest;
using System.Linq;

namespace SelsaVio
{
    /// <summary>
    /// Has no fields, so each override works only from its arguments and the arrays it queries, and
    /// calls do not depend on one another's order.
    /// </summary>
    public class DiscoverDevicesHelperImpl : DiscoverDevicesHelperBase
    {
        /// <summary>
        /// Only the presence of either tag key counts; its value is not read. A volume with no
        /// entry in the tag map is never ignored.
        /// </summary>
        private bool VolumeHasIgnoreTag(string volume, Dictionary<string, Dictionary<string, string>> volumeTags)
        {
            if (!volumeTags.ContainsKey(volume))
            {
                return false;
            }
            return volumeTags[volume].ContainsKey(ReverseReplicationHandler.failedToRemoveTagKey) ||
            volumeTags[volume].ContainsKey(FailoverBase.FailoverTag);
        }
        public override HashSet<string> GetSourceVolumes(SRMCommand command, LogicalArray localArray, LogicalArray peerArray)
        {
            using (var log = command.MakeLogger())
            {
                // Only the names (the dictionary keys) of the replicated volumes are used from
                // here on.
                var sourceVolumes = Utils.GetReplicatedVolumes(command, localArray, peerArray).Keys;

                // Tags for all candidates are fetched in one call, and the predicate below looks
                // them up.
                var tagsOfVolumes = localArray.GetTagsOfVolumes(new HashSet<string>(sourceVolumes));
                // This is a deferred LINQ query, so it is evaluated once by the logging loop and
                // again by Except. VolumeHasIgnoreTag therefore runs twice per volume against the
                // same captured tag map.
                var ignoreVolumes = sourceVolumes.Where((v) => VolumeHasIgnoreTag(v, tagsOfVolumes));
                foreach (var ignoredVolume in ignoreVolumes)
                {
                    log.Warning("Ignoring volume {0} because it has ignore tag.", ignoredVolume);
                }

                var filteredVolumes = sourceVolumes.Except(ignoreVolumes);

                // FilterVolumes drops names ending in the failover suffix, strips the demoted
                // suffix, and returns a set.
                return (FilterVolumes(command, filteredVolumes));
            }
        }

        public override HashSet<string> GetSyncVolumes(SRMCommand command, LogicalArray localArray, LogicalArray peerArray)
        {
            using (var log = command.MakeLogger())
            {
                // All of the work is done by Utils.GetSyncVolumes. The logger scope is opened but
                // nothing is written to it here.
                return Utils.GetSyncVolumes(command, localArray, peerArray);
            }
        }

        /// <summary>
        /// Collects the names of volumes that the peer array replicates to this array. The result
        /// merges volumes from every matching pgroup into one set, so a volume protected by several
        /// pgroups appears once.
        /// </summary>
        public override HashSet<string> GetTargetVolumes(SRMCommand command, LogicalArray localArray, LogicalArray peerArray, string cachedPeerArrayName)
        {
            using (var log = command.MakeLogger())
            {
                HashSet<string> returnVolumes = new HashSet<string>();

                // Keyed by "peerArrayName:logicalPgroupName". For example, peer "B" with pgroup
                // "pg1" gives "B:pg1". The lookup below uses the local array's pgroup.Name
                // directly as the key, so a cache hit needs that name to have the same form.
                Dictionary<string, ProtectionGroup> peerPgroups = new Dictionary<string, ProtectionGroup>();

                // Get cached list of pgroups from peer array
                var cachedPeerPgroups = Utils.GetActiveLocalProtectionGroups(command, peerArray);

                foreach (var peerPgroup in cachedPeerPgroups)
                {
                    var cachedName = peerArray.Name + ":" + peerArray.GetLogicalName(peerPgroup.Name);
                    // Dictionary.Add throws if two peer pgroups map to the same logical name.
                    peerPgroups.Add(cachedName, peerPgroup);
                }

                // Fetched once, outside the loop, and passed to every GetVolumesInProtectionGroup
                // call.
                var peerProtocolEndpointNames = peerArray.GetProtocolEndpoints();
                // Targets for every cached peer pgroup are fetched in one call, so the loop below
                // filters them and queries the array only for a pgroup missing from the cache.
                var peerTargets = peerArray.GetProtectionGroupTargetsFromRest2Client(cachedPeerPgroups.Select(p => p.Name).ToList());

                // Update cached pgroups of peer array.
                var pgroups = Utils.GetActiveRemoteProtectionGroups(command, localArray);
                // Each pgroup is one that the local array sees as remote. Only those whose source
                // is the peer contribute volumes.
                foreach (var pgroup in pgroups)
                {
                    log.Verbose("Inspecting pgroup {0}", pgroup.Name);
                    log.Verbose("PGroup {0}'s source array is {1}", pgroup.Name, pgroup.Source?.Name);
                    // The source is compared with cachedPeerArrayName, not with peerArray.Name. A
                    // pgroup with a null Source falls through to the else branch.
                    if (pgroup.Source != null && pgroup.Source.Name == cachedPeerArrayName)
                    {
                        log.Verbose("PGroup {0}'s source array is the peer array.", pgroup.Name);
                        var cachedPeerName = pgroup.Name;
                        ProtectionGroup peerPgroup;

                        if (peerPgroups.ContainsKey(cachedPeerName))
                        {
                            log.Verbose("Found pgroup {0} in cache", cachedPeerName);
                            peerPgroup = peerPgroups[cachedPeerName];
                        }
                        else
                        {
                            // Peer pgroup not found in cache. Possibly new pgroup was added, so query array again.
                            log.Error("Pgroup {0} not found in cache. Querying the peer array about pgroup.", cachedPeerName);
                            // A pgroup the peer array no longer has (e.g. destroyed there) is skipped.
                            peerPgroup = peerArray.GetProtectionGroupsByPgroupNamesFromRest2Client(command, new List<string>() { pgroup.Name }).FirstOrDefault();
                            // Skipping here means no targets are added for this pgroup and none of
                            // its volumes are reported.
                            if (peerPgroup == null)
                            {
                                continue;
                            }
                            // peerTargets is extended in place, so the Where filter below also
                            // finds this pgroup's targets. Later pgroups in the loop see the extra
                            // entries too.
                            peerTargets.AddRange(peerArray.GetProtectionGroupTargetsFromRest2Client(new List<string>() { peerPgroup.Name }));
                        }

                        log.Verbose("Peer array contains pgroup {0}", peerPgroup.Name);

                        // The targets of a pgroup found through the fallback query were added
                        // to the pre-fetched target list above.
                        var localTargets = peerTargets.Where(p => p.Group.Name == peerPgroup.Name).ToList();
                        // Volumes are taken only from pgroups whose targets include the local
                        // array. A pgroup that replicates elsewhere is passed over.
                        if (Utils.PGroupTargetsArray(command, localTargets, localArray))
                        {
                            var peerPgroupVolumes = Utils.GetVolumesInProtectionGroup(command, peerArray, peerPgroup.Name, peerProtocolEndpointNames);

                            // Ignore tags are read from the peer array here, because these volumes
                            // live on the peer.
                            var peerTagsOfVolumes = peerArray.GetTagsOfVolumes(new HashSet<string>(peerPgroupVolumes));
                            var ignoreVolumes = peerPgroupVolumes.Where((v) => VolumeHasIgnoreTag(v, peerTagsOfVolumes));
                            foreach (var ignoredVolume in ignoreVolumes)
                            {
                                log.Warning("Ignoring volume {0} because it has ignore tag.", ignoredVolume);
                            }

                            var filteredPeerPgroupVolumes = peerPgroupVolumes.Except(ignoreVolumes);

                            // The same FilterVolumes pass as for source volumes, so
                            // failover-suffixed names are dropped and demoted names are reduced to
                            // their base.
                            var filteredVolumes = FilterVolumes(command, filteredPeerPgroupVolumes);
                            log.Verbose("Peer pgroup {0} has {1} volumes(s).", peerPgroup.Name, filteredVolumes.Count);
                            returnVolumes.UnionWith(filteredVolumes);
                        }
                    }
                    else
                    {
                        log.Verbose("PGroup {0}'s source array is not the peer array.", pgroup.Name);
                    }
                }
                log.Verbose("Found {0} volume(s) that are replicated from peer array {1}", returnVolumes.Count, cachedPeerArrayName);
                return returnVolumes;
            }
        }

        /// <summary>
        /// Maps each requested logical name to the array volume that Utils resolves for it. Every
        /// local volume is listed once up front, so the resolution does not query the array for
        /// each name.
        /// </summary>
        public override Dictionary<string, Volume> GetOriginalOrDemotedVolumes(SRMCommand command, HashSet<string> volumes, LogicalArray localArray)
        {
            using (var log = command.MakeLogger())
            {
                Dictionary<string, Volume> originalOrDemotedVolumes = new Dictionary<string, Volume>();
                Dictionary<string, Volume> volumesOnArray = new Dictionary<string, Volume>();

                foreach (Volume volumeOnArray in localArray.GetVolumes())
                {
                    // Keys are logical names. Two array volumes with the same logical name would
                    // make Add throw.
                    volumesOnArray.Add(localArray.GetLogicalName(volumeOnArray.Name), volumeOnArray);
                }

                foreach (var volume in volumes)
                {
                    log.Verbose("Getting original or demoted volume {0}.", volume);
                    var originalOrDemotedVolume = Utils.GetOriginalOrDemotedVolume(log, localArray, volume, volumesOnArray);
                    // The result is keyed by the requested name, not by the resolved volume's
                    // name, so callers can look it up with their original names.
                    originalOrDemotedVolumes.Add(volume, originalOrDemotedVolume);
                }
                return originalOrDemotedVolumes;
            }
        }
        /// <summary>
        /// Returns the read-write hosts for each volume. Connections and hosts are fetched once for
        /// the whole array and reused for every volume.
        /// </summary>
        public override Dictionary<string, List<InitiatorGroup>> GetVolumeReadWriteHosts(SRMCommand command, 
        Dictionary<string, Volume> volumes, LogicalArray localArray)
        {
            using (var log = command.MakeLogger())
            {
                var volumeToConnections = GetAllVolumeConnectionsOfVolumesOnArray(command, localArray);
                var allHosts = localArray.GetAllHosts();
                var volumeToReadWriteHosts = new Dictionary<string, List<InitiatorGroup>>();
                foreach (var volume in volumes.Keys)
                {
                    var originalOrDemotedVolume = volumes[volume];
                    // The lookup uses the resolved volume's actual array name, while the result is
                    // stored under the caller's key.
                    var readWriteHosts = localArray.GetReadWriteHosts(log, originalOrDemotedVolume.Name, new InitiatorGroupHelper(),
                    new VolumeConnectivityHelper(), volumeToConnections, allHosts, false);
                    volumeToReadWriteHosts.Add(volume, readWriteHosts);
                }
                return volumeToReadWriteHosts;
            }
        }

        /// <summary>
        /// Builds one SourceDevice per volume. volumeToConnections must have an entry for every key
        /// of originalOrDemotedSourceVolumes, or the indexer below throws; GetVolumeReadWriteHosts
        /// produces maps with matching keys.
        /// </summary>
        public override List<SourceDevice> GenerateSourceDetails(SRMCommand command,
            Dictionary<string, Volume> originalOrDemotedSourceVolumes, Dictionary<string, List<InitiatorGroup>> volumeToConnections, LogicalArray localArray)
        {
            using (var log = command.MakeLogger())
            {
                var sourceDevices = new List<SourceDevice>();
                log.Verbose("There are {0} source device(s).", originalOrDemotedSourceVolumes.Keys.Count);
                foreach (var volumeName in originalOrDemotedSourceVolumes.Keys)
                {
                    log.Verbose("Getting the details of volume {0}", volumeName);
                    var volume = originalOrDemotedSourceVolumes[volumeName];
                    log.Verbose("Volume serial: {0}", volume.Serial);
                    var connections = volumeToConnections[volumeName];
                    log.Verbose("Volume {0} has {1} connection(s)", volumeName, connections.Count);

                    // If any connection uses NVMe, the volume is either reported by NGUID or left
                    // out entirely. It never falls back to a WWN identifier.
                    if (connections.Any((connection) => connection.IsViaNVMe()))
                    {
                        // NGUID reporting needs the NvmeSupport setting, which defaults to false,
                        // and a name without "::". A volume that fails either test is not reported
                        // at all.
                        if (Utils.GetSetting<bool>("NvmeSupport", false) && !volume.Name.Contains("::")) {
                            var nativeNguidIdentifier = Utils.GetVolumeNguidIdentifier(volume);
                            sourceDevices.Add(new SourceDevice(
                                localArray: localArray,
                                volumeName: volumeName,
                                identifier: nativeNguidIdentifier,
                                masked: (connections.Count > 0),
                                syncTarget: false,
                                identifierType: Utils.IdentifierType.Nguid));
                        }
                    }
                    else
                    {
                        // The WWN branch covers every volume with no NVMe connection, including
                        // one with zero connections.
                        var nativeIdentifier = Utils.GetVolumeNAAIdentifier(volume);
                        sourceDevices.Add(new SourceDevice(
                            localArray: localArray,
                            volumeName: volumeName,
                            identifier: nativeIdentifier,
                            masked: (connections.Count > 0),
                            syncTarget: false,
                            identifierType: Utils.IdentifierType.Wwn));
                    }
                }
                return sourceDevices;
            }
        }

        /**
         * Sync volume is a volume with selsavio-sync-end tag, and has connections on both arrays.
         * The volume should have its pair tagged with selsavio-sync-end too.
         */
        public override List<SourceDevice> GenerateSyncDetails(SRMCommand command,
            HashSet<string> syncVolumes, LogicalArray localArray, LogicalArray peerArray)
        {
            using (var log = command.MakeLogger())
            {
                var sourceDevices = new List<SourceDevice>();
                log.Verbose("There are {0} sync volume(s).", syncVolumes.Count);
                // Returning early avoids listing volumes and fetching connections and hosts on
                // both arrays when there is nothing to report.
                if (syncVolumes.Count == 0)
                {
                    return sourceDevices;
                }

                Dictionary<string, Volume> volumesOnArray = new Dictionary<string, Volume>();

                foreach (Volume volumeOnArray in localArray.GetVolumes())
                {
                    // Unlike GetOriginalOrDemotedVolumes, this map is keyed by the raw array name
                    // rather than the logical name.
                    volumesOnArray.Add(volumeOnArray.Name, volumeOnArray);
                }

                // Connections and hosts are fetched once per array and reused for every sync
                // volume.
                var volumeToConnectionsOnLocalArray = GetAllVolumeConnectionsOfVolumesOnArray(command, localArray);
                var volumeToConnectionsOnPeerArray = GetAllVolumeConnectionsOfVolumesOnArray(command, peerArray);
                var hostsOnLocalArray = localArray.GetAllHosts();
                var hostsOnPeerArray = peerArray.GetAllHosts();
                foreach (var volumeName in syncVolumes)
                {
                    log.Verbose("Getting the details of volume {0}", volumeName);
                    var volume = Utils.GetOriginalOrDemotedVolume(log, localArray, volumeName, volumesOnArray);
                    log.Verbose("Volume serial: {0}", volume.Serial);
                    var connectionsOnLocalArray = localArray.GetReadWriteHosts(log, volume.Name, new InitiatorGroupHelper(),
                            new VolumeConnectivityHelper(), volumeToConnectionsOnLocalArray, hostsOnLocalArray, false);
                    // The peer lookup uses the same volume.Name as the local one, so this only
                    // finds peer hosts when the stretched volume has the same name on both arrays.
                    var connectionsOnPeerArray = peerArray.GetReadWriteHosts(log, volume.Name, new InitiatorGroupHelper(),
                            new VolumeConnectivityHelper(), volumeToConnectionsOnPeerArray, hostsOnPeerArray, false);

                    // connections is the same list object as connectionsOnLocalArray, so AddRange
                    // extends that list in place.
                    var connections = connectionsOnLocalArray;
                    connections.AddRange(connectionsOnPeerArray);
                    log.Verbose("Volume {0} has {1} connection(s) in total.", volumeName, connections.Count);

                    if (connections.Count == 0)
                    {
                        log.Verbose("Stretched volume {0} does not have any connections on both sides, skipped", volumeName);
                    }
                    else
                    {
                        // Here the NvmeSupport setting is not checked: any NVMe connection on
                        // either array excludes the volume.
                        if (connections.Any((connection) => connection.IsViaNVMe()))
                        {
                            log.Verbose("Stretched volume {0} has NVMe connections on both sides, skipped", volumeName);
                        }
                        else
                        {
                            var nativeIdentifier = Utils.GetVolumeNAAIdentifier(volume);
                            sourceDevices.Add(new SourceDevice(
                                localArray: localArray,
                                volumeName: volumeName,
                                identifier: nativeIdentifier,
                                masked: (connections.Count > 0),
                                syncTarget: true,
                                identifierType: Utils.IdentifierType.Wwn));
                        }
                    }
                }
                return sourceDevices;
            }
        }

        /**
         * Find volumes that have peer array as their source.
         * Test failed over volumes are included.
         * This method should not filter out volumes that are suffixed with "-selsavio-failover-X".
         * Those volumes could be created by a failover or by a DR test failover -> restore flow.
         */
        public override Dictionary<string, Volume> GetLocalArrayVolumesThatHavePeerAsSource(SRMCommand command, LogicalArray localArray, string peerArrayName)
        {
            // Builds a map from logical name to volume, using two passes. The first pass checks
            // each volume's replication source directly. The second asks for an alternate source
            // recorded on the volumes whose direct source is some other array.
            using (var log = command.MakeLogger())
            {
                var volumesWithPeerAsSource = new Dictionary<string, Volume>();
                var volumesOnArray = new Dictionary<string, Volume>();

                foreach (var volumeOnArray in localArray.GetVolumes())
                {
                    // A volume without a Source is logged and left out of both maps, so it cannot
                    // match through an alternate source either.
                    var sourceName = (volumeOnArray.Source != null) ? volumeOnArray.Source.Name : null;
                    var subscriberName = localArray.GetLogicalName(volumeOnArray.Name);
                    if (sourceName == null)
                    {
                        log.Warning("Volume {0} does not have a source - ignored.", subscriberName);
                    }
                    else if (!sourceName.StartsWith(peerArrayName + ":"))
                    {
                        // Only volumes whose source is another array are collected as candidates
                        // for the alternate-source check.
                        volumesOnArray.Add(subscriberName, volumeOnArray);
                        log.Verbose("Volume {0}'s source {1} is not the peer array - ignored.", subscriberName, sourceName);
                    }
                    else
                    {
                        log.Verbose("Volume {0} has the peer array as source", subscriberName);
                        volumesWithPeerAsSource.Add(subscriberName, volumeOnArray);
                    }
                }

                // The mapping is requested only for the non-peer candidates.
                var volumeMapping = localArray.GetVolumeToAlternateSourceMapping(volumesOnArray.Keys.ToHashSet());

                foreach (var entry in volumeMapping)
                {
                    var subscriberName = entry.Key;
                    if (entry.Value.StartsWith(peerArrayName + ":"))
                    {
                        log.Verbose("Volume {0} has been tagged the peer array as its alternate source", subscriberName);
                        // The candidate set and the direct matches do not overlap, so this Add
                        // cannot collide with a first-pass entry. The indexer assumes each
                        // returned key was one of the names passed in.
                        volumesWithPeerAsSource.Add(subscriberName, volumesOnArray[subscriberName]);
                    }
                }

                return volumesWithPeerAsSource;
            }
        }

        /**
         * Test failed over volumes are tagged with selsavio-testFailover, or, without tagging,
         * suffixed with -selsavio-testFailover
         */
        public override Dictionary<string, Volume> GetTestFailedOverVolumes(SRMCommand command, Dictionary<string, Volume> volumesWithPeerAsSource, LogicalArray localArray)
        {
            using (var log = command.MakeLogger())
            {
                var testFailedOverVolumes = new Dictionary<string, Volume>();
                // Tags for all candidates are fetched once. A volume counts as test failed over by
                // its suffix or by its tag, whichever is present.
                var tagsOfVolumes = localArray.GetTagsOfVolumes(new HashSet<string>(volumesWithPeerAsSource.Keys));
                foreach (var volumeName in volumesWithPeerAsSource.Keys)
                {
                    // The suffix match is exact, so a numbered name like
                    // "x-selsavio-testFailover-1" does not count.
                    if (volumeName.EndsWith(FailoverBase.NewVolumeSuffixTestFailover) ||
                        (tagsOfVolumes.ContainsKey(volumeName) && tagsOfVolumes[volumeName].ContainsKey(FailoverBase.TestFailoverTag)))
                    {
                        log.Verbose("Volume {0} is a test failed over volume.", volumeName);
                        var testFailedOverVolume = Utils.RemoveSuffix(volumeName, FailoverBase.NewVolumeSuffixTestFailover);
                        // The key is the base name, for example "vol-selsavio-testFailover" becomes
                        // "vol". Add throws if two volumes reduce to the same base.
                        testFailedOverVolumes.Add(testFailedOverVolume, volumesWithPeerAsSource[volumeName]);
                    }
                }
                return testFailedOverVolumes;
            }
        }

        /** Failed over volume: Tagged by "selsavio-failover".
        */
        public override Dictionary<string, Volume> GetFailedOverVolumes(SRMCommand command, Dictionary<string, Volume> volumesWithPeerAsSource, LogicalArray localArray)
        {
            using (var log = command.MakeLogger())
            {
                var failedOverVolumes = new Dictionary<string, Volume>();
                // Tags are fetched once for all candidates and passed to
                // Utils.VolumeIsAFailedOverVolume, which makes the decision.
                var tagsOfVolumes = localArray.GetTagsOfVolumes(new HashSet<string>(volumesWithPeerAsSource.Keys));

                foreach (var volumeName in volumesWithPeerAsSource.Keys)
                {
                    var isFailedOver = Utils.VolumeIsAFailedOverVolume(volumeName, tagsOfVolumes);
                    if (isFailedOver)
                    {
                        log.Verbose("Volume {0} is a failed over volume.", volumeName);
                        // The suffix removed here is "-selsavio-failover" only, so a numbered name
                        // such as "vol-selsavio-failover-1" keeps its number unless RemoveSuffix
                        // handles that case.
                        string failedOverVolume = Utils.RemoveSuffix(volumeName, FailoverBase.NewVolumeSuffixFailover);
                        // Add throws if two failed-over volumes reduce to the same key.
                        failedOverVolumes.Add(failedOverVolume, volumesWithPeerAsSource[volumeName]);
                    }
                }
                return failedOverVolumes;
            }
        }

        /** Ex: Keys "my-volume-selsavio-testFailover", "my-volume-selsavio-failover-1"
        */
        public override List<FailedOverTargetDevice> GetFailedOrTestFailedOverDevices(SRMCommand command, Dictionary<string, Volume> failedOrTestFailedOverVolumes, Dictionary<string, List<InitiatorGroup>> volumeNameToConnections, LogicalArray peerArray, string cachedPeerArrayName)
        {
            // Builds one FailedOverTargetDevice per failed-over or test-failed-over volume. Each
            // key must also appear in volumeNameToConnections.
            using (var log = command.MakeLogger())
            {
                var details = new List<FailedOverTargetDevice>();
                foreach (var originalOrDemotedSourceVolumeName in failedOrTestFailedOverVolumes.Keys)
                {
                    var volume = failedOrTestFailedOverVolumes[originalOrDemotedSourceVolumeName];

                    var connections = volumeNameToConnections[originalOrDemotedSourceVolumeName];
                    // A volume with at least one read-write host counts as DR, and that flag is
                    // passed as masked.
                    var isDR = connections.Count > 0;

                    var sourceName = (volume.Source != null) ? volume.Source.Name : null;
                    // VAS-794 Note that user may rename volume post failover.
                    var volumeNameWithoutSuffix = Utils.RemoveSuffix(originalOrDemotedSourceVolumeName, FailoverBase.NewVolumeSuffixTestFailover);
                    // Both suffixes are stripped in turn, test failover first, so subscriberName
                    // is the base name whichever kind of failover made the volume.
                    volumeNameWithoutSuffix = Utils.RemoveSuffix(volumeNameWithoutSuffix, FailoverBase.NewVolumeSuffixFailover);
                    // When the volume has no Source, the source name is built from the cached peer
                    // name and the stripped name. For example, with peer "B" and a stripped name
                    // "vol", sourceName becomes "B:vol".
                    sourceName = (sourceName != null) ? sourceName : cachedPeerArrayName + ":" + volumeNameWithoutSuffix;

                    // The same NVMe rule as in GenerateSourceDetails: an NVMe-connected volume is
                    // reported by NGUID only when the setting allows it, and otherwise it is
                    // dropped.
                    if (connections.Any((connection) => connection.IsViaNVMe()))
                    {
                        if (Utils.GetSetting<bool>("NvmeSupport", false) && !volume.Name.Contains("::"))
                        {
                            var nativeNguidIdentifier = Utils.GetVolumeNguidIdentifier(volume);
                            details.Add(new FailedOverTargetDevice(
                                peerArray: peerArray,
                                targetVolume: volume,
                                sourceName: sourceName, // test failed over also shows failed over
                                subscriberName: volumeNameWithoutSuffix,
                                identifier: nativeNguidIdentifier,
                                masked: isDR,
                                identifierType: Utils.IdentifierType.Nguid));
                        }
                    }
                    else
                    {
                        var nativeIdentifier = Utils.GetVolumeNAAIdentifier(volume);
                        details.Add(new FailedOverTargetDevice(
                            peerArray: peerArray,
                            targetVolume: volume,
                            sourceName: sourceName, // test failed over also shows failed over
                            subscriberName: volumeNameWithoutSuffix,
                            identifier: nativeIdentifier,
                            masked: isDR,
                            identifierType: Utils.IdentifierType.Wwn));
                    }
                }
                return details;
            }
        }

        // Previously, SRA would loop through volumes and check for matching prefix and suffix to determine which volumes were target volumes.
        // With improvements in VAS-520/VAS-523, all volumes are to be tagged with selsavio-target=:
        // Get list of volumes that are on this array but on the selsavio-target list but if the original array name is not the peer
        public override List<TargetDevice> GetTargetDevices(SRMCommand command, HashSet<string> targetVolumes, LogicalArray peerArray, Dictionary<string, Volume> testFailedOverSourceVolumes, Dictionary<string, Volume> failedOverSourceVolumes)
        {
            // Resolves and connects the target names on the peer array. It then reports as plain
            // targets only those volumes not already listed as failed over or test failed over.
            using (var log = command.MakeLogger())
            {
                var targetDevices = new List<TargetDevice>();

                // Dont care about the passed in networkAddresses as they might not be under the target group.
                var originalOrDemotedTargetVolumes = GetOriginalOrDemotedVolumes(command, targetVolumes, peerArray);
                var volumeNameToConnections = GetVolumeReadWriteHosts(command, originalOrDemotedTargetVolumes, peerArray);
                foreach (var volumeName in originalOrDemotedTargetVolumes.Keys)
                {
                    log.Verbose("Getting the details of volume {0}", volumeName);

                    var volume = originalOrDemotedTargetVolumes[volumeName];
                    log.Verbose("Volume serial: {0}", volume.Serial);

                    var connections = volumeNameToConnections[volumeName];
                    log.Verbose("Volume {0} has {1} connection(s)", volumeName, connections.Count);

                    // skip NVMe-connected volumes unless NVMe support is enabled and the volume is not a replica.
                    if (connections.Any((connection) => connection.IsViaNVMe())
                        && !(Utils.GetSetting<bool>("NvmeSupport", false) && !volume.Name.Contains("::")))
                    {
                        continue;
                    }

                    // These dictionaries are keyed by base names after suffix removal, so a target
                    // matching one of them is already reported elsewhere as a failed-over device
                    // and is not added again here.
                    if (testFailedOverSourceVolumes.ContainsKey(volumeName))
                    {
                        log.Verbose("Peer array's volume {0} has been test failed over.", volumeName);
                    }
                    else if (failedOverSourceVolumes.ContainsKey(volumeName))
                    {
                        log.Verbose("Peer array's volume {0} has been failed over.", volumeName);
                    }
                    else
                    {
                        log.Verbose("Peer array's volume {0} has not been test failed over or failed over.", volumeName);
                        targetDevices.Add(new TargetDevice(peerArray, volumeName, null, false));
                    }
                }
                return targetDevices;
            }
        }

        /// <summary>
        /// Keys are logical names. Two pod volumes with the same logical name would make Add throw.
        /// </summary>
        public override Dictionary<string, Volume> GetAllVolumesOnPodAsDictionary(PodLogicalArray localArray)
        {
            var localVolumes = new Dictionary<string, Volume>();
            foreach (var volumeOnArray in localArray.GetVolumes())
            {
                localVolumes.Add(localArray.GetLogicalName(volumeOnArray.Name), volumeOnArray);
            }
            return localVolumes;
        }

        /// <summary>
        /// Every volume passed in becomes a target device. Unlike GetTargetDevices, this does no
        /// connection, NVMe or failover check.
        /// </summary>
        public override List<TargetDevice> GetActiveDRTargetDevices(SRMCommand command, Dictionary<string, Volume> volumes, PodLogicalArray peerArray)
        {
            using (var log = command.MakeLogger())
            {
                var targetDevices = new List<TargetDevice>();
                foreach (var volumeName in volumes.Keys)
                {
                    var volume = volumes[volumeName];
                    log.Verbose("Volume serial: {0}", volume.Serial);

                    log.Verbose("Adding volume {0} as a target device.", volumeName);
                    targetDevices.Add(new TargetDevice(peerArray, volumeName, null, false));
                }
                return targetDevices;
            }
        }


        /// <summary>
        /// Chooses which pod's tags to read. When the local pod is not promoted and the replica
        /// link is inbound, tags come from the peer pod, limited to names that also exist in the
        /// local pod. In every other case they come from the local pod.
        /// </summary>
        public override Dictionary<string, Dictionary<string, string>> GetTagsOfVolumesOfActiveDRpod(PodLogicalArray podLocal, PodLogicalArray podPeer, PodReplicaLink rl,
        Dictionary<string, Volume> volumesOfPod, Dictionary<string, Volume> volumesOfPeerPod)
        {
            var localVolumeNames = new HashSet<string>(volumesOfPod.Keys);
            var peerVolumeNames = new HashSet<string>(volumesOfPeerPod.Keys);

            // This initial empty map is replaced in both branches below.
            var tagsOfVolumes = new Dictionary<string, Dictionary<string, string>>();
            if (podLocal.GetPromotionStatus() != PodLogicalArray.Promoted && rl.Direction == PodLogicalArray.Inbound)
            {
                tagsOfVolumes = podPeer.GetTagsOfVolumes(peerVolumeNames);

                // Names to remove are collected first and removed in a second loop, because a
                // Dictionary cannot be changed while its Keys are being enumerated.
                var unwantedEntries = new HashSet<string>();
                // remove entry for volumes that are not in pod.
                foreach (var volumeName in tagsOfVolumes.Keys)
                {
                    if (!localVolumeNames.Contains(volumeName))
                    {
                        unwantedEntries.Add(volumeName);
                    }
                }
                foreach (var volumeName in unwantedEntries)
                {
                    tagsOfVolumes.Remove(volumeName);
                }
            }
            else
            {
                tagsOfVolumes = podLocal.GetTagsOfVolumes(localVolumeNames);
            }
            return tagsOfVolumes;
        }

        /// <summary>
        /// Selects volumes that have a tag whose key starts with tagKey and whose value equals
        /// tagValue exactly. The result is keyed by the same names as arrayVolumes.
        /// </summary>
        public override Dictionary<string, Volume> GetVolumesTaggedWith(string tagKey, string tagValue, Dictionary<string, Dictionary<string, string>> allVolumeTags, Dictionary<string, Volume> arrayVolumes)
        {
            Dictionary<string, Volume> taggedVolumes = new Dictionary<string, Volume>();
            foreach (string volumeName in arrayVolumes.Keys)
            {
                if (allVolumeTags.ContainsKey(volumeName))
                {
                    foreach (string tag in allVolumeTags[volumeName].Keys)
                    {
                        if (tag.StartsWith(tagKey) && allVolumeTags[volumeName][tag] == tagValue)
                        {
                            taggedVolumes.Add(volumeName, arrayVolumes[volumeName]);
                        }
                    }
                }
            }
            return taggedVolumes;
        }

        /// <summary>
        /// Finds the first tag in enumeration order that matches by key prefix and exact value, and
        /// parses the part of its key after the first underscore. For example, "prefix_12345" gives
        /// 12345, and "a_12_3" gives 12. Returns -1 when nothing matches. A key with no underscore,
        /// or with a non-numeric segment, makes the parse throw.
        /// </summary>
        public override long ExtractTestFailoverTimestamp(string tagKey, string tagValue, Dictionary<string, Dictionary<string, string>> allVolumeTags, Dictionary<string, Volume> arrayVolumes)
        {
            foreach (string volumeName in arrayVolumes.Keys)
            {
                if (allVolumeTags.ContainsKey(volumeName))
                {
                    foreach (string tag in allVolumeTags[volumeName].Keys)
                    {
                        if (tag.StartsWith(tagKey) && allVolumeTags[volumeName][tag] == tagValue)
                        {
                            return Int64.Parse(tag.Split('_')[1]);
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Turns a sequence of names into a set. Names ending in the failover suffix are dropped,
        /// and others have the demoted suffix stripped.
        /// </summary>
        private HashSet<string> FilterVolumes(SRMCommand command, IEnumerable<string> volumes)
        {
            using (var log = command.MakeLogger())
            {
                HashSet<string> filteredVolumes = new HashSet<string>();
                foreach (var volume in volumes)
                {
                    // If volume is a failed over target volume, skip.
                    if (volume.EndsWith(FailoverBase.NewVolumeSuffixFailover))
                    {
                        log.Verbose("Volume {0} is a failed over volume - ignored.", volume);
                        continue;
                    }
                    string filteredVolume = Utils.RemoveSuffix(volume, PrepareFailoverHandler.DemotedVolumeSuffix);
                    log.Verbose("Volume {0} filtered as {1}.", volume, filteredVolume);
                    // Because this is a HashSet, "v" and "v-selsavio-demoted" collapse into one
                    // entry.
                    filteredVolumes.Add(filteredVolume);
                }
                return filteredVolumes;
            }
        }
        private Dictionary<string, IList<Tuple<string, Connection>>> GetAllVolumeConnectionsOfVolumesOnArray(SRMCommand command, LogicalArray array)
        {
            // Only connections with a host are kept, so the read-write host lookups can match
            // connections to hosts.
            return array.GetAllVolumeConnectionsFromRest2Client(command);

        }

        /// <summary>
        /// Reconnects each sync volume that was disconnected on this array to the host or host
        /// group recorded in its tags, then removes those tags. Volumes without tags, without a
        /// reconnect tag, without an array tag, or recorded against another array are skipped.
        /// </summary>
        public override void ReconnectSyncVolumes(SRMCommand command, HashSet<string> syncVolumes, LogicalArray localArray)
        {
            using (var log = command.MakeLogger())
            {
                var volumeToTags = localArray.GetTagsOfVolumes(syncVolumes);

                foreach (var volume in syncVolumes)
                {
                    if (!volumeToTags.ContainsKey(volume))
                    {
                        log.Verbose("volume {0} doesn't have any tags.", volume);
                        continue;
                    }
                    var tagsOnVolume = volumeToTags[volume];

                    // which host/hostgroup should the volume be connected to?
                    string hostOrHostGroupName;
                    bool disconnectedFromHostGroup = false;
                    // If a volume has both tags, the host-group tag wins, and only that tag is
                    // removed below; the host tag stays.
                    if (tagsOnVolume.ContainsKey(PhysicalArray.disconnectedFromHostGroupTagKey))
                    {
                        hostOrHostGroupName = tagsOnVolume[PhysicalArray.disconnectedFromHostGroupTagKey];
                        disconnectedFromHostGroup = true;
                    }
                    else if (tagsOnVolume.ContainsKey(PhysicalArray.disconnectedFromHostTagKey))
                    {
                        hostOrHostGroupName = tagsOnVolume[PhysicalArray.disconnectedFromHostTagKey];
                        disconnectedFromHostGroup = false;
                    }
                    else
                    {
                        log.Verbose("volume {0} doesn't have the reconnect tag", volume);
                        continue;
                    }

                    // which array should we reconnect on?
                    if (!tagsOnVolume.ContainsKey(PhysicalArray.disconnectedAtArrayTagKey))
                    {
                        log.Error("volume {0} contains tag for reconnection to host/hostGroup but not on which array.", volume);
                        continue;
                    }
                    var arrayName = tagsOnVolume[PhysicalArray.disconnectedAtArrayTagKey];

                    // is it the correct array?
                    if (!localArray.Name.Equals(arrayName))
                    {
                        log.Verbose("Need to reconnect volume on other array. This is array {0}.", localArray.Name);
                        continue;
                    }

                    // re-connect!
                    if (disconnectedFromHostGroup)
                    {
                        log.Verbose("Reconnecting volume to host group {0}.", hostOrHostGroupName);
                        localArray.ConnectVolumeToHostGroup(command, volume, hostOrHostGroupName, new VolumeConnectivityHelper());
                        // The tag is removed only after the connect call returns. If the connect
                        // throws, the tags stay on the volume and a later call can try the
                        // reconnect again.
                        localArray.UntagVolumes(PhysicalArray.disconnectedFromHostGroupTagKey, new List<string>() { volume });
                    }
                    else
                    {
                        log.Verbose("Reconnecting volume to host {0}.", hostOrHostGroupName);
                        localArray.ConnectVolumeToHost(command, volume, hostOrHostGroupName, new VolumeConnectivityHelper());
                        localArray.UntagVolumes(PhysicalArray.disconnectedFromHostTagKey, new List<string>() { volume });
                    }
                    log.Verbose("Removing Tag");
                    // The array tag is removed last, after the host or host-group tag, so a volume
                    // is never left with a reconnect tag but no array tag.
                    localArray.UntagVolumes(PhysicalArray.disconnectedAtArrayTagKey, new List<string>() { volume });
                }
            }
        }
    }
}
