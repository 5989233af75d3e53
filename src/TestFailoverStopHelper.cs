/*
 * Works out where an ActiveDR target pod stands in a test failover and carries out the stop.
 * GetActiveDRTargetPodStatus combines three facts: whether the pod is promoted, whether every pod
 * volume carries the test failover tag, and, only for a pod that is not promoted, whether any pod
 * volume still has a connection. DisconnectVolumesAndDemotePod disconnects every given volume,
 * continuing past REST failures. It then demotes the pod and, when the demote returns 1,
 * eradicates the undo-demote pod.
 */
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;
using PureStorage.Rest2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelsaVio
{
    public abstract class TestFailoverStopHelperBase
    {
        /// <summary>
        /// Result of DisconnectVolumesAndDemotePod. FailedToDisconnectSomeVolumes is returned only
        /// when the demote itself succeeded.
        /// </summary>
        public enum CleanupResult
        {
            FailedToDisconnectSomeVolumes,
            TargetPodAlreadyDemoted,
            Success,
        }
        
        /// <summary>
        /// TargetPodInTestFailoverState is the only status for which the caller goes on to
        /// disconnect and demote.
        /// </summary>
        public enum ActiveDRTargetPodStatus
        {
            TargetPodInTestFailoverState,
            TargetPodPromotedButNotInFailoverState,
            TargetPodDemotedButNotAllVolumesDisconnected,
            TargetPodAlreadyInTestFailoverStoppedState,
        }
        public abstract ActiveDRTargetPodStatus GetActiveDRTargetPodStatus(SRMCommand command, PodLogicalArray localPod, IList<Volume> allPodVolumes);
        public abstract CleanupResult DisconnectVolumesAndDemotePod(SRMCommand command, IList<Volume> localVolumes, PodLogicalArray localPod);
    }

    public class TestFailoverStopHelperImpl : TestFailoverStopHelperBase
    {

        static bool AllVolumesInPodAreDisconnected(SRMCommand command, PodLogicalArray pod, IList<Volume> allPodVolumes)
        {
            // Host-group connections without a host count too, so any connection keeps the pod
            // from counting as disconnected.
            var podConnections = pod.GetAllVolumeConnectionsFromRest2Client(command, ignoreConnectionsWithoutHost: false);
            // Connection keys are compared against pod volume names translated by
            // TranslateToNameOfVolumeOrPgroupOnPhysicalArray. Connections of volumes outside the
            // pod are ignored.
            var physicalVolumeNamesAsSet = new HashSet<string>(allPodVolumes.Select(v => pod.TranslateToNameOfVolumeOrPgroupOnPhysicalArray(v.Name)));

            // The map is keyed by volume name; one connected pod volume is enough to return false.
            foreach (var volumeName in podConnections.Keys)
            {
                if (physicalVolumeNamesAsSet.Contains(volumeName) && podConnections[volumeName].Count > 0)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// A failed disconnect does not stop the loop or the demote, so the pod is demoted even
        /// when some volumes stay connected.
        /// </summary>
        public override CleanupResult DisconnectVolumesAndDemotePod(SRMCommand command, IList<Volume> localVolumes, PodLogicalArray localPod)
        {
            var failedToDisconnect = false;
            using var logger = command.MakeLogger();
            {
                logger.Verbose("Disconnecting volumes from all connections");
                foreach (var v in localVolumes)
                {
                    try
                    {
                        Utils.DisconnectVolume(command, localPod, v.Name);
                        
                    }
                    catch (PureRestException ex)
                    {
                        logger.Error("Cannot disconnect volume {0} from host/hostgroup", v.Name);
                        logger.Exception(ex);
                        failedToDisconnect = true;
                        continue;
                    }
                }

                logger.Verbose("Demoting pod {0}", localPod.Name);
                // A return of 1 is the only value treated as success. Any other value returns
                // TargetPodAlreadyDemoted, skips eradication and does not report disconnect
                // failures.
                var demoteResult = localPod.Demote(false, false);
                if (demoteResult == 1)
                {
                    logger.Verbose("Deleting destroyed repromote pod of {0}", localPod.Name);
                    localPod.EradicateUndoDemotePod(command);
                    return failedToDisconnect ? CleanupResult.FailedToDisconnectSomeVolumes : CleanupResult.Success;
                }
                else
                {
                    logger.Error("Failed to demote pod {0}.", localPod.Name);
                    return CleanupResult.TargetPodAlreadyDemoted;
                }
            }
            
            
        }

        /// <summary>
        /// The checks run in order. A promoted pod is classified by its tags alone. The connection
        /// query runs only for a pod that is not promoted: any connection means not all volumes are
        /// disconnected, and none means the stop is already done.
        /// </summary>
        public override ActiveDRTargetPodStatus GetActiveDRTargetPodStatus(SRMCommand command, PodLogicalArray localPod, IList<Volume> allPodVolumes)
        {
            using var logger = command.MakeLogger();

            var allPodVolumeNames = new HashSet<string>();
            foreach (Volume v in allPodVolumes)
            {
                // Tags are looked up by the logical names from GetLogicalName, while the
                // connection check uses the raw volume list.
                allPodVolumeNames.Add(localPod.GetLogicalName(v.Name));
            }
            var tagsOfVolumes = localPod.GetTagsOfVolumes(allPodVolumeNames);

            var allVolumesTaggedForTestFailover = Utils.AllVolumesInActiveDRPodAreTaggedWith(command, FailoverBase.TestFailoverTag, localPod, tagsOfVolumes, allPodVolumeNames);

            var localPodIsPromoted = localPod.GetPromotionStatus() == PodLogicalArray.Promoted;
            if (localPodIsPromoted && allVolumesTaggedForTestFailover)
            {
                return ActiveDRTargetPodStatus.TargetPodInTestFailoverState;
            }
            else if (localPodIsPromoted && !allVolumesTaggedForTestFailover)
            {
                return ActiveDRTargetPodStatus.TargetPodPromotedButNotInFailoverState;
            }

            else if (!AllVolumesInPodAreDisconnected(command, localPod, allPodVolumes))
            {
                return ActiveDRTargetPodStatus.TargetPodDemotedButNotAllVolumesDisconnected;
            }

            return ActiveDRTargetPodStatus.TargetPodAlreadyInTestFailoverStoppedState;
        }
    }
}
