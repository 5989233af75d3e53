/*
 * Handles prepareRestoreReplication by removing, on the local array, the helper volume made for
 * each requested device during failover. All the work happens in PrepareHandler through
 * ParseTargetDevices. Each device id is checked, its helper volume is found by failover suffix or
 * failover tag, and that volume is disconnected and eradicated; ProcessCommand does nothing. The
 * outcome for each id is kept in a dictionary, and WriteResponseDetails turns it into Success,
 * Success with a warning, or an error for each id in request order.
 */
using PureStorage.FlashArray.Rest;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;
using System;
using System.Collections.Generic;
using System.Xml;

namespace SelsaVio
{
    // Here, we eradicate the helper volumes with -selsavio-failover suffix (or the failover tag)
    // that were created on this array during failover.
    [SRMCommandHandler("prepareRestoreReplication", "PrepareRestoreReplicationResults", "PrepareRestoreReplicationParameters", RequiredArrays.LocalAndPeer)]
    class PrepareRestoreReplication : SRMCommandHandlerBase
    {
        /// <summary>
        /// SuccessWithWarning means no helper volume was found, which is reported as the step
        /// having already been done.
        /// </summary>
        private enum Result
        {
            Success,
            SuccessWithWarning,
            Fail,
        }

        /// <summary>
        /// Keyed by device id; a repeated id overwrites its earlier outcome.
        /// </summary>
        private Dictionary<string, Result> result = new Dictionary<string, Result>();
        /// <summary>
        /// Kept in request order with duplicates included, and walked again when writing the
        /// response.
        /// </summary>
        private List<string> inputTargetVolumes = new List<string>();

        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                CustomCode prepResult = PrepareArrays(command);
                if (prepResult != CustomCode.Success)
                    return prepResult;

                // Parsing here also eradicates the helper volumes, before ProcessCommand is
                // called.
                prepResult = ParseTargetDevices(command);
                if (prepResult != CustomCode.Success)
                    return prepResult;

                return CustomCode.Success;
            }
        }

        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            // Nothing remains to do, because PrepareHandler already did the work.
            return CustomCode.Success;
        }

        private CustomCode ParseTargetDevices(SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                // No Device nodes gives an empty array and no Devices element in the response.
                SRMCommand.Device[] targetDevices = command.Parameters.Devices ?? new SRMCommand.Device[0];
                logger.Verbose("There are {0} <Device> node(s).", targetDevices.Length);
                foreach (SRMCommand.Device targetDevice in targetDevices)
                {
                    string targetDeviceId = targetDevice.Id;
                    if (string.IsNullOrEmpty(targetDeviceId))
                    {
                        logger.Error("The <Device> node does not have an id attribute.");
                        // A missing id stops the command; devices handled before it keep their
                        // results.
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }

                    // If this is stretched, fail the command.
                    if (Utils.VolumeIsStretched(localArray, targetDeviceId))
                    {
                        logger.Warning("Device {0} is stretched; not attempting replication.", targetDeviceId);
                        // A stretched device fails the whole command, and it is not added to
                        // inputTargetVolumes.
                        return CustomCode.ErrorPodIsStretched;
                    }
                    // Added before the validity check so that invalid ids still get an error
                    // element.
                    inputTargetVolumes.Add(targetDeviceId);

                    if (!Utils.IsValidPeerDeviceId(targetDeviceId))
                    {
                        result[targetDeviceId] = Result.Fail;
                        logger.Error("{0} is not a valid target device. Ignored.", targetDeviceId);
                        continue;
                    }

                    logger.Verbose("Found target volume {0} from input", targetDeviceId);

                    // the helper volume carries the -selsavio-failover suffix appended during failover,
                    // or, where the array tags, the plain name and the failover tag.
                    string volumeName = Utils.ExtractPeerVolumeName(targetDeviceId);
                    // Looks for the suffixed name first, then for the plain name carrying the
                    // failover tag; null means neither exists.
                    Volume helperVolume = FailoverHelperImpl.GetVolumeWithSuffixOrVolumeWithTag(command, localArray, volumeName, volumeName + FailoverBase.NewVolumeSuffixFailover, FailoverBase.FailoverTag);
                    if (helperVolume != null)
                    {
                        try
                        {
                            Utils.DisconnectAndEradicateVolume(command, localArray, helperVolume.Name);
                            logger.Verbose("Successfully eradicated {0} from {1}", helperVolume.Name, cachedLocalArrayId);
                            result[targetDeviceId] = Result.Success;
                        }
                        catch (PureRestException ex)
                        {
                            logger.Error("Error trying to eradicate {0} from {1}", helperVolume.Name, cachedLocalArrayId);
                            logger.Exception(ex);
                            // An eradication failure is later reported as ErrorCannotDeleteVolume
                            // for this id.
                            result[targetDeviceId] = Result.Fail;
                        }
                        continue;
                    }

                    // No helper volume is taken to mean an earlier run removed it, so the id gets
                    // Success with a warning.
                    result[targetDeviceId] = Result.SuccessWithWarning;
                }
            }

            return CustomCode.Success;
        }

        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (var logger = command.MakeLogger())
            {
                if (inputTargetVolumes.Count > 0)
                {
                    writer.WriteStartElement("Devices");
                    foreach (string inputTargetVolume in inputTargetVolumes)
                    {
                        writer.WriteStartElement("Device");
                        writer.WriteAttributeString("id", inputTargetVolume);

                        // This lookup cannot miss, because every id in inputTargetVolumes was
                        // given an outcome before parsing moved on.
                        if (result[inputTargetVolume] == Result.Success)
                        {
                            writer.WriteElementString("Success", "");

                        }
                        else if (result[inputTargetVolume] == Result.SuccessWithWarning)
                        {
                            writer.WriteElementString("Success", "");
                            command.errorWriter.StartWarningsTag(writer);
                            command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningAlreadyPerformedPrepareRestoreReplication, inputTargetVolume);
                            command.errorWriter.EndWarningsTag(writer);
                        }
                        else
                        {
                            // Fail covers both an invalid id and a failed eradication.
                            command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotDeleteVolume, inputTargetVolume, cachedLocalArrayName);
                        }

                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
        }

        internal override void ResetHandler()
        {
        }
    }
}
