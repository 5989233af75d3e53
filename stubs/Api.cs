// Stand-in for the array REST client library: the REST 2 API object (PureClient.API), working on the array files.
using System.Net;
using System.Runtime.CompilerServices;
using PureStorage.FlashArray.Rest.Client;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;

namespace PureStorage.Rest2
{
    /// <summary>
    /// Each call loads the array's file; a call that changes the array writes it back (and carries pod
    /// changes to the arrays that share the pod). A call that fails changes nothing.
    /// Lists: names or ids that do not exist fail with ObjectNotFound. When destroyed is not given, a list
    /// holds live objects only, unless it asks for objects by name, id or source (then in any state).
    /// </summary>
    public class FlashArrayApi
    {
        /// <summary>
        /// A destroyed volume or snapshot always reports this full delay as its time remaining in
        /// this stub, unlike the array, which counts it down until the object is eradicated.
        /// </summary>
        private const long EradicationDelayMs = 24 * 3600 * 1000;

        internal FlashArrayApi(string host) { Host = host; }

        internal string Host { get; }

        // ---------------------------------------------------------------- connections

        public ApiResponse<ListResponse<Connection>> Get_Connections(string filter = null, List<string> hostNames = null,
            List<string> hostGroupNames = null, List<string> memberNames = null) => Read(a =>
        {
            Require(a.Hosts, hostNames, "Host");
            Require(a.HostGroups, hostGroupNames, "Host group");
            Require(a.Volumes, memberNames, "Volume");
            return Reply(Filter.Apply(filter, Connections(a).Where(c =>
                (hostNames == null || hostNames.Contains(c.Host?.Name)) &&
                (hostGroupNames == null || hostGroupNames.Contains(c.HostGroup.Name)) &&
                (memberNames == null || memberNames.Contains(c.Volume.Name)))));
        });

        public ApiResponse<ListResponse<Connection>> Post_Connections(List<string> hostNames = null,
            List<string> hostGroupNames = null, List<string> volumeNames = null) => Change(a =>
        {
            Require(a.Hosts, hostNames, "Host");
            Require(a.HostGroups, hostGroupNames, "Host group");
            Require(a.Volumes.Where(v => !v.Destroyed), volumeNames, "Volume");
            List<ConnectionRec> made = new List<ConnectionRec>();
            foreach (string volume in volumeNames ?? new List<string>())
            {
                foreach (string host in hostNames ?? new List<string>())
                    made.Add(Connect(a, new ConnectionRec { Volume = volume, Host = host }));
                foreach (string group in hostGroupNames ?? new List<string>())
                    made.Add(Connect(a, new ConnectionRec { Volume = volume, HostGroup = group }));
            }
            return Reply(made.Select(c => ToConnection(c, c.Host)));
        });

        public void Delete_Connections(List<string> hostNames = null, List<string> hostGroupNames = null,
            List<string> volumeNames = null) => Change(a =>
        {
            foreach (string volume in volumeNames ?? new List<string>())
            {
                foreach (string host in hostNames ?? new List<string>())
                    Disconnect(a, c => c.Volume == volume && c.Host == host && c.HostGroup == null, $"{volume} to host {host}");
                foreach (string group in hostGroupNames ?? new List<string>())
                    Disconnect(a, c => c.Volume == volume && c.HostGroup == group, $"{volume} to host group {group}");
            }
        });

        // ---------------------------------------------------------------- volumes

        public ApiResponse<ListResponse<Volume>> Get_Volumes(bool? destroyed = null, string filter = null,
            List<string> names = null) => Read(a =>
            Reply(Filter.Apply(filter, Pick(a.Volumes, names, null, destroyed, "Volume").Select(ToVolume))));

        public ApiResponse<ListResponse<Volume>> Post_Volumes(VolumePost volume, List<string> names = null,
            bool? overwrite = null, bool? addToPgs = null) => Change(a =>
        {
            List<Volume> made = new List<Volume>();
            foreach (string name in names ?? new List<string>())
            {
                string sourceName = volume?.Source?.Name;
                VolumeRec source = sourceName == null ? null
                    : a.Volume(sourceName) ?? a.VolumeSnapshots.Find(s => s.Name == sourceName) ?? throw NotFound("Source " + sourceName);
                VolumeRec target = a.Volume(name);
                if (target != null && (overwrite != true || target.Destroyed))
                    throw Exists("Volume " + name);
                if (target == null)
                {
                    if (name.Contains('/') && !a.VolumeGroups.Any(g => g.Name == name.Substring(0, name.IndexOf('/')) && !g.Destroyed))
                        throw NotFound("Volume group of " + name);
                    target = NewVolume<VolumeRec>(name);
                    a.Volumes.Add(target);
                    if (addToPgs != false)
                    {
                        List<string> defaults = name.Contains("::")
                            ? a.Pods.Find(p => p.Name == PodOf(name))?.DefaultProtections : a.DefaultProtections;
                        foreach (PgroupRec pgroup in a.ProtectionGroups.Where(p => !p.Destroyed && (defaults?.Contains(p.Name) ?? false)))
                            pgroup.Volumes.Add(name);
                    }
                }
                target.Size = source?.Size ?? volume?.Provisioned;
                target.Source = source is SnapshotRec ? source.Source : source?.Name;
                CopyTags(source, target);
                made.Add(ToVolume(target));
            }
            return Reply(made);
        });

