/*
 * Represents one physical array reached through a single REST client and implements the
 * LogicalArray operations for it. The main constructor queries controllers, array attributes and
 * array connections once, and caches Model, the identity fields, Connections and Peers. Most later
 * methods forward straight to the client and pass names through unchanged, since a physical array
 * needs no name translation. Host and host-group enumeration drop protocol endpoints and pod
 * volumes, whose names contain '::'. Isolation tags a volume with the host group or host it was
 * attached to and with this array's name, then removes its connections; active remote pgroups are
 * computed once per instance and kept.
 */
using System;
using System.Collections.Generic;
using PureStorage.Rest;
using PureStorage.FlashArray.Rest.Model;
using System.Linq;

namespace SelsaVio
{
    public class PhysicalArray : LogicalArray
    {
        #region Class variables
        /// <summary>
        /// Stays null until the first GetActiveRemotePgroupsFromCache call and holds that result
        /// afterwards; nothing in this class resets it, so a fresh instance is needed to see newer
        /// pgroups.
        /// </summary>
        private List<ProtectionGroup> ActiveRemotePgroupsCache = null;  // must be cached to this instance, so we can uncache between calls to SRAs.
        /// <summary>
        /// Tag keys written by TagAndDisconnectVolumeFromAllHosts: the first two record the host
        /// group or host a volume was disconnected from, and the third records the name of the
        /// array where that happened.
        /// </summary>
        public static string disconnectedFromHostGroupTagKey = "disconnectedFromHostGroupForIsolationAtTarget";
        public static string disconnectedFromHostTagKey = "disconnectedFromHostForIsolationAtTarget";
        public static string disconnectedAtArrayTagKey = "disconnectedVolumesFromHostsOnArrayWithName";

        /// <summary>
        /// Both lists are fetched once in the client constructor and never refreshed;
        /// GetAllArrayConnections and GetArrayConnections hand out this same Connections list.
        /// </summary>
        public IList<ArrayConnection> Connections { get; private set; }
        public IList<Controller> Controllers { get; private set; }

        #endregion


        #region Construction and initialization methods 

        /// <summary>
        /// Builds state from live queries: controllers set Model, array attributes set Name,
        /// Version, ArrayId and SrmId, and array connections set Connections and Peers. The client
        /// is used at once, so this overload needs a non-null client.
        /// </summary>
        public PhysicalArray(PureStorage.Rest.PureClient rest2Client = null)
        {
            this.rest2Client = rest2Client;
            Controllers = rest2Client.API.Get_Controllers().Data.Items;
            List<string> models = new List<string>();
            foreach (Controller controller in Controllers)
            {
                models.Add(controller.Name + "=" + controller.Model);
            }
            // Example: controllers CT0 with model A and CT1 with model B give Model "CT0=A,CT1=B",
            // in the order the API returned them.
            Model = String.Join(",", models.ToArray());
            Arrays arrayAttributes = GetArrayAttributesFromRest2Client();
            Name = arrayAttributes.Name;
            Version = arrayAttributes.Version;
            ArrayId = arrayAttributes.Id;
            // Computed the same way as PeerInfo.id for a non-activeDR peer, so IsPeerOf can find
            // this array in another array's Peers list.
            SrmId = Utils.GetPeerInfoNameForPhysicalArrayOrNonActiveDRPod(arrayAttributes.Name, arrayAttributes.Id);

            ArrayNameToArrayIdMap = new Dictionary<string, string>();
            ArrayNameToArrayIdMap.Add(Name, ArrayId); // physical arrays only have their own array ID in the map; others will be added if enumerating pgroups that reference volumes local to pods

            Connections = rest2Client.API.Get_ArrayConnections().Data.Items;
            Peers = new List<PeerInfo>();
            foreach (ArrayConnection conn in Connections)
            {
                // A null connection name becomes a placeholder, so PeerInfo still receives a name
                // to build its id from.
                string peerName = conn.Name != null ? conn.Name : "<Array name unavailable>";
                // Only connected or partially connected, non fleet-management connections become
                // peers; those of type sync-replication are marked syncrep.
                if (!conn.Status.Equals("connected") && !conn.Status.Equals("partially_connected"))
                    continue;
                if (conn.Type.Equals("fleet-management"))
                    continue;

                // Peers built here are never activeDR, so each id comes from the name and
                // connection ID; a sync-replication link gives syncrep true, and any other
                // accepted type gives false.
                Peers.Add(new PeerInfo(peerName, conn.Id, conn.Type.Equals("sync-replication")));
            }
            // Also set by the name-only constructor, so GetNamesOfAllRest2Clients returns a name
            // from either kind of instance.
            PhysicalArrayNameOfCurrentRest2Client = Name;
        }

