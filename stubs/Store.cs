// Stand-in for the arrays: each array is one JSON file, <address>.json, in the folder $ARRAY_STANDIN_DIR.
using System.Text.Json;
using System.Text.Json.Serialization;
using PureStorage.Rest;

namespace PureStorage.Rest2
{
    internal class Rec
    {
        [JsonPropertyOrder(-2)] public string Name { get; set; }
        [JsonPropertyOrder(-1)] public string Id { get; set; }
    }

    internal class TagRec
    {
        public string Namespace { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public bool Copyable { get; set; }
    }

    internal class VolumeRec : Rec
    {
        public string Serial { get; set; }
        public long? Size { get; set; }
        public string Source { get; set; }
        public bool Destroyed { get; set; }
        public string Subtype { get; set; }
        public DateTime? Created { get; set; }
        public List<TagRec> Tags { get; set; }
    }

    internal class SnapshotRec : VolumeRec { }

    internal class VolumeGroupRec : Rec
    {
        public bool Destroyed { get; set; }
    }

    internal class HostRec : Rec
    {
        public List<string> Iqns { get; set; }
        public List<string> Wwns { get; set; }
        public List<string> Nqns { get; set; }
        public string HostGroup { get; set; }
    }

    internal class ConnectionRec
    {
        public string Volume { get; set; }
        public string Host { get; set; }
        public string HostGroup { get; set; }
        public int? Lun { get; set; }
    }

    internal class TargetRec
    {
        public string Name { get; set; }
        public bool Allowed { get; set; } = true;
    }

    internal class PgroupRec : Rec
    {
        public string Source { get; set; }
        public bool Destroyed { get; set; }
        public bool? ReplicationEnabled { get; set; }
        public List<string> Volumes { get; set; }
        public List<string> Hosts { get; set; }
        public List<string> HostGroups { get; set; }
        public List<TargetRec> Targets { get; set; }
    }

    internal class PgSnapshotRec : Rec
    {
        public string Source { get; set; }
        public bool Destroyed { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? Completed { get; set; }
        public float? Progress { get; set; }
    }

    internal class PodArrayRec : Rec
    {
        public string Status { get; set; }
    }

    internal class PodRec : Rec
    {
        public List<PodArrayRec> Arrays { get; set; }
        public string PromotionStatus { get; set; }
        public bool Destroyed { get; set; }
        public List<string> DefaultProtections { get; set; }
    }

    internal class LinkRec
    {
        public string LocalPod { get; set; }
        public string RemotePod { get; set; }
        public string RemoteArray { get; set; }
        public string Direction { get; set; }
        public bool Paused { get; set; }
        public DateTime? RecoveryPoint { get; set; }
    }

    internal class ArrayConnectionRec : Rec
    {
        public string ManagementAddress { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
    }

    internal class UserRec
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public string Role { get; set; }
    }

    internal class ControllerRec
    {
        public string Name { get; set; }
        public string Model { get; set; }
    }

    /// <summary>One array: everything its file holds.</summary>
    internal class ArrayFile
    {
        [JsonIgnore] public string Address { get; set; }

        public string Name { get; set; }
        public string Id { get; set; }
        public string Version { get; set; }
        public List<ControllerRec> Controllers { get; set; }
        public List<string> ApiVersions { get; set; }
        public List<UserRec> Users { get; set; }
        public List<VolumeRec> Volumes { get; set; }
        public List<SnapshotRec> VolumeSnapshots { get; set; }
        public List<VolumeGroupRec> VolumeGroups { get; set; }
        public List<HostRec> Hosts { get; set; }
        public List<Rec> HostGroups { get; set; }
        public List<ConnectionRec> Connections { get; set; }
        public List<PgroupRec> ProtectionGroups { get; set; }
        public List<PgSnapshotRec> ProtectionGroupSnapshots { get; set; }
        public List<PodRec> Pods { get; set; }
        public List<LinkRec> PodReplicaLinks { get; set; }
        public List<ArrayConnectionRec> ArrayConnections { get; set; }
        public List<string> DefaultProtections { get; set; }