        public void Patch_Volumes(VolumePatch volume = null, List<string> ids = null, List<string> names = null,
            VolumePatch volumePatch = null) => Change(a =>
        {
            VolumePatch patch = volume ?? volumePatch;
            foreach (VolumeRec v in Pick(a.Volumes, names, ids, null, "Volume"))
            {
                if (patch.Destroyed.HasValue)
                {
                    v.Destroyed = patch.Destroyed.Value;
                    if (v.Destroyed)
                        a.Connections.RemoveAll(c => c.Volume == v.Name);
                }
                string newName = patch.Name ?? v.Name;
                if (patch.Vgroup != null)
                {
                    string group = patch.Vgroup.Name ?? "";
                    if (group != "" && !a.VolumeGroups.Any(g => g.Name == group && !g.Destroyed))
                        throw NotFound("Volume group " + group);
                    newName = (group == "" ? "" : group + "/") + newName.Substring(newName.IndexOf('/') + 1);
                }
                if (patch.Pod != null)
                {
                    string pod = patch.Pod.Name ?? "";
                    if (pod != "" && !a.Pods.Any(p => p.Name == pod && !p.Destroyed))
                        throw NotFound("Pod " + pod);
                    newName = (pod == "" ? "" : pod + "::") + Local(newName);
                }
                if (newName == v.Name)
                    continue;
                if (a.Volume(newName) != null)
                    throw Exists("Volume " + newName);
                a.RenameVolume(v, newName);
            }
        });

        /// <summary>
        /// This stub removes the named volumes whether or not they are destroyed, unlike the array,
        /// which only eradicates a volume that has already been destroyed and refuses a live one.
        /// </summary>
        public void Delete_Volumes(List<string> names = null) => Change(a =>
        {
            foreach (VolumeRec v in Pick(a.Volumes, names, null, null, "Volume"))
            {
                a.Volumes.Remove(v);
                a.ForgetVolume(v.Name);
            }
        });

        // ---------------------------------------------------------------- volume snapshots

        public ApiResponse<ListResponse<VolumeSnapshot>> Get_VolumeSnapshots(string xRequestId = null,
            string continuationToken = null, bool? destroyed = null, string filter = null, List<string> ids = null,
            int? limit = null, List<string> names = null, int? offset = null, List<string> sort = null,
            List<string> sourceIds = null, List<string> sourceNames = null, bool? totalItemCount = null,
            bool? totalOnly = null, string xRequestIdOverride = null) => Read(a =>
        {
            Require(a.Volumes, sourceNames, "Volume");
            IEnumerable<SnapshotRec> all = a.VolumeSnapshots.Where(s => sourceNames == null || sourceNames.Contains(s.Source));
            // This stub ignores limit, offset, sort and continuationToken and returns every match
            // in the order stored, unlike the REST 2 API, which sorts and pages its lists by these
            // parameters.
            return Reply(Filter.Apply(filter, Pick(all, names, ids, destroyed, "Volume snapshot", sourceNames != null).Select(ToSnapshot)));
        });

        public ApiResponse<ListResponse<VolumeSnapshot>> Post_VolumeSnapshots(VolumeSnapshotPost volumeSnapshot,
            string xRequestId = null, bool? onDemand = null, List<string> sourceIds = null, string filter = null,
            List<string> sourceNames = null, string continuationToken = null) => Change(a =>
        {
            List<VolumeSnapshot> made = new List<VolumeSnapshot>();
            foreach (VolumeRec v in Pick(a.Volumes, sourceNames, sourceIds, false, "Volume"))
            {
                string name = v.Name + "." + (volumeSnapshot?.Suffix ?? NextSuffix(a.VolumeSnapshots, v.Name + "."));
                if (a.VolumeSnapshots.Any(s => s.Name == name))
                    throw Exists("Volume snapshot " + name);
                SnapshotRec snapshot = NewVolume<SnapshotRec>(name);
                snapshot.Source = v.Name;
                snapshot.Size = v.Size;
                CopyTags(v, snapshot);
                a.VolumeSnapshots.Add(snapshot);
                made.Add(ToSnapshot(snapshot));
            }
            return Reply(made);
        });

        public void Patch_VolumeSnapshots(VolumeSnapshotPatch volumeSnapshot, List<string> names = null) => Change(a =>
        {
            foreach (SnapshotRec s in Pick(a.VolumeSnapshots, names, null, null, "Volume snapshot"))
            {
                s.Destroyed = volumeSnapshot.Destroyed ?? s.Destroyed;
                if (volumeSnapshot.Name != null && a.VolumeSnapshots.Any(o => o.Name == volumeSnapshot.Name && o != s))
                    throw Exists("Volume snapshot " + volumeSnapshot.Name);
                s.Name = volumeSnapshot.Name ?? s.Name;
            }
        });

        public void Delete_VolumeSnapshots(List<string> names = null) => Change(a =>
            Pick(a.VolumeSnapshots, names, null, null, "Volume snapshot").ForEach(s => a.VolumeSnapshots.Remove(s)));