        // This physical array object represents an array in the FA cluster for which we were not able to validate its array credentials 
        public PhysicalArray(string nameOfArray)
        {
            // Sets nothing but this name; members that call rest2Client or read Peers, Connections
            // or Controllers need an instance from the client constructor.
            PhysicalArrayNameOfCurrentRest2Client = nameOfArray;
        }

        /// <summary>
        /// Sets no state; any fields needed must be assigned afterwards.
        /// </summary>
        public PhysicalArray()
        {
        }
        #endregion

        #region Validation and predicates


        /// <summary>
        /// Searches array.Peers for an entry whose id equals this array's SrmId and returns false
        /// when none matches; the command argument is not used.
        /// </summary>
        public override bool IsPeerOf(SRMCommand command, PhysicalArray array)
        {
            string thisArrayPeerName = this.SrmId;
            return array.Peers.FindIndex(peer => peer.id.Equals(thisArrayPeerName)) >= 0;
        }
        #endregion

        #region Rest2Client methods

        /// <summary>
        /// Protocol endpoints are excluded by subtype, so only ordinary volumes come back.
        /// </summary>
        public override List<Volume> GetVolumes()
        {
            return rest2Client.API.Get_Volumes(filter: "subtype!='protocol_endpoint'").Data.Items;
        }
        /// <summary>
        /// Names on a physical array are already physical names, so they are returned unchanged.
        /// </summary>
        public override string TranslateToNameOfVolumeOrPgroupOnPhysicalArray(string name)
        {
            return name;
        }

        /// <summary>
        /// Identity here, but the host and host-group enumerations pass each volume name through
        /// this method, so an override changes their output.
        /// </summary>
        public override string GetLogicalName(string name)
        {
            return name;
        }

        /// <summary>
        /// A single entry keyed by Name, so callers iterating over all clients treat a physical
        /// array as a one-member set.
        /// </summary>
        public override Dictionary<string, PureStorage.Rest.PureClient> GetAllRest2Clients()
        {
            return new Dictionary<string, PureStorage.Rest.PureClient>() { {this.Name, rest2Client } };
        }

