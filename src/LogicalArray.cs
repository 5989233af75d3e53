/*
 * Wraps REST2 calls to one logical FlashArray, and to every physical array behind it, for volumes,
 * snapshots, protection groups, hosts, connections and tags. Single-array operations go through
 * the current rest2Client. They first map the caller's logical name to the physical name with
 * TranslateToNameOfVolumeOrPgroupOnPhysicalArray. Multi-array queries loop over
 * GetAllRest2Clients, label each result with the array's id, and combine everything in one
 * dictionary or list. Connection and host results feed GetReadWriteHosts, which can reuse
 * caller-supplied caches to save requests. Tags are always read and written in the SraNamespace
 * namespace, in batches, and volume results are mapped back to logical names with GetLogicalName.
 */
using System;
using System.Collections.Generic;
using PureStorage.FlashArray.Rest.Client;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;
using System.Linq;

namespace SelsaVio
{
    /// <summary>
    /// A logical array represents an array either currently visible via Admin, or an array if all arrays were visible via Admin.
    /// </summary>
    public abstract class LogicalArray
    {
        // Constants

        private const string SraNamespace = "selsavio";
        /// <summary>
        /// Batch limits used by Utils.BatchVolumes for every tag request: at most 20000 characters
        /// of names and 1000 names per request.
        /// </summary>
        private const int BatchMaxCharacterLength = 20000;
        private const int MaxVolumesPerBatch = 1000;
        /// <summary>
        /// Tag key whose value holds an alternate source name; read back by the two AlternateSource
        /// mapping methods.
        /// </summary>
        private const string AlternateSourceNameTagKey = "alternate-source-name";
        /// <summary>
        /// Prefix completed with a peer or target array id, so each peer gets its own
        /// preferred-pgroup tag key on the same volume.
        /// </summary>
        private const string PreferredPgroupTagKeyPrefix = "preferred-pgroup-";

        // Fields

        protected Dictionary<String, String> ArrayNameToArrayIdMap; // Used to speed things up

        /// <summary>
        /// Maps array names, as keyed by GetAllRest2Clients, to array ids.
        /// GetAllVolumeConnectionsFromRest2Client indexes it directly and throws
        /// KeyNotFoundException for a missing name. GetAllConnections instead falls back to asking
        /// the array.
        /// </summary>
        protected String PhysicalArrayNameOfCurrentRest2Client; // This array name never changes even if we are in failover scenario,
                                                                // where the logical array is swapped.

        // Abstract methods

        public abstract String TranslateToNameOfVolumeOrPgroupOnPhysicalArray(String name);
        /// <summary>
        /// Used by the volume tag readers to map a physical resource name from a tag back to the
        /// caller's logical name, so result keys match the names that were passed in.
        /// </summary>
        public abstract String GetLogicalName(String name);
        public abstract bool IsPeerOf(SRMCommand command, PhysicalArray array);
        /// <summary>
        /// Keyed by array name. Every multi-array method here iterates this dictionary and uses the
        /// key to look up or fetch the array id.
        /// </summary>
        public abstract Dictionary<string, PureClient> GetAllRest2Clients();
        public abstract List<Volume> GetVolumes();
        public abstract List<ProtectionGroup> GetProtectionGroupsFromRest2Client();
        public abstract List<ProtectionGroup> GetProtectionGroupsByPgroupIdsFromRest2Client(ILoggerMaker command, List<string> ids);
        public abstract List<ProtectionGroup> GetProtectionGroupsByPgroupNamesFromRest2Client(ILoggerMaker command, List<string> names);
        public abstract bool IsStretchedPod();
        public abstract void AddVolumesToPgroup(String pgroupName, String[] volumeNames);
        public abstract void RemoveVolumesFromPgroup(String pgroupName, String[] volumeNames);

        /// <summary>
        /// Per the trailing comment, implementations may throw when the host does not exist, so
        /// callers must handle that case.
        /// </summary>
        public abstract HashSet<String> GetVolumesOfArrayConnectedToHost(ILoggerMaker command, String hostName, List<string> protocolEndpoints); // Throws "no host" exception
        public abstract HashSet<String> GetVolumesOfArrayConnectedToHostGroup(ILoggerMaker command, String hostName, List<string> protocolEndpoints); // Throws "no host" exception
        public abstract List<Pod> GetArrayPurePods();
        public abstract Pod GetPodByName(String podName);
        public abstract List<String> GetNamesOfAllRest2Clients();
        public abstract List<string> GetOfflinePhysicalArrays();
        public abstract Volume CreateVolume(ILoggerMaker command, String volumeName, String snapshotName, bool overwrite = false);

        /// <summary>
        /// Gets all array connections from REST2 clients.
        /// </summary>
        /// <returns>A dictionary with the keys being array names and the values being 
        /// list of connections.</returns>
        public abstract Dictionary<string, IList<ArrayConnection>> GetAllArrayConnections();

        /// <summary>
        /// Kept as the abstract counterpart to the tag helpers below; no shown method calls it.
        /// </summary>
        public abstract HashSet<String> GetVvolIdTags(SRMCommand command);

        // Properties

        public virtual String ArrayId { get; protected set; }
        public virtual String SrmId { get; protected set; }
        public virtual String Name { get; set; }
        public virtual String Model { get; protected set; }
        public virtual String Version { get; protected set; }
        public virtual List<PeerInfo> Peers { get; protected set; }
        /// <summary>
        /// The client used by all single-array operations. Only the tagging methods and
        /// SupportsTagging check it for null; every other method dereferences it directly and needs
        /// SetRest2Client to have been called first.
        /// </summary>
        public PureClient rest2Client { get; protected set; }


        /// <summary>
        /// Builds a map from volume name to (array id, connection) pairs across every REST2 client,
        /// so one volume connected on two arrays gets two entries. Returns null, not a partial map,
        /// if any array's request fails.
        /// </summary>
        public virtual Dictionary<String, IList<Tuple<String, Connection>>> GetAllVolumeConnectionsFromRest2Client(ILoggerMaker command, bool ignoreConnectionsWithoutHost = true)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                Dictionary<String, IList<Tuple<String, Connection>>> connections = new Dictionary<string, IList<Tuple<string, Connection>>>();