        // ---------------------------------------------------------------- volume groups

        public void Post_VolumeGroups(VolumeGroupPost volumeGroup, List<string> names = null) => Change(a =>
        {
            foreach (string name in names ?? new List<string>())
            {
                VolumeGroupRec existing = a.VolumeGroups.Find(g => g.Name == name);
                if (existing != null)
                    throw existing.Destroyed
                        ? Error($"Volume group {name} is destroyed; its name is reserved.", PureRestErrorCode.VolumeGroupNameReserved)
                        : Error($"Volume group {name} already exists.", PureRestErrorCode.VolumeGroupAlreadyExists);
                a.VolumeGroups.Add(new VolumeGroupRec { Name = name, Id = ArrayFile.NewId() });
            }
        });

        public void Patch_VolumeGroups(VolumeGroupPatch volumeGroup, List<string> names = null) => Change(a =>
            Pick(a.VolumeGroups, names, null, null, "Volume group").ForEach(g => g.Destroyed = volumeGroup.Destroyed ?? g.Destroyed));

        // ---------------------------------------------------------------- tags

        public ApiResponse<ListResponse<Tag>> Get_VolumesTags(List<string> resourceNames = null,
            List<string> namespaces = null, string filter = null) => Read(a =>
            Tags(Pick(a.Volumes, resourceNames, null, null, "Volume"), namespaces, filter));

        public ApiResponse<ListResponse<Tag>> Get_VolumeSnapshotsTags(List<string> resourceNames = null,
            List<string> namespaces = null, string filter = null) => Read(a =>
            Tags(Pick(a.VolumeSnapshots, resourceNames, null, null, "Volume snapshot"), namespaces, filter));

        public void Put_VolumesTagsBatch(List<Tag> tag, List<string> resourceNames = null) => Change(a =>
        {
            foreach (VolumeRec v in Pick(a.Volumes, resourceNames, null, null, "Volume"))
            {
                foreach (Tag t in tag)
                {
                    v.Tags.RemoveAll(x => x.Namespace == t.Namespace && x.Key == t.Key);
                    v.Tags.Add(new TagRec { Namespace = t.Namespace, Key = t.Key, Value = t.Value, Copyable = t.Copyable ?? false });
                }
            }
        });

        public void Delete_VolumesTags(List<string> keys = null, List<string> namespaces = null,
            List<string> resourceNames = null) => Change(a =>
        {
            foreach (VolumeRec v in Pick(a.Volumes, resourceNames, null, null, "Volume"))
                v.Tags.RemoveAll(t => (keys == null || keys.Contains(t.Key)) && (namespaces == null || namespaces.Contains(t.Namespace)));
        });

        // ---------------------------------------------------------------- protection groups

        public ApiResponse<ListResponse<ProtectionGroup>> Get_ProtectionGroups(bool? destroyed = null,
            List<string> ids = null, List<string> names = null) => Read(a =>
            Reply(Pick(a.ProtectionGroups, names, ids, destroyed, "Protection group").Select(ToPgroup)));

        public ApiResponse<ListResponse<ProtectionGroup>> Post_ProtectionGroups(List<string> names = null) => Change(a =>
        {
            List<ProtectionGroup> made = new List<ProtectionGroup>();
            foreach (string name in names ?? new List<string>())
            {
                if (a.ProtectionGroups.Any(p => p.Name == name))
                    throw Exists("Protection group " + name);
                PgroupRec pgroup = NewPgroup(name, null);
                a.ProtectionGroups.Add(pgroup);
                made.Add(ToPgroup(pgroup));
            }
            return Reply(made);
        });

        public void Patch_ProtectionGroups(ProtectionGroup protectionGroup, List<string> names = null) => Change(a =>
        {
            foreach (PgroupRec p in Pick(a.ProtectionGroups, names, null, null, "Protection group"))
            {
                p.Destroyed = protectionGroup.Destroyed ?? p.Destroyed;
                p.ReplicationEnabled = protectionGroup.ReplicationSchedule?.Enabled ?? p.ReplicationEnabled;
            }
        });

        public void Delete_ProtectionGroups(List<string> names = null) => Change(a =>
        {
            foreach (PgroupRec p in Pick(a.ProtectionGroups, names, null, null, "Protection group"))
            {
                a.ProtectionGroups.Remove(p);
                foreach (PgSnapshotRec s in a.ProtectionGroupSnapshots.Where(s => s.Source == p.Name).ToList())
                {
                    a.ProtectionGroupSnapshots.Remove(s);
                    a.VolumeSnapshots.RemoveAll(v => v.Name.StartsWith(s.Name + ".", StringComparison.Ordinal));
                }
            }
        });

        public ApiResponse<ListResponse<ProtectionGroupsVolumes>> Get_ProtectionGroupsVolumes(
            List<string> groupNames = null, bool? memberResolved = null) => Read(a =>
            Reply(Pick(a.ProtectionGroups, groupNames, null, null, "Protection group").SelectMany(p =>
                ProtectedVolumes(a, p).Where(v => memberResolved != false || !v.Destroyed)
                    .Select(v => new ProtectionGroupsVolumes { Group = Ref(p.Name), Member = Ref(v.Name) }))));

