/*
 * For each target volume, this finds the matching demoted volume on the peer array and detaches it
 * from the protection groups that target the local array. CleanupLeftoverDemotedVolumes loads all
 * protection groups, their volume members and their targets once. It then calls GetDemotedVolume
 * for each target volume, which tries the suffixed name first and then a tagged volume with the
 * original name. A found volume loses the test-failover tag and is removed from each matching
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;

namespace SelsaVio.Handlers
{
    public class ReverseReplicationHelperImpl : ReverseReplicationHelperBase
    {
        /// <summary>
        /// Looks first for "&lt;name&gt;-selsavio-demoted". If that is missing, it uses the volume
        /// with the original name, but only when it has the "selsavio-demoted" tag. Otherwise it
        /// returns default.
        /// </summary>
        private Volume GetDemotedVolume(LogicalArray peerArray, string volume, ISRALogger logger) 
        {
            // Both lookups below use the name returned by Utils.ExtractPeerVolumeName, not the raw
            // target name.
            var volumeNameWithoutSpecialPrefix = Utils.ExtractPeerVolumeName(volume);
            string demotedVolumeName = volumeNameWithoutSpecialPrefix + PrepareFailoverHandler.DemotedVolumeSuffix;
            logger.Verbose("Looking for demoted volume {0} on peer {1}", demotedVolumeName,
                peerArray.GetPhysicalArrayNameOfCurrentRestClient());

            var demotedVolume = Utils.VolumeExistsOnArray(logger, peerArray, demotedVolumeName);
            if (demotedVolume != default)
            {
                return demotedVolume;
            }
            logger.Verbose("Volume not found.. looking for volume with original name {0}.", volumeNameWithoutSpecialPrefix);
            
            // With the fallback, a volume with the original name counts only if it carries the
            // demoted tag, so an untagged volume of that name is not cleaned up.
            var originalVolume = Utils.VolumeExistsOnArray(logger, peerArray, volumeNameWithoutSpecialPrefix);
            if (originalVolume != default)
            {
                var tags = peerArray.GetTagsOfVolumes(new HashSet<string>{volumeNameWithoutSpecialPrefix});
                // A missing entry for the volume in the tag map counts as untagged, the same as an
                // entry without the demoted tag key, instead of throwing.
                if (!tags.ContainsKey(volumeNameWithoutSpecialPrefix) || !tags[volumeNameWithoutSpecialPrefix].ContainsKey(PrepareFailoverHandler.DemotedVolumeTag)) {
                    logger.Verbose("Demoted tag not found on volume {0}.", volumeNameWithoutSpecialPrefix);
                    return default;
                }
                return originalVolume;
            }

            return default;
        }

        public override void CleanupLeftoverDemotedVolumes(SRMCommand command, HashSet<string> targetVolumes,
            LogicalArray peerArray, string nameOfLocalArray)
        {
            using var logger = command.MakeLogger();
            // Groups, members and targets are read once, before the loop, so removals made inside
            // the loop are not reflected in these lists.
            var pgroups = peerArray.GetProtectionGroupsFromRest2Client();
            var pgroupsVolumes = peerArray.GetProtectionGroupVolumesFromRest2Client(pgroups.Select(p => p.Name).ToList());
            var targetPgroups = peerArray.GetProtectionGroupTargetsFromRest2Client(pgroups.Select(p => p.Name).ToList());
            foreach (var targetVolume in targetVolumes)
            {
                var demotedVolume = GetDemotedVolume(peerArray, targetVolume, logger);
                if (demotedVolume != default)
                {
                    var name = demotedVolume.Name;
                    logger.Verbose("Found demoted volume {0} on peer {1}", name, peerArray.GetPhysicalArrayNameOfCurrentRestClient());
                    peerArray.UntagVolumes(FailoverBase.TestFailoverTag, new List<string>{name});
                    // Collects the names of the protection groups whose members include the
                    // demoted volume; a volume in no group gives an empty set, and nothing is
                    // removed.
                    var pgroupsWithDemotedVolume = pgroupsVolumes.Where(pg => pg.Member.Name == demotedVolume.Name)
                        .ToList().Select(p => p.Group.Name).ToHashSet();
                    // Keeps only target rows for those groups whose target is the local array. For
                    // example, if groups A and B both hold the volume but only A targets the local
                    // array, only A is processed.
                    var targetGroups = targetPgroups.Where(pg =>
                        pgroupsWithDemotedVolume.Contains(pg.Group.Name) && pg.Member.Name == nameOfLocalArray);
                    logger.Verbose("Found {0} protection groups that contain the demoted volume to source array",
                        targetGroups.Count());
                    foreach (var targetGroup in targetGroups)
                    {
                        // Only a PureRestException is caught, so the remaining groups and volumes
                        // are still processed; any other exception ends the whole cleanup.
                        try
                        {
                            peerArray.RemoveVolumesFromPgroup(targetGroup.Group.Name, new[] {demotedVolume.Name});
                        }
                        catch (PureRestException e)
                        {
                            logger.Warning("Failed to remove volume from pgroup {0}.", targetGroup.Group.Name);
                            logger.Warning("Exception message: {0}", e.Message);
                            // The same tag key is applied once per group whose removal failed.
                            peerArray.TagVolumes(ReverseReplicationHandler.failedToRemoveTagKey, new List<string>{demotedVolume.Name});
                        }
                    }                     
                }
            }
        }
    }
}