                Dictionary<string, PureClient> allRest2Clients = this.GetAllRest2Clients();
                // Each array is queried once. Results from all arrays are merged under the same
                // volume-name key, so names are not qualified per array.
                foreach (String arrayName in allRest2Clients.Keys)
                {
                    PureClient client = allRest2Clients[arrayName];
                    String arrayId = ArrayNameToArrayIdMap[arrayName];

                    IList<Connection> conns = null;

                    try
                    {
                        // The server-side filter drops connections whose host or host group name
                        // contains a colon. Only plain, locally named hosts and host groups are
                        // returned.
                        conns = client.API.Get_Connections(filter: "not(contains(host.name, ':')) and not(contains(host_group.name, ':'))").Data.Items;
                    }
                    catch (Exception e)
                    {
                        logger.Verbose("Exception message: {0}", e.Message);
                        logger.Error("Failed to make request for all volume connections");
                        // Returning here discards connections already gathered from earlier
                        // arrays. Callers must treat null as "unknown", not as "no connections".
                        return null;
                    }                   

                    foreach (Connection conn in conns)
                    {
                        String volumeName = conn.Volume.Name;

                        // A connection with no Host is skipped only when
                        // ignoreConnectionsWithoutHost is true. With the flag false, every
                        // connection is kept, including host-group-only ones whose Host is null.
                        if (!(conn.Host == null && ignoreConnectionsWithoutHost))
                        {
                            Tuple<String, Connection> connectionOnArray = new Tuple<String, Connection>(arrayId, conn);

                            // Lazily creates the per-volume list, so volumes without kept
                            // connections never appear as keys.
                            if (!connections.ContainsKey(volumeName))
                            {
                                connections[volumeName] = new List<Tuple<String, Connection>>();
                            }
                            connections[volumeName].Add(connectionOnArray);
                        }
                    }
                }
                logger.Verbose("Found connections of {0} volumes.", connections.Keys.Count());
                return connections;
            }
        }

        public virtual Volume GetVolumeByName(String volumeName)
        {
            volumeName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName);
            // First() throws InvalidOperationException when no volume matches, so a missing volume
            // surfaces as an exception, not as null.
            return rest2Client.API.Get_Volumes(names: new List<String>() { volumeName }).Data.Items.First();
        }

        public PureClient GetRest2Client()
        {
            return rest2Client;
        }

        public virtual ProtectionGroup GetProtectionGroupByName(String pgroupName)
        {
            pgroupName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(pgroupName);
            // As with volumes, First() throws when the protection group does not exist on the
            // current array.
            return rest2Client.API.Get_ProtectionGroups(names: new List<String>() { pgroupName }).Data.Items.First();
        }

        public virtual void AddPeer(PeerInfo peer)
        {
            // Peers must already be initialised by the subclass; this method does not create the
            // list.
            Peers.Add(peer);
        }

        public virtual Volume RenameVolumeFromRest2(String oldName, String newName)
        {
            // Both names go through translation, so a rename within a logical namespace keeps the
            // volume in that namespace on the physical array.
            oldName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(oldName);
            newName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(newName);
            rest2Client.API.Patch_Volumes(
                new VolumePatch(name: newName), ids: null, names: new List<String>() { oldName });
            // Re-reads the volume by its new name to return the post-rename state. First() throws
            // if the patch did not take effect.
            return rest2Client.API.Get_Volumes(names: new List<String>() { newName }).Data.Items.First();
        }


        /// <summary>
        /// Fetches the array's own name before swapping the client. If that request throws, both
        /// the stored physical name and rest2Client keep their previous values.
        /// </summary>
        public void SetRest2Client(PureClient client)
        {
            // Recorded once per client switch and returned by
            // GetPhysicalArrayNameOfCurrentRestClient. This is the physical name of the array the
            // client actually talks to, whatever logical array this object stands for.
            PhysicalArrayNameOfCurrentRest2Client = GetArrayAttributesFromRest2Client(client).Name;
            rest2Client = client;
        }

        /// <summary>
        /// Takes the first item of the arrays endpoint; used both for the name in SetRest2Client
        /// and for ids in GetAllConnections and GetAllHosts.
        /// </summary>
        private PureStorage.FlashArray.Rest.Model.Arrays GetArrayAttributesFromRest2Client(PureClient client)
        {
            return
                client.API.Get_Arrays().Data.Items.First();
        }

        public PureStorage.FlashArray.Rest.Model.Arrays GetArrayAttributesFromRest2Client()
        {
            return GetArrayAttributesFromRest2Client(rest2Client);
        }

        /// <summary>
        /// Get protection group snapshot transfer data
        /// </summary>
        /// <param name="name">Name of the protection group snapshot.</param>
        public virtual IList<ProtectionGroupSnapshotTransfer> GetProtectionGroupSnapshotTransfer(string name)
        {
            // The snapshot name is used as given, without translation. resolved is false, and no
            // filter or limit is applied.
            return rest2Client.API.Get_ProtectionGroupSnapshotsTransfer(resolved: false, filter: null, limit: null, names: new List<String>() { name }, namespaces: new List<String>() { "completed-" }).Data.Items;
        }

        public void DestroyVolume(string volumeName)
        {
            volumeName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName);
            // Patching destroyed to true leaves the volume recoverable through RecoverVolume until
            // EradicateVolume deletes it.
            rest2Client.API.Patch_Volumes(
                new VolumePatch(destroyed: true), ids: null, names: new List<String>() { volumeName });
        }

        public void EradicateVolume(string volumeName)
        {
            volumeName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName);
            // Delete removes the volume outright; it is the second step after DestroyVolume.
            rest2Client.API.Delete_Volumes(names: new List<String>() { volumeName });
        }


        public void DestroyVolumeSnapshot(string snapshotName)
        {
            // Snapshot names are sent untranslated, so callers must pass the physical snapshot
            // name.
            rest2Client.API.Patch_VolumeSnapshots(volumeSnapshot: new VolumeSnapshotPatch(destroyed: true), names: new List<string>() { snapshotName });
        }

        public void EradicateVolumeSnapshot(string snapshotName)
        {
            rest2Client.API.Delete_VolumeSnapshots(names: new List<String>() { snapshotName });
        }

        public virtual IList<VolumeSnapshot> GetVolumeSnapshots(string volumeName)
        {
            volumeName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName);
            // Filters by source volume, so this returns every snapshot whose source is the
            // translated volume name.
            return rest2Client.API.Get_VolumeSnapshots(sourceNames: new List<String>() { volumeName }).Data.Items;
        }


        public void DestroyProtectionGroup(string pgroupName)
        {
            pgroupName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(pgroupName);
            // Marks the group destroyed; RecoverProtectionGroup reverses this by patching
            // destroyed back to false.
            rest2Client.API.Patch_ProtectionGroups(new ProtectionGroup(destroyed: true), names: new List<string>() { pgroupName });
        }

        public void EradicateProtectionGroup(string pgroupName)
        {
            pgroupName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(pgroupName);
            // Deletes the group; it is the final step after DestroyProtectionGroup.
            rest2Client.API.Delete_ProtectionGroups(names: new List<string>() { pgroupName });
        }

        /// <summary>
        /// Gets the names of the protocol endpoints available on the FlashArray. Some FlashArrays return errors when 
        /// making requests to Get_Volume with subtype=protocol_endpoint. If this happens the the list will be empty.
        /// </summary>
        /// <returns>List of protocol endpoints available on the FlashArray.</returns>
        public virtual List<String> GetProtocolEndpoints()
        {
            List<String> protocolEndpoints = null;
            // Any exception from the protocol-endpoint query is swallowed, so callers get an empty
            // list, never null and never an error.
            try
            {
                protocolEndpoints = rest2Client.API.Get_Volumes(filter: "subtype='protocol_endpoint'").Data.Items.Select(v => v.Name).ToList();
            }
            catch (Exception)
            {
                protocolEndpoints = new List<String>();
            }
            return protocolEndpoints;
        }

        /// <summary>
        /// Creates a protection group snapshot on the FlashArray.
        /// </summary>
        /// <param name="pgroupName">Name of the protection group.</param>
        /// <param name="applyRetention">Determines if the snapshot will be kept according to the 
        /// retention policy of the protection group. Dafault is false.</param>
        /// <param name="replicateNow">Determines if the snapshot will be replicated immediatelly.</param>
        /// <param name="replicate">Determines if the snapshot will be replicated.</param>
        /// <param name="suffix">The suffix that the snaphot name will contain.</param>
        /// <returns>The created protection group snapshot.</returns>
        public virtual ProtectionGroupSnapshot CreateProtectionGroupSnapshot(string pgroupName, bool applyRetention = false, bool replicateNow = false,
            bool replicate = false, string suffix = null)
        {
            // The group name is not translated here, unlike CreateProtectionGroup. First() returns
            // the single snapshot created for the single name sent.
            return rest2Client.API.Post_ProtectionGroupSnapshots(applyRetention: applyRetention, replicateNow: replicateNow, replicate: replicate, names: new List<String>() { pgroupName }, protectionGroupSnapshotPost: new ProtectionGroupSnapshotPost(suffix: suffix)).Data.Items.First();
        }

        public virtual ProtectionGroup CreateProtectionGroup(String pgroupName)
        {
            pgroupName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(pgroupName);
            // Creates the group under its translated physical name and returns the created object.
            return rest2Client.API.Post_ProtectionGroups(names: new List<String>() { pgroupName }).Data.Items.First();
        }

        public virtual void RecoverProtectionGroup(String pgroupName)
        {
            pgroupName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(pgroupName);
            rest2Client.API.Patch_ProtectionGroups(new ProtectionGroup(destroyed: false), names: new List<String>() { pgroupName });
        }

        /// <summary>
        /// Modifies the protection group.
        /// </summary>
        /// <param name="pgroupName">Name of the pgroup being modified.</param>
        /// <param name="patch">Contains the parameters to be modified.</param>
        public virtual void ModifyProtectionGroup(String pgroupName, ProtectionGroup patch)
        {
            pgroupName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(pgroupName);
            // Only fields set on patch are sent, so callers can change one setting without
            // restating the rest.
            rest2Client.API.Patch_ProtectionGroups(patch, names: new List<String>() { pgroupName });
        }

        public virtual void EnablePgroupReplication(String pgroupName)
        {
            pgroupName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(pgroupName);
            // Enables only the replication schedule; other schedule fields are left as they are on
            // the array.
            rest2Client.API.Patch_ProtectionGroups(new ProtectionGroup(replicationSchedule: new ReplicationSchedule(enabled: true)), names: new List<String>() { pgroupName });
        }

        /// <summary>
        /// Adds target to the protection group.
        /// </summary>
        /// <param name="pgroupName">The name of the protection group.</param>
        /// <param name="targetArrayName">The name of the target array.</param>
        public virtual void AddTargetToProtectionGroup(String pgroupName, String targetArrayName)
        {
            pgroupName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(pgroupName);
            // The pgroup name is translated but the target array name is passed as given.
            rest2Client.API.Post_ProtectionGroupsTargets(names: new List<String>() { targetArrayName }, groupNames: new List<String>() { pgroupName });
        }

        /// <summary>
        /// Sets allow_remote to true for a source protection group. This allows to make
        /// protection groups that their members are destroyed. Used when protection groups are
        /// created on target.
        /// </summary>
        /// <param name="remoteObjectName">Protection group that allow_remote is set to.</param>
        public virtual void AllowReplication(String remoteObjectName)
        {
            // The name is sent untranslated to the targets endpoint, so callers pass the remote
            // object name as the target array knows it.
            rest2Client.API.Patch_ProtectionGroupsTargets(
                    new TargetProtectionGroupPostPatch(allowRemote: true), names: new List<String>() { remoteObjectName });
        }

        /// <summary>
        /// Removes all connections to volume. Removes all of those that the volume has to hosts
        /// and hostgroups.
        /// </summary>
        /// <param name="volumeName">The name of the volume to remove connections to.</param>
        /// <param name="connectivityHelper">Helper class with connectivity methods.</param>
        public virtual bool RemoveAllVolumeConnections(ILoggerMaker command, string volumeName, VolumeConnectivityHelperBase connectivityHelper)
        {
            using (ISRALogger logger = command.MakeLogger())
            {

                Dictionary</*arrayName*/string, PureClient> allRest2Clients = GetAllRest2Clients();
                bool hasDisconnections = false;

                foreach (String arrayName in allRest2Clients.Keys)
                {
                    PureClient client = allRest2Clients[arrayName];

                    volumeName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName);

                    logger.Verbose("Disconnecting volume {0} from all hosts and hostgroups on array {1}", volumeName, ArrayId);

                    IList<Connection> allConnections = connectivityHelper.GetAllConnections(volumeName, client);

                    // An empty connection list skips this array. Neither disconnect helper is
                    // called and nothing is added to the result.
                    if (allConnections.Count == 0)
                    {
                        logger.Verbose("There are no host/hgroup connections to disconnect on array {0} for volume {1}.", arrayName, volumeName);
                        continue;
                    }

                    IList<Connection> conns;

                    // Splitting the connections lets host group links be removed before direct
                    // host links.
                    conns = connectivityHelper.GetHostConnections(allConnections);

                    IList<Connection> hostGroupConns = connectivityHelper.GetHostGroupConnections(allConnections);

                    // Counts distinct host group names, so one host group seen through several
                    // connections is counted once.
                    logger.Verbose("There are {0} hostgroups connected to {1}", hostGroupConns.Select(conn => conn.HostGroup.Name).Distinct().ToHashSet().Count, volumeName);

                    /// This is done so we can gracefully handle multiple connectivity errors in the next two lines
                    HashSet<string> anyHostGroupFailures = new HashSet<string>();
                    // The helper receives the set and returns it. Its result replaces the local
                    // reference, and anything it adds shows up in the check below.
                    anyHostGroupFailures = connectivityHelper.DisconnectVolumeFromHGroups(command, volumeName, hostGroupConns, client, anyHostGroupFailures);

                    logger.Verbose("There are {0} hosts connected to {1}", conns.Count, volumeName);

                    HashSet<string> anyHostFailures = connectivityHelper.DisconnectVolumeFromHosts(command, volumeName, conns, client);

                    // Either set being non-empty on any array makes the method return true. Both
                    // disconnect calls still run first, so one kind of failure does not stop the
                    // other.
                    if (anyHostFailures.Count > 0 || anyHostGroupFailures.Count > 0)
                    {
                        hasDisconnections = true;
                    }
                }

                return hasDisconnections;
            }
        }

        /// <summary>
        /// Connects the volume to the specified host group.
        /// </summary>
        /// <param name="volumeName">The name of the volume.</param>
        /// <param name="hostGroupName">The name of the hostgroup.</param>
        public virtual Connection ConnectVolumeToHostGroup(ILoggerMaker command, string volumeName, string hostGroupName, VolumeConnectivityHelper connectivityHelper)
        {
            // Works only on the current rest2Client, not on every array behind the logical array.
            volumeName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName);

            return connectivityHelper.ConnectVolumeToHGroup(command, volumeName, hostGroupName, rest2Client);
        }
            
        /// <summary>
        /// Connects the volume to the specified host.
        /// </summary>
        /// <param name="volumeName">The name of the volume.</param>
        /// <param name="hostName">The name of the host.</param>
        public virtual Connection ConnectVolumeToHost(ILoggerMaker command, string volumeName, String hostName, VolumeConnectivityHelper connectivityHelper)
        {
            // As with host groups, the connection is made through the current client only.
            volumeName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName);

            return connectivityHelper.ConnectVolumeToHost(command, volumeName, hostName, rest2Client);
        }

        /// <summary>
        /// Gets all connections of the volume.
        /// </summary>
        /// <param name="volumeName">The name of the volume.</param>
        public virtual IList<Tuple<String, Connection>> GetAllConnections(string volumeName, VolumeConnectivityHelperBase connectivityHelper)
        {
            Dictionary<String, PureClient> allRest2Clients = GetAllRest2Clients();
            List<Tuple<string, Connection>> conns = new List<Tuple<string, Connection>>();

            // Translated once before the loop, so every array is queried with the same physical
            // name.
            volumeName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName);
            foreach (String arrayName in allRest2Clients.Keys)
            {
                PureClient client = allRest2Clients[arrayName];

                // Uses the cached id when the array name is known. Otherwise it makes an extra
                // request to read the array's own id.
                String arrayId = ArrayNameToArrayIdMap.ContainsKey(arrayName) ?
                                    ArrayNameToArrayIdMap[arrayName] :
                                    GetArrayAttributesFromRest2Client(client).Id;

                foreach (Connection conn in connectivityHelper.GetAllConnections(volumeName, client))
                {
                    conns.Add(new Tuple<string, Connection>(arrayId, conn));
                }
            }
            return conns;
        }

        /// <summary>
        /// Gets array connections that are not hostgroup connections.
        /// </summary>
        /// <param name="allConnections">List of tuples arrayId-Connection.</param>
        public virtual IList<Tuple<String, Connection>> GetHostConnections(IList<Tuple<String, Connection>> allConnections)
        {
            List<Tuple<String, Connection>> eligibleConnections = new List<Tuple<string, Connection>>();
            foreach (Tuple<String, Connection> connection in allConnections)
            {
                Connection conn = connection.Item2;
                // Null-conditional access means a missing Host or HostGroup object counts the same
                // as a missing name.
                if (conn.Host?.Name != null && conn.HostGroup?.Name == null)
                {
                    eligibleConnections.Add(new Tuple<string, Connection>(connection.Item1, connection.Item2));
                }
            }

            return eligibleConnections;
        }

        /// <summary>
        /// Gets array connections that have both a host and a hostgroup.
        /// </summary>
        /// <param name="allConnections">List of tuples arrayId-Connection.</param>
        public virtual IList<Tuple<String, Connection>> GetSharedConnections(IList<Tuple<String, Connection>> allConnections)
        {
            List<Tuple<String, Connection>> eligibleConnections = new List<Tuple<string, Connection>>();
            foreach (Tuple<String, Connection> connection in allConnections)
            {
                Connection conn = connection.Item2;
                if (conn.Host?.Name != null && conn.HostGroup?.Name != null)
                {
                    eligibleConnections.Add(new Tuple<string, Connection>(connection.Item1, connection.Item2));
                }
            }

            return eligibleConnections;
        }

        /// <summary>
        /// Gets array connections that are hostgroup connections.
        /// </summary>
        /// <param name="allConnections">List of tuples arrayId-Connection.</param>
        public virtual IList<Tuple<String, Connection>> GetHostGroupConnections(IList<Tuple<String, Connection>> allConnections)
        {
            List<Tuple<String, Connection>> eligibleConnections = new List<Tuple<string, Connection>>();
            foreach (Tuple<String, Connection> connection in allConnections)
            {
                // A direct host connection may carry no HostGroup at all; it is not kept.
                if (connection.Item2.HostGroup?.Name != null)
                {
                    eligibleConnections.Add(new Tuple<string, Connection>(connection.Item1, connection.Item2));
                }
            }

            return eligibleConnections;
        }
        /// <summary>
        /// Gets all hosts from the FlashArray.
        /// </summary>
        public virtual Dictionary<String, HashSet<Host>> GetAllHosts()
        {
            Dictionary<string, PureClient> allRest2Clients = GetAllRest2Clients();
            Dictionary<string, HashSet<Host>> allHosts = new Dictionary<string, HashSet<Host>>();
            foreach (String arrayName in allRest2Clients.Keys)
            {
                PureClient client = allRest2Clients[arrayName];
                String arrayId = GetArrayAttributesFromRest2Client(client).Id;
                
                List<Host> hosts = client.API.Get_Hosts().Data.Items;

                // Clients that report the same array id share one set, and UnionWith merges their
                // hosts into it.
                if (!allHosts.ContainsKey(arrayId))
                {
                    allHosts[arrayId] = new HashSet<Host>();
                }
                allHosts[arrayId].UnionWith(hosts);
            }
            return allHosts;
        }

        /// <summary>
        /// Gets all hosts from the current REST2 client.
        /// </summary>
        public virtual IList<Host> GetHostsOfCurrentRest2Client()
        {
            return rest2Client.API.Get_Hosts().Data.Items;
        }

        /// <summary>
        /// Gets all hostgroups from the current REST2 array.
        /// </summary>
        /// <param name="names">Used to filter for only certain hostgroups.</param>
        public virtual IList<MemberNoIdAll> GetHostGroupsOfCurrentRest2Client(List<String> names = null)
        {
            // A null or empty names list is sent as null, which applies no name filter and returns
            // every host group membership.
            return rest2Client.API.Get_HostGroupsHosts(membernames: (names?.Count > 0) ? names : null).Data.Items;
        }


        /// <summary>
        /// Chooses between a fresh lookup and the cache. With a null cache, or a cache missing the
        /// volume while makeRequestIfVolumeNotFoundInCache is true, it queries every array. With
        /// the volume cached, it returns the cached list. With the volume missing and the flag
        /// false, it returns an empty list.
        /// </summary>
        private IList<Tuple<String, Connection>> GetVolumeConnections(ISRALogger logger, String volumeName,
            VolumeConnectivityHelperBase volumeConnectivityHelper,
            Dictionary<String, IList<Tuple<String, Connection>>> cachedVolumeConnections, bool makeRequestIfVolumeNotFoundInCache = true)
        {
            if (cachedVolumeConnections == null ||
                ((makeRequestIfVolumeNotFoundInCache) && !cachedVolumeConnections.ContainsKey(volumeName)))
            {
                logger.Verbose("Volume {0} not found in cached volume connections.", volumeName);

                List<Tuple<String, Connection>> eligibleConnections = new List<Tuple<string, Connection>>();

                IList<Tuple<String, Connection>> allConnections = GetAllConnections(volumeName, volumeConnectivityHelper);

                // The fresh result is host-only connections plus shared host-and-group
                // connections. Host-group-only connections are left out.
                IList<Tuple<string, Connection>> hostConns = GetHostConnections(allConnections);
                IList<Tuple<string, Connection>> sharedConns = GetSharedConnections(allConnections);

                eligibleConnections.AddRange(hostConns);
                eligibleConnections.AddRange(sharedConns);

                logger.Verbose("Found {0} connections for volume {1}.", eligibleConnections.Count, volumeName);

                return eligibleConnections;
            }
            else if (cachedVolumeConnections.ContainsKey(volumeName))
            {
                logger.Verbose("Found {0} connections for volume {1}.", cachedVolumeConnections[volumeName].Count, volumeName);
                // The cached list is returned as is, without the host and shared filtering applied
                // on the fresh path, and is not copied.
                return cachedVolumeConnections[volumeName];
            }

            // Reached only when a cache was given, the volume is not in it and requests are
            // disabled. The empty list means no connections.
            logger.Verbose("Volume {0} has no connections.", volumeName);
            return new List<Tuple<String, Connection>>();
        }

        /// <summary>
        /// Gets the Read/Write hosts of the specified volume name. Does not contain eradicated hosts.
        /// </summary>
        /// <param name="logger">Used for logging.</param>
        /// <param name="volumeName">The name of the volume.</param>
        /// <param name="initiatorGroupHelper">Helper class for determining the initiator groups.</param>
        /// <param name="volumeConnectivityHelper">Helper class for determining the volume connections.</param>
        /// <param name="cachedVolumeConnections">If not null then this dictionary is used to lookup connections
        /// of volumes. If the volume does not have any connections, makeRequestIfVolumeNotFoundInCache has to be set to false
        /// and the method will return an empty list.</param>
        /// <param name="cachedHosts">Used to reduce the amount of API calls to the array.</param>
        /// <param name="makeRequestIfVolumeNotFoundInCache">If volumeName is not in volumeToHostsMap, this parameter
        /// determines if an API call should occur. If a connection is found then it is added to the internal cache.</param>
        public virtual List<InitiatorGroup> GetReadWriteHosts(ISRALogger logger, String volumeName, InitiatorGroupHelperBase initiatorGroupHelper,
            VolumeConnectivityHelperBase volumeConnectivityHelper, 
            Dictionary<String, IList<Tuple<String, Connection>>> cachedVolumeConnections = null,
            Dictionary<String, HashSet<Host>> cachedHosts = null, 
            bool makeRequestIfVolumeNotFoundInCache = true)
        {

            logger.Verbose("Getting Read/Write Hosts of volume {0}", volumeName);

            // Connections carry array ids, and the hosts below are keyed by array id, so the
            // helper can match each connection to hosts on the same array.
            IList<Tuple<String, Connection>> conns = GetVolumeConnections(logger, volumeName, volumeConnectivityHelper, cachedVolumeConnections, makeRequestIfVolumeNotFoundInCache);

            // Passing cachedHosts avoids GetAllHosts, which costs two requests per array for every
            // volume looked up.
            Dictionary<String, HashSet<Host>> hostsOfRestClients = ((cachedHosts != null) ? cachedHosts : GetAllHosts());

            return initiatorGroupHelper.GetInitiatorGroupsFromHostConnections(logger, conns, hostsOfRestClients);

        }

        public virtual String GetPhysicalArrayNameOfCurrentRestClient()
        {
            return PhysicalArrayNameOfCurrentRest2Client;
        }

        public virtual IList<VolumeSnapshot> GetAllVolumeSnapshots()
        {
            // Only non-destroyed snapshots are returned, from the current client alone.
            return rest2Client.API.Get_VolumeSnapshots(destroyed: false).Data.Items;
        }

        /// <summary>
        /// Tags volumes.
        /// </summary>
        /// <param name="tagKey">The key of the tag which will be used to tag the volumes.</param>
        /// <param name="volumeNames">The names of the volumes that will be tagged.</param>
        /// <param name="tagValue">The value of the tag which will be used to tag the volumes.
        /// If null, <see cref="ArrayId"/> is used.</param>
        /// <param name="copyable">The value of the Copyable variable of the tag.</param>
        public virtual void TagVolumes(string tagKey, List<String> volumeNames, String tagValue = null, 
            bool copyable = false)
        {
            // A null client makes this a silent no-op, matching SupportsTagging returning false.
            if (rest2Client != null)
            {
                List<String> translatedVolumeNames = new List<string>();
                foreach (String volumeName in volumeNames)
                {
                    translatedVolumeNames.Add(TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName));
                }
                // Names are split into batches so no single request exceeds the character or count
                // limits. For example, 2500 short names go out in three requests of at most 1000
                // names each.
                foreach (List<String> batchVolumes in Utils.BatchVolumes(translatedVolumeNames,
                                                                        BatchMaxCharacterLength, MaxVolumesPerBatch))
                {
                    // Defaulting inside the loop has the same effect for every batch: once
                    // tagValue is set to ArrayId, later batches use that same value.
                    if (tagValue == null)
                    {
                        tagValue = ArrayId;
                    }
                    Tag t = new Tag(copyable: copyable, key: tagKey, _namespace: SraNamespace, value: tagValue);
                    // Each batch gets the same single tag, with the given key and value in
                    // SraNamespace.
                    rest2Client.API.Put_VolumesTagsBatch(new List<Tag> { t }, resourceNames: batchVolumes);
                }
            }
        }

        /// <summary>
        /// Stores the target pgroup id on each volume under a per-peer key. For example, peer id
        /// "A1" gives key "preferred-pgroup-A1". copyable is true, unlike the TagVolumes default.
        /// </summary>
        public virtual void TagPreferredPgroup(String peerArrayId, String targetPgroupId, List<String> volumeNames)
        {
            TagVolumes(PreferredPgroupTagKeyPrefix + peerArrayId, volumeNames, tagValue: targetPgroupId, copyable: true);
        }

        /// <summary>
        /// Untags volumes.
        /// </summary>
        /// <param name="tagKey">The key of the tag being removed.</param>
        /// <param name="volumeNames">The names of the volumes from which the tag is being removed.</param>
        public virtual void UntagVolumes(String tagKey, List<String> volumeNames)
        {
            // Like TagVolumes, this does nothing when no REST2 client is set.
            if (rest2Client != null)
            {
                List<String> translatedVolumeNames = new List<string>();
                foreach(String volumeName in volumeNames)
                {
                    translatedVolumeNames.Add(TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName));
                }
                foreach (List<String> batchVolumes in Utils.BatchVolumes(translatedVolumeNames,
                                                                        BatchMaxCharacterLength, MaxVolumesPerBatch))
                {
                    // Deletes only the given key in SraNamespace, so other tags on the same
                    // volumes stay.
                    rest2Client.API.Delete_VolumesTags(keys: new List<String> { tagKey }, namespaces: new List<String> { SraNamespace }, resourceNames: batchVolumes);
                }
            }          
        }

        /// <summary>
        /// Expects physical names. Callers translate before calling, and the results still carry
        /// physical resource names.
        /// </summary>
        protected List<Tag> MakeBatchRequestsToGetAllVolumeTags(List<String> volumeNames, string filter = null)
        {
            List<Tag> result = new List<Tag>();
            foreach (List<String> batchVolumes in Utils.BatchVolumes(volumeNames,
                                                                    BatchMaxCharacterLength, MaxVolumesPerBatch))
            {
                // Results of all batches are appended in batch order into one flat list.
                result.AddRange(rest2Client.API.Get_VolumesTags(resourceNames: batchVolumes, namespaces: new List<String>() { SraNamespace }, filter: filter).Data.Items);
            }
            return result;
        }

        /// <summary>
        /// Same batching as for volumes, but for snapshot names, which are used as given.
        /// </summary>
        protected List<Tag> MakeBatchRequestsToGetAllVolumeSnapshotTags(List<String> volumeSnapshots, string filter)
        {
            List<Tag> result = new List<Tag>();
            foreach (List<String> batchvolumeSnapshots in Utils.BatchVolumes(volumeSnapshots,
                                                                    BatchMaxCharacterLength, MaxVolumesPerBatch))
            {
                result.AddRange(rest2Client.API.Get_VolumeSnapshotsTags(resourceNames: batchvolumeSnapshots, namespaces: new List<String>() { SraNamespace }, filter: filter).Data.Items);
            }
            return result;
        }

        public virtual Dictionary<string, Dictionary<string, string>> GetTagsOfVolumes(HashSet<string> volumes)
        {
            return GetTagsOfVolumesWithFilter(volumes);
        }

        /// <summary>
        /// Builds logical volume name → (tag key → value). For example, tags a=1 and b=2 on
        /// physical volume v1 give {GetLogicalName("v1"): {a:1, b:2}}. Returns an empty map when
        /// the client is null or no names are given.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> GetTagsOfVolumesWithFilter(HashSet<string> volumes,
            string filter = null)
        {
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>();
            if (rest2Client != null)
            {
                List<String> translatedVolumeNames = new List<string>();
                foreach (String volumeName in volumes)
                {
                    translatedVolumeNames.Add(TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName));
                }
                // Skips the request entirely for an empty set, which would otherwise be sent with
                // no resource names.
                if (translatedVolumeNames.Count > 0)
                {
                    List<Tag> tags = MakeBatchRequestsToGetAllVolumeTags(translatedVolumeNames, filter);

                    foreach (Tag tag in tags)
                    {
                        String volumeName = tag.Resource.Name;
                        String key = tag.Key;
                        String value = tag.Value;
                        // Result keys are logical names, so callers can look up the names they
                        // passed in.
                        string volumeNameTranslated = GetLogicalName(volumeName);
                        Dictionary<string, string> tagsForVolume = result.ContainsKey(volumeNameTranslated) ?
                                                                        result[volumeNameTranslated] :
                                                                        new Dictionary<string, string>();
                        // Dictionary.Add throws ArgumentException if the same key is returned
                        // twice for one volume.
                        tagsForVolume.Add(key, value);
                        result[volumeNameTranslated] = tagsForVolume;
                    }
                }
            }
            return result;
        }

        public virtual Dictionary<string, string> GetVolumeToAlternateSourceMapping(HashSet<string> volumes)
        {
            // Returns volume → alternate source name for volumes that carry that tag; untagged
            // volumes are absent.
            return GetVolumeTagsMappingWithTagKey(volumes, AlternateSourceNameTagKey);
        }

        public virtual Dictionary<string, string> GetVolumeToPreferredTargetPgroupMapping(HashSet<string> volumes, string peerArrayId)
        {
            // On API versions that fail this check, an empty map is returned, so every volume
            // reads as having no preferred pgroup.
            if (Utils.CompatibleWithPgroupIdApiVersion(rest2Client.ApiVersion))
            {
                return GetVolumeTagsMappingWithTagKey(volumes, PreferredPgroupTagKeyPrefix + peerArrayId);
            }
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Flattens the nested tag map to volume → value for one key. Tags with a null value are
        /// skipped, and an empty set or null key returns an empty map without any request.
        /// </summary>
        private Dictionary<string, string> GetVolumeTagsMappingWithTagKey(HashSet<string> volumes, string tagKey)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (volumes.Count > 0 && tagKey != null)
            {
                Dictionary<string, Dictionary<string, string>> tags = 
                    GetTagsOfVolumesWithFilter(volumes, filter: $"key='{tagKey}'");
                
                foreach(KeyValuePair<String, Dictionary<String,String>> volumeTags in tags)
                {
                    String volumeName = volumeTags.Key;
                    Dictionary<String, String> tagKeyValue = volumeTags.Value;
                    foreach(KeyValuePair<String, String> tag in tagKeyValue)
                    {
                        if (tag.Value != null)
                        {
                            result.Add(volumeName, tag.Value);
                        }                            
                    }
                }               
            }
            return result;
        }

        /// <summary>
        /// Builds snapshot name → (tag key → value). Snapshot names are not translated on the way
        /// in or out, unlike the volume variant.
        /// </summary>
        public virtual Dictionary<string, Dictionary<string, string>> GetTagsOfVolumeSnapshots(List<string> volumeSnapshots, string filter)
        {
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>();
            if (rest2Client != null)
            {
                List<Tag> tags = new List<Tag>();
                // A null or empty list does not mean "none": it makes one unbatched request for
                // every snapshot tag in SraNamespace that matches the filter.
                if (volumeSnapshots != null && volumeSnapshots.Count > 0)
                {
                    tags = MakeBatchRequestsToGetAllVolumeSnapshotTags(volumeSnapshots, filter);
                }
                else
                {
                    tags = rest2Client.API.Get_VolumeSnapshotsTags(namespaces: new List<String>() { SraNamespace }, filter: filter).Data.Items;
                }
                
                foreach (Tag tag in tags)
                {
                    String volumeName = tag.Resource.Name;
                    String key = tag.Key;
                    String value = tag.Value;

                    Dictionary<string, string> tagsForVolume = result.ContainsKey(volumeName) ?
                                                                    result[volumeName] :
                                                                    new Dictionary<string, string>();
                    // As with volumes, a duplicate key on the same snapshot makes Add throw.
                    tagsForVolume.Add(key, value);
                    result[volumeName] = tagsForVolume;
                }
            }
            return result;
        }

        /// <summary>
        /// Same flattening as for volumes. There is no count check, so an empty list maps the key
        /// across all snapshots.
        /// </summary>
        private Dictionary<string, string> GetVolumeSnapshotsTagsMappingWithTagKey(List<string> volumeSnapshots, string tagKey)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (tagKey != null)
            {
                Dictionary<string, Dictionary<string, string>> tags =
                    GetTagsOfVolumeSnapshots(volumeSnapshots, filter: $"key='{tagKey}'");

                foreach (KeyValuePair<String, Dictionary<String, String>> volumeSnapshotTags in tags)
                {
                    String volumeSnapshotName = volumeSnapshotTags.Key;
                    Dictionary<String, String> tagKeyValue = volumeSnapshotTags.Value;
                    foreach (KeyValuePair<String, String> tag in tagKeyValue)
                    {
                        if (tag.Value != null)
                        {
                            // A snapshot with two non-null values under the filtered key would
                            // make Add throw, since result holds one value per snapshot.
                            result.Add(volumeSnapshotName, tag.Value);
                        }
                    }
                }
            }
            return result;
        }

        public virtual Dictionary<string, string> GetVolumeSnapshotToAlternateSourceMapping(List<String> volumeSnapshots)
        {
            return GetVolumeSnapshotsTagsMappingWithTagKey(volumeSnapshots, AlternateSourceNameTagKey);
        }

        /// <summary>
        /// Version-gated like the volume variant. Incompatible API versions yield an empty map, not
        /// an error.
        /// </summary>
        public virtual Dictionary<string, string> GetVolumeSnapshotToPreferredPGroupMapping(List<String> volumeSnapshots, String targetArrayId)
        {
            if (Utils.CompatibleWithPgroupIdApiVersion(rest2Client.ApiVersion))
            {
                return GetVolumeSnapshotsTagsMappingWithTagKey(volumeSnapshots, PreferredPgroupTagKeyPrefix + targetArrayId);
            }
            return new Dictionary<string, string>();
        }

        public virtual void RecoverVolume(string volumeName)
        {
            volumeName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName);
            // Patching destroyed to false undoes DestroyVolume; it cannot undo EradicateVolume.
            rest2Client.API.Patch_Volumes(
                volume: new VolumePatch(destroyed: false), names: new List<string>() { volumeName });
        }

        /// <summary>
        /// Tagging is treated as available exactly when a REST2 client is set. The tag methods
        /// above use the same null check to do nothing otherwise.
        /// </summary>
        public virtual bool SupportsTagging()
        {
            return rest2Client != null;
        }

        /// <summary>
        /// Gets the target protection group info from Rest2.
        /// </summary>
        public virtual List<TargetProtectionGroup> GetProtectionGroupTargetsFromRest2Client(List<String> names)
        {
            // names must not be null, since Count is read. An empty list is sent as null, which
            // returns targets of all groups.
            return rest2Client.API.Get_ProtectionGroupsTargets(names: (names.Count > 0) ? names : null).Data.Items;
        }

        /// <summary>
        /// Gets the protection group volumes info from or Rest2.
        /// </summary>
        public virtual List<ProtectionGroupsVolumes> GetProtectionGroupVolumesFromRest2Client(List<String> names)
        {
            // Newer API versions can exclude destroyed members on the server through
            // memberResolved false, so no extra request is needed.
            if (Utils.CompatibleWithMemberDestroyedApiVersion(rest2Client.ApiVersion))
            {
                return
                    rest2Client.API.Get_ProtectionGroupsVolumes(groupNames: ((names.Count > 0) ? names : null),
                                                            memberResolved: false).Data.Items;
            }

            List<ProtectionGroupsVolumes> possiblyNotDestroyedVolumes =
                rest2Client.API.Get_ProtectionGroupsVolumes(groupNames: ((names.Count > 0) ? names : null)).Data.Items;
            
            // Older versions need a second request listing destroyed volumes. Members with those
            // names are then dropped on the client side.
            List<Volume> allVolumes = rest2Client.API.Get_Volumes(destroyed: true).Data.Items;

            HashSet<String> destroyedVolumes = allVolumes.Select(v => v.Name).ToHashSet();
            
            // Filter out destroyed volumes
            return possiblyNotDestroyedVolumes.Where(v => !destroyedVolumes.Contains(v.Member.Name)).ToList();
        }

        /// <summary>
        /// Gets the protection group host info from or Rest2.
        /// </summary>
        public virtual List<MemberNoIdMember> GetProtectionGroupHostsFromRest2Client(List<String> names)
        {
            // As with the other group-member queries, an empty list means all groups, and a null
            // list throws.
            return
                rest2Client.API.Get_ProtectionGroupsHosts(groupNames: ((names.Count > 0) ? names : null)).Data.Items;
        }

        /// <summary>
        /// Gets the protection group host group info from Rest2.
        /// </summary>
        public virtual List<MemberNoIdMember> GetProtectionGroupHostGroupsFromRest2Client(List<String> names)
        {
            // Same empty-list rule: no names means host group members of every protection group.
            return
                rest2Client.API.Get_ProtectionGroupsHostGroups(groupNames: ((names.Count > 0) ? names : null)).Data.Items;
        }

        public virtual HashSet<String> GetArrayDefaultProtectionGroupNamesFromRest2Client()
        {
            // On versions without default-protection support this returns an empty set. Otherwise
            // it collects the names of default protection groups across all containers, with
            // duplicates merged by the HashSet.
            if (Utils.CompatibleWithDefaultProtectionApiVersion(rest2Client.ApiVersion))
            {
                return
                    rest2Client.API.Get_ContainerDefaultProtections().Data.Items.Where(c => c.DefaultProtections != null && c.DefaultProtections.Count > 0)
                    .SelectMany(c => c.DefaultProtections).Select(p => p.Name).ToHashSet();
            }
            return new HashSet<String>();
        }
    }
}