        public void Post_ProtectionGroupsVolumes(List<string> groupIds = null, List<string> memberIds = null,
            List<string> groupNames = null, List<string> memberNames = null, string xRequestId = null,
            string continuationToken = null) => Change(a =>
        {
            List<VolumeRec> volumes = Pick(a.Volumes, memberNames, memberIds, null, "Volume");
            foreach (PgroupRec p in Pick(a.ProtectionGroups, groupNames, groupIds, null, "Protection group"))
                p.Volumes.AddRange(volumes.Select(v => v.Name).Where(v => !p.Volumes.Contains(v)));
        });

        public void Delete_ProtectionGroupsVolumes(List<string> groupIds = null, List<string> memberIds = null,
            List<string> groupNames = null, List<string> memberNames = null, string xRequestId = null,
            string continuationToken = null) => Change(a =>
        {
            List<VolumeRec> volumes = Pick(a.Volumes, memberNames, memberIds, null, "Volume");
            foreach (PgroupRec p in Pick(a.ProtectionGroups, groupNames, groupIds, null, "Protection group"))
                p.Volumes.RemoveAll(v => volumes.Any(x => x.Name == v));
        });

        public ApiResponse<ListResponse<MemberNoIdMember>> Get_ProtectionGroupsHosts(List<string> groupNames = null) =>
            Read(a => Reply(Pick(a.ProtectionGroups, groupNames, null, null, "Protection group").SelectMany(p =>
                p.Hosts.Select(h => new MemberNoIdMember { Group = Ref(p.Name), Member = Ref(h) }))));

        public ApiResponse<ListResponse<MemberNoIdMember>> Get_ProtectionGroupsHostGroups(List<string> groupNames = null) =>
            Read(a => Reply(Pick(a.ProtectionGroups, groupNames, null, null, "Protection group").SelectMany(p =>
                p.HostGroups.Select(g => new MemberNoIdMember { Group = Ref(p.Name), Member = Ref(g) }))));

        public ApiResponse<ListResponse<TargetProtectionGroup>> Get_ProtectionGroupsTargets(List<string> names = null) =>
            Read(a => Reply(Pick(a.ProtectionGroups, names, null, null, "Protection group").SelectMany(p =>
                p.Targets.Select(t => new TargetProtectionGroup { Group = Ref(p.Name), Member = Ref(t.Name), Allowed = t.Allowed }))));

        /// <summary>Adds target arrays (names) to protection groups (groupNames); the target gets the replicated group.</summary>
        public void Post_ProtectionGroupsTargets(List<string> names = null, List<string> groupNames = null) => Change(a =>
        {
            Require(a.ArrayConnections, names, "Array connection");
            foreach (PgroupRec p in Pick(a.ProtectionGroups, groupNames, null, null, "Protection group"))
            {
                foreach (string arrayName in names ?? new List<string>())
                {
                    if (!p.Targets.Any(t => t.Name == arrayName))
                        p.Targets.Add(new TargetRec { Name = arrayName, Allowed = true });
                    ArrayFile target = a.Peer(arrayName);
                    if (target != null)
                    {
                        ReplicatedPgroup(a, p, target);
                        ArrayStore.Save(target);
                    }
                }
            }
        });

        /// <summary>
        /// Allows (or disallows) replication of a protection group: for a local group, to all its targets; for a
        /// replicated group (source:group) on this array, the source's target entry for this array.
        /// </summary>
        public void Patch_ProtectionGroupsTargets(TargetProtectionGroupPostPatch target, List<string> names = null) => Change(a =>
        {
            bool allowed = target.AllowRemote ?? true;
            foreach (string name in names ?? new List<string>())
            {
                PgroupRec local = a.ProtectionGroups.Find(p => p.Name == name && p.Source == null);
                if (local != null)
                {
                    local.Targets.ForEach(t => t.Allowed = allowed);
                    continue;
                }
                int colon = name.IndexOf(':');
                bool found = false;
                foreach (ArrayFile peer in colon > 0 ? a.Peers() : Enumerable.Empty<ArrayFile>())
                {
                    string source = name.Substring(0, colon), group = name.Substring(colon + 1);
                    PgroupRec pgroup = peer.ProtectionGroups.Find(p =>
                        p.Name == (peer.Name == source ? group : source + "::" + group) && p.Source == null);
                    TargetRec entry = pgroup?.Targets.Find(t => t.Name == a.Name);
                    if (entry == null)
                        continue;
                    entry.Allowed = allowed;
                    ArrayStore.Save(peer);
                    found = true;
                }
                if (!found)
                    throw NotFound("Protection group " + name);
            }
        });