        public PureUserRole Login(string username, string password, PureRestClientOptions options)
        {
            UserRec user = Users.Find(u => u.Name == username);
            if (user == null || user.Password != password)
                throw new PureRestException($"Invalid credentials for user {username}.", PureRestErrorCode.Unauthorized,
                    System.Net.HttpStatusCode.Unauthorized);
            PureUserRole role = Enum.Parse<PureUserRole>((user.Role ?? "readonly").Replace("_", ""), true);
            if (role < (options?.RoleRequired ?? PureUserRole.ReadOnly))
                throw new PureRestException($"User {username} has role {user.Role}; {options.RoleRequired} is required.",
                    PureRestErrorCode.Forbidden, System.Net.HttpStatusCode.Forbidden);
            return role;
        }

        /// <summary>The file of a connected array, found through the array connection's management address.</summary>
        public ArrayFile Peer(string arrayName)
        {
            ArrayConnectionRec connection = ArrayConnections.Find(c => c.Name == arrayName);
            return connection?.ManagementAddress == null ? null : ArrayStore.TryLoad(connection.ManagementAddress);
        }

        public IEnumerable<ArrayFile> Peers() =>
            ArrayConnections.Select(c => ArrayStore.TryLoad(c.ManagementAddress)).Where(p => p != null);

        /// <summary>Fills in what a hand-written file may leave out. Returns whether anything was added.</summary>
        public bool Complete(bool resolvePeers)
        {
            bool changed = false;
            string Make(string current, Func<string> make)
            {
                if (current != null)
                    return current;
                changed = true;
                return make();
            }
            DateTime? Now(DateTime? current)
            {
                changed |= current == null;
                return current ?? DateTime.UtcNow;
            }

            Controllers ??= new List<ControllerRec>();
            ApiVersions ??= new List<string>();
            Users ??= new List<UserRec>();
            Volumes ??= new List<VolumeRec>();
            VolumeSnapshots ??= new List<SnapshotRec>();
            VolumeGroups ??= new List<VolumeGroupRec>();
            Hosts ??= new List<HostRec>();
            HostGroups ??= new List<Rec>();
            Connections ??= new List<ConnectionRec>();
            ProtectionGroups ??= new List<PgroupRec>();
            ProtectionGroupSnapshots ??= new List<PgSnapshotRec>();
            Pods ??= new List<PodRec>();
            PodReplicaLinks ??= new List<LinkRec>();
            ArrayConnections ??= new List<ArrayConnectionRec>();
            DefaultProtections ??= new List<string>();

            Id = Make(Id, NewId);
            foreach (VolumeRec v in Volumes.Concat(VolumeSnapshots))
            {
                v.Id = Make(v.Id, NewId);
                v.Serial = Make(v.Serial, NewSerial);
                v.Subtype = Make(v.Subtype, () => "regular");
                v.Created = Now(v.Created);
                v.Tags ??= new List<TagRec>();
            }
            foreach (ConnectionRec c in Connections.Where(c => c.Lun == null))
            {
                c.Lun = Connections.Where(o => o.Host == c.Host && o.HostGroup == c.HostGroup).Max(o => o.Lun ?? 0) + 1;
                changed = true;
            }
            foreach (PgroupRec p in ProtectionGroups)
            {
                p.Id = Make(p.Id, NewId);
                p.Volumes ??= new List<string>();
                p.Hosts ??= new List<string>();
                p.HostGroups ??= new List<string>();
                p.Targets ??= new List<TargetRec>();
            }
            foreach (PgSnapshotRec s in ProtectionGroupSnapshots)
            {
                s.Id = Make(s.Id, NewId);
                s.Created = Now(s.Created);
            }
            foreach (ArrayConnectionRec c in ArrayConnections)
            {
                c.Type = Make(c.Type, () => "async-replication");
                c.Status = Make(c.Status, () => "connected");
                if (resolvePeers && c.Id == null && c.ManagementAddress != null)
                    c.Id = Make(c.Id, () => ArrayStore.TryLoad(c.ManagementAddress)?.Id);
            }
            foreach (LinkRec link in PodReplicaLinks)
                link.Direction = Make(link.Direction, () => "outbound");
            foreach (PodRec pod in Pods)
            {
                pod.Id = Make(pod.Id, NewId);
                pod.PromotionStatus = Make(pod.PromotionStatus, () => "promoted");
                pod.Arrays ??= new List<PodArrayRec>();
                if (pod.Arrays.Count == 0)
                {
                    pod.Arrays.Add(new PodArrayRec());
                    changed = true;
                }
                foreach (PodArrayRec pa in pod.Arrays)
                {
                    pa.Name = Make(pa.Name, () => Name);
                    pa.Status = Make(pa.Status, () => "online");
                    if (pa.Id == null)
                        pa.Id = Make(pa.Id, () => pa.Name == Name ? Id : ArrayConnections.Find(c => c.Name == pa.Name)?.Id);
                }
            }
            return changed;
        }

