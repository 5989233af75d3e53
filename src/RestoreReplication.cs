using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;
using PureStorage.Rest2;
using System.Collections.Generic;
using System.Xml;

namespace SelsaVio
{
    /// <summary>
    /// This command is sent from the current (remote) DR array to reverse the replication direction for fail-back. Note that the volume on the remote DR array
    /// may not be online. In some cases, the volume may be expected to be on-line, and this command works.
    /// </summary>
    [SRMCommandHandler("restoreReplication",
                       "RestoreReplicationResults",
                       "RestoreReplicationParameters",
                       RequiredArrays.LocalAndPeer)]
    class RestoreReplication : SRMCommandHandlerBase
    {
        private enum Result : int
        {
            Success = 0,

            // This is a very specific case that indicates the volumes were renamed already. Dell SRM somehow uses
            // this to complete remediation.
            SuccessWithWarning,
            Missing,
            CannotRename,
            CannotReconnect,
        }

        // All volumes being inputted.
        private Dictionary<string, Result> result = new Dictionary<string, Result>();

        // All input volumes in list.
        private List<string> inputSourceVolumes = new List<string>();

        // Initial volume to host mapping before renaming.
        private Dictionary<string, List<string>> volumeToHostMapping = new Dictionary<string, List<string>>();

        // Initial volume to host group mapping before renaming.
        private Dictionary<string, List<string>> volumeToHGroupMapping = new Dictionary<string, List<string>>();