        /// <summary>
        /// Snapshots protection groups: <c>pg.suffix</c> with a volume snapshot <c>pg.suffix.volume</c> per protected
        /// volume. With replicate/replicateNow the snapshot is sent at once to every allowed target array as
        /// <c>source:pg.suffix</c> (source = the array, or the pod of a pod's group).
        /// </summary>
        public ApiResponse<ListResponse<ProtectionGroupSnapshot>> Post_ProtectionGroupSnapshots(
            bool? applyRetention = null, bool? replicateNow = null, bool? replicate = null, List<string> names = null,
            ProtectionGroupSnapshotPost protectionGroupSnapshotPost = null) => Change(a =>
        {
            List<ProtectionGroupSnapshot> made = new List<ProtectionGroupSnapshot>();
            foreach (PgroupRec p in Pick(a.ProtectionGroups, names, null, false, "Protection group"))
            {
                string suffix = protectionGroupSnapshotPost?.Suffix ?? NextSuffix(a.ProtectionGroupSnapshots, p.Name + ".");
                PgSnapshotRec snapshot = new PgSnapshotRec
                {
                    Name = p.Name + "." + suffix, Id = ArrayFile.NewId(), Source = p.Name, Created = DateTime.UtcNow
                };
                if (a.ProtectionGroupSnapshots.Any(s => s.Name == snapshot.Name))
                    throw Exists("Protection group snapshot " + snapshot.Name);
                a.ProtectionGroupSnapshots.Add(snapshot);
                List<VolumeRec> volumes = ProtectedVolumes(a, p).Where(v => !v.Destroyed).ToList();
                a.VolumeSnapshots.AddRange(volumes.Select(v => SnapshotOf(v, snapshot.Name + "." + Local(v.Name), v.Name, snapshot.Created)));
                // This stub finishes replication inside the call and sets progress straight to 1
                // (or 0 when a target is unknown), unlike the array, which transfers in the
                // background while progress rises over time.
                if ((replicate == true || replicateNow == true) && p.Targets.Count > 0)
                {
                    snapshot.Started = snapshot.Created;
                    bool sent = true;
                    foreach (TargetRec t in p.Targets.Where(t => t.Allowed))
                    {
                        ArrayFile target = a.Peer(t.Name);
                        if (target == null)
                        {
                            sent = false;
                            continue;
                        }
                        Replicate(a, p, snapshot, suffix, volumes, target);
                        ArrayStore.Save(target);
                    }
                    snapshot.Progress = sent ? 1.0F : 0.0F;
                    snapshot.Completed = sent ? DateTime.UtcNow : null;
                }
                made.Add(new ProtectionGroupSnapshot
                {
                    Id = snapshot.Id, Name = snapshot.Name, Source = Ref(p.Name), Created = snapshot.Created
                });
            }
            return Reply(made);
        });

        /// <summary>Transfers of a protection group's snapshots (names = group) or of one snapshot (names = snapshot).</summary>
        public ApiResponse<ListResponse<ProtectionGroupSnapshotTransfer>> Get_ProtectionGroupSnapshotsTransfer(
            bool? resolved = null, string filter = null, int? limit = null, List<string> names = null,
            List<string> namespaces = null) => Read(a =>
        {
            List<PgSnapshotRec> snapshots = names == null ? a.ProtectionGroupSnapshots : new List<PgSnapshotRec>();
            foreach (string name in names ?? new List<string>())
            {
                List<PgSnapshotRec> found = a.ProtectionGroups.Any(p => p.Name == name)
                    ? a.ProtectionGroupSnapshots.Where(s => s.Source == name).ToList()
                    : a.ProtectionGroupSnapshots.Where(s => s.Name == name).ToList();
                if (found.Count == 0 && !a.ProtectionGroups.Any(p => p.Name == name))
                    throw NotFound("Protection group snapshot " + name);
                snapshots.AddRange(found);
            }
            return Reply(Filter.Apply(filter, snapshots.Where(s => s.Started != null).Select(s => new ProtectionGroupSnapshotTransfer
            {
                Name = s.Name,
                Created = Ms(s.Created),
                Started = Ms(s.Started),
                Completed = Ms(s.Completed),
                Progress = s.Progress,
                DataTransferred = s.Completed == null ? 0 : a.VolumeSnapshots
                    .Where(v => v.Name.StartsWith(s.Name + ".", StringComparison.Ordinal)).Sum(v => v.Size ?? 0)
            })));
        });

        // ---------------------------------------------------------------- hosts, arrays, controllers, default protection

        public ApiResponse<ListResponse<Host>> Get_Hosts() => Read(a => Reply(a.Hosts.Select(h => new Host
        {
            Name = h.Name,
            Iqns = h.Iqns ?? new List<string>(),
            Wwns = h.Wwns ?? new List<string>(),
            Nqns = h.Nqns ?? new List<string>()
        })));

        /// <summary>Host group memberships; membernames are host group names.</summary>
        public ApiResponse<ListResponse<MemberNoIdAll>> Get_HostGroupsHosts(List<string> membernames = null) => Read(a =>
        {
            Require(a.HostGroups, membernames, "Host group");
            return Reply(a.Hosts.Where(h => h.HostGroup != null && (membernames == null || membernames.Contains(h.HostGroup)))
                .Select(h => new MemberNoIdAll { Group = Ref(h.HostGroup), Member = Ref(h.Name) }));
        });

        public ApiResponse<ListResponse<Arrays>> Get_Arrays() =>
            Read(a => Reply(new[] { new Arrays { Id = a.Id, Name = a.Name, Version = a.Version } }));

        public ApiResponse<ListResponse<ArrayConnection>> Get_ArrayConnections() => Read(a => Reply(a.ArrayConnections.Select(c =>
            new ArrayConnection { Id = c.Id, Name = c.Name, Status = c.Status, Type = c.Type })));