        public VolumeRec Volume(string name) => Volumes.Find(v => v.Name == name);

        /// <summary>Renames a volume with its snapshots, connections and protection group memberships.</summary>
        public void RenameVolume(VolumeRec volume, string newName)
        {
            string oldName = volume.Name;
            volume.Name = newName;
            foreach (SnapshotRec snapshot in VolumeSnapshots.Where(s => s.Source == oldName))
            {
                if (snapshot.Name.StartsWith(oldName + ".", StringComparison.Ordinal))
                    snapshot.Name = newName + snapshot.Name.Substring(oldName.Length);
                snapshot.Source = newName;
            }
            RenameVolumeReferences(oldName, newName);
        }

        public void RenameVolumeReferences(string oldName, string newName)
        {
            Connections.Where(c => c.Volume == oldName).ToList().ForEach(c => c.Volume = newName);
            foreach (PgroupRec pgroup in ProtectionGroups)
                pgroup.Volumes = pgroup.Volumes.Select(v => v == oldName ? newName : v).ToList();
        }

        /// <summary>Drops a gone volume's connections and protection group memberships.</summary>
        public void ForgetVolume(string name)
        {
            Connections.RemoveAll(c => c.Volume == name);
            ProtectionGroups.ForEach(p => p.Volumes.Remove(name));
        }

        public static string NewId() => Guid.NewGuid().ToString();

        public static string NewSerial() => Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();
    }

    internal static class ArrayStore
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true
        };

        private static string PathOf(string address)
        {
            string folder = Environment.GetEnvironmentVariable("ARRAY_STANDIN_DIR");
            if (string.IsNullOrEmpty(folder))
                throw new PureRestException("ARRAY_STANDIN_DIR is not set.", PureRestErrorCode.NetworkError, (Exception)null);
            return Path.Combine(folder, address.Trim().ToLowerInvariant() + ".json");
        }

        public static ArrayFile Load(string address, bool resolvePeers = true)
        {
            string path = PathOf(address);
            // A missing file stands for an unreachable array and fails at once with NetworkError,
            // where a real client would fail only after a connection attempt or timeout.
            if (!File.Exists(path))
                throw new PureRestException($"Cannot reach array at {address}.", PureRestErrorCode.NetworkError, (Exception)null);
            ArrayFile array = JsonSerializer.Deserialize<ArrayFile>(File.ReadAllText(path), Options);
            array.Address = address.Trim().ToLowerInvariant();
            // Real arrays assign ids, serials and creation times themselves; here whatever a
            // hand-written file leaves out is filled in by the first load that finds it missing,
            // and the file is written back with those values.
            if (array.Complete(resolvePeers))
                Save(array);
            return array;
        }

        public static ArrayFile TryLoad(string address)
        {
            try
            {
                return address == null ? null : Load(address, false);
            }
            catch (PureRestException)
            {
                return null;
            }
        }

        public static void Save(ArrayFile array) => File.WriteAllText(PathOf(array.Address), JsonSerializer.Serialize(array, Options));

        public static T Clone<T>(T item) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(item, Options), Options);