        // Volume to error mapping
        private Dictionary<string, string> volumeToErrorMapping = new Dictionary<string, string>();

        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                var result = PrepareArrays(command);
                if (result != CustomCode.Success)
                    return result;
            }
            return CustomCode.Success;
        }

        /// <summary>
        /// Parsing runs here, not in PrepareHandler, because it renames volumes on the array. The
        /// order matters: volumes are renamed first, then reconnected, then the helper groups are
        /// removed.
        /// </summary>
        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                var result = ParseSourceDevices(command);
                if (result != CustomCode.Success)
                    return result;

                ConnectVolumes(command);

                EradicateHelperPGroups(command);

                return CustomCode.Success;
            }
        }

        /// <summary>
        /// This is parsing phase that loops through all the device inputs and builds a 
        /// mapping table for remote and local volumes "volumeMaps".
        /// If any problems are found, the mapping table will be empty which later aborts execution.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private CustomCode ParseSourceDevices(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                var sourceDevices = command.Parameters.Devices ?? new SRMCommand.Device[] { };
                logger.Verbose("There are {0} <Device> node(s)", sourceDevices.Length);

                foreach (var device in sourceDevices)
                {
                    var volumeName = device.Id;
                    // A missing id aborts the whole command, even when earlier devices in the same
                    // request were already renamed.
                    if (string.IsNullOrEmpty(volumeName))
                    {
                        logger.Error("The <Device> node does not have an id attribute.");
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }

                    // Early abort if we deal with a stretched volume
                    if (Utils.VolumeIsStretched(localArray, volumeName))
                    {
                        logger.Warning("Device {0} is stretched; not attempting replication.", volumeName);
                        return CustomCode.ErrorPodIsStretched;
                    }

                    logger.Verbose("Parsed out volume name {0}", volumeName);
                    // The name is recorded before the lookup so that every parsed device gets a
                    // Device element in the response. Each path below sets result for it.
                    inputSourceVolumes.Add(volumeName);

                    // The demoted volume carries the -selsavio-demoted suffix, or, where the array
                    // tags, the plain name and the demoted tag.
                    var demotedVolumeName = volumeName + PrepareFailoverHandler.DemotedVolumeSuffix;
                    var volume = FailoverHelperImpl.GetVolumeWithSuffixOrVolumeWithTag(command, localArray, volumeName, demotedVolumeName, PrepareFailoverHandler.DemotedVolumeTag);
                    if (volume == null)
                    {
                        // However the volume never renamed? Check existence.
                        logger.Verbose("Demoted volume {0} does not exist", demotedVolumeName);

                        // No demoted copy but the plain name exists means a previous run already
                        // renamed it. This is reported as success with a warning, so the command
                        // can be repeated.
                        volume = Utils.VolumeExistsOnArray(logger, localArray, volumeName);
                        if (volume == null)
                        {
                            logger.Error("Error: volume {0} is not found on array {1}", volumeName, cachedLocalArrayId);
                            result[volumeName] = Result.Missing;
                            continue;
                        }
                        else
                        {
                            logger.Verbose("Volume {0} already renamed.", volumeName);
                            result[volumeName] = Result.SuccessWithWarning;
                        }
                    }
                    else
                    {
                        // This renames and thus re-admits the volume (for the first time) to the local site.
                        try
                        {
                            // The demoted volume gets its original name back, or loses its demoted
                            // tag. Hosts are connected later by that name.
                            if (volume.Name.EndsWith(PrepareFailoverHandler.DemotedVolumeSuffix))
                                volume = localArray.RenameVolumeFromRest2(volume.Name, volumeName);
                            else
                                localArray.UntagVolumes(PrepareFailoverHandler.DemotedVolumeTag, new List<string> { volume.Name });
                            result[volumeName] = Result.Success;
                        }
                        catch (PureRestException pex)
                        {
                            logger.Error("Cannot rename volume {0} to {1}.", demotedVolumeName, volumeName);
                            logger.Exception(pex);

                            result[volumeName] = Result.CannotRename;
                        }
                    }

                    // Save host and host group mapping for later connection.
                    if (device.ReplicationSettings != null)
                    {
                        var hostGroups = new List<string>(device.ReplicationSettings.HostGroups ?? new string[] { });
                        volumeToHGroupMapping[volumeName] = hostGroups;

                        var hosts = new List<string>(device.ReplicationSettings.Hosts ?? new string[] { });
                        volumeToHostMapping[volumeName] = hosts;
                    }
                }
            }
            return CustomCode.Success;
        }

        /// <summary>
        /// After previous loop has established the volume association, we then connect then to previous
        /// hosts and host groups. The volume map should not be empty, but in case it is, the RestoreReplication
        /// function will end too soon.
        /// </summary>
        /// <param name="command"></param>
        private void ConnectVolumes(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                foreach (var srcName in inputSourceVolumes)
                {
                    // Skip bad volumes.
                    if (result[srcName] != Result.Success && result[srcName] != Result.SuccessWithWarning)
                    {
                        logger.Error("{0} was not successfully renamed. Ignored", srcName);
                        continue;
                    }

                    try
                    {
                        // 1. Disconnect this volume
                        Utils.DisconnectVolume(command, localArray, srcName);

                        // 2. Connect the volume to host groups
                        foreach (var hostGroup in volumeToHGroupMapping.GetValueOrDefault(srcName, new List<string>()))
                        {
                            logger.Verbose("Connecting volume {0} to host group {1}", srcName, hostGroup);
                            Utils.ConnectVolumeToHGroup(command, localArray, srcName, hostGroup);
                        }

                        // 3. Connect the volume to hosts
                        foreach (var host in volumeToHostMapping.GetValueOrDefault(srcName, new List<string>()))
                        {
                            logger.Verbose("Connecting volume {0} to host {1}", srcName, host);
                            Utils.ConnectVolumeToHost(command, localArray, srcName, host);
                        }
                    }
                    catch (PureRestException pex)
                    {
                        logger.Error("Could not connect volume {0} to a host or host group.", srcName);
                        logger.Exception(pex);

                        // The exception text is kept for the response. Connections made before the
                        // failure stay in place.
                        volumeToErrorMapping[srcName] = $"{pex}";
                        result[srcName] = Result.CannotReconnect;
                    }
                }
            }
        }

        /// <summary>
        /// When we restore replication and have the volume failed back,
        /// the helper protection groups created internally in SRA should
        /// be removed (so as to avoid proliferation).
        /// </summary>
        /// <param name="command"></param>
        private void EradicateHelperPGroups(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                foreach (var pgroup in localArray.GetProtectionGroupsFromRest2Client())
                {
                    // Yes I know this is clunky but better than job failure because inability to delete the PGroup
                    if (localArray.GetLogicalName(pgroup.Name).StartsWith(PrepareFailoverHandler.FailoverHelperPGroupPrefix))
                    {
                        logger.Verbose("Eradicating helper pgroup {0}", pgroup.Name);
                        // Destroy comes before eradicate because eradication applies to an already
                        // destroyed group. Any exception here escapes ProcessCommand.
                        localArray.DestroyProtectionGroup(pgroup.Name);
                        localArray.EradicateProtectionGroup(pgroup.Name);
                    }
                }
            }
        }

        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (var logger = command.MakeLogger())
            {
                // Now write out the replication result for each local volume.
                if (inputSourceVolumes.Count > 0)
                {
                    writer.WriteStartElement("Devices");

                    foreach (var volumeName in inputSourceVolumes)
                    {
                        writer.WriteStartElement("Device");
                        writer.WriteAttributeString("id", volumeName);

                        // Each result value maps to one error code. Success and SuccessWithWarning
                        // both fall through to the Success element.
                        if (result[volumeName] == Result.Missing)
                        {
                            command.errorWriter.AppendSingleError(
                                writer,
                                CustomCode.ErrorCannotFindVolume,
                                volumeName, cachedLocalArrayName);
                        }
                        else if (result[volumeName] == Result.CannotReconnect)
                        {
                            command.errorWriter.AppendSingleError(
                                writer, 
                                CustomCode.ErrorVolumeConnectionFailed,
                                volumeName, volumeToErrorMapping[volumeName]);
                        }
                        else if (result[volumeName] == Result.CannotRename)
                        {
                            command.errorWriter.AppendSingleError(
                                                writer,
                                                CustomCode.ErrorCannotRenameVolume,
                                                volumeName + PrepareFailoverHandler.DemotedVolumeSuffix, volumeName, cachedLocalArrayName);
                        }
                        else
                        {
                            // An empty Success element marks the device as restored. The warning
                            // below marks it as already restored before.
                            writer.WriteElementString("Success", "");

                            // This is a warning, spitting out warnings.
                            if (result[volumeName] == Result.SuccessWithWarning)
                            {
                                command.errorWriter.StartWarningsTag(writer);
                                command.errorWriter.AppendSingleWarning(
                                    writer,
                                    CustomCode.WarningAlreadyPerformedRestoreReplication,
                                    volumeName);
                                command.errorWriter.EndWarningsTag(writer);
                            }
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
        }

        internal override void ResetHandler()
        {
            // Every collection is recreated so that a reused handler starts the next command with
            // no leftover volumes or results.
            result = new Dictionary<string, Result>();
            inputSourceVolumes = new List<string>();
            volumeToHostMapping = new Dictionary<string, List<string>>();
            volumeToHGroupMapping = new Dictionary<string, List<string>>();
            volumeToErrorMapping = new Dictionary<string, string>();
        }
    }
}
