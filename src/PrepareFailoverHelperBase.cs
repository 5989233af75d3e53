using System;
using System.Collections.Generic;
using PureStorage.FlashArray.Rest.Model;
namespace SelsaVio
{
    public abstract class PrepareFailoverHelperBase
    {
        /// <summary>
        /// Outcomes of the pod checks and demotion. The handler sorts them into errors and
        /// warnings.
        /// </summary>
        public enum PrepareFailoverResult
        {
            InvalidConsistencyGroup,
            TargetPodAlreadyPromotedButNotInFailoverState,
            TargetPodAlreadyPromoted,
            SourcePodAlreadyDemoted,
            TargetPodNotFound,
            ReplicaLinkNotFound,
            FailedToDemoteSourcePod,
            Success,
        }

        /// <summary>
        /// Maps each logical volume name to the names of the pgroups it currently belongs to.
        /// </summary>
        public abstract Dictionary<string, HashSet<string>> GetReplicatedVolumes(SRMCommand command, LogicalArray localArray);

        /// <summary>
        /// Helper function for isolating volume renaming
        /// for volumes not in active DR pods
        /// volumesToDemote are not vvols.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="localArray">LocalArray.</param>
        /// <param name="volumesToDemote">NonVvol volumes to demote.</param>
        public abstract HashSet<string> DemoteVolumes(ISRALogger logger, LogicalArray localArray, HashSet<string> volumesToDemote);

        public abstract bool DisconnectVolume(SRMCommand command, LogicalArray localArray, string volumeToDisconnect);

        public abstract HashSet<string> CreateHelperPGroup(SRMCommand command, Dictionary<string, HashSet<string>> originalVolumePGroupMap, LogicalArray localArray, HashSet<string> disconnectedVolumes);

        public abstract bool VolumeIsStretched(LogicalArray localArray, string sourceId);

        /// <summary>
        /// Given the consistency group ID (array ID) of the arrays containing the active DR pods,
        /// returns whether the local array is part of the active DR pod specified.
        /// </summary>
        /// <param name="localArray">LocalArray.</param>
        /// <param name="consistencyGroupId">consistencyGroupId.</param>
        /// <param name="podNameToPodMap">map of all pods to corresponding logical arrays</param>
        public abstract bool ConsistencyGroupIsValid(LogicalArray localArray, string consistencyGroupId, Dictionary<string, PodLogicalArray> podNameToPodMap);

        /// <summary>
        /// Returns null unless the pod has exactly one replica link.
        /// </summary>
        public abstract PodReplicaLink GetSinglePodReplicaLink(PodLogicalArray localPod);

        /// <summary>
        /// The pod part is null when the replica link or the target pod is missing.
        /// </summary>
        public abstract Tuple<PrepareFailoverResult, PodLogicalArray> GetTargetPodStatus(SRMCommand command, PodReplicaLink podReplicaLink, Dictionary<string, PodLogicalArray> podNameToPodMap);

        /// <summary>
        /// The string holds the exception message, and only on failure.
        /// </summary>
        public abstract Tuple<PrepareFailoverResult, string> DemoteSourcePod(SRMCommand command, PodLogicalArray localPod, bool useQuiesce);

        public abstract List<string> GetSourcePodVolumeNames(PodLogicalArray localPod);

    }
}