        /// <summary>
        /// Carries an array's pods over to the other arrays that hold them: a stretched pod's contents go to
        /// its other arrays; across a replica link the promoted pod's contents go to the demoted pod, and
        /// the link is kept on both ends with matching directions.
        /// </summary>
        public static void Sync(ArrayFile array)
        {
            // Real arrays mirror stretched pods and replicate ActiveDR pods on their own, all the
            // time; here contents move between files only when Sync runs, and offline pod arrays
            // and paused links are passed over.
            foreach (PodRec pod in array.Pods.Where(p => !p.Destroyed).ToList())
            {
                foreach (PodArrayRec other in pod.Arrays.Where(pa => pa.Name != array.Name && pa.Status != "offline"))
                {
                    ArrayFile peer = array.Peer(other.Name);
                    if (peer == null)
                        continue;
                    peer.Pods.RemoveAll(p => p.Name == pod.Name);
                    peer.Pods.Add(Clone(pod));
                    peer.PodReplicaLinks.RemoveAll(l => l.LocalPod == pod.Name);
                    peer.PodReplicaLinks.AddRange(array.PodReplicaLinks.Where(l => l.LocalPod == pod.Name).Select(Clone));
                    CopyPod(array, pod.Name, peer, pod.Name, true);
                    Save(peer);
                }
                foreach (LinkRec link in array.PodReplicaLinks.Where(l => l.LocalPod == pod.Name))
                {
                    ArrayFile peer = array.Peer(link.RemoteArray);
                    PodRec remotePod = peer?.Pods.Find(p => p.Name == link.RemotePod && !p.Destroyed);
                    if (remotePod == null)
                        continue;
                    LinkRec back = peer.PodReplicaLinks.Find(l =>
                        l.LocalPod == link.RemotePod && l.RemotePod == pod.Name && l.RemoteArray == array.Name);
                    if (back == null)
                    {
                        back = new LinkRec { LocalPod = link.RemotePod, RemotePod = pod.Name, RemoteArray = array.Name };
                        peer.PodReplicaLinks.Add(back);
                    }
                    back.Paused = link.Paused;
                    back.RecoveryPoint = link.RecoveryPoint;
                    bool sending = pod.PromotionStatus == "promoted" && remotePod.PromotionStatus == "demoted";
                    bool receiving = pod.PromotionStatus == "demoted" && remotePod.PromotionStatus == "promoted";
                    if (sending || receiving || link.Direction == null)
                        link.Direction = receiving ? "inbound" : "outbound";
                    back.Direction = link.Direction == "outbound" ? "inbound" : "outbound";
                    if (sending && !link.Paused)
                        CopyPod(array, pod.Name, peer, remotePod.Name, false);
                    if (receiving && !link.Paused)
                        CopyPod(peer, remotePod.Name, array, pod.Name, false);
                    Save(peer);
                }
            }
            Save(array);
        }

        /// <summary>
        /// Makes the contents of pod <paramref name="toPod"/> on <paramref name="to"/> equal to those of
        /// <paramref name="fromPod"/> on <paramref name="from"/>. A stretched pod (same objects) matches by id,
        /// a replica pod by name.
        /// </summary>
        private static void CopyPod(ArrayFile from, string fromPod, ArrayFile to, string toPod, bool sameObjects)
        {
            string Map(string name) => name != null && name.StartsWith(fromPod + "::", StringComparison.Ordinal)
                ? toPod + name.Substring(fromPod.Length) : name;

            Copy(from.Volumes, to.Volumes, v => { v.Name = Map(v.Name); v.Source = Map(v.Source); }, true);
            Copy(from.VolumeSnapshots, to.VolumeSnapshots, v => { v.Name = Map(v.Name); v.Source = Map(v.Source); });
            Copy(from.ProtectionGroups, to.ProtectionGroups, p => { p.Name = Map(p.Name); p.Volumes = p.Volumes.Select(Map).ToList(); });
            Copy(from.ProtectionGroupSnapshots, to.ProtectionGroupSnapshots, s => { s.Name = Map(s.Name); s.Source = Map(s.Source); });

            void Copy<T>(List<T> source, List<T> target, Action<T> rename, bool volumes = false) where T : Rec
            {
                List<T> copies = source.Where(x => x.Name.StartsWith(fromPod + "::", StringComparison.Ordinal)).Select(Clone).ToList();
                copies.ForEach(rename);
                List<T> fresh = new List<T>(copies);
                foreach (T old in target.Where(x => x.Name.StartsWith(toPod + "::", StringComparison.Ordinal)).ToList())
                {
                    T match = (sameObjects ? copies.Find(c => c.Id == old.Id) : null) ?? copies.Find(c => c.Name == old.Name);
                    if (match == null && volumes)
                        to.ForgetVolume(old.Name);
                    if (match != null && volumes && match.Name != old.Name)
                        to.RenameVolumeReferences(old.Name, match.Name);
                    if (match != null && !sameObjects)
                    {
                        match.Id = old.Id;
                        if (match is VolumeRec v)
                            v.Serial = (old as VolumeRec).Serial;
                    }
                    fresh.Remove(match);
                    target.Remove(old);
                }
                foreach (T copy in fresh.Where(c => !sameObjects))
                {
                    copy.Id = ArrayFile.NewId();
                    if (copy is VolumeRec v)
                        v.Serial = ArrayFile.NewSerial();
                }
                target.AddRange(copies);
            }
        }
    }
}