        public ApiResponse<ListResponse<Controller>> Get_Controllers() =>
            Read(a => Reply(a.Controllers.Select(c => new Controller { Name = c.Name, Model = c.Model })));

        public ApiResponse<ListResponse<ContainerDefaultProtection>> Get_ContainerDefaultProtections() => Read(a =>
        {
            List<ContainerDefaultProtection> items = new List<ContainerDefaultProtection>
            {
                new ContainerDefaultProtection { Container = Ref(a.Name), DefaultProtections = a.DefaultProtections.Select(Ref).ToList() }
            };
            items.AddRange(a.Pods.Where(p => !p.Destroyed && p.DefaultProtections != null).Select(p =>
                new ContainerDefaultProtection { Container = Ref(p.Name), DefaultProtections = p.DefaultProtections.Select(Ref).ToList() }));
            return Reply(items);
        });

        // ---------------------------------------------------------------- pods

        public ApiResponse<ListResponse<Pod>> Get_Pods(string xRequestId = null, string continuationToken = null,
            bool? destroyed = null, string filter = null, List<string> ids = null, int? limit = null,
            List<string> names = null) => Read(a =>
            Reply(Filter.Apply(filter, Pick(a.Pods, names, ids, destroyed, "Pod").Select(p => new Pod
            {
                Id = p.Id,
                Name = p.Name,
                Arrays = p.Arrays.Select(x => new PodArrayStatus { Id = x.Id, Name = x.Name, Status = x.Status }).ToList(),
                Destroyed = p.Destroyed,
                PromotionStatus = p.PromotionStatus,
                LinkSourceCount = a.PodReplicaLinks.Count(l => l.LocalPod == p.Name && l.Direction == "outbound"),
                LinkTargetCount = a.PodReplicaLinks.Count(l => l.LocalPod == p.Name && l.Direction == "inbound")
            }))));

        /// <summary>Promotes or demotes pods; demoting keeps the pod as it was in a destroyed pod.undo-demote.</summary>
        public void Patch_Pods(PodPatch pod, List<string> ids = null, List<string> names = null, bool? quiesce = null,
            bool? skipQuiesce = null) => Change(a =>
        {
            string status = pod.PromotionStatus ?? pod.RequestedPromotionState;
            foreach (PodRec p in Pick(a.Pods, names, ids, null, "Pod"))
            {
                if (status == "demoted" && p.PromotionStatus != "demoted")
                {
                    PodRec undo = ArrayStore.Clone(p);
                    undo.Name = p.Name + ".undo-demote";
                    undo.Id = ArrayFile.NewId();
                    undo.Destroyed = true;
                    a.Pods.RemoveAll(x => x.Name == undo.Name);
                    a.Pods.Add(undo);
                }
                if (status == "demoted" || status == "promoted")
                    p.PromotionStatus = status;
            }
        });

        public void Delete_Pods(List<string> ids = null) => Change(a =>
        {
            foreach (PodRec p in Pick(a.Pods, null, ids, null, "Pod"))
            {
                a.Pods.Remove(p);
                a.PodReplicaLinks.RemoveAll(l => l.LocalPod == p.Name);
                foreach (VolumeRec v in a.Volumes.Where(v => PodOf(v.Name) == p.Name).ToList())
                {
                    a.Volumes.Remove(v);
                    a.ForgetVolume(v.Name);
                }
                a.VolumeSnapshots.RemoveAll(s => PodOf(s.Name) == p.Name);
                a.ProtectionGroups.RemoveAll(g => PodOf(g.Name) == p.Name);
                a.ProtectionGroupSnapshots.RemoveAll(s => PodOf(s.Name) == p.Name);
            }
        });

        /// <summary>A link's recovery point is now while it replicates (one end promoted, the other demoted, not paused).</summary>
        public ApiResponse<ListResponse<PodReplicaLink>> Get_PodReplicaLinks() => Read(a => Reply(a.PodReplicaLinks.Select(l =>
        {
            PodRec local = a.Pods.Find(p => p.Name == l.LocalPod);
            PodRec remote = a.Peer(l.RemoteArray)?.Pods.Find(p => p.Name == l.RemotePod);
            bool replicating = !l.Paused && remote != null && local != null && local.PromotionStatus != remote.PromotionStatus;
            return new PodReplicaLink
            {
                LocalPod = new Reference(local?.Id, l.LocalPod),
                RemotePod = new Reference(remote?.Id, l.RemotePod),
                Remotes = new List<Reference> { Ref(l.RemoteArray) },
                Direction = l.Direction,
                Paused = l.Paused,
                RecoveryPoint = replicating ? DateTime.UtcNow : l.RecoveryPoint
            };
        })));

        /// <summary>One item per pod (by id, or by name), timed now.</summary>
        public ApiResponse<PodPerformanceGetResponse> Get_PodsPerformance(List<string> ids = null) => Read(a =>
        {
            string missing = ids?.FirstOrDefault(i => !a.Pods.Any(p => !p.Destroyed && (p.Id == i || p.Name == i)));
            if (missing != null)
                throw NotFound("Pod " + missing);
            // This stub gives each pod only its id, name and the current time, unlike the array,
            // which also reports performance figures such as IOPS, bandwidth and latency.
            List<PodPerformance> items = a.Pods.Where(p => !p.Destroyed && (ids == null || ids.Contains(p.Id) || ids.Contains(p.Name)))
                .Select(p => new PodPerformance { Id = p.Id, Name = p.Name, Time = DateTime.UtcNow }).ToList();
            return new ApiResponse<PodPerformanceGetResponse>(new PodPerformanceGetResponse(items));
        });

