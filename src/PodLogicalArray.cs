/*
 * Wraps one pod as a logical array. The constructor caches the pod record and the given physical
 * array's REST client. It treats the pod as an active DR pod when its replica-link source or
 * target count is above zero, and then switches its ids from the pod name to the pod id. Each
 * physical array hosting the pod is registered through AddSourceArray, which stores that array's
 * client, id and connections, and, for other pods, collects connected replication peers that a
 * local protection group targets. Volume and protection-group queries go through the constructor's
 * client and keep only names with the "PodName::" prefix, while translation helpers map between
 * short and pod-qualified names. CreateVolume copies a snapshot into a temporary volume, moves it
 * into the pod and swaps it in by renames, renaming a backup back on failure.
 */
using PureStorage.FlashArray.Rest;
using PureStorage.FlashArray.Rest.Client;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelsaVio
{
    public class PodLogicalArray : LogicalArray
    {
        /// <summary>
        /// Promotion status values: Demote compares the cached PromotionStatus with Demoted and
        /// sends it in the patch, and Promote checks the pod's reported status against Promoted.
        /// </summary>
        public const string Demoted = "demoted";
        public const string Promoted = "promoted";
        public const string Inbound = "inbound";
        public const string Outbound = "outbound";
        /// <summary>
        /// Appended to the pod name to find the destroyed undo-demote pod, so pod "p1" looks up
        /// "p1.undo-demote".
        /// </summary>
        private const string UndoDemoteSuffix = ".undo-demote";

        /// <summary>
        /// Names of arrays that AddPhysicalPeers has already put into Peers; it stops the same
        /// array being added twice when several registered source arrays connect to it.
        /// </summary>
        private HashSet<string> PeerNames;
        /// <summary>
        /// Member arrays that the pod reported as offline when this object was constructed; nothing
        /// here refreshes the list afterwards.
        /// </summary>
        private List<string> OfflinePhysicalArrays;

        /// <summary>
        /// Pod record cached at construction. Only HasReplicaLinks(true) replaces it, and that
        /// refresh sets it to null when no pod with this exact name is returned.
        /// </summary>
        private Pod PodFromRest2Client;
        /// <summary>
        /// Connections of each registered source array, keyed by source array name and filled by
        /// AddSourceArray in step with ArrayNameToArrayIdMap.
        /// </summary>
        private Dictionary<string, IList<ArrayConnection>> AllSourceArrayConnections;
        /// <summary>
        /// Local protection groups loaded on first use and then reused for every later peer check
        /// in this instance; nothing in this class clears it.
        /// </summary>
        private List<ProtectionGroup> ActiveLocalPgroupsCache;

        /// <summary>
        /// Replica links whose local pod is this pod. It is set only in the constructor and only
        /// for active DR pods, so it stays null for other pods.
        /// </summary>
        public virtual List<PodReplicaLink> AllPodReplicaLinks { get; private set; }
        public virtual bool IsANearSyncPod { get; private set; }
        /// <summary>
        /// REST clients of the registered source arrays keyed by array name; GetAllRest2Clients and
        /// GetNamesOfAllRest2Clients read it.
        /// </summary>
        public Dictionary<string, PureClient> SourceArrayRest2Clients { get; set; }
        /// <summary>
        /// Fixed in the constructor from the cached pod's link counts; later refreshes of the
        /// cached pod do not change it.
        /// </summary>
        public virtual bool IsActiveDRPod { get; private set; }
        /// <summary>
        /// Builds the logical array from one pod seen through one physical array; every REST call
        /// here that is not tied to a particular source array goes through that array's client.
        /// </summary>
        public PodLogicalArray(PhysicalArray array, Pod pod)
        {
            Model = "Pod";
            Name = pod.Name;
            Version = "N/A";
            rest2Client = array.rest2Client;
            PodFromRest2Client = pod;
            IList<Controller> controllers = array.GetArrayControllers();
            List<string> listOfControllerStrings = new List<string>();
            foreach (Controller c in controllers)
            {
                listOfControllerStrings.Add(c.Name + "=" + c.Model);
            }

            // Normal pods. Initialize SRMId and Id.
            SrmId = Utils.GetPeerInfoNameForPhysicalArrayOrNonActiveDRPod(pod.Name, pod.Name);
            // Starts as the pod name; active DR pods replace it with the pod id below, and Demote
            // sends whichever value it holds as the pod id.
            ArrayId = pod.Name;
            SourceArrayRest2Clients = new Dictionary<string, PureClient>();
            ArrayNameToArrayIdMap = new Dictionary<string, string>();
            Peers = new List<PeerInfo>();
            PeerNames = new HashSet<string>();
            AllSourceArrayConnections = new Dictionary<string, IList<ArrayConnection>>();
            PhysicalArrayNameOfCurrentRest2Client = array.GetPhysicalArrayNameOfCurrentRestClient();
            OfflinePhysicalArrays = new List<string>();
            // Only the status "offline" is recorded; member arrays in any other state are left
            // out.
            foreach (PodArrayStatus podArrayStatus in pod.Arrays)
            {
                if (podArrayStatus.Status == "offline")
                {
                    OfflinePhysicalArrays.Add(podArrayStatus.Name);
                }
            }
            // Uses the pod passed in without refreshing it, so any positive link source or target
            // count makes this an active DR pod.
            IsActiveDRPod = HasReplicaLinks();

            if (IsActiveDRPod)
            {
                // Update Id and SRMId accordingly if not a normal pod
                ArrayId = GetPodId();
                SrmId = Utils.GetPeerInfoNameForActiveDRPod(ArrayId);
                AllPodReplicaLinks = GetAllPodReplicaLinks();
            }
        }

        /// <summary>
        /// Only sets the name-to-id map. The cached pod, the client dictionary, the peer names, the
        /// offline list and the connections declared in this class stay null, so members that use
        /// them need the pod-based constructor.
        /// </summary>
        public PodLogicalArray(Dictionary<string, string> arrayNameToArrayIdMap)
        {
            this.ArrayNameToArrayIdMap = arrayNameToArrayIdMap;
        }

        public PodLogicalArray()
        {
        }

        /// <summary>
        /// Fetches the pods filtered by this name and returns the one whose name matches exactly;
        /// returns null when there is no client or no match.
        /// </summary>
        private Pod GetPodFromRest2Client()
        {
            if (rest2Client != null)
            {
                foreach (Pod pod in rest2Client.API.Get_Pods(null, null, default, null, null, null, new List<string>() { Name }).Data.Items)
                {
                    if (pod.Name.Equals(Name))
                    {
                        return pod;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A null count is treated like zero.
        /// </summary>
        private bool LinkCountIsGreaterThanZero(int? linkCount)
        {
            return linkCount.HasValue && linkCount.Value > 0;
        }
        // Indicates whether this logical array is simply some physical array or pod(s) of pods
        public bool HasReplicaLinks(bool refreshPodInfoFromRest2Client = false)
        {
            // With a refresh, the cached pod is replaced first. A pod that is no longer found
            // leaves the cache null, and this method and the other readers of the cached pod then
            // report no pod.
            if (refreshPodInfoFromRest2Client)
            {
                PodFromRest2Client = GetPodFromRest2Client();
            }
            // True when either link count is above zero: for example, a source count of 0 and a
            // target count of 1 gives true, and a missing pod gives false.
            return PodFromRest2Client != null && (LinkCountIsGreaterThanZero(PodFromRest2Client.LinkSourceCount) || LinkCountIsGreaterThanZero(PodFromRest2Client.LinkTargetCount));
        }

        /// <summary>
        /// Returns the cached pod's id, or null when no pod is cached.
        /// </summary>
        public string GetPodId()
        {
            if (PodFromRest2Client != null)
            {
                return PodFromRest2Client.Id;
            }
            return null;
        }

        /// <summary>
        /// Compares pod ids, not names; gives false when no pod is cached.
        /// </summary>
        private bool IsLocalPodOfReplicaLink(PodReplicaLink rl)
        {
            return PodFromRest2Client != null && rl.LocalPod.Id == PodFromRest2Client.Id;
        }

        /// <summary>
        /// Returns null, not an empty list, when the pod or the client is missing. Otherwise it
        /// fetches every replica link the client returns and keeps those whose local pod id equals
        /// this pod's id.
        /// </summary>
        public List<PodReplicaLink> GetAllPodReplicaLinks()
        {
            List<PodReplicaLink> ret = null;
            if (PodFromRest2Client != null && rest2Client != null)
            {
                ret = new List<PodReplicaLink>();
                foreach (PodReplicaLink rl in rest2Client.API.Get_PodReplicaLinks().Data.Items)
                {
                    if (rl.LocalPod.Id == PodFromRest2Client.Id)
                    {
                        ret.Add(rl);
                    }
                }
            }
            return ret;
        }

        // Call this to add all the physical peers of a physical source array of this pod
        private void AddPhysicalPeers(SRMCommand command, PhysicalArray physicalArray)
        {
            // Each connection of the physical array is tested on its own, and a rejected
            // connection is logged with the value of every condition.
            using (ISRALogger logger = command.MakeLogger())
            {

                foreach (ArrayConnection ac in physicalArray.GetArrayConnections())
                {
                    // A connection becomes a peer only when it is connected, of async or sync
                    // replication type, not one of the pod's own arrays, not already listed,
                    // named, and the member of an allowed target of a local protection group.
                    bool connected = ac.Status.Equals("connected");
                    bool replication = ac.Type.Equals("async-replication") || ac.Type.Equals("sync-replication");
                    bool isSource = false;
                    // 1. Check array connection type
                    foreach (PodArrayStatus podArrayStatus in PodFromRest2Client.Arrays)
                    {
                        // The pod's member arrays are matched by id, so a connection back to
                        // another array hosting the same pod is excluded.
                        if (podArrayStatus.Id == ac.Id)
                        {
                            isSource = true;
                            break;
                        }
                    }

                    // 2. Check active pgroup participation
                    bool alreadyLiveInPeerList = PeerNames.Contains(ac.Name);
                    // Evaluated for every connection, before the other conditions decide; after
                    // the first call, the local protection groups come from the cache.
                    bool hasALivePgroup = HasPGroupThatTargetsPhysicalArray(command,ac);
                    if (hasALivePgroup && !alreadyLiveInPeerList && connected && replication && !isSource && ac.Name != null)
                    {
                        logger.Verbose("Adding array {0} as peer of pod {1}.", ac.Name, Name);
                        // The sync flag is true only for "sync-replication" connections, and the
                        // last PeerInfo argument is always false here.
                        Peers.Add(new PeerInfo(ac.Name, ac.Id, ac.Type.Equals("sync-replication"), false));
                        PeerNames.Add(ac.Name);
                    }
                    else
                    {
                        logger.Verbose("Not adding array {0} as peer of pod {1}.", ac.Name, Name);
                        logger.Verbose("Array is connected: {0}, replication type is: {1}, array is a source array of the pod: {2}, array is already added {3}, pod has a pgroup that targets the physical array {4}.", connected, ac.Type, isSource, alreadyLiveInPeerList, hasALivePgroup);
                    }



                }
            }
        }

        // Gets the active local protection groups from cache or array and stores the result in cache
        private List<ProtectionGroup> GetPureProtectionGroupsFromCacheOrArray(SRMCommand command)
        {
            //try to fetch Protection Groups from cache
            if (ActiveLocalPgroupsCache == null)
            {
                //put into cache
                //this part will fetch active local PGroups
                ActiveLocalPgroupsCache = Utils.GetActiveLocalProtectionGroups(command, this);
            }
            // If the loader returned null, the cache is still null and the next call asks the
            // array again.
            return ActiveLocalPgroupsCache;
        }

        /// <summary>
        /// Takes the names of the cached local protection groups and fetches their targets. It
        /// returns true at the first target whose member name equals the connection's name and
        /// whose Allowed flag is true. A null Allowed counts as false, and an empty target list
        /// gives false.
        /// </summary>
        private bool HasPGroupThatTargetsPhysicalArray(SRMCommand command, ArrayConnection array)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                List<ProtectionGroup> localPgs = GetPureProtectionGroupsFromCacheOrArray(command);
                IList<TargetProtectionGroup> targets = GetProtectionGroupTargetsFromRest2Client(localPgs.Select(p => p.Name).ToList());
                bool ret = false;
                foreach (TargetProtectionGroup target in targets)
                {
                    ret = target.Member.Name.Equals(array.Name) && target.Allowed.GetValueOrDefault();
                    if (ret)
                    {
                        break;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Searches the physical array's cached active remote protection groups for one whose
        /// source name equals this pod's name; groups without a source are skipped.
        /// </summary>
        private bool IsSourceOfRemotePgroupOfPhysicalArray(SRMCommand command, PhysicalArray array) 
        {
            List<ProtectionGroup> remotePgs = array.GetActiveRemotePgroupsFromCache(command);
            foreach (ProtectionGroup remotePg in remotePgs) 
            {
                if (remotePg.Source != null && remotePg.Source.Name == Name)
                {
                    return true;
                }
            }
            return false;
        }
        // -------------------------------------------
        // Virtual functions under LogicalArray to override
        // -------------------------------------------
        public void AddSourceArray(SRMCommand command, PhysicalArray array)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                logger.Verbose("Adding array {0} as source array to pod {1}.", array.Name, Name);
                // Each array name registers once, and a repeat call only logs. This check also
                // guards the Add on AllSourceArrayConnections below, which would throw on a
                // duplicate key.
                if (!ArrayNameToArrayIdMap.ContainsKey(array.Name))
                {
                    string sourceArrayName = array.Name;
                    string sourceArrayId = array.ArrayId;
                    // Indexer assignment, so an existing client entry under this name is replaced
                    // rather than throwing.
                    SourceArrayRest2Clients[sourceArrayName] = array.rest2Client;
                    ArrayNameToArrayIdMap.Add(sourceArrayName, sourceArrayId);
                    // Active DR pods skip peer collection, which matches IsPeerOf always reporting
                    // no peer relation for them.
                    if (!IsActiveDRPod)
                    {
                        logger.Verbose("Finding connections of pod {0} to connected arrays of {1}.", Name, array.Name);
                        AddPhysicalPeers(command, array);
                    }
                    AllSourceArrayConnections.Add(sourceArrayName, array.Connections);
                }
                else
                {
                    logger.Verbose("Pod {0} already has array {1} as source array.", Name, array.Name);
                }
            }
        }

        // Checks whether this logical array is a peer of some physical array
        // Returns true if this logical array is a peer; otherwise false
        public override bool IsPeerOf(SRMCommand command, PhysicalArray array)
        {
            if (IsActiveDRPod) 
            {
                // active DR pods cannot have peers.
                return false;
            }
            using (ISRALogger logger = command.MakeLogger())
            {
                logger.Verbose("Checking if pod {0} is a peer of array {1}", Name, array.Name);
                // Walks every connection of every source array of the given physical array and
                // returns true at the first one that qualifies.
                Dictionary<string, IList<ArrayConnection>> arrayConnections = array.GetAllArrayConnections();
                foreach (string sourceArrayName in arrayConnections.Keys)
                {
                    foreach (ArrayConnection ac in arrayConnections[sourceArrayName])
                    {
                        bool replication = ac.Type.Equals("async-replication") || ac.Type.Equals("sync-replication");
                        bool connected = ac.Status.Equals("connected");
                        // This value and the remote protection group check do not depend on the
                        // connection, so they give the same answer on every iteration.
                        bool arrayIsNotASourceOfPod = !ArrayNameToArrayIdMap.ContainsKey(array.Name);
                        bool isSource = false;
                        // 1. Check array connection type
                        foreach (string podSourceArrayName in ArrayNameToArrayIdMap.Keys)
                        {
                            // The connection must point at one of this pod's registered source
                            // arrays, matched by id.
                            string podSourceArrayId = ArrayNameToArrayIdMap[podSourceArrayName];
                            if (ac.Id == podSourceArrayId)
                            {
                                isSource = true;
                                break;
                            }
                        }

                        // 2. Check active remote pgroup participation from cache
                        bool hasALiveRemotePgroup = IsSourceOfRemotePgroupOfPhysicalArray(command,array);
                        // Example: array B does not host the pod, has a connected sync-replication
                        // link to registered source A, and has an active remote protection group
                        // whose source is named like this pod, so the method returns true.
                        if (hasALiveRemotePgroup &&replication && connected && arrayIsNotASourceOfPod && isSource && ac.Name != null)
                        {
                            logger.Verbose("Array {0} has pod {1} as peer.", array.Name, Name);
                            return true;
                        }
                    }
                }
                logger.Verbose("Array {0} does not have pod {1} as peer.", array.Name, Name);
                return false;
            }
        }

        /// <summary>
        /// Lists every non-destroyed volume except protocol endpoints from the constructor's client
        /// and keeps those named "PodName::..."; because of the double colon, pod "p1" keeps
        /// "p1::v1" but not "p10::v1".
        /// </summary>
        public override List<Volume> GetVolumes()
        {
            List<Volume> ret = new List<Volume>();
            string prefix = Name + "::";
            #region SRA_MULTIPOD_CHANGES
            foreach (Volume v in rest2Client.API.Get_Volumes(destroyed: false, filter: "subtype!='protocol_endpoint'").Data.Items)
            {
                if (v.Name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    ret.Add(v);
                }
            }
            #endregion
            return ret;
        }

        /// <summary>
        /// Maps a name to its pod-qualified form. For pod "p1": "p1::v" is returned as is, "p1:v"
        /// becomes "p1::v", a name holding any other colon such as "arr:pg" is returned unchanged,
        /// and "v" becomes "p1::v".
        /// </summary>
        public override string TranslateToNameOfVolumeOrPgroupOnPhysicalArray(string name)
        {
            if (name.StartsWith(Name + "::", StringComparison.Ordinal))
            {
                return name;
            }
            if (name.StartsWith(Name + ":", StringComparison.Ordinal))
            {
                // Replace changes every single colon, so "p1:a:b" becomes "p1::a::b".
                return name.Replace(":", "::");
            }
            if (name.Contains(":"))
            {
                // This pgroup/volume is not in this pod
                return name;
            }
            return Name + "::" + name;
        }

        /// <summary>
        /// Only names starting with "PodName::" go to RemovePodNamePrefix; all other names, such as
        /// "other::v", come back unchanged.
        /// </summary>
        public override string GetLogicalName(string name)
        {
            string prefix = Name + "::";
            if (name.StartsWith(prefix, StringComparison.Ordinal))
            {
                return Utils.RemovePodNamePrefix(name);
            }
            return name;
        }

        // Returns REST2 clients to all the source arrays associated with this logical array
        public override Dictionary<string, PureClient> GetAllRest2Clients()
        {
            // Returns the dictionary itself, so any change the caller makes shows up in this
            // object.
            return SourceArrayRest2Clients;
        }
        /// <summary>
        /// A remote protection group name has a single colon and no double colon: "arr:pg"
        /// qualifies, while "p1::pg" and "pg" do not.
        /// </summary>
        private bool IsARemoteProtectionGroup(string pgroupName)
        {
            return pgroupName.Contains(":") && !pgroupName.Contains("::");
        }

        public override List<ProtectionGroup> GetProtectionGroupsFromRest2Client()
        {
            #region SRA_MULTIPOD_CHANGES
            List<ProtectionGroup> ret = new List<ProtectionGroup>();

            // Keeps the non-destroyed protection groups of this pod plus every remote protection
            // group the client returns, whatever its source. A name with the "PodName::" prefix
            // always contains "::", so the two tests never both pass and no group is added twice.
            foreach (ProtectionGroup pg in rest2Client.API.Get_ProtectionGroups(destroyed: false).Data.Items)
            {
                string prefix = Name + "::";
                if (pg.Name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    ret.Add(pg);
                }

                if (IsARemoteProtectionGroup(pg.Name))
                {
                    ret.Add(pg);
                }
            }
            #endregion
            return ret;
        }

        /// <summary>
        /// Returns a new empty list whatever ids are passed.
        /// </summary>
        public override List<ProtectionGroup> GetProtectionGroupsByPgroupIdsFromRest2Client(ILoggerMaker command, List<string> ids)
        {
            return new List<ProtectionGroup>();
        }

        /// <summary>
        /// Returns a new empty list whatever names are passed.
        /// </summary>
        public override List<ProtectionGroup> GetProtectionGroupsByPgroupNamesFromRest2Client(ILoggerMaker command, List<string> names)
        {
            return new List<ProtectionGroup>();
        }





        // Checks whether this pod is a stretched pod 
        public override bool IsStretchedPod()
        {
            // Reads the cached pod's member array list, so a pod on two arrays counts as
            // stretched; this needs a cached pod.
            return PodFromRest2Client.Arrays.Count > 1;
        }

        /// <summary>
        /// Translates the group name and each volume name to pod-qualified form, rewriting the
        /// caller's array in place, then adds all the volumes in one request.
        /// </summary>
        public override void AddVolumesToPgroup(string pgroupName, string[] volumeNames)
        {
            pgroupName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(pgroupName);
            for (int i = 0; i < volumeNames.Length; i++)
            {
                volumeNames[i] = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeNames[i]);
            }
            rest2Client.API.Post_ProtectionGroupsVolumes(null, null, new List<string>() { pgroupName }, volumeNames.ToList(), null, null);
        }
        /// <summary>
        /// Same in-place translation of the caller's array as AddVolumesToPgroup, followed by one
        /// removal request.
        /// </summary>
        public override void RemoveVolumesFromPgroup(string pgroupName, string[] volumeNames)
        {
            pgroupName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(pgroupName);
            for (int i = 0; i < volumeNames.Length; i++)
            {
                volumeNames[i] = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeNames[i]);
            }
            rest2Client.API.Delete_ProtectionGroupsVolumes(null, null, new List<string>() { pgroupName }, volumeNames.ToList(), null, null);
        }
        /// <summary>
        /// Returns the short names of this pod's volumes connected to the host. The filter drops
        /// connections whose host or host group name contains a colon; protocol endpoints are
        /// skipped by name, and volumes outside the pod are logged and skipped.
        /// </summary>
        public override HashSet<string> GetVolumesOfArrayConnectedToHost(ILoggerMaker command, string hostName, List<string> protocolEndpoints)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                HashSet<string> volumes = new HashSet<string>();

                IList<Connection> conns = rest2Client.API.Get_Connections(filter: "not(contains(host.name, ':')) and not(contains(host_group.name, ':'))", hostNames: new List<string>() { hostName }).Data.Items;
                foreach (Connection c in conns)
                {
                    if (!protocolEndpoints.Contains(c.Volume.Name))
                    {
                        logger.Verbose("Found volume {0} in host {1}", c.Volume.Name, hostName);
                        string prefix = Name + "::";
                        if (!c.Volume.Name.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            logger.Verbose("Ignoring volume {0} because it is not in the pod.", c.Volume.Name);
                        }
                        else
                        {
                            volumes.Add(GetLogicalName(c.Volume.Name));
                        }
                    }
                }
                return volumes;
            }
        }

        /// <summary>
        /// Combines the volumes connected to the host group itself with the volumes connected to
        /// each member host; the set keeps a single entry when a volume reaches the group both
        /// ways.
        /// </summary>
        public override HashSet<string> GetVolumesOfArrayConnectedToHostGroup(ILoggerMaker command, string hgroupName, List<string> protocolEndpoints)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                // Host group connected to pod  => volumes in host group + volumes in the hosts connected to the hostgroup
                HashSet<string> volumes = new HashSet<string>();

                // 1. volumes in the hostgroup
                IList<Connection> conns = rest2Client.API.Get_Connections(filter: "not(contains(host.name, ':')) and not(contains(host_group.name, ':'))", hostGroupNames: new List<string>() { hgroupName }).Data.Items;
                foreach (Connection c in conns)
                {
                    if (!protocolEndpoints.Contains(c.Volume.Name))
                    {
                        logger.Verbose("Found volume {0} in hgroup {1}", c.Volume.Name, hgroupName);
                        string prefix = Name + "::";
                        if (!c.Volume.Name.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            logger.Verbose("Ignoring volume {0} because it is not in the pod.", c.Volume.Name);
                        }
                        else
                        {
                            volumes.Add(GetLogicalName(c.Volume.Name));
                        }
                    }
                }
                // The count includes connections that were later skipped as protocol endpoints or
                // as outside the pod.
                logger.Verbose("Enumerated {0} volumes connected directly to {1}", conns.Count, hgroupName);

                // 2. volumes in hosts connected to the hostgroup
                IList<MemberNoIdAll> hosts = GetHostGroupsOfCurrentRest2Client(new List<string>() { hgroupName });
                foreach (MemberNoIdAll host in hosts)
                {
                    // Find all the volumes in the hostgroup
                    string currHostname = host.Member.Name;
                    logger.Verbose("Checking volumes in host {0} contained in hostgroup {1}", currHostname, hgroupName);
                    IList<Connection> connsForHostsInHgroup = rest2Client.API.Get_Connections(filter: "not(contains(host.name, ':')) and not(contains(host_group.name, ':'))",
                                                                                              hostNames: new List<string>() { currHostname }).Data.Items;
                    foreach (Connection c in connsForHostsInHgroup)
                    {
                        if (!protocolEndpoints.Contains(c.Volume.Name))
                        {
                            logger.Verbose("Found volume {0} in host {1} in hgroup {2}", c.Volume.Name, currHostname, hgroupName);
                            string prefix = Name + "::";
                            if (!c.Volume.Name.StartsWith(prefix, StringComparison.Ordinal))
                            {
                                logger.Verbose("Ignoring volume {0} because it is not in the pod.", c.Volume.Name);
                            }
                            else
                            {
                                volumes.Add(GetLogicalName(c.Volume.Name));
                            }
                        }
                    }
                }
                logger.Verbose("Enumerated {0} hosts connected to hostgroup {1}", hosts.Count, hgroupName);

                return volumes;
            }
        }
        /// <summary>
        /// Returns a new empty list.
        /// </summary>
        public override List<Pod> GetArrayPurePods()
        {
            return new List<Pod>();
        }

        /// <summary>
        /// Always returns null, whatever name is passed.
        /// </summary>
        public override Pod GetPodByName(string name)
        {
            return null;
        }

        /// <summary>
        /// Copies the client dictionary's keys into a new list, so changes to the returned list
        /// leave the dictionary untouched.
        /// </summary>
        public override List<string> GetNamesOfAllRest2Clients()
        {
            List<string> ret = new List<string>();
            foreach (string name in SourceArrayRest2Clients.Keys)
            {
                ret.Add(name);
            }
            return ret;
        }

        /// <summary>
        /// Returns the list captured at construction itself, not a copy.
        /// </summary>
        public override List<string> GetOfflinePhysicalArrays()
        {
            return OfflinePhysicalArrays;
        }

        /// <summary>
        /// Builds a string of the given length from the 26 lowercase letters and 10 digits, using a
        /// Random seeded with the current clock ticks cast to int.
        /// </summary>
        private string CreateRandomStringOfLength(int length)
        {
            Random rand = new Random((int)DateTime.Now.Ticks);
            string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Range(0, length).Select(x => chars[rand.Next(0, chars.Length)]).ToArray());
        }

        /// <summary>
        /// Cuts the short name to at most 10 characters and adds 10 random ones, with no pod
        /// prefix. For example, "p1::database01" gives "database01" plus a 10-character tail, and
        /// "p1::db" gives "db" plus 10, 12 characters in all.
        /// </summary>
        private string GetTemporaryNameForVolume(string volumeName)
        {
            volumeName = GetLogicalName(volumeName);
            volumeName = volumeName.Substring(0, Math.Min(10, volumeName.Length));
            volumeName = volumeName + CreateRandomStringOfLength(10);
            return volumeName;
        }

        /// <summary>
        /// Marks the volume destroyed rather than eradicating it. A REST failure is logged as a
        /// warning and swallowed, so the caller's own error or rethrow still decides the outcome.
        /// </summary>
        private void LogErrorAndDeleteTemporaryVolume(ISRALogger logger, Volume temporaryVolume)
        {
            logger.Error("Attempting to delete temporary volume {0}.", temporaryVolume.Name);
            try
            {
                rest2Client.API.Patch_Volumes(new VolumePatch(destroyed: true), names: new List<string>() { temporaryVolume.Name });
            }
            catch (PureRestException)
            {
                logger.Warning("Failed to delete temporary volume {0}.", temporaryVolume.Name);
            }
        }

        /// <summary>
        /// Creates a copy of the snapshot under a temporary name without the pod prefix, refusing
        /// to overwrite, then reads it back by name; First throws if that read returns no items.
        /// </summary>
        private Volume CreateTempVolumeOutsideOfPod(ISRALogger logger, string volumeName, string snapshotName)
        {
            string temporaryVolumeName = GetTemporaryNameForVolume(volumeName);
            logger.Verbose("Creating temporary volume {0}", temporaryVolumeName);
            VolumePost vPost = new VolumePost(source: new Reference() { Name = snapshotName });
            // When the API version passes this check, the request also sends addToPgs: false;
            // otherwise that argument is left out.
            if (Utils.CompatibleWithDefaultProtectionApiVersion(rest2Client.ApiVersion))
            {
                rest2Client.API.Post_Volumes(vPost, names: new List<string>() { temporaryVolumeName }, overwrite: false, addToPgs: false);
            }
            else
            {
                rest2Client.API.Post_Volumes(vPost, names: new List<string>() { temporaryVolumeName }, overwrite: false);
            }
            return rest2Client.API.Get_Volumes(names: new List<string>() { temporaryVolumeName }).Data.Items.First();
        }

        /// <summary>
        /// Patches the volume's pod reference to this pod, which gives it the name
        /// "PodName::tmpname", then reads it back under that name.
        /// </summary>
        private Volume MoveTemporaryVolumeIntoPod(ISRALogger logger, Volume temporaryVolume)
        {
            logger.Verbose("Moving volume {0} into the pod.", temporaryVolume.Name);
            Volume temporaryVolumeInPod;
            try
            {
                string temporaryVolumeNameInPod = Name + "::" + temporaryVolume.Name;

                VolumePatch vp = new VolumePatch();
                vp.Pod = new Reference();
                vp.Pod.Name = Name;
                rest2Client.API.Patch_Volumes(vp, names: new List<string>() { temporaryVolume.Name });

                // Use the GET since it can handle null values
                temporaryVolumeInPod = rest2Client.API.Get_Volumes(names: new List<string>() { temporaryVolumeNameInPod }).Data.Items.First();
            }
            catch (PureRestException)
            {
                // On a REST error, the temporary volume is destroyed under its outside name and
                // the exception is rethrown.
                logger.Error("Something went wrong while moving temporary volume {0} into pod.", temporaryVolume.Name);
                LogErrorAndDeleteTemporaryVolume(logger, temporaryVolume);
                throw;
            }
            // A missing result, or one whose short name differs from the temporary name, counts as
            // failure. Both the outside name and the in-pod volume are destroyed, with failures
            // only logged, and null is returned.
            if (temporaryVolumeInPod == null || GetLogicalName(temporaryVolumeInPod.Name) != temporaryVolume.Name)
            {
                LogErrorAndDeleteTemporaryVolume(logger, temporaryVolume);
                if (temporaryVolumeInPod != null)
                {
                    LogErrorAndDeleteTemporaryVolume(logger, temporaryVolumeInPod);
                }
                return null;
            }
            return temporaryVolumeInPod;
        }

        /// <summary>
        /// Renames the volume and reads it back under the new name. On a REST error, the optional
        /// cleanup volume is destroyed before the exception is rethrown; other exception types pass
        /// through without cleanup.
        /// </summary>
        private Volume RenameVolumeWithCleanup(ISRALogger logger, Volume volume, string newName, Volume volumeToBeCleanedUpInCaseOfException = null)
        {
            logger.Verbose("Renaming {0} to {1}.", volume.Name, newName);
            try
            {
                rest2Client.API.Patch_Volumes(new VolumePatch(name: newName), names: new List<string>() { volume.Name });
                return rest2Client.API.Get_Volumes(names: new List<string>() { newName }).Data.Items.First();
            }
            catch (PureRestException)
            {
                logger.Error("Something went wrong while renaming volume {0}.", volume.Name);
                if (volumeToBeCleanedUpInCaseOfException != null)
                {
                    LogErrorAndDeleteTemporaryVolume(logger, volumeToBeCleanedUpInCaseOfException);
                }
                throw;
            }
        }

        /// <summary>
        /// The backup name is the temporary name plus "-bck", made pod-qualified, so existing
        /// "p1::data" becomes "p1::data" followed by 10 random characters and "-bck". If this
        /// rename hits a REST error, the temporary in-pod volume is destroyed.
        /// </summary>
        private Volume MoveExistingVolumeToBackup(ISRALogger logger, Volume existingVolume, Volume volumeToBeCleanedUpInCaseOfException)
        {
            string backupOfExistingVolume = GetTemporaryNameForVolume(existingVolume.Name);
            backupOfExistingVolume = backupOfExistingVolume + "-bck";
            backupOfExistingVolume = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(backupOfExistingVolume);
            logger.Verbose("Moving volume {0} to volume {1}.", existingVolume.Name, backupOfExistingVolume);
            return RenameVolumeWithCleanup(logger, existingVolume, backupOfExistingVolume, volumeToBeCleanedUpInCaseOfException);
        }

        /// <summary>
        /// Renames the temporary in-pod volume to the target name, and destroys it if that rename
        /// hits a REST error. On any failure, the backup, when given, is renamed back to the target
        /// name and the original exception is rethrown; if that restore rename fails, its exception
        /// propagates instead.
        /// </summary>
        private Volume MoveTempVolumeInsidePodToNewVolume(ISRALogger logger, Volume tempVolumeInsidePod, string newVolumeName, Volume backupVolume = null)
        {
            Volume ret;
            try
            {
                ret = RenameVolumeWithCleanup(logger, tempVolumeInsidePod, newVolumeName, tempVolumeInsidePod);
            }
            catch (Exception)
            {
                logger.Error("Something went wrong when moving temporary volume {0} to {1}.", tempVolumeInsidePod.Name, newVolumeName);
                if (backupVolume != null)
                {
                    logger.Error("Attempting to rename backup volume {0} back to {1}.", backupVolume.Name, newVolumeName);
                    // Try to rename backup to the original name before throwing
                    RenameVolumeWithCleanup(logger, backupVolume, newVolumeName);
                }
                throw;
            }
            // The backup is destroyed only after the new volume carries the target name.
            if (ret != null && backupVolume != null)
            {
                logger.Verbose("Destroying backup volume {0}", backupVolume.Name);
                rest2Client.API.Patch_Volumes(new VolumePatch(destroyed: true), names: new List<string>() { backupVolume.Name });
            }
            return ret;
        }

        // If overwrite is false and the volume exists, then return null and do not create the volume
        public override Volume CreateVolume(ILoggerMaker command, string volumeName, string snapshotName, bool overwrite = false)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                // The translated name is the pod-qualified target, so "v" on pod "p1" becomes
                // "p1::v"; the untranslated name only seeds the temporary name.
                string translatedVolumeName = TranslateToNameOfVolumeOrPgroupOnPhysicalArray(volumeName);
                Volume existingVolume = Utils.VolumeExistsOnArray(logger, this, translatedVolumeName, null, false);
                // With overwrite false, an existing volume ends the call with null. With overwrite
                // true, it is renamed to a backup and destroyed once the new volume has taken its
                // name.
                if (!overwrite && existingVolume != null)
                {
                    logger.Error("Volume {0} exists on array. Not overwriting it.", translatedVolumeName);
                    return null;
                }
                // 1. Create temporary volume inside the array, outside of the pod
                Volume tempVolumeOutsideOfPod = CreateTempVolumeOutsideOfPod(logger, volumeName, snapshotName);
                if (tempVolumeOutsideOfPod == null)
                {
                    logger.Error("Something went wrong when creating temporary volume outside of pod.");
                    return null;
                }
                // 2. Move the volume into array
                Volume tempVolumeInPod = MoveTemporaryVolumeIntoPod(logger, tempVolumeOutsideOfPod);
                if (tempVolumeInPod == null)
                {
                    logger.Error("Something went wrong while moving temporary volume {0} into pod.", tempVolumeOutsideOfPod.Name);
                    return null;
                }
                Volume backupVolume = null;
                if (existingVolume != null)
                {
                    // 3. Move the existing volume to a backup name
                    backupVolume = MoveExistingVolumeToBackup(logger, existingVolume, tempVolumeInPod);
                    if (backupVolume == null)
                    {
                        logger.Error("Something went wrong while creating backup for existing volume {0}.", existingVolume.Name);
                        return null;
                    }
                }
                // 4. Move the new volume to making requested volume
                Volume ret = MoveTempVolumeInsidePodToNewVolume(logger, tempVolumeInPod, translatedVolumeName, backupVolume);
                if (ret == null)
                {
                    logger.Error("Something went wrong when moving temporary volume {0} inside pod to {1}.", tempVolumeInPod.Name, translatedVolumeName);
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns the live dictionary filled by AddSourceArray, keyed by source array name.
        /// </summary>
        public override Dictionary<string, IList<ArrayConnection>> GetAllArrayConnections()
        {
            return AllSourceArrayConnections;
        }
        /// <summary>
        /// Collects the ids of the registered source arrays; the set keeps one entry if two names
        /// map to the same id.
        /// </summary>
        public virtual HashSet<string> GetIdsOfAllUnderlyingPhysicalArrays()
        {
            HashSet<string> ret = new HashSet<string>();
            foreach (string key in ArrayNameToArrayIdMap.Keys)
            {
                ret.Add(ArrayNameToArrayIdMap[key]);
            }
            return ret;
        }
        // Clear the peer list; mainly used for DAZ
        public void ClearPeerList()
        {
            // Only Peers is replaced. PeerNames keeps its entries, so a later AddPhysicalPeers
            // still skips the arrays it added before the clear.
            Peers = new List<PeerInfo>();
        }
        /// <summary>
        /// Returns the Ticks of the pod's performance sample time, or -1 when there is no client,
        /// when the response holds anything other than exactly one item, or when the time is
        /// missing.
        /// </summary>
        public virtual long GetTimeStampFromRest2Client()
        {
            if (rest2Client != null)
            {
                // Queried by the pod id, which ArrayId holds only for active DR pods; otherwise
                // ArrayId is the pod name.
                ApiResponse<PodPerformanceGetResponse> response = rest2Client.API.Get_PodsPerformance(ids: new List<string>() { GetPodId() });
                if (response.Data.Items.Count == 1)
                {
                    DateTime? time = response.Data.Items[0].Time;
                    if (time.HasValue)
                    {
                        return response.Data.Items[0].Time.Value.Ticks;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns 1 after sending a demote request, 0 when the cached pod already reports demoted,
        /// and -1 without a client. The check reads the cached status, which this method does not
        /// update; quiesce and skipQuiesce are passed through to the request.
        /// </summary>
        public virtual int Demote(bool quiesce = true, bool skipQuiesce = false)
        {
            if (rest2Client != null)
            {
                    if (PodFromRest2Client.PromotionStatus != Demoted) { 
                    //demote the array
                    PodPatch podPatch = new PodPatch(id: ArrayId, arrays: null, requestedPromotionState: null, source: null, name: null, promotionStatus: Demoted, quiesce: null, mediatorTimeout: null);
                    rest2Client.API.Patch_Pods(podPatch, ids: new List<string>() { ArrayId }, quiesce: quiesce, skipQuiesce: skipQuiesce);
                    return 1;
                    }
                    else
                    {
                    //already demoted
                    return 0;
                    }
            }
            return -1;
        }

        /// <summary>
        /// Returns the cached status. Promote and Demote do not refresh it, so it can lag until
        /// HasReplicaLinks(true) reloads the pod.
        /// </summary>
        public virtual string GetPromotionStatus()
        {
            if (PodFromRest2Client != null)
            {
                return PodFromRest2Client.PromotionStatus;
            }
            return null;
        }

        /// <summary>
        /// Requests promotion by pod name, then hands InvokeWithRetry a check that reads the pod
        /// and yields Promoted or null. Returns true only when the value that comes back is
        /// Promoted; the cached pod is not updated.
        /// </summary>
        public virtual bool Promote(SRMCommand command)
        {
            if (rest2Client != null)
            {
                //promote the array
                PodPatch podPatch = new PodPatch(promotionStatus: Promoted);
                rest2Client.API.Patch_Pods(podPatch, names: new List<string>() { Name });
                string promotionStatus = Utils.InvokeWithRetry(command,() =>
                {
                    // Items[0] assumes the name filter returns the pod; an empty result throws
                    // here.
                    if (rest2Client.API.Get_Pods(names: new List<string>() { Name }).Data.Items[0].PromotionStatus == Promoted)
                    {
                        return Promoted;
                    }
                    return null;
                });
                return promotionStatus != null && promotionStatus.Equals(Promoted);    
            }
            return false;
        }


        /// <summary>
        /// Finds destroyed pods named "PodName.undo-demote" and deletes each one by id, which
        /// eradicates it. REST failures are logged as warnings, not thrown.
        /// </summary>
        public void EradicateUndoDemotePod(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                if (rest2Client != null)
                {
                    try
                    {
                        foreach (Pod pod in rest2Client.API.Get_Pods(destroyed:true, names: new List<string>() { Name+UndoDemoteSuffix}).Data.Items)
                        {
                            // Exact-name check, so only the undo-demote pod of this pod is deleted
                            // even if the filter returns other pods.
                            if (pod.Name == Name + UndoDemoteSuffix)
                            {
                                rest2Client.API.Delete_Pods(ids: new List<string>() { pod.Id });
                            }
                        }
                    }
                    catch (PureRestException)
                    {
                        logger.Warning("Failed to eradicate {0}", Name + UndoDemoteSuffix);
                    }
                }
            }
        }
        /// <summary>
        /// Returns a new empty set whatever command is passed.
        /// </summary>
        public override HashSet<string> GetVvolIdTags(SRMCommand command)
        {
            return new HashSet<string>();
        }
    }
}
