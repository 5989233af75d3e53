/*
 * Command handlers for a storage replication adapter: each class answers one SRM command named in
 * its SRMCommandHandler attribute, and talks to the arrays through their REST client when the
 * attribute asks for local and peer arrays. Every handler follows the same four overrides.
 * PrepareHandler connects arrays and parses request parameters into fields, ProcessCommand does
 * the array work and records per-device outcomes in more fields, WriteResponseDetails turns those
 * fields into XML, and ResetHandler clears some of them. Values flow between the steps only
 * through instance fields, so the writer step depends on what the earlier steps stored. The query
 * handlers need no arrays and mostly write fixed or assembly-derived data.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml;
using System.Xml.Serialization;
using PureStorage.Rest;
using PureStorage.FlashArray.Rest;
using Connection = PureStorage.FlashArray.Rest.Model.Connection;
using Volume = PureStorage.FlashArray.Rest.Model.Volume;
namespace SelsaVio
{
    /* ***************************************************************** */

    [SRMCommandHandler("prepareReverseReplication", "PrepareReverseReplicationResults", "PrepareReverseReplicationParameters", RequiredArrays.LocalAndPeer)]
    class PrepareReverseReplicationHandler : SRMCommandHandlerBase
    {
        /// <summary>
        /// Ids of requested devices that are not stretched; only these are checked in
        /// CheckIdempotency, and a set collapses a repeated id into one entry.
        /// </summary>
        private HashSet<string> inputTargetVolumes = new HashSet<string>();
        /// <summary>
        /// Ids of stretched devices; no array work is done for them, and each is reported as
        /// Success.
        /// </summary>
        private HashSet<string> stretchedVolumes = new HashSet<string>();
        /// <summary>
        /// Outcome per entry of inputTargetVolumes, keyed by the request id; WriteResponseDetails
        /// indexes it for every such id, so each one must get an entry during ProcessCommand.
        /// </summary>
        private Dictionary<string, PrepareReverseResult> prepareResult = new Dictionary<string, PrepareReverseResult>();

        /// <summary>
        /// Outcome categories chosen in CheckIdempotency; the switch in WriteResponseDetails turns
        /// each one into Success, a warning or an error element.
        /// </summary>
        private enum PrepareReverseResult {
            Success,
            Warning,
            WarningActiveSnapWithSuffixPreparedForReverseFound,
            Error,
            ErrorPodIsStretched,
            ErrorCannotSnapshot
        }

        /// <summary>
        /// Base snapshot suffix written on the marker snapshot; it is also the substring used to
        /// find earlier markers, so the numbered variants still match.
        /// </summary>
        internal const string PreparedForReverse = "PrepareReverse";

        /// <summary>
        /// Arrays are prepared first because ParseTargetDevices asks localArray whether each volume
        /// is stretched; the first step that does not return Success ends the chain with its code.
        /// </summary>
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                CustomCode rc;

                rc = PrepareArrays(command);
                if (rc != CustomCode.Success)
                    return rc;

                rc = ParseTargetDevices(command);
                if (rc != CustomCode.Success)
                    return rc;

                rc = ParseConsistencyGroups(command);
                if (rc != CustomCode.Success)
                    return rc;

                return CustomCode.Success;
            }

        }

        /// <summary>
        /// Always returns Success: failures for a single volume are stored in prepareResult and
        /// surface only as per-device errors in the response.
        /// </summary>
        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                CheckIdempotency(command);

                return CustomCode.Success;
            }
        }

        /// <summary>
        /// For each target volume, this looks for the demoted copy (the volume name plus
        /// DemotedVolumeSuffix), falls back to the volume itself only if that volume carries the
        /// demoted tag, and then makes sure a marker snapshot with the PreparedForReverse suffix
        /// exists on whichever volume it found. Every path through the loop stores an outcome for
        /// volumeKey. A PureRestException while creating the snapshot is caught, but any other
        /// exception leaves the loop.
        /// </summary>
        private void CheckIdempotency(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                foreach (var volumeKey in this.inputTargetVolumes)
                {
                    // If the underlying pod exists and has been stretched, we have a problem
                    if (this.localArray.IsStretchedPod())
                    {
                        // IsStretchedPod is asked of the local array without the volume name, so
                        // when it returns true every volume in the loop gets ErrorPodIsStretched.
                        this.prepareResult[volumeKey] = PrepareReverseResult.ErrorPodIsStretched;
                        continue;
                    }

                    //if the demoted version of the volume doesn't exist, we fall back to the volume itself
                    var baseVolume = Utils.VolumeExistsOnArray(log, this.localArray, volumeKey + PrepareFailoverHandler.DemotedVolumeSuffix, null);

                    // A null result means no demoted copy exists, so the plain volume must exist
                    // and carry the demoted tag before it is accepted.
                    if (baseVolume == null)
                    {
                        baseVolume = Utils.VolumeExistsOnArray(log, this.localArray, volumeKey, null);

                        if (baseVolume == null)
                        {
                            log.Error("Volume {0} does not exist. Invalid state for reverse replication", volumeKey);
                            // Reported later as ErrorCannotFindVolume, with the local array name.
                            this.prepareResult[volumeKey] = PrepareReverseResult.Error;
                            continue;
                        }
                        //In this case we need to make sure we're in a valid state where the volume has been demoted by reconcile.  We check
                        //by ensuring the volume has been tagged as demoted.
                        var demotedTagState = localArray.GetTagsOfVolumes(new HashSet<string> { volumeKey });

                        // A volume with no tags at all is not present in the returned map, so it
                        // is treated the same as a volume whose tags lack "selsavio-demoted".
                        if (!demotedTagState.ContainsKey(volumeKey) || (demotedTagState.ContainsKey(volumeKey) && !demotedTagState[volumeKey].ContainsKey(PrepareFailoverHandler.DemotedVolumeTag)))
                        {
                            log.Error("Volume {0} doesn't have demoted tag. Invalid state for reverse replication", volumeKey);
                            // This case also maps to the ErrorCannotFindVolume error in the
                            // response, the same as a missing volume.
                            this.prepareResult[volumeKey] = PrepareReverseResult.Error;
                            continue;
                        }

                    }

                    // Reached either with the demoted copy, which skips the tag check, or with the
                    // plain volume once it has the demoted tag.
                    log.Verbose("Volume {0} exists. Checking for presence of snapshot for idempotency", baseVolume.Name);

                    // The REST call runs once. The Where filters stay lazy over the fetched Items,
                    // so each later Count() re-filters that same list and never sees the snapshot
                    // created below. Matching is by substring, so a name like
                    // "vol.PrepareReverse-3" matches too.
                    var snapshots = localArray.rest2Client.API.Get_VolumeSnapshots(null, null, null, null, null, null, null, null, null, null, new List<string> { baseVolume.Name }, null, null, null).Data.Items.Where(s=>s.Name.Contains(PrepareReverseReplicationHandler.PreparedForReverse) && s.Name.Contains(baseVolume.Name));

                    // A snapshot with TimeRemaining set has been destroyed and is waiting for
                    // eradication; all other matches are still active.
                    var pendingEradications = snapshots.Where(s=>s.TimeRemaining.HasValue);

                    // Examples: no matches means create the marker and report Success; two active
                    // and none pending means skip and report Warning; one active and one pending
                    // means create and report WarningActiveSnapWithSuffixPreparedForReverseFound;
                    // one pending and none active means create and report Success.
                    if (!(snapshots.Count() > 0 && pendingEradications.Count() == 0)) //Unless only active snapshots with the PreparedForReverse suffix exist, we need to create one to indicate that prepare_reverse has been called.
                    {
                        try
                        {
                            // The suffix must not collide with any existing match, pending or
                            // active, because the array rejects a duplicate snapshot name.
                            string snapshotSuffix = PrepareReverseReplicationHandler.PreparedForReverse;
                            int suffixCount = 0;
                            // The check compares against "<volume>.<suffix>". Example: if
                            // "vol.PrepareReverse" and "vol.PrepareReverse-1" both exist, the loop
                            // stops at suffix "PrepareReverse-2".
                            while(snapshots.Where(s=>s.Name.Equals(baseVolume.Name+"."+snapshotSuffix)).Count() > 0)
                            {
                                snapshotSuffix = "PrepareReverse-"+(++suffixCount).ToString();
                            }

                            log.Verbose("Creating snapshot for volume {0} for indicating idempotency. Using volume suffix {1}.", baseVolume.Name, snapshotSuffix);

                            // The snapshot is taken of baseVolume, so it lands on the demoted copy
                            // when that copy was found, not on volumeKey.
                            localArray.rest2Client.API.Post_VolumeSnapshots(new PureStorage.FlashArray.Rest.Model.VolumeSnapshotPost(null, snapshotSuffix), null, null, null, null, new List<string> { baseVolume.Name }, null);

                            //if some of the matching snapshots are not pending eradication, the snapshot
                            //from a previous reprotect didn't get cleaned up, so we should set status code to indicate that.
                            if (snapshots.Count() > pendingEradications.Count())
                            {
                                // Both counts come from the list fetched before the Post, so this
                                // compares only snapshots that already existed.
                                log.Warning("There're active snapshot(s) with suffix PreparedForReverse for volume {0}, which means the snapshot from previous reprotect wasn't destroyed successfully.", baseVolume.Name);
                                this.prepareResult[volumeKey] = PrepareReverseResult.WarningActiveSnapWithSuffixPreparedForReverseFound;
                            }
                            else
                            {
                                // Every earlier match was pending eradication, or there were none,
                                // so this call is the first live marker.
                                this.prepareResult[volumeKey] = PrepareReverseResult.Success;
                            }
                        }
                        catch (Exception e) when (e is PureRestException)
                        {
                            // Only PureRestException is handled here; the volume is marked
                            // ErrorCannotSnapshot and the loop moves on to the next volume.
                            log.Error("Failed to create snapshot for PrepareReverseReplication idempotency for {0}", baseVolume.Name);
                            log.Exception(e);
                            this.prepareResult[volumeKey] = PrepareReverseResult.ErrorCannotSnapshot;
                            // One field holds the message for all volumes, so when several
                            // snapshots fail, each ErrorCannotSnapshot device reports the last
                            // message.
                            this.snapshotErrorFromPurity = e.Message;
                        }
                    }
                    else
                    {
                        log.Warning("Snapshot exists for volume {0}.  Returning warning indicating PrepareReverse already called.", baseVolume.Name);
                        // At least one match exists and none is pending eradication, so an earlier
                        // call already left a live marker and nothing is created.
                        this.prepareResult[volumeKey] = PrepareReverseResult.Warning;
                    }
                }
            }
        }

        /// <summary>
        /// Set only when the request holds exactly one consistency group; it is echoed back with
        /// Success.
        /// </summary>
        private String inputConsistencyGroup = null;
        /// <summary>
        /// Array error text from the last failed snapshot creation, passed into the
        /// ErrorCannotSnapshot response.
        /// </summary>
        private String snapshotErrorFromPurity = null;

        /// <summary>
        /// Sorts each requested device into stretched or target volumes by asking localArray, so
        /// PrepareArrays must have run first. A missing Devices array is treated as empty. The
        /// first device without an id aborts with ErrorEmptyOrMissingDeviceID, and ids parsed
        /// before it stay in the sets.
        /// </summary>
        private CustomCode ParseTargetDevices(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                var targetDevices = command.Parameters.Devices ?? new SRMCommand.Device[] { };
                log.Verbose("There are {0} <Device> node(s).", targetDevices.Length);

                foreach (var targetDevice in targetDevices)
                {
                    var id = targetDevice.Id;

                    if (string.IsNullOrEmpty(id))
                    {
                        log.Error("The <Device> node does not have an id attribute.");

                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }

                    if (Utils.VolumeIsStretched(this.localArray, id))
                    {
                        log.Verbose("Found stretched device {0}", id);
                        this.stretchedVolumes.Add(id);
                    }
                    else
                    {
                        log.Verbose("Found target device {0}", id);
                        this.inputTargetVolumes.Add(id);
                    }
                }
            }

            return CustomCode.Success;
        }

        /// <summary>
        /// Zero groups is accepted and one is stored; two or more is rejected. A group without an
        /// id returns the same code used for a device without an id.
        /// </summary>
        private CustomCode ParseConsistencyGroups(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                var consistencyGroups = command.Parameters.ConsistencyGroups ?? new SRMCommand.ConsistencyGroup[] { };
                log.Verbose("Found {0} <ConsistencyGroup> node(s):", consistencyGroups.Length);

                if (consistencyGroups.Length == 1)
                {
                    var id = consistencyGroups[0].Id;

                    if (string.IsNullOrEmpty(id))
                    {
                        log.Error("The <ConsistencyGroup> node does not have an id attribute.");
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }

                    log.Verbose("Found ConsistencyGroup with id {0}: ", id);
                    this.inputConsistencyGroup = id;
                }
                else if (consistencyGroups.Length > 1)
                {
                    log.Error("Found more than one consistency group in request.");
                    return CustomCode.ErrorMultipleConsistencyOrTargetGroupsFound;
                }
            }

            return CustomCode.Success;
        }

        /// <summary>
        /// Writes an optional ConsistencyGroups element and then one Device element per target and
        /// stretched volume. The outcome of each target comes from prepareResult. Error outcomes
        /// write an error element but no Success element. Warning outcomes write Success followed
        /// by a single-entry warnings block.
        /// </summary>
        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (var log = command.MakeLogger())
            {
                if (inputConsistencyGroup != null)
                {
                    writer.WriteStartElement("ConsistencyGroups");
                    {
                        writer.WriteStartElement("ConsistencyGroup");
                        writer.WriteAttributeString("id", inputConsistencyGroup);
                        writer.WriteElementString("Success", "");
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }

                // Both sets are checked, so a request holding only stretched devices still gets a
                // Devices element.
                if (this.inputTargetVolumes.Count > 0 || this.stretchedVolumes.Count > 0)
                {
                    writer.WriteStartElement("Devices");
                    {
                        foreach (var volume in this.inputTargetVolumes)
                        {
                            writer.WriteStartElement("Device");
                            writer.WriteAttributeString("id", volume);

                            // The dictionary indexer throws if CheckIdempotency stored no entry
                            // for this id.
                            switch (prepareResult[volume])
                            {
                                case PrepareReverseResult.Success:
                                    writer.WriteElementString("Success", "");
                                    break;
                                case PrepareReverseResult.Warning:
                                    writer.WriteElementString("Success", "");

                                    command.errorWriter.StartWarningsTag(writer);
                                    command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningAlreadyPerformedPrepareReverseReplication, volume);
                                    command.errorWriter.EndWarningsTag(writer);
                                    break;
                                case PrepareReverseResult.WarningActiveSnapWithSuffixPreparedForReverseFound:
                                    writer.WriteElementString("Success", "");

                                    command.errorWriter.StartWarningsTag(writer);
                                    command.errorWriter.AppendSingleWarning(writer, CustomCode.WarningActiveSnapWithSuffixPreparedForReverseFound, volume);
                                    command.errorWriter.EndWarningsTag(writer);
                                    break;
                                case PrepareReverseResult.Error:
                                    command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotFindVolume, volume, this.cachedLocalArrayName);
                                    break;
                                case PrepareReverseResult.ErrorPodIsStretched:
                                    command.errorWriter.AppendSingleError(writer, CustomCode.ErrorPodIsStretched);
                                    break;
                                case PrepareReverseResult.ErrorCannotSnapshot:
                                    command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotSnapshot, this.snapshotErrorFromPurity);
                                    break;
                                default:
                                    // Leaves the Device element with only its id attribute.
                                    break;
                            }

                            writer.WriteEndElement();
                        }

                        // Stretched devices are not checked at all and always answer Success.
                        foreach (var volume in this.stretchedVolumes)
                        {
                            writer.WriteStartElement("Device");
                            writer.WriteAttributeString("id", volume);
                            writer.WriteElementString("Success", "");
                            writer.WriteEndElement();
                        }
                    }
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Only prepareResult is replaced; the device sets, the consistency group and the stored
        /// snapshot error keep their values.
        /// </summary>
        internal override void ResetHandler()
        {
            this.prepareResult = new Dictionary<string, PrepareReverseResult>();
        }
    }

    /* ***************************************************************** */

    [SRMCommandHandler("queryCapabilities", "AdapterCapabilities", null, RequiredArrays.None)]
    class QueryCapabilitiesHandler : SRMCommandHandlerBase
    {
        /// <summary>
        /// RequiredArrays.None in the attribute means no array connection is prepared, and there is
        /// nothing to parse.
        /// </summary>
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                return CustomCode.Success;
            }
        }

        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                return CustomCode.Success;
            }
        }

        internal override void ResetHandler()
        {
        }

        /// <summary>
        /// Writes four sections in fixed order: supported replication software, array models,
        /// features and commands. Only the NVMe entries and the command list vary between runs.
        /// </summary>
        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (var log = command.MakeLogger())
            {
                writer.WriteStartElement("ReplicationSoftwares");
                {
                    writer.WriteStartElement("ReplicationSoftware");
                    writer.WriteElementString("Name", "Purity Operating Environment");
                    writer.WriteElementString("Version", "6.1.0 or higher");
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                writer.WriteStartElement("ArrayModels");
                {
                    // The vendor comes from the assembly Company attribute, and the same vendor is
                    // written for every model in the list.
                    var vendorName = Utils.GetAssemblyAttribute<AssemblyCompanyAttribute>("Company");
                    var arrayModels = new[] { "FlashArray//m", "FlashArray//X", "FlashArray//C", "FlashArray//XL", "FlashArray//E" };

                    foreach (var arrayModel in arrayModels)
                    {
                        writer.WriteStartElement("ArrayModel");
                        writer.WriteElementString("Name", arrayModel);
                        writer.WriteElementString("Vendor", vendorName);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();

                writer.WriteStartElement("Features");
                {
                    // Devices are identified by WWN. Only when the NvmeSupport setting reads true
                    // are NGUID identification and the NVMe protocol added, at the two checks
                    // below.
                    writer.WriteElementString("DeviceIdentification", "wwn");

                    if (Utils.GetSetting("NvmeSupport", false))
                        writer.WriteElementString("NvmeDeviceIdentification", "nguid");

                    // The empty elements here and for StretchedStorage advertise features by their
                    // presence alone.
                    writer.WriteStartElement("DynamicAccessRestriction");
                    writer.WriteEndElement();

                    writer.WriteStartElement("Protocols");
                    writer.WriteElementString("Protocol", "FC");
                    writer.WriteElementString("Protocol", "iSCSI");

                    if (Utils.GetSetting("NvmeSupport", false))
                        writer.WriteElementString("Protocol", "NVMe");

                    writer.WriteEndElement();

                    writer.WriteStartElement("StretchedStorage");
                    writer.WriteEndElement();

                }
                writer.WriteEndElement();

                writer.WriteStartElement("Commands");
                {
                    var commands = new List<string>();
                    // Every type in this assembly that Utils.IsValidHandler accepts is listed by
                    // its attribute command name, so a new handler class appears here without any
                    // change to this code.
                    foreach (var type in System.Reflection.Assembly.GetExecutingAssembly().GetTypes())
                    {
                        if (Utils.IsValidHandler(type))
                        {
                            var cmd = Utils.GetCommandAttribute(type).commandName;
                            // The UnknownCommand entry is left out of the advertised list.
                            if (cmd != "UnknownCommand")
                                commands.Add(cmd);
                        }
                    }

                    // Sorting gives a stable order that does not depend on the reflection order of
                    // GetTypes.
                    commands.Sort();

                    foreach (var cmd in commands)
                    {
                        writer.WriteStartElement("Command");
                        writer.WriteAttributeString("name", cmd);
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();
            }
        }
    }

    /* ***************************************************************** */

    [SRMCommandHandler("queryConnectionParameters", "AdapterConnectionParameters", null, RequiredArrays.None)]
    class QueryConnectionParametersHandler : SRMCommandHandlerBase
    {
        /* ===================================== */

        private class ConnectionParameters
        {
            /// <summary>
            /// Immutable holder for the id and the title and hint text shown for one array
            /// connection and its address, username and password fields.
            /// </summary>
            internal readonly string connectionId;
            internal readonly string connectionTitle;
            internal readonly string connectionHint;
            internal readonly string addressId;
            internal readonly string addressTitle;
            internal readonly string addressHint;
            internal readonly string usernameTitle;
            internal readonly string usernameHint;
            internal readonly string passwordTitle;
            internal readonly string passwordHint;

            /// <summary>
            /// The parameter order (connectionId, addressId, then the title and hint pairs) differs
            /// from the field order, so callers must pass the address id second.
            /// </summary>
            public ConnectionParameters(string connectionId, string addressId, string connectionTitle,
                    string connectionHint, string addressTitle, string addressHint, string usernameTitle, 
                    string usernameHint, string passwordTitle, string passwordHint)
            {
                this.connectionId = connectionId;
                this.addressId = addressId;
                this.connectionTitle = connectionTitle;
                this.connectionHint = connectionHint;
                this.addressTitle = addressTitle;
                this.addressHint = addressHint;
                this.usernameTitle = usernameTitle;
                this.usernameHint = usernameHint;
                this.passwordTitle = passwordTitle;
                this.passwordHint = passwordHint;
            }
        }

        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                return CustomCode.Success;
            }
        }

        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                return CustomCode.Success;
            }
        }

        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (var log = command.MakeLogger())
            {
                // Local array first and then the peer, each keyed by the base class key, with
                // literal address ids.
                WriteConnection(command, writer, new ConnectionParameters(
                        LocalArrayKey, "localArrayAddress", Strings.PrimaryArrayTitle, Strings.PrimaryArrayHint, Strings.PrimaryAddressTitle, Strings.PrimaryAddressHint, Strings.PrimaryUsernameTitle,
                        Strings.PrimaryUsernameHint, Strings.PrimaryPasswordTitle, Strings.PrimaryPasswordHint));
                WriteConnection(command, writer, new ConnectionParameters(
                        PeerArrayKey, "peerArrayAddress", Strings.SecondaryArrayTitle, Strings.SecondaryArrayHint, Strings.SecondaryAddressTitle, Strings.SecondaryAddressHint, Strings.SecondaryUsernameTitle, 
                        Strings.SecondaryUsernameHint, Strings.SecondaryPasswordTitle, Strings.SecondaryPasswordHint));
            }
        }

        /// <summary>
        /// Writes one Connection element holding one Address, a Username and a Password block, each
        /// with a Title and a Hint; the elements open and close in matching pairs.
        /// </summary>
        private void WriteConnection(SRMCommand command, XmlWriter writer, ConnectionParameters connection)
        {
            using (var log = command.MakeLogger())
            {
                writer.WriteStartElement("Connection");
                writer.WriteAttributeString("id", connection.connectionId);
                writer.WriteElementString("Title", connection.connectionTitle);
                writer.WriteElementString("Hint", connection.connectionHint);
                writer.WriteStartElement("Addresses");
                {
                    writer.WriteStartElement("Address");
                    writer.WriteAttributeString("id", connection.addressId);
                    writer.WriteElementString("Title", connection.addressTitle);
                    writer.WriteElementString("Hint", connection.addressHint);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteStartElement("Username");
                writer.WriteElementString("Title", connection.usernameTitle);
                writer.WriteElementString("Hint", connection.usernameHint);
                writer.WriteEndElement();
                writer.WriteStartElement("Password");
                writer.WriteElementString("Title", connection.passwordTitle);
                writer.WriteElementString("Hint", connection.passwordHint);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        internal override void ResetHandler()
        {
        }
    }

    /* ***************************************************************** */

    [SRMCommandHandler("queryErrorDefinitions", null, null, RequiredArrays.None)]
    class QueryErrorDefinitionsHandler : SRMCommandHandlerBase
    {
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                return CustomCode.Success;
            }
        }

        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                return CustomCode.Success;
            }
        }

        internal override void ResetHandler()
        {
        }

        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (var log = command.MakeLogger())
            {
                // The whole response body comes from the error writer; the attribute also names no
                // response element for this command.
                command.errorWriter.WriteTo(writer);
            }
        }
    }

    /* ***************************************************************** */

    [SRMCommandHandler("queryInfo", "AdapterInfo", null, RequiredArrays.None)]
    class QueryInfoHandler : SRMCommandHandlerBase
    {
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                return CustomCode.Success;
            }
        }

        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), the call in WriteResponseDetails is removed from
        /// release builds, so there the product name and uuid always keep their defaults.
        /// </summary>
        [Conditional("DEBUG")]
        [ExcludeFromCodeCoverage]
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
        private void CheckSystemOverrides(ref string productName, ref string uuid)
        {
            string value = ConfigurationManager.AppSettings["productName"];
            // A missing or empty setting leaves the value passed in unchanged; the same holds for
            // uuid below.
            if (!string.IsNullOrEmpty(value))
            {
                productName = value;
            }

            value = ConfigurationManager.AppSettings["uuid"];
            if (!string.IsNullOrEmpty(value))
            {
                uuid = value;
            }
        }

        /// <summary>
        /// Writes the product name, file version, vendor, uuid and help link of the adapter. The
        /// name and uuid pass through CheckSystemOverrides before they are written.
        /// </summary>
        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (var log = command.MakeLogger())
            {
                writer.WriteStartElement("Name");
                var productName = Utils.GetAssemblyAttribute<AssemblyProductAttribute>("Product");
                // The uuid comes from a fixed string resource, so it stays the same across
                // installs. A debug build may override both from app settings.
                var uuid = Strings.SRAUUID;
                CheckSystemOverrides(ref productName, ref uuid);
                writer.WriteString(productName);
                writer.WriteEndElement();

                // Version is the assembly file version attribute, not the assembly version.
                writer.WriteElementString("Version", Utils.GetAssemblyAttribute<System.Reflection.AssemblyFileVersionAttribute>("Version"));

                writer.WriteStartElement("Vendor");
                var vendorName = Utils.GetAssemblyAttribute<AssemblyCompanyAttribute>("Company");
                writer.WriteString(vendorName);
                writer.WriteEndElement();

                writer.WriteElementString("Uuid", uuid);
                writer.WriteElementString("HelpUrl", Strings.HelpURL);
            }
        }
        internal override void ResetHandler()
        {
        }
    }

    /* ***************************************************************** */

    [SRMCommandHandler("queryReplicationSettings", "ReplicationSettings", "QueryReplicationSettingsParameters", RequiredArrays.LocalAndPeer)]
    class QueryReplicationSettings : SRMCommandHandlerBase
    {
        /// <summary>
        /// Ids in request order; a repeated id stays repeated. This list drives the response,
        /// including ids of volumes that were not found.
        /// </summary>
        private List<string> inputSourceVolumes = new List<string>();
        /// <summary>
        /// Volume objects found on localArray; only these are given host and host group lookups.
        /// </summary>
        private List<Volume> sourceVolumes = new List<Volume>();
        /// <summary>
        /// Host names per volume, keyed by the logical name of the volume.
        /// </summary>
        private Dictionary<string, List<string>> volumeToHostMapping = new Dictionary<string, List<string>>();
        /// <summary>
        /// Host group names per volume, keyed the same way as volumeToHostMapping.
        /// </summary>
        private Dictionary<string, List<string>> volumeToHGroupMapping = new Dictionary<string, List<string>>();
        /// <summary>
        /// Requested ids with no volume on localArray; each is answered with ErrorCannotFindVolume.
        /// </summary>
        private HashSet<string> badVolumes = new HashSet<string>();
        private string inputConsistencyGroup = null;

        /// <summary>
        /// Arrays come first because ParseSourceDevices looks up each volume on localArray; the
        /// first failing step returns its code.
        /// </summary>
        internal override CustomCode PrepareHandler(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                CustomCode rc;

                rc = PrepareArrays(command);
                if (rc != CustomCode.Success)
                    return rc;

                rc = ParseSourceDevices(command);
                if (rc != CustomCode.Success)
                    return rc;

                rc = ParseConsistencyGroups(command);
                if (rc != CustomCode.Success)
                    return rc;

                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Always returns Success; volumes that were not found were already recorded as bad during
        /// parsing.
        /// </summary>
        internal override CustomCode ProcessCommand(SRMCommand command)
        {
            GenerateVolumeHostMapping(command);

            return CustomCode.Success;
        }

        /// <summary>
        /// A device without an id aborts the parse, while a volume that does not exist is only
        /// noted in badVolumes and parsing goes on. A repeated id is looked up again and added
        /// twice to sourceVolumes.
        /// </summary>
        private CustomCode ParseSourceDevices(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                var sourceDevices = command.Parameters.SourceDevices ?? new SRMCommand.SourceDevice[] { };
                log.Verbose("There are {0}<SourceDevice> node(s)", sourceDevices.Length);
                foreach (var sourceDevice in sourceDevices)
                {
                    var id = sourceDevice.Id;

                    if (string.IsNullOrEmpty(id))
                    {
                        log.Error("The <SourceDevice> node does not have an id attribute.");

                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }

                    log.Verbose("Parsed out volume name {0}", id);

                    this.inputSourceVolumes.Add(id);

                    var sourceVolume = Utils.VolumeExistsOnArray(log, this.localArray, id, null);

                    if (sourceVolume != null)
                    {
                        this.sourceVolumes.Add(sourceVolume);
                    }
                    else
                    {
                        this.badVolumes.Add(id);
                        log.Warning("Volume {0} does not exist. Ignored.", id);
                    }
                }
            }

            return CustomCode.Success;
        }

        /// <summary>
        /// Any number of groups is accepted, but only the first is read; its missing id aborts with
        /// ErrorEmptyOrMissingDeviceID.
        /// </summary>
        private CustomCode ParseConsistencyGroups(SRMCommand command)
        {
            using (var log = command.MakeLogger())
            {
                var consistencyGroups = command.Parameters.ConsistencyGroups ?? new SRMCommand.ConsistencyGroup[] { };
                log.Verbose("Found {0} <ConsistencyGroup> node(s):", consistencyGroups.Length);

                if (consistencyGroups.Length > 0)
                {
                    var id = consistencyGroups[0].Id;

                    if (string.IsNullOrEmpty(id))
                    {
                        log.Error("The <ConsistencyGroup> node does not have an id attribute.");
                        return CustomCode.ErrorEmptyOrMissingDeviceID;
                    }

                    log.Verbose("Found ConsistencyGroup with id: {0} ", id);
                    this.inputConsistencyGroup = id;
                }
            }

            return CustomCode.Success;
        } 

        /// <summary>
        /// For each found volume, connections are fetched once and then split into host group and
        /// host connections. Each connection arrives paired with the name of its array. Names go
        /// through a set, so a host group seen on both arrays counts once. Example: the same group
        /// on two arrays gives one name and a count of one.
        /// </summary>
        private void GenerateVolumeHostMapping(SRMCommand command)
        {
            using (ISRALogger log = command.MakeLogger())
            {
                foreach (var device in this.sourceVolumes)
                {
                    var allConnections = this.localArray.GetAllConnections(device.Name, new VolumeConnectivityHelper());
                    IList<Tuple<string, Connection>> hostGroupConnectionsFromBothArrays = this.localArray.GetHostGroupConnections(allConnections);
                    HashSet<string> hgroupSet = new HashSet<string>();

                    foreach (var arrayNameConnectionTuple in hostGroupConnectionsFromBothArrays)
                    {
                        string arrayName = null;
                        Connection connection = null;
                        (arrayName, connection) = arrayNameConnectionTuple;

                        // Only the first sighting of a name is logged; later ones would be
                        // duplicates.
                        if (!hgroupSet.Contains(connection.HostGroup.Name))
                        {
                            log.Verbose("Volume {0} is connected to host group {1} on Array {2}", device.Name, connection.HostGroup.Name, arrayName);
                        }
                        hgroupSet.Add(connection.HostGroup.Name);
                    }
                    log.Verbose("Volume {0} has {1} host group connection(s).", device.Name, hgroupSet.Count);

                    // Both lists are keyed by the logical name, the id the response looks them up by.
                    this.volumeToHGroupMapping[this.localArray.GetLogicalName(device.Name)] = new List<string>(hgroupSet);

                    IList<Tuple<string, Connection>> hostConnectionsFromBothArrays = this.localArray.GetHostConnections(allConnections);
                    HashSet<string> hostSet = new HashSet<string>();

                    foreach (var tuple in hostConnectionsFromBothArrays)
                    {
                        string arrayName = null;
                        Connection connection = null;
                        (arrayName, connection) = tuple;

                        if (!hostSet.Contains(connection.Host.Name))
                        {
                            log.Verbose("Volume {0} is connected to host {1} on Array {2}", device.Name, connection.Host, arrayName);
                        }
                        hostSet.Add(connection.Host.Name);
                    }
                    log.Verbose("Volume {0} has {1} host connection(s).", device.Name, hostSet.Count);

                    // Replacing the entry means a volume that appears twice in sourceVolumes ends
                    // up with the lists from its last lookup.
                    this.volumeToHostMapping[this.localArray.GetLogicalName(device.Name)] = new List<string>(hostSet);
                }
            }
        }
        /// <summary>
        /// Answers every requested id in order: a bad volume gets an error element, and any other
        /// gets a ReplicationSettings block listing hosts and host groups. The lists are found only
        /// where the request id equals the logical name stored by GenerateVolumeHostMapping;
        /// otherwise the block is written empty. A consistency group gets an empty
        /// ReplicationSettings block.
        /// </summary>
        internal override void WriteResponseDetails(SRMCommand command, XmlTextWriter writer)
        {
            using (var log = command.MakeLogger())
            {
                if (this.inputSourceVolumes.Count > 0)
                {
                    writer.WriteStartElement("SourceDevices");
                    {
                        foreach (var volume in this.inputSourceVolumes)
                        {
                            writer.WriteStartElement("SourceDevice");
                            writer.WriteAttributeString("id", volume);
                            if (this.badVolumes.Contains(volume))
                            {
                                command.errorWriter.AppendSingleError(writer, CustomCode.ErrorCannotFindVolume, volume, this.cachedLocalArrayName);
                            }
                            else
                            {
                                writer.WriteStartElement("ReplicationSettings");
                                if (this.volumeToHostMapping.ContainsKey(volume))
                                {
                                    foreach (var host in this.volumeToHostMapping[volume])
                                    {
                                        // The element names are passed with a prefix already in
                                        // them, one element per host name.
                                        writer.WriteElementString("purestorage:Host", host);
                                    }
                                }

                                if (this.volumeToHGroupMapping.ContainsKey(volume))
                                {
                                    foreach (var hostGroup in this.volumeToHGroupMapping[volume])
                                    {
                                        writer.WriteElementString("purestorage:HostGroup", hostGroup);
                                    }
                                }
                                writer.WriteEndElement();
                            }


                            writer.WriteEndElement();
                        }
                    }
                    writer.WriteEndElement();
                }

                // Only the first consistency group from the request is echoed, with no settings
                // inside.
                if (this.inputConsistencyGroup != null)
                {
                    writer.WriteStartElement("ConsistencyGroups");
                    {
                        writer.WriteStartElement("ConsistencyGroup");
                        {
                            writer.WriteAttributeString("id", this.inputConsistencyGroup);
                            writer.WriteStartElement("ReplicationSettings");
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Only the two mapping dictionaries are replaced; the input ids, found volumes, bad
        /// volumes and consistency group keep their values.
        /// </summary>
        internal override void ResetHandler()
        {
            this.volumeToHGroupMapping = new Dictionary<string, List<string>>();
            this.volumeToHostMapping = new Dictionary<string, List<string>>();
        }

    }
}
