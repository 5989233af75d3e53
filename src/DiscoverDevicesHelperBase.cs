/*
 * Declares, with no bodies, the operations a concrete subclass must supply to find replicated
 * volumes on a local and a peer array and turn them into source, target and failed-over device
 * lists for an SRMCommand. The signatures link through shared types. Dictionaries keyed by volume
 * name and holding PureStorage.FlashArray.Rest.Model.Volume values, and maps from volume name to
 * lists of InitiatorGroup, are returned by some members and taken by others. No state or call
 * order is enforced here; any sequencing is left to callers and subclasses.
 */
using PureStorage.FlashArray.Rest;

namespace SelsaVio;

/// <summary>
/// Declares no fields, so a subclass gets all of its behaviour from its overrides of these abstract
/// members.
/// </summary>
public abstract class DiscoverDevicesHelperBase
{

    public abstract HashSet<String> GetSourceVolumes(SRMCommand command, LogicalArray localArray, LogicalArray peerArray);
    public abstract HashSet<String> GetSyncVolumes(SRMCommand command, LogicalArray localArray, LogicalArray peerArray);
    public abstract HashSet<string> GetTargetVolumes(SRMCommand command, LogicalArray localArray, LogicalArray peerArray, string cachedPeerArrayName);

    /// <summary>
    /// The volume dictionary has the shape GetOriginalOrDemotedVolumes returns, and
    /// volumeToConnections has the result type of GetVolumeReadWriteHosts, so both can be passed
    /// straight in.
    /// </summary>
    public abstract List<SourceDevice> GenerateSourceDetails(SRMCommand command, Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> originalOrDemotedSourceVolumes, Dictionary<string, List<InitiatorGroup>> volumeToConnections, LogicalArray localArray);
    /// <summary>
    /// The syncVolumes set has the HashSet type that GetSyncVolumes returns, so that result can be
    /// passed in directly.
    /// </summary>
    public abstract List<SourceDevice> GenerateSyncDetails(SRMCommand command, HashSet<string> syncVolumes, LogicalArray localArray, LogicalArray peerArray);

    public abstract Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> GetLocalArrayVolumesThatHavePeerAsSource(SRMCommand command, LogicalArray localArray, string peerArrayName);

    /// <summary>
    /// This member and GetFailedOverVolumes both take the dictionary type that
    /// GetLocalArrayVolumesThatHavePeerAsSource returns. Their results match the two volume
    /// dictionary parameters of GetTargetDevices.
    /// </summary>
    public abstract Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> GetTestFailedOverVolumes(SRMCommand command, Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> volumesWithPeerAsSource, LogicalArray localArray);
    public abstract Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> GetFailedOverVolumes(SRMCommand command, Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> volumesWithPeerAsSource, LogicalArray localArray);

    public abstract List<FailedOverTargetDevice> GetFailedOrTestFailedOverDevices(SRMCommand command, Dictionary<String, PureStorage.FlashArray.Rest.Model.Volume> failedOrTestFailedOverVolumes, Dictionary<string, List<InitiatorGroup>> volumeNameToConnections, LogicalArray peerArray, String cachedPeerArrayName);
    public abstract List<TargetDevice> GetTargetDevices(SRMCommand command, HashSet<string> targetVolumes, LogicalArray peerArray, Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> testFailedOverSourceVolumes, Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> failedOverSourceVolumes);

    //  Get a Dictionary that maps from volume name to a list of connections to that volume
    public abstract Dictionary<string, List<InitiatorGroup>> GetVolumeReadWriteHosts(SRMCommand command, Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> volumes, LogicalArray localArray);

    public abstract Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> GetOriginalOrDemotedVolumes(SRMCommand command, HashSet<String> volumes, LogicalArray localArray);

    /// <summary>
    /// This member and GetActiveDRTargetDevices take PodLogicalArray rather than LogicalArray, and
    /// this one needs no SRMCommand.
    /// </summary>
    public abstract Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> GetAllVolumesOnPodAsDictionary(PodLogicalArray localArray);
    
    public abstract List<TargetDevice> GetActiveDRTargetDevices(SRMCommand command, Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> volumes, PodLogicalArray peerArray);

    //  Active DR Test failover helpers.
    public abstract Dictionary<String, Dictionary<String, String>> GetTagsOfVolumesOfActiveDRpod(
        PodLogicalArray podLocal, 
        PodLogicalArray podPeer, 
        PureStorage.FlashArray.Rest.Model.PodReplicaLink rl,
        Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> volumesOfPod,    //  volumes of local pod
        Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> volumesOfPeerPod //  volumes of peer pod
    );
    /// <summary>
    /// Shares its parameter list with ExtractTestFailoverTimestamp: a tag key and value, the
    /// per-volume tag map with the shape GetTagsOfVolumesOfActiveDRpod returns, and the array's
    /// volumes. This member yields a volume dictionary and the other a long.
    /// </summary>
    public abstract Dictionary<String, PureStorage.FlashArray.Rest.Model.Volume> GetVolumesTaggedWith(
        String tagKey,
        String tagValue, 
        Dictionary<string, Dictionary<String, string>> allVolumeTags, 
        Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> arrayVolumes
    );
    public abstract long ExtractTestFailoverTimestamp(String tagKey, 
        String tagValue, 
        Dictionary<string, Dictionary<String, string>> allVolumeTags, 
        Dictionary<string, PureStorage.FlashArray.Rest.Model.Volume> arrayVolumes);

    // Active Sync-Repl helpers.
    public abstract void ReconnectSyncVolumes(SRMCommand command, HashSet<String> syncVolumes, LogicalArray localArray);
}