        // ---------------------------------------------------------------- helpers

        private T Read<T>(Func<ArrayFile, T> read, [CallerMemberName] string call = null)
        {
            Trace.Log("{0} on {1}", call, Host);
            return read(ArrayStore.Load(Host));
        }

        private T Change<T>(Func<ArrayFile, T> change, [CallerMemberName] string call = null)
        {
            Trace.Log("{0} on {1}", call, Host);
            ArrayFile array = ArrayStore.Load(Host);
            T result = change(array);
            ArrayStore.Sync(array);
            return result;
        }

        private void Change(Action<ArrayFile> change, [CallerMemberName] string call = null) =>
            Change(a => { change(a); return 0; }, call);

        private static ApiResponse<ListResponse<T>> Reply<T>(IEnumerable<T> items) =>
            new ApiResponse<ListResponse<T>>(new ListResponse<T>(items.ToList()));

        private static PureRestException Error(string message, PureRestErrorCode code) =>
            new PureRestException(message, code, HttpStatusCode.BadRequest);

        private static PureRestException NotFound(string what) => Error(what + " does not exist.", PureRestErrorCode.ObjectNotFound);

        private static PureRestException Exists(string what) => Error(what + " already exists.", PureRestErrorCode.EntityExists);

        private static void Require<T>(IEnumerable<T> all, List<string> names, string kind) where T : Rec
        {
            string missing = names?.FirstOrDefault(n => !all.Any(x => x.Name == n));
            if (missing != null)
                throw NotFound(kind + " " + missing);
        }

        /// <summary>Objects asked for by names/ids (all must exist), then by destroyed state.</summary>
        private static List<T> Pick<T>(IEnumerable<T> all, List<string> names, List<string> ids, bool? destroyed, string kind,
            bool addressed = false) where T : Rec
        {
            List<T> list = all.ToList();
            Require(list, names, kind);
            string missing = ids?.FirstOrDefault(i => !list.Any(x => x.Id == i));
            if (missing != null)
                throw NotFound(kind + " with id " + missing);
            addressed |= names != null || ids != null;
            return list.Where(x => (names == null || names.Contains(x.Name)) && (ids == null || ids.Contains(x.Id)) &&
                (destroyed.HasValue ? IsDestroyed(x) == destroyed.Value : addressed || !IsDestroyed(x))).ToList();
        }

        private static bool IsDestroyed(Rec x) => x switch
        {
            VolumeRec v => v.Destroyed,
            PgroupRec p => p.Destroyed,
            PodRec p => p.Destroyed,
            VolumeGroupRec g => g.Destroyed,
            _ => false
        };

        private static Reference Ref(string name) => name == null ? null : new Reference(null, name);