        public override List<ProtectionGroup> GetProtectionGroupsFromRest2Client()
        {
            return rest2Client.API.Get_ProtectionGroups().Data.Items;
        }
        // safe to call even if array doesn't support pgroup ids
        public override List<ProtectionGroup> GetProtectionGroupsByPgroupIdsFromRest2Client(ILoggerMaker command, List<string> ids)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                // No query is sent when the client's API version lacks pgroup-id support or ids is
                // empty; both cases return an empty list.
                if (Utils.CompatibleWithPgroupIdApiVersion(rest2Client.ApiVersion) && ids.Count > 0)
                {
                    try
                    {
                        return rest2Client.API.Get_ProtectionGroups(ids:ids).Data.Items;
                    }
                    catch (PureStorage.Rest.PureRestException e) // may be able to throw this if api versions mismatch (happens during testing mostly)
                    {
                        // A PureRestException is logged at verbose level and swallowed, which also
                        // yields an empty list; other exceptions propagate.
                        logger.Verbose("Exception message: {0}", e.Message);
                    }
                }
                return new List<ProtectionGroup>();
            }
        }

        public override List<ProtectionGroup> GetProtectionGroupsByPgroupNamesFromRest2Client(ILoggerMaker command, List<string> names)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                // Same pattern as the id lookup without the version check: an empty names list or
                // a PureRestException gives an empty list.
                if (names.Count > 0)
                {
                    try
                    {
                        return rest2Client.API.Get_ProtectionGroups(names: names).Data.Items;
                    }
                    catch (PureStorage.Rest.PureRestException e) 
                    {
                        logger.Verbose("Exception message: {0}", e.Message); 
                    }
                }
                return new List<ProtectionGroup>();
            }
        }
        public override bool IsStretchedPod()
        {
            return false;
        }

        public override void AddVolumesToPgroup(string pgroupName, string[] volumeNames)
        {

            // All volume names go with the single pgroup name in one request;
            // RemoveVolumesFromPgroup mirrors this with a delete.
            rest2Client.API.Post_ProtectionGroupsVolumes(memberNames: volumeNames.ToList(), groupNames: new List<string>() { pgroupName });
        }


        public override void RemoveVolumesFromPgroup(string pgroupName, string[] volumeNames)
        {
            rest2Client.API.Delete_ProtectionGroupsVolumes(memberNames: volumeNames.ToList(), groupNames: new List<string>() { pgroupName });
        }

        /// <summary>
        /// Collects names of volumes connected to the host, skipping protocol endpoints and pod
        /// volumes; the set removes duplicates. Example: v1, pe1 and pod1::v2, with pe1 in
        /// protocolEndpoints, give {v1}.
        /// </summary>
        public override HashSet<string> GetVolumesOfArrayConnectedToHost(ILoggerMaker command, string hostName, List<string> protocolEndpoints)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                HashSet<string> volumesConnectedToHosts = new HashSet<string>();

                // The filter drops connections whose host or host group name contains a colon.
                foreach (Connection conn in rest2Client.API.Get_Connections(filter: "not(contains(host.name, ':')) and not(contains(host_group.name, ':'))", hostNames: new List<string>() { hostName }).Data.Items)
                {
                    if (!protocolEndpoints.Contains(conn.Volume.Name))
                    {
                        logger.Verbose("Found volume {0} in host {1}", conn.Volume.Name, hostName);
                        if (conn.Volume.Name.Contains("::"))  // volumes contained in pod have :: in their name; ignore.
                        {
                            logger.Verbose("Ignoring volume {0} because it is in a pod.", conn.Volume.Name);
                            continue; 
                        }
                        volumesConnectedToHosts.Add(GetLogicalName(conn.Volume.Name));
                    }
                }
                return volumesConnectedToHosts;
            }
        }

        /// <summary>
        /// Gathers volumes connected to the host group itself, then volumes connected to each
        /// member host, and merges both into one set, so a volume reached both ways appears once.
        /// </summary>
        public override HashSet<string> GetVolumesOfArrayConnectedToHostGroup(ILoggerMaker command, string hgroupName, List<string> protocolEndpoints)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                HashSet<string> volumesConnectedToHostGroup = new HashSet<string>();

                List<Connection> conns = rest2Client.API.Get_Connections(filter: "not(contains(host.name, ':')) and not(contains(host_group.name, ':'))", hostGroupNames: new List<string>() { hgroupName }).Data.Items;

                foreach (Connection conn in conns)
                {
                    if (!protocolEndpoints.Contains(conn.Volume.Name))
                    {
                        logger.Verbose("Found volume {0} in hgroup {1}", conn.Volume.Name, hgroupName);
                        if (conn.Volume.Name.Contains("::"))  // volumes contained in pod have :: in their name; ignore.
                        {
                            logger.Verbose("Ignoring volume {0} because it is in a pod.", conn.Volume.Name);
                            continue;
                        }
                        volumesConnectedToHostGroup.Add(GetLogicalName(conn.Volume.Name));
                    }
                }
                // conns.Count counts every returned connection, including skipped protocol
                // endpoints and pod volumes, so it can exceed the number of names added.
                logger.Verbose("Enumerated {0} volumes connected directly to {1}", conns.Count, hgroupName);

                // get all the hosts that are members of the hostgroup, then find volumes connected to each host 
                IList<MemberNoIdAll> hosts = GetHostGroupsOfCurrentRest2Client(new List<string>() { hgroupName });

                foreach (MemberNoIdAll host in hosts)
                {
                    string hostName = host.Member.Name;
                    logger.Verbose("Checking volumes in host {0} contained in hostgroup {1}", hostName, hgroupName);
                    // One REST query per member host, so the number of calls grows with the size
                    // of the group.
                    foreach (Connection conn in rest2Client.API.Get_Connections(filter: "not(contains(host.name, ':')) and not(contains(host_group.name, ':'))", hostNames: new List<string>() { hostName }).Data.Items)
                    {
                        if (!protocolEndpoints.Contains(conn.Volume.Name))
                        {
                            logger.Verbose("Found volume {0} in host {1} in hgroup {2}", conn.Volume.Name, hostName, hgroupName);
                            if (conn.Volume.Name.Contains("::"))  // volumes contained in pod have :: in their name; ignore.
                            {
                                logger.Verbose("Ignoring volume {0} because it is in a pod.", conn.Volume.Name);
                                continue;
                            }
                            volumesConnectedToHostGroup.Add(GetLogicalName(conn.Volume.Name));
                        }
                    }
                }
                // This count is member hosts checked, not volumes found.
                logger.Verbose("Enumerated {0} hosts connected to hostgroup {1}.", hosts.Count, hgroupName);
                return volumesConnectedToHostGroup;
            }
        }

        /// <summary>
        /// Wraps each pod from GetArrayPurePods in a PodLogicalArray tied to this physical array;
        /// with no pods the list is empty.
        /// </summary>
        public virtual List<PodLogicalArray> GetPodLogicalArraysOfPhysicalArray()
        {
            List<Pod> pods = GetArrayPurePods();
            List<PodLogicalArray> podLogicalArrays = new List<PodLogicalArray>();

            foreach (Pod pod in pods)
            {
                podLogicalArrays.Add(new PodLogicalArray(this, pod));
            }

            return podLogicalArrays;
        }

        public override List<Pod> GetArrayPurePods()
        {
            return rest2Client.API.Get_Pods().Data.Items;
        }

        public override Pod GetPodByName(string name)
        {
            // Takes the first result item; if no pod has that name, indexing the empty list
            // throws.
            return rest2Client.API.Get_Pods(names: new List<string>() { name }).Data.Items[0];
        }

        /// <summary>
        /// These accessors expose the client's endpoint, supported versions and role without
        /// handing out the client itself.
        /// </summary>
        public virtual string GetRest2ClientHttpEndpoint()
        {
            return rest2Client.HttpEndpoint;
        }

        public virtual IList<string> GetRest2ClientSupportedVersions()
        {
            return rest2Client.SupportedVersions;
        }

        public virtual PureUserRole GetRest2ClientRole()
        {
            return rest2Client.Role;
        }

        /// <summary>
        /// Reads PhysicalArrayNameOfCurrentRest2Client rather than Name because only that field is
        /// set by the name-only constructor.
        /// </summary>
        public override List<string> GetNamesOfAllRest2Clients()
        {
            return new List<string>() { PhysicalArrayNameOfCurrentRest2Client };
        }

        /// <summary>
        /// A physical array reports no offline arrays, so the list is always empty.
        /// </summary>
        public override List<string> GetOfflinePhysicalArrays()
        {
            return new List<string>();
        }

        // no need to worry about roles here - upon creating a virtual array, we must have been able to validate credentials in ACLI layer.  otherwise this wouldnt be called.
        private void CreateVGroup(string vgroup)
        {
            // An already-exists error counts as success, a reserved-name error is answered by
            // patching the group with Destroyed = false, and any other REST error is rethrown.
            try
            {
                rest2Client.API.Post_VolumeGroups(new VolumeGroupPost() {  }, names: new List<string>() { vgroup });
            }
            catch (PureStorage.Rest.PureRestException e)
            {
                if (e.ErrorCode == PureRestErrorCode.VolumeGroupAlreadyExists)
                {
                    return;
                }
                else if (e.ErrorCode == PureRestErrorCode.VolumeGroupNameReserved)
                {
                    rest2Client.API.Patch_VolumeGroups(new VolumeGroupPatch() { Destroyed = false }, names: new List<string>() { vgroup });
                }
                else
                {
                    throw e;
                }

            }
        }

        // volume name param has format 'array:volumename' , name here is of form volumename (non-qualified)
        public override Volume CreateVolume(ILoggerMaker command, string volumeName, string snapshotName, bool overwrite = false)
        {
            // When Utils.GetVGroupName finds a group in the name, that group is created or patched
            // first, so it is in place before the volume is posted; the first item the post
            // reports is returned.
            string vgroup = Utils.GetVGroupName(volumeName);

            // if vgroup is non-empty, create the vgroup first, ignoring any error of prexisting
            if (vgroup != "")
            {
                CreateVGroup(vgroup);
            }

            return rest2Client.API.Post_Volumes(new VolumePost() { Source = new Reference() { Name = snapshotName} }, names: new List<string>() { volumeName }, overwrite: overwrite).Data.Items.First();
        }

        public override Dictionary<string, IList<ArrayConnection>> GetAllArrayConnections()
        {
            // Keyed by Name and holding the same Connections list the constructor fetched.
            return new Dictionary<string, IList<ArrayConnection>>() { { Name, Connections } };
        }

        public virtual IList<Controller> GetArrayControllers()
        {
            return Controllers;
        }

        public virtual IList<ArrayConnection> GetArrayConnections()
        {
            return Connections;
        }

        /// <summary>
        /// The first call runs Utils.GetActiveRemoteProtectionGroups, and later calls on this
        /// instance return that same list, even with a different command.
        /// </summary>
        public List<ProtectionGroup> GetActiveRemotePgroupsFromCache(SRMCommand command)
        {
            if (this.ActiveRemotePgroupsCache == null)
                ActiveRemotePgroupsCache = Utils.GetActiveRemoteProtectionGroups(command, this);
            return ActiveRemotePgroupsCache;
        }

        /// <summary>
        /// Collects names of volumes that carry a PURE_VVOL_ID tag in the one namespace queried;
        /// repeated tags on a volume collapse in the set. With no client the set stays empty and a
        /// count of 0 is logged.
        /// </summary>
        public override HashSet<string> GetVvolIdTags(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                HashSet<string> vvolidTagged = new HashSet<string>();
                string key = "PURE_VVOL_ID";  
                if (rest2Client != null)
                {

                    foreach (Tag tag in rest2Client.API.Get_VolumesTags(namespaces: new List<string>() { "vasa-integration.purestorage.com" }).Data.Items)
                    {
                        if (tag.Key == key)
                        {
                            vvolidTagged.Add(tag.Resource.Name);
                        }
                    }
                }
                logger.Verbose("Found {0} vvols.", vvolidTagged.Count);
                return vvolidTagged;
            }
        }

        /// <summary>
        /// Order matters: both tags are written before RemoveAllVolumeConnections runs, because
        /// once the connections are gone the host or group name can no longer be read from them.
        /// </summary>
        public virtual void TagAndDisconnectVolumeFromAllHosts(SRMCommand command, string volumeName, VolumeConnectivityHelper volumeConnectionHelper)
        {
            using (ISRALogger logger = command.MakeLogger())
            {

                IList<Connection> allConnections = volumeConnectionHelper.GetAllConnections(volumeName, rest2Client);
                // With no connections it returns early and writes no tags, so a volume that is
                // already disconnected stays untagged.
                if (allConnections.Count == 0)
                {
                    logger.Verbose("Found no host or host group connections.");
                    return;
                }
                IList<Connection> hostConnections = volumeConnectionHelper.GetHostConnections(allConnections);
                IList<Connection> hostGroupConnections = volumeConnectionHelper.GetHostGroupConnections(allConnections);

                string disconnectedTagKey;
                string disconnectedTagValue;
                // Only one value is stored: the first host group if there is one, otherwise the
                // first host. Example: connections to group G1 and host H1 give key
                // disconnectedFromHostGroupTagKey with value G1, and H1 is not recorded.
                if (hostGroupConnections.Count != 0)
                {
                    disconnectedTagKey = disconnectedFromHostGroupTagKey;
                    disconnectedTagValue = hostGroupConnections[0].HostGroup.Name;
                }
                else
                {
                    disconnectedTagKey = disconnectedFromHostTagKey;
                    disconnectedTagValue = hostConnections[0].Host.Name; // We should find at least one host connection (or else we would have found no allConnections and returned above)
                }
                logger.Verbose("Tagging volume with key {0} and value {1} to persist which host / hostgroup we disconnected the volume from to isolate the volume at the target site", disconnectedTagKey, disconnectedTagValue);
                TagVolumes(disconnectedTagKey, new List<string>() { volumeName }, disconnectedTagValue, false);

                // mark the volume as having a tag specified under disconnectedAtArrayTagKey that contains the current array - this allows us to subsequently identify volumes we disconnected during DR failover
                TagVolumes(disconnectedAtArrayTagKey, new List<string>() { volumeName }, this.Name, false);

                // At this point it is safe to isolate on array since we have persisted the commands to re-associate on recovery
                // Remove all connections
                RemoveAllVolumeConnections(command, volumeName, volumeConnectionHelper);
            }

        }

        #endregion



    }
}
