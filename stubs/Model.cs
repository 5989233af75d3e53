// Stand-in for the array REST client library: the data objects the API sends and returns.
namespace PureStorage.FlashArray.Rest.Model
{
    /// <summary>A reference to another object (all sub-objects).</summary>
    public class Reference
    {
        public Reference() { }
        public Reference(string id, string name) { Id = id; Name = name; }
        public string Id { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>The body of a list response.</summary>
    public class ListResponse<T>
    {
        public ListResponse(List<T> items) { Items = items; }
        public List<T> Items { get; }
    }

    public class Arrays
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }

    public class Controller
    {
        public string Name { get; set; }
        public string Model { get; set; }
    }

    public class ArrayConnection
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
    }

    public class Volume
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Serial { get; set; }
        public long? Provisioned { get; set; }
        public Reference Source { get; set; }
        public bool? Destroyed { get; set; }
        public string Subtype { get; set; }
        public DateTime? Created { get; set; }
        public long? TimeRemaining { get; set; }
    }

    public class VolumePost
    {
        public VolumePost(Reference source = null, long? provisioned = null) { Source = source; Provisioned = provisioned; }
        public Reference Source { get; set; }
        public long? Provisioned { get; set; }
    }

    public class VolumePatch
    {
        /// <summary>
        /// In this stub, only destroyed, name and vgroup are kept. The other constructor arguments
        /// are ignored and have no property. The library's generated model assigns each constructor
        /// argument to a matching property.
        /// </summary>
        public VolumePatch(bool? destroyed = null, string name = null, object originReference = null,
            object priorityAdjustment = null, long? providerSpaceUsedBytes = null, object qos = null,
            long? timeRemaining = null, Reference vgroup = null)
        {
            Destroyed = destroyed;
            Name = name;
            Vgroup = vgroup;
        }

        public bool? Destroyed { get; set; }
        public string Name { get; set; }
        public Reference Vgroup { get; set; }
        public Reference Pod { get; set; }
    }

    public class VolumeSnapshot
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Serial { get; set; }
        public Reference Source { get; set; }
        public bool? Destroyed { get; set; }
        public DateTime? Created { get; set; }
        public long? TimeRemaining { get; set; }
    }

    public class VolumeSnapshotPost
    {
        public VolumeSnapshotPost(string comment = null, string suffix = null) { Comment = comment; Suffix = suffix; }
        public string Comment { get; set; }
        public string Suffix { get; set; }
    }

    public class VolumeSnapshotPatch
    {
        public VolumeSnapshotPatch(bool? destroyed = null, string name = null) { Destroyed = destroyed; Name = name; }
        public bool? Destroyed { get; set; }
        public string Name { get; set; }
    }

    public class VolumeGroupPost { }

    public class VolumeGroupPatch
    {
        public bool? Destroyed { get; set; }
    }

    public class Tag
    {
        public Tag(bool? copyable = null, string key = null, string _namespace = null, string value = null,
            Reference resource = null)
        {
            Copyable = copyable;
            Key = key;
            Namespace = _namespace;
            Value = value;
            Resource = resource;
        }

        public bool? Copyable { get; set; }
        public string Key { get; set; }
        public string Namespace { get; set; }
        public string Value { get; set; }
        public Reference Resource { get; set; }
    }

    public class ReplicationSchedule
    {
        public ReplicationSchedule(bool? enabled = null) { Enabled = enabled; }
        public bool? Enabled { get; set; }
    }

    public class ProtectionGroup
    {
        public ProtectionGroup(bool? destroyed = null, ReplicationSchedule replicationSchedule = null)
        {
            Destroyed = destroyed;
            ReplicationSchedule = replicationSchedule;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public Reference Source { get; set; }
        public bool? Destroyed { get; set; }
        public ReplicationSchedule ReplicationSchedule { get; set; }
    }

    public class ProtectionGroupSnapshotPost
    {
        public ProtectionGroupSnapshotPost(string suffix = null) { Suffix = suffix; }
        public string Suffix { get; set; }
    }

    public class ProtectionGroupSnapshot
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Reference Source { get; set; }
        public DateTime? Created { get; set; }
    }

    /// <summary>Replication of a protection group snapshot; times are milliseconds since 1970 (UTC).</summary>
    public class ProtectionGroupSnapshotTransfer
    {
        /// <summary>
        /// In this stub, snapshot, dataTransferFinished and totalDataToTransfer are ignored and
        /// have no property. The library's generated model stores every constructor argument in a
        /// property.
        /// </summary>
        public ProtectionGroupSnapshotTransfer(string name = null, string snapshot = null, long? created = null,
            long? dataTransferred = null, long? dataTransferFinished = null, long? totalDataToTransfer = null,
            float? progress = null, long? completed = null)
        {
            Name = name;
            Created = created;
            DataTransferred = dataTransferred;
            Progress = progress;
            Completed = completed;
        }

        public string Name { get; set; }
        public long? Created { get; set; }
        public long? Started { get; set; }
        public long? Completed { get; set; }
        public float? Progress { get; set; }
        public long? DataTransferred { get; set; }
    }

    public class TargetProtectionGroup
    {
        public Reference Group { get; set; }
        public Reference Member { get; set; }
        public bool? Allowed { get; set; }
    }

    public class TargetProtectionGroupPostPatch
    {
        public TargetProtectionGroupPostPatch(bool? allowRemote = null) { AllowRemote = allowRemote; }
        public bool? AllowRemote { get; set; }
    }

    public class ProtectionGroupsVolumes
    {
        public Reference Group { get; set; }
        public Reference Member { get; set; }
    }

    public class MemberNoIdMember
    {
        public Reference Group { get; set; }
        public Reference Member { get; set; }
    }

    public class MemberNoIdAll
    {
        public Reference Group { get; set; }
        public Reference Member { get; set; }
    }

    public class Host
    {
        public string Name { get; set; }
        public List<string> Iqns { get; set; }
        public List<string> Wwns { get; set; }
        public List<string> Nqns { get; set; }
    }

    /// <summary>A volume's connection; HostGroup is always set (its Name is null for a private host connection).</summary>
    public class Connection
    {
        public Reference Host { get; set; }
        public Reference HostGroup { get; set; }
        public Reference Volume { get; set; }
        public int? Lun { get; set; }
    }

    public class PodArrayStatus
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
    }

    public class Pod
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<PodArrayStatus> Arrays { get; set; }
        public bool? Destroyed { get; set; }
        public int? LinkSourceCount { get; set; }
        public int? LinkTargetCount { get; set; }
        public string PromotionStatus { get; set; }
    }

    public class PodPatch
    {
        /// <summary>
        /// In this stub, only id, requestedPromotionState and promotionStatus are kept. The arrays,
        /// source, name, quiesce and mediatorTimeout arguments are ignored and have no property,
        /// unlike the library's generated model, which assigns each argument.
        /// </summary>
        public PodPatch(string id = null, object arrays = null, string requestedPromotionState = null,
            Reference source = null, string name = null, string promotionStatus = null, bool? quiesce = null,
            long? mediatorTimeout = null)
        {
            Id = id;
            RequestedPromotionState = requestedPromotionState;
            PromotionStatus = promotionStatus;
        }

        public string Id { get; set; }
        public string RequestedPromotionState { get; set; }
        public string PromotionStatus { get; set; }
    }

    public class PodReplicaLink
    {
        public Reference LocalPod { get; set; }
        public Reference RemotePod { get; set; }
        public List<Reference> Remotes { get; set; }
        public string Direction { get; set; }
        public bool? Paused { get; set; }
        public DateTime? RecoveryPoint { get; set; }
    }

    public class PodPerformance
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime? Time { get; set; }
    }

    public class PodPerformanceGetResponse
    {
        public PodPerformanceGetResponse(List<PodPerformance> items) { Items = items; }
        public List<PodPerformance> Items { get; }
    }

    public class ContainerDefaultProtection
    {
        public Reference Container { get; set; }
        public List<Reference> DefaultProtections { get; set; }
    }
}

namespace PureStorage.FlashArray.Rest.Client
{
    /// <summary>
    /// This stub carries only Data. The library's ApiResponse also exposes the HTTP status code and
    /// the response headers.
    /// </summary>
    public class ApiResponse<T>
    {
        public ApiResponse(T data) { Data = data; }
        public T Data { get; }
    }
}