        private static long? Ms(DateTime? time) =>
            time == null ? null : new DateTimeOffset(DateTime.SpecifyKind(time.Value, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

        /// <summary>The pod of a pod object (pod::name), or null.</summary>
        private static string PodOf(string name) => name.Contains("::") ? name.Substring(0, name.IndexOf("::")) : null;

        /// <summary>The name inside its pod.</summary>
        private static string Local(string name) => name.Contains("::") ? name.Substring(name.IndexOf("::") + 2) : name;

        private static string NextSuffix(IEnumerable<Rec> existing, string prefix) =>
            (existing.Where(x => x.Name.StartsWith(prefix, StringComparison.Ordinal))
                .Select(x => long.TryParse(x.Name.Substring(prefix.Length), out long n) ? n : 0).DefaultIfEmpty(0).Max() + 1).ToString();

        private static T NewVolume<T>(string name) where T : VolumeRec, new() => new T
        {
            Name = name, Id = ArrayFile.NewId(), Serial = ArrayFile.NewSerial(), Subtype = "regular",
            Created = DateTime.UtcNow, Tags = new List<TagRec>()
        };

        private static PgroupRec NewPgroup(string name, string source) => new PgroupRec
        {
            Name = name, Id = ArrayFile.NewId(), Source = source, Volumes = new List<string>(), Hosts = new List<string>(),
            HostGroups = new List<string>(), Targets = new List<TargetRec>()
        };

        private static SnapshotRec SnapshotOf(VolumeRec volume, string name, string source, DateTime? created)
        {
            SnapshotRec snapshot = NewVolume<SnapshotRec>(name);
            snapshot.Source = source;
            snapshot.Size = volume.Size;
            snapshot.Created = created;
            CopyTags(volume, snapshot);
            return snapshot;
        }

        private static void CopyTags(VolumeRec from, VolumeRec to)
        {
            foreach (TagRec tag in from?.Tags.Where(t => t.Copyable) ?? Enumerable.Empty<TagRec>())
            {
                to.Tags.RemoveAll(t => t.Namespace == tag.Namespace && t.Key == tag.Key);
                to.Tags.Add(ArrayStore.Clone(tag));
            }
        }

        private static ApiResponse<ListResponse<Tag>> Tags<T>(List<T> resources, List<string> namespaces, string filter)
            where T : VolumeRec =>
            Reply(Filter.Apply(filter, resources.SelectMany(r => r.Tags
                .Where(t => namespaces == null || namespaces.Contains(t.Namespace))
                .Select(t => new Tag(t.Copyable, t.Key, t.Namespace, t.Value, Ref(r.Name))))));

        /// <summary>The volumes a protection group protects: its volumes, and those connected to its hosts and host groups.</summary>
        private static List<VolumeRec> ProtectedVolumes(ArrayFile a, PgroupRec p)
        {
            IEnumerable<string> names = p.Volumes
                .Concat(Connections(a).Where(c => p.Hosts.Contains(c.Host?.Name) || p.HostGroups.Contains(c.HostGroup.Name))
                    .Select(c => c.Volume.Name));
            return names.Distinct().Select(a.Volume).Where(v => v != null).ToList();
        }

        /// <summary>Connections as the array lists them: a host group connection once per host of the group.</summary>
        private static IEnumerable<Connection> Connections(ArrayFile a) => a.Connections.SelectMany(c => c.HostGroup == null
            ? (IEnumerable<Connection>)new[] { ToConnection(c, c.Host) }
            : a.Hosts.Where(h => h.HostGroup == c.HostGroup).Select(h => ToConnection(c, h.Name)).DefaultIfEmpty(ToConnection(c, null)));

        private static Connection ToConnection(ConnectionRec c, string host) => new Connection
        {
            Host = Ref(host), HostGroup = new Reference(null, c.HostGroup), Volume = Ref(c.Volume), Lun = c.Lun
        };

        private static ConnectionRec Connect(ArrayFile a, ConnectionRec connection)
        {
            Func<ConnectionRec, bool> sameEnd = c => c.Host == connection.Host && c.HostGroup == connection.HostGroup;
            if (a.Connections.Any(c => sameEnd(c) && c.Volume == connection.Volume))
                throw Exists($"Connection of {connection.Volume} to {connection.Host ?? connection.HostGroup}");
            connection.Lun = a.Connections.Where(sameEnd).Select(c => c.Lun ?? 0).DefaultIfEmpty(0).Max() + 1;
            a.Connections.Add(connection);
            return connection;
        }

        private static void Disconnect(ArrayFile a, Predicate<ConnectionRec> match, string what)
        {
            if (a.Connections.RemoveAll(match) == 0)
                throw NotFound("Connection of " + what);
        }

        /// <summary>The group on a target array that receives a protection group's snapshots (source:group).</summary>
        private static PgroupRec ReplicatedPgroup(ArrayFile a, PgroupRec p, ArrayFile target)
        {
            string source = PodOf(p.Name) ?? a.Name;
            string name = source + ":" + Local(p.Name);
            PgroupRec replicated = target.ProtectionGroups.Find(x => x.Name == name);
            if (replicated == null)
            {
                replicated = NewPgroup(name, source);
                target.ProtectionGroups.Add(replicated);
            }
            return replicated;
        }

        private static void Replicate(ArrayFile a, PgroupRec p, PgSnapshotRec snapshot, string suffix, List<VolumeRec> volumes,
            ArrayFile target)
        {
            PgroupRec replicated = ReplicatedPgroup(a, p, target);
            string name = replicated.Name + "." + suffix;
            target.ProtectionGroupSnapshots.RemoveAll(s => s.Name == name);
            target.VolumeSnapshots.RemoveAll(s => s.Name.StartsWith(name + ".", StringComparison.Ordinal));
            target.ProtectionGroupSnapshots.Add(new PgSnapshotRec
            {
                Name = name, Id = ArrayFile.NewId(), Source = replicated.Name, Created = snapshot.Created,
                Started = snapshot.Started, Completed = DateTime.UtcNow, Progress = 1.0F
            });
            target.VolumeSnapshots.AddRange(volumes.Select(v =>
                SnapshotOf(v, name + "." + Local(v.Name), replicated.Source + ":" + Local(v.Name), snapshot.Created)));
        }

        private static Volume ToVolume(VolumeRec v) => new Volume
        {
            Id = v.Id, Name = v.Name, Serial = v.Serial, Provisioned = v.Size, Source = Ref(v.Source), Destroyed = v.Destroyed,
            Subtype = v.Subtype, Created = v.Created, TimeRemaining = v.Destroyed ? EradicationDelayMs : null
        };

        private static VolumeSnapshot ToSnapshot(SnapshotRec s) => new VolumeSnapshot
        {
            Id = s.Id, Name = s.Name, Serial = s.Serial, Source = Ref(s.Source), Destroyed = s.Destroyed, Created = s.Created,
            TimeRemaining = s.Destroyed ? EradicationDelayMs : null
        };

        private static ProtectionGroup ToPgroup(PgroupRec p) => new ProtectionGroup
        {
            Id = p.Id, Name = p.Name, Source = Ref(p.Source), Destroyed = p.Destroyed,
            ReplicationSchedule = new ReplicationSchedule(p.ReplicationEnabled ?? false)
        };
    }
}
