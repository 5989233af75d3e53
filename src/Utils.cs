using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;

namespace SelsaVio
{
    /// <summary>
    /// Helpers shared by the command handlers: settings and assembly attributes, handler lookup,
    /// device keys and identifiers, volume and protection group lookups on the arrays, pods and
    /// ActiveDR relations, and the response fragments several handlers write.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// The kind of identity a device reports: a WWN (NAA id) for SCSI connections, or an NGUID
        /// for NVMe connections.
        /// </summary>
        public enum IdentifierType
        {
            Wwn,
            Nguid
        }

        // Constants

        /// <summary>
        /// The longest volume name the arrays accept.
        /// </summary>
        private const int MaxVolumeNameLength = 63;

        /// <summary>
        /// Separates the array part from the volume part of a target device key,
        /// "&lt;arrayId&gt;:&lt;volume&gt;".
        /// </summary>
        private const char DeviceKeySeparator = ':';
        private const string PodSeparator = "::";

        private const string NaaPrefix = "naa.624a9370";
        private const string NguidPrefix = "eui.00";
        private const string NguidOui = "24a937";

        private const int RetryAttempts = 5;
        private const int RetryDelayInMilliseconds = 100;

        #region Settings, assembly attributes and handlers

        /// <summary>
        /// Reads an app setting. A missing, empty or unparsable value gives the caller's default.
        /// </summary>
        public static T GetSetting<T>(string key, T defaultValue)
        {
            try
            {
                string value = ConfigurationManager.AppSettings[key];
                if (string.IsNullOrEmpty(value))
                {
                    return defaultValue;
                }
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is ConfigurationErrorsException || e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Reads the named property of an assembly attribute of this program, for example the
        /// Version of AssemblyFileVersionAttribute. Returns null when the attribute is not set.
        /// </summary>
        public static string GetAssemblyAttribute<T>(string propertyName) where T : Attribute
        {
            T attribute = (T)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(T));
            if (attribute == null)
            {
                return null;
            }
            return typeof(T).GetProperty(propertyName).GetValue(attribute) as string;
        }

        /// <summary>
        /// A handler is a concrete command handler class that declares its command with
        /// SRMCommandHandlerAttribute.
        /// </summary>
        public static bool IsValidHandler(Type type)
        {
            return typeof(SRMCommandHandlerBase).IsAssignableFrom(type)
                && !type.IsAbstract
                && GetCommandAttribute(type) != null;
        }

        public static SRMCommandHandlerAttribute GetCommandAttribute(Type type)
        {
            return (SRMCommandHandlerAttribute)Attribute.GetCustomAttribute(type, typeof(SRMCommandHandlerAttribute));
        }

        /// <summary>
        /// Renames whole elements only: "&lt;oldTag" and "&lt;/oldTag" followed by '&gt;', '/' or
        /// white space. A tag whose name merely contains oldTag, such as
        /// PrepareFailoverParameters for FailoverParameters, is left alone.
        /// </summary>
        public static void ReplaceTag(StringBuilder input, string oldTag, string newTag)
        {
            string pattern = "(</?)" + Regex.Escape(oldTag) + @"(?=[\s/>])";
            string result = Regex.Replace(input.ToString(), pattern, match => match.Groups[1].Value + newTag);
            input.Clear();
            input.Append(result);
        }

        #endregion

        #region API versions

        public static bool CompatibleWithPgroupIdApiVersion(string apiVersion)
        {
            return ApiVersionIsAtLeast(apiVersion, GetSetting<string>("PgroupIdAPIVersion", "2.26"));
        }

        public static bool CompatibleWithDefaultProtectionApiVersion(string apiVersion)
        {
            return ApiVersionIsAtLeast(apiVersion, GetSetting<string>("DefaultProtectionAPIVersion", "2.16"));
        }

        public static bool CompatibleWithMemberDestroyedApiVersion(string apiVersion)
        {
            return ApiVersionIsAtLeast(apiVersion, GetSetting<string>("MemberDestroyedAPIVersion", "2.9"));
        }

        /// <summary>
        /// Compares numerically, part by part, so "2.26" is newer than "2.4". A version that
        /// cannot be read counts as not compatible.
        /// </summary>
        private static bool ApiVersionIsAtLeast(string apiVersion, string minimumVersion)
        {
            Version version;
            Version minimum;
            if (!Version.TryParse(apiVersion, out version) || !Version.TryParse(minimumVersion, out minimum))
            {
                return false;
            }
            return version >= minimum;
        }

        #endregion

        #region Names and keys

        public static string RemovePrefix(string name, string prefix)
        {
            if (name.StartsWith(prefix, StringComparison.Ordinal))
            {
                return name.Substring(prefix.Length);
            }
            return name;
        }

        public static string RemoveSuffix(string name, string suffix)
        {
            if (name.EndsWith(suffix, StringComparison.Ordinal))
            {
                return name.Substring(0, name.Length - suffix.Length);
            }
            return name;
        }

        /// <summary>
        /// "pod1::vol1" gives "vol1". A name without a pod part is returned unchanged.
        /// </summary>
        public static string RemovePodNamePrefix(string name)
        {
            int index = name.IndexOf(PodSeparator, StringComparison.Ordinal);
            if (index < 0)
            {
                return name;
            }
            return name.Substring(index + PodSeparator.Length);
        }

        /// <summary>
        /// "pod1::vol1" gives "pod1-vol1", a name a volume outside the pod can take.
        /// </summary>
        public static string ReplaceDoubleColonWithDash(string name)
        {
            return name.Replace(PodSeparator, "-");
        }

        public static string GetVGroupName(string volumeName)
        {
            return VolumeConnectivityHelperBase.GetVGroupName(volumeName);
        }

        /// <summary>
        /// The name an object of this array carries on the arrays it replicates to: array "A" and
        /// "pg1" give "A:pg1"; pod "pod1" and "pg1" give "pod1:pg1".
        /// </summary>
        public static string GetRemoteObjectName(LogicalArray array, string name)
        {
            return array.Name + ":" + name;
        }

        /// <summary>
        /// Key of the target device that replicates a volume of the given source array:
        /// "&lt;source ArrayId&gt;:&lt;volume&gt;". SourceDevice (on the source array) and
        /// TargetDevice / FailedOverTargetDevice (on the target, given the source array as peer)
        /// both build it from the source array, so the two keys are equal.
        /// </summary>
        public static string GetTargetDeviceId(LogicalArray array, string volumeName)
        {
            return array.ArrayId + DeviceKeySeparator + volumeName;
        }

        /// <summary>
        /// A device key holds ':' with text on both sides: either a target key
        /// "&lt;arrayId&gt;:&lt;volume&gt;" or a stretched volume's own name "&lt;pod&gt;::&lt;volume&gt;".
        /// </summary>
        public static bool IsValidPeerDeviceId(string deviceKey)
        {
            if (string.IsNullOrEmpty(deviceKey))
            {
                return false;
            }
            int index = deviceKey.IndexOf(DeviceKeySeparator);
            return index > 0 && index < deviceKey.Length - 1;
        }

        /// <summary>
        /// The volume name held by a device key: "&lt;arrayId&gt;:vol1" gives "vol1". A stretched
        /// volume's key is its name "&lt;pod&gt;::&lt;volume&gt;" and is returned unchanged, as is a key
        /// without ':'.
        /// </summary>
        public static string ExtractPeerVolumeName(string deviceKey)
        {
            int index = deviceKey.IndexOf(DeviceKeySeparator);
            if (index < 0 || index == deviceKey.IndexOf(PodSeparator, StringComparison.Ordinal))
            {
                return deviceKey;
            }
            return deviceKey.Substring(index + 1);
        }

        public static string GetTargetGroupId(LogicalArray array)
        {
            return DiscoverDevicesHandler.GetTargetGroupId(array);
        }

        public static bool IsValidPeerTarget(string targetGroupKey)
        {
            return targetGroupKey.StartsWith(DiscoverDevicesHandler.TargetKeyPrefix, StringComparison.Ordinal)
                && targetGroupKey.Length > DiscoverDevicesHandler.TargetKeyPrefix.Length;
        }

        /// <summary>
        /// The ArrayId inside a target group key: "peer-of-A1" gives "A1".
        /// </summary>
        public static string ExtractPeerTarget(string targetGroupKey)
        {
            return RemovePrefix(targetGroupKey, DiscoverDevicesHandler.TargetKeyPrefix);
        }

        /// <summary>
        /// Array id as SRM knows it, "&lt;name&gt;(&lt;id&gt;)"; only the text in parentheses is read
        /// back from SRM's requests.
        /// </summary>
        public static string GetPeerInfoNameForPhysicalArrayOrNonActiveDRPod(string name, string arrayId)
        {
            return DiscoverArraysHandler.GetArrayIDForSRM(name, arrayId);
        }

        /// <summary>
        /// Array id of an ActiveDR pod as SRM knows it; the pod id sits in the parentheses.
        /// </summary>
        public static string GetPeerInfoNameForActiveDRPod(string podId)
        {
            return GetPeerInfoNameForPhysicalArrayOrNonActiveDRPod("ActiveDR", podId);
        }

        /// <summary>
        /// Member snapshot "A:pg1.suffix.vol1" (or "pg1.suffix.vol1") belongs to the protection
        /// group snapshot "A:pg1.suffix".
        /// </summary>
        public static string ExtractContainingPGSnapshot(string volumeSnapshotName)
        {
            int index = volumeSnapshotName.LastIndexOf('.');
            if (index < 0)
            {
                return volumeSnapshotName;
            }
            return volumeSnapshotName.Substring(0, index);
        }

        /// <summary>
        /// Member snapshot "A:pg1.suffix.vol1" belongs to the protection group "A:pg1".
        /// </summary>
        public static string ExtractContainingPgroup(string volumeSnapshotName)
        {
            int index = volumeSnapshotName.IndexOf('.');
            if (index < 0)
            {
                return volumeSnapshotName;
            }
            return volumeSnapshotName.Substring(0, index);
        }

        public static string GetVolumeNamesAsList(List<string> volumeNames)
        {
            return String.Join(", ", volumeNames);
        }

        public static string GetTimeFromTicks(long ticks)
        {
            return new DateTime(ticks, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH':'mm':'ssZ");
        }

        #endregion

        #region Volume name length

        /// <summary>
        /// The longest name that still fits once the suffix is appended. Without a suffix the
        /// longest of the demoted, failover and test failover suffixes is assumed.
        /// </summary>
        public static int GetMaxAllowedVolumeNameLength(string suffix = null)
        {
            if (suffix == null)
            {
                suffix = new[]
                {
                    PrepareFailoverHandler.DemotedVolumeSuffix,
                    FailoverBase.NewVolumeSuffixFailover,
                    FailoverBase.NewVolumeSuffixTestFailover
                }.OrderByDescending(s => s.Length).First();
            }
            return MaxVolumeNameLength - suffix.Length;
        }

        public static bool VolumeNameExceedsMaxLength(string volumeName, string suffix = null)
        {
            return volumeName.Length > GetMaxAllowedVolumeNameLength(suffix);
        }

        /// <summary>
        /// Names that would be too long once a suffix is appended. An array that supports tagging
        /// marks volumes with tags instead of suffixes, so nothing is too long there. A stretched
        /// (sync) volume is copied under its name with "::" replaced by "-", so that form is
        /// checked.
        /// </summary>
        public static List<string> GetVolumesExceedingCharacterLimit(IEnumerable<string> volumeNames, bool isSync, bool supportsTagging)
        {
            List<string> result = new List<string>();
            if (supportsTagging)
            {
                return result;
            }
            foreach (string volumeName in volumeNames)
            {
                string nameOnArray = isSync ? ReplaceDoubleColonWithDash(volumeName) : volumeName;
                if (VolumeNameExceedsMaxLength(nameOnArray))
                {
                    result.Add(volumeName);
                }
            }
            return result;
        }

        /// <summary>
        /// The test failover copy of a stretched volume lives outside the pod, so "::" becomes "-";
        /// without tagging the test failover suffix marks it.
        /// </summary>
        public static string GetTestFailoverNameForStretchedVolume(string volumeName, bool supportsTagging)
        {
            string name = ReplaceDoubleColonWithDash(volumeName);
            if (!supportsTagging)
            {
                name = name + FailoverBase.NewVolumeSuffixTestFailover;
            }
            return name;
        }

        #endregion

        #region Identifiers and response fragments

        /// <summary>
        /// NAA id of a volume: "naa.624a9370" followed by the serial, lower case.
        /// </summary>
        public static string GetVolumeNAAIdentifier(Volume volume)
        {
            return (NaaPrefix + volume.Serial).ToLowerInvariant();
        }

        /// <summary>
        /// NGUID of a volume: "eui.00", the first 14 hex digits of the serial, the OUI "24a937",
        /// then the last 10 hex digits of the serial, lower case.
        /// </summary>
        public static string GetVolumeNguidIdentifier(Volume volume)
        {
            string serial = volume.Serial;
            return (NguidPrefix + serial.Substring(0, 14) + NguidOui + serial.Substring(14)).ToLowerInvariant();
        }

        public static void WriteWwnIdentity(XmlWriter writer, string wwn)
        {
            writer.WriteStartElement("Identity");
            writer.WriteElementString("Wwn", wwn);
            writer.WriteEndElement(); // Identity
        }

        public static void WriteNguidIdentity(XmlWriter writer, string nguid)
        {
            writer.WriteStartElement("Identity");
            writer.WriteElementString("Nguid", nguid);
            writer.WriteEndElement(); // Identity
        }

        public static void WriteIdentity(XmlWriter writer, string identifier, IdentifierType type)
        {
            if (type == IdentifierType.Nguid)
            {
                WriteNguidIdentity(writer, identifier);
            }
            else
            {
                WriteWwnIdentity(writer, identifier);
            }
        }

        /// <summary>
        /// Writes the DeviceSync element of one sync: complete once the transfer has a completion
        /// time, otherwise in progress with the transferred percentage.
        /// </summary>
        public static void WriteSyncStatus(SRMCommand command, XmlWriter writer, string syncId, ProtectionGroupSnapshotTransfer transfer)
        {
            using (var logger = command.MakeLogger())
            {
                bool completed = transfer.Completed != null;
                logger.Verbose("Sync {0} is {1}. Progress: {2}", syncId, completed ? "complete" : "in progress", transfer.Progress);

                writer.WriteStartElement("DeviceSync");
                writer.WriteAttributeString("id", syncId);
                writer.WriteAttributeString("status", completed ? "complete" : "inProgress");
                if (!completed && transfer.Progress.HasValue)
                {
                    // The array reports progress as a fraction from 0.0 to 1.0.
                    int percent = (int)Math.Round(transfer.Progress.Value * 100);
                    writer.WriteElementString("Progress", percent.ToString(CultureInfo.InvariantCulture));
                }
                writer.WriteEndElement(); // DeviceSync
            }
        }

        #endregion

        #region Retries and batches

        /// <summary>
        /// Calls the function until it returns a result. A REST failure or an empty (null) result
        /// is retried a few times after a short pause; a REST failure on the last attempt is
        /// rethrown, and an empty result on the last attempt is returned.
        /// </summary>
        public static T InvokeWithRetry<T>(SRMCommand command, Func<T> function)
        {
            using (var logger = command.MakeLogger())
            {
                T result = default(T);
                for (int attempt = 1; attempt <= RetryAttempts; attempt++)
                {
                    try
                    {
                        result = function();
                        if (result != null)
                        {
                            return result;
                        }
                        logger.Verbose("Attempt {0} of {1} gave no result.", attempt, RetryAttempts);
                    }
                    catch (PureRestException e)
                    {
                        logger.Verbose("Attempt {0} of {1} failed: {2}", attempt, RetryAttempts, e.Message);
                        if (attempt == RetryAttempts)
                        {
                            throw;
                        }
                    }
                    if (attempt < RetryAttempts)
                    {
                        Thread.Sleep(RetryDelayInMilliseconds);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Splits names into batches of at most maxCount names whose lengths add up to at most
        /// maxCharacters (a single longer name gets a batch of its own). No names give no batch.
        /// </summary>
        public static IEnumerable<List<string>> BatchVolumes(List<string> volumeNames, int maxCharacters, int maxCount)
        {
            List<string> batch = new List<string>();
            int batchCharacters = 0;
            foreach (string volumeName in volumeNames)
            {
                if (batch.Count > 0 && (batch.Count >= maxCount || batchCharacters + volumeName.Length > maxCharacters))
                {
                    yield return batch;
                    batch = new List<string>();
                    batchCharacters = 0;
                }
                batch.Add(volumeName);
                batchCharacters += volumeName.Length;
            }
            if (batch.Count > 0)
            {
                yield return batch;
            }
        }

        #endregion

        #region Volumes

        private static bool IsDestroyed(Volume volume)
        {
            return volume.Destroyed == true || volume.TimeRemaining != null;
        }

        /// <summary>
        /// Returns the volume, or null when the array has no such volume. With a map of the
        /// array's volumes (keyed like the name given) the map is used instead of the array. A
        /// destroyed volume waiting for eradication counts only when destroyed is true.
        /// </summary>
        public static Volume VolumeExistsOnArray(ISRALogger logger, LogicalArray array, string volumeName, Dictionary<string, Volume> volumesOnArray = null, bool destroyed = false)
        {
            Volume volume = null;
            if (volumesOnArray != null)
            {
                volumesOnArray.TryGetValue(volumeName, out volume);
            }
            else
            {
                try
                {
                    volume = array.GetVolumeByName(volumeName);
                }
                catch (PureRestException e)
                {
                    logger.Verbose("Exception message: {0}", e.Message);
                }
                catch (InvalidOperationException)
                {
                    // No item came back for the name.
                }
            }

            if (volume == null)
            {
                logger.Verbose("Volume {0} does not exist on array {1}.", volumeName, array.Name);
                return null;
            }
            if (!destroyed && IsDestroyed(volume))
            {
                logger.Verbose("Volume {0} on array {1} is destroyed.", volumeName, array.Name);
                return null;
            }
            return volume;
        }

        /// <summary>
        /// The volume under its own name, or else under its demoted name
        /// "&lt;name&gt;-selsavio-demoted"; null when neither exists.
        /// </summary>
        public static Volume GetOriginalOrDemotedVolume(ISRALogger logger, LogicalArray array, string volumeName, Dictionary<string, Volume> volumesOnArray)
        {
            Volume volume = VolumeExistsOnArray(logger, array, volumeName, volumesOnArray);
            if (volume == null)
            {
                volume = VolumeExistsOnArray(logger, array, volumeName + PrepareFailoverHandler.DemotedVolumeSuffix, volumesOnArray);
            }
            return volume;
        }

        /// <summary>
        /// A volume is failed over when it carries the failover tag.
        /// </summary>
        public static bool VolumeIsAFailedOverVolume(string volumeName, Dictionary<string, Dictionary<string, string>> tagsOfVolumes)
        {
            return tagsOfVolumes.ContainsKey(volumeName) && tagsOfVolumes[volumeName].ContainsKey(FailoverBase.FailoverTag);
        }

        /// <summary>
        /// Removes every host and host group connection of the volume. Returns true when
        /// connections were removed, false when there were none.
        /// </summary>
        public static bool DisconnectVolume(SRMCommand command, LogicalArray array, string volumeName)
        {
            using (var logger = command.MakeLogger())
            {
                logger.Verbose("Disconnecting volume {0} from all hosts and host groups.", volumeName);
                return array.RemoveAllVolumeConnections(command, volumeName, new VolumeConnectivityHelper());
            }
        }

        public static void DisconnectAndEradicateVolume(SRMCommand command, LogicalArray array, string volumeName)
        {
            using (var logger = command.MakeLogger())
            {
                DisconnectVolume(command, array, volumeName);
                logger.Verbose("Destroying volume {0}.", volumeName);
                array.DestroyVolume(volumeName);
                logger.Verbose("Eradicating volume {0}.", volumeName);
                array.EradicateVolume(volumeName);
            }
        }

        /// <summary>
        /// REST failures, EntityExists included, reach the caller.
        /// </summary>
        public static Connection ConnectVolumeToHost(SRMCommand command, LogicalArray array, string volumeName, string hostName)
        {
            using (var logger = command.MakeLogger())
            {
                logger.Verbose("Connecting volume {0} to host {1}.", volumeName, hostName);
                return array.ConnectVolumeToHost(command, volumeName, hostName, new VolumeConnectivityHelper());
            }
        }

        public static Connection ConnectVolumeToHGroup(SRMCommand command, LogicalArray array, string volumeName, string hostGroupName)
        {
            using (var logger = command.MakeLogger())
            {
                logger.Verbose("Connecting volume {0} to host group {1}.", volumeName, hostGroupName);
                return array.ConnectVolumeToHostGroup(command, volumeName, hostGroupName, new VolumeConnectivityHelper());
            }
        }

        #endregion

        #region Protection groups

        /// <summary>
        /// Live protection groups created on this array (or pod). Replicated groups
        /// "&lt;source&gt;:&lt;pg&gt;" and, for a physical array, groups inside pods
        /// "&lt;pod&gt;::&lt;pg&gt;" are not local.
        /// </summary>
        public static List<ProtectionGroup> GetActiveLocalProtectionGroups(SRMCommand command, LogicalArray array)
        {
            using (var logger = command.MakeLogger())
            {
                List<ProtectionGroup> result = array.GetProtectionGroupsFromRest2Client()
                    .Where(pg => pg.Destroyed != true && !array.GetLogicalName(pg.Name).Contains(':'))
                    .ToList();
                logger.Verbose("Array {0} has {1} active local protection group(s).", array.Name, result.Count);
                return result;
            }
        }

        /// <summary>
        /// Live protection groups replicated to this array from another one, named
        /// "&lt;source&gt;:&lt;pg&gt;".
        /// </summary>
        public static List<ProtectionGroup> GetActiveRemoteProtectionGroups(SRMCommand command, LogicalArray array)
        {
            using (var logger = command.MakeLogger())
            {
                List<ProtectionGroup> result = array.GetProtectionGroupsFromRest2Client()
                    .Where(pg => pg.Destroyed != true && pg.Name.Contains(':') && !pg.Name.Contains(PodSeparator))
                    .ToList();
                logger.Verbose("Array {0} has {1} active remote protection group(s).", array.Name, result.Count);
                return result;
            }
        }

        /// <summary>
        /// True when one of the targets is a physical array behind the given array and is allowed.
        /// </summary>
        public static bool PGroupTargetsArray(SRMCommand command, List<TargetProtectionGroup> targets, LogicalArray array)
        {
            using (var logger = command.MakeLogger())
            {
                List<string> physicalArrayNames = array.GetNamesOfAllRest2Clients();
                foreach (TargetProtectionGroup target in targets)
                {
                    if (physicalArrayNames.Contains(target.Member.Name) && target.Allowed.GetValueOrDefault())
                    {
                        logger.Verbose("Protection group {0} targets array {1}.", target.Group.Name, target.Member.Name);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Logical names of the volumes a protection group protects: its volume members and the
        /// volumes connected to its host and host group members. Protocol endpoints are left out.
        /// </summary>
        public static HashSet<string> GetVolumesInProtectionGroup(SRMCommand command, LogicalArray array, string pgroupName, List<string> protocolEndpoints = null)
        {
            using (var logger = command.MakeLogger())
            {
                List<string> endpoints = protocolEndpoints ?? new List<string>();
                List<string> pgroupNames = new List<string>() { array.TranslateToNameOfVolumeOrPgroupOnPhysicalArray(pgroupName) };
                HashSet<string> volumes = new HashSet<string>();

                foreach (ProtectionGroupsVolumes member in array.GetProtectionGroupVolumesFromRest2Client(pgroupNames))
                {
                    if (!endpoints.Contains(member.Member.Name))
                    {
                        volumes.Add(array.GetLogicalName(member.Member.Name));
                    }
                }
                foreach (MemberNoIdMember host in array.GetProtectionGroupHostsFromRest2Client(pgroupNames))
                {
                    volumes.UnionWith(array.GetVolumesOfArrayConnectedToHost(command, host.Member.Name, endpoints));
                }
                foreach (MemberNoIdMember hostGroup in array.GetProtectionGroupHostGroupsFromRest2Client(pgroupNames))
                {
                    volumes.UnionWith(array.GetVolumesOfArrayConnectedToHostGroup(command, hostGroup.Member.Name, endpoints));
                }

                logger.Verbose("Protection group {0} protects {1} volume(s).", pgroupName, volumes.Count);
                return volumes;
            }
        }

        /// <summary>
        /// Volumes of the local protection groups that replicate to the peer array (to any allowed
        /// target when no peer is given), each mapped to the logical names of those groups.
        /// </summary>
        public static Dictionary<string, HashSet<string>> GetReplicatedVolumes(SRMCommand command, LogicalArray localArray, LogicalArray peerArray = null)
        {
            using (var logger = command.MakeLogger())
            {
                Dictionary<string, HashSet<string>> volumeToPgroups = new Dictionary<string, HashSet<string>>();

                List<ProtectionGroup> pgroups = GetActiveLocalProtectionGroups(command, localArray);
                List<TargetProtectionGroup> targets = localArray.GetProtectionGroupTargetsFromRest2Client(pgroups.Select(p => p.Name).ToList());
                List<string> protocolEndpoints = localArray.GetProtocolEndpoints();

                foreach (ProtectionGroup pgroup in pgroups)
                {
                    List<TargetProtectionGroup> pgroupTargets = targets.Where(t => t.Group.Name == pgroup.Name).ToList();
                    bool replicated = (peerArray != null)
                        ? PGroupTargetsArray(command, pgroupTargets, peerArray)
                        : pgroupTargets.Any(t => t.Allowed.GetValueOrDefault());
                    if (!replicated)
                    {
                        logger.Verbose("Protection group {0} does not replicate to {1}.", pgroup.Name, (peerArray != null) ? peerArray.Name : "any array");
                        continue;
                    }

                    string pgroupName = localArray.GetLogicalName(pgroup.Name);
                    foreach (string volumeName in GetVolumesInProtectionGroup(command, localArray, pgroup.Name, protocolEndpoints))
                    {
                        if (!volumeToPgroups.ContainsKey(volumeName))
                        {
                            volumeToPgroups[volumeName] = new HashSet<string>();
                        }
                        volumeToPgroups[volumeName].Add(pgroupName);
                    }
                }

                logger.Verbose("Found {0} replicated volume(s) on array {1}.", volumeToPgroups.Count, localArray.Name);
                return volumeToPgroups;
            }
        }

        /// <summary>
        /// The protection group on the peer array that a local protection group replicates into,
        /// "&lt;local array&gt;:&lt;pg&gt;", or null when the peer has none.
        /// </summary>
        public static ProtectionGroup GetPeerProtectionGroup(SRMCommand command, LogicalArray localArray, LogicalArray peerArray, string pgroupName)
        {
            using (var logger = command.MakeLogger())
            {
                string peerPgroupName = GetRemoteObjectName(localArray, localArray.GetLogicalName(pgroupName));
                foreach (ProtectionGroup pgroup in GetActiveRemoteProtectionGroups(command, peerArray))
                {
                    if (pgroup.Name == peerPgroupName)
                    {
                        return pgroup;
                    }
                }
                logger.Verbose("Array {0} has no protection group {1}.", peerArray.Name, peerPgroupName);
                return null;
            }
        }

        /// <summary>
        /// Returns the named local protection group, creating it (or recovering a destroyed one of
        /// that name) when it is missing. A new group, or an existing one when updateExisting is
        /// true, takes the template's replication schedule and, with a target array, replicates to
        /// it: the target is added and the target array allows the replicated group.
        /// </summary>
        public static ProtectionGroup GetOrCreateProtectionGroup(SRMCommand command, string pgroupName, LogicalArray array, LogicalArray targetArray, ProtectionGroup template, bool updateExisting)
        {
            using (var logger = command.MakeLogger())
            {
                string logicalName = array.GetLogicalName(pgroupName);
                ProtectionGroup pgroup = GetActiveLocalProtectionGroups(command, array)
                    .FirstOrDefault(pg => array.GetLogicalName(pg.Name) == logicalName);
                bool isNew = (pgroup == null);

                if (isNew)
                {
                    try
                    {
                        logger.Verbose("Creating protection group {0} on array {1}.", pgroupName, array.Name);
                        pgroup = array.CreateProtectionGroup(pgroupName);
                    }
                    catch (PureRestException e)
                    {
                        // The name is still taken by a destroyed protection group.
                        logger.Verbose("Cannot create protection group {0}: {1}. Recovering it.", pgroupName, e.Message);
                        array.RecoverProtectionGroup(pgroupName);
                        pgroup = array.GetProtectionGroupByName(pgroupName);
                    }
                }
                else
                {
                    logger.Verbose("Protection group {0} exists on array {1}.", pgroup.Name, array.Name);
                }

                if (isNew || updateExisting)
                {
                    if (template != null && template.ReplicationSchedule != null)
                    {
                        logger.Verbose("Copying the replication schedule of {0} to {1}.", template.Name, pgroup.Name);
                        array.ModifyProtectionGroup(pgroup.Name, new ProtectionGroup(replicationSchedule: template.ReplicationSchedule));
                    }

                    if (targetArray != null)
                    {
                        string targetArrayName = targetArray.GetPhysicalArrayNameOfCurrentRestClient();
                        List<TargetProtectionGroup> targets = array.GetProtectionGroupTargetsFromRest2Client(new List<string>() { pgroup.Name });
                        if (!targets.Any(t => t.Group.Name == pgroup.Name && t.Member.Name == targetArrayName))
                        {
                            logger.Verbose("Adding array {0} as target of protection group {1}.", targetArrayName, pgroup.Name);
                            array.AddTargetToProtectionGroup(pgroup.Name, targetArrayName);
                        }
                        string remotePgroupName = GetRemoteObjectName(array, array.GetLogicalName(pgroup.Name));
                        logger.Verbose("Allowing protection group {0} on array {1}.", remotePgroupName, targetArrayName);
                        targetArray.AllowReplication(remotePgroupName);
                    }
                }

                return pgroup;
            }
        }

        /// <summary>
        /// Takes a protection group snapshot with the given suffix and replicates it at once,
        /// under the group's retention. Returns null when the array refuses.
        /// </summary>
        public static ProtectionGroupSnapshot SyncPGroup(SRMCommand command, ProtectionGroup pgroup, string snapshotSuffix, LogicalArray localArray, LogicalArray peerArray)
        {
            using (var logger = command.MakeLogger())
            {
                try
                {
                    logger.Verbose("Replicating protection group {0} to array {1} with snapshot suffix {2}.", pgroup.Name, peerArray.Name, snapshotSuffix);
                    return localArray.CreateProtectionGroupSnapshot(pgroup.Name, applyRetention: true, replicateNow: true, replicate: false, suffix: snapshotSuffix);
                }
                catch (PureRestException e)
                {
                    logger.Error("Cannot snapshot protection group {0}.", pgroup.Name);
                    logger.Exception(e);
                    return null;
                }
            }
        }

        /// <summary>
        /// A transfer on the peer is named after the replicated snapshot,
        /// "&lt;local array&gt;:&lt;pg&gt;.&lt;suffix&gt;"; the local snapshot is "&lt;pg&gt;.&lt;suffix&gt;" (inside
        /// a pod "&lt;pod&gt;::&lt;pg&gt;.&lt;suffix&gt;"). Null when the transfer does not come from this
        /// array.
        /// </summary>
        public static string GetLocalSnapshotName(SRMCommand command, LogicalArray localArray, string transferName)
        {
            using (var logger = command.MakeLogger())
            {
                string prefix = localArray.Name + ":";
                if (!transferName.StartsWith(prefix, StringComparison.Ordinal))
                {
                    logger.Warning("Snapshot {0} does not come from array {1}.", transferName, localArray.Name);
                    return null;
                }
                return localArray.TranslateToNameOfVolumeOrPgroupOnPhysicalArray(RemovePrefix(transferName, prefix));
            }
        }

        #endregion

        #region Pods

        /// <summary>
        /// The stretched pod (a pod on more than one array) that holds the volume
        /// "&lt;pod&gt;::&lt;volume&gt;" on this array, or null.
        /// </summary>
        public static Pod GetPodOfStretchedVolume(LogicalArray array, string volumeName)
        {
            if (string.IsNullOrEmpty(volumeName) || !volumeName.Contains(PodSeparator))
            {
                return null;
            }
            string podName = volumeName.Substring(0, volumeName.IndexOf(PodSeparator, StringComparison.Ordinal));
            return array.GetArrayPurePods().FirstOrDefault(pod => pod.Name == podName && pod.Arrays.Count > 1);
        }

        public static bool VolumeIsStretched(LogicalArray array, string volumeName)
        {
            return GetPodOfStretchedVolume(array, volumeName) != null;
        }

        /// <summary>
        /// Volumes of the pods stretched across both arrays, named "&lt;pod&gt;::&lt;volume&gt;" as on
        /// either array.
        /// </summary>
        public static HashSet<string> GetSyncVolumes(SRMCommand command, LogicalArray localArray, LogicalArray peerArray)
        {
            using (var logger = command.MakeLogger())
            {
                HashSet<string> syncVolumes = new HashSet<string>();
                List<string> stretchedPodPrefixes = new List<string>();
                foreach (Pod pod in localArray.GetArrayPurePods())
                {
                    bool onLocalArray = pod.Arrays.Any(a => a.Id == localArray.ArrayId);
                    bool onPeerArray = pod.Arrays.Any(a => a.Id == peerArray.ArrayId);
                    if (onLocalArray && onPeerArray)
                    {
                        logger.Verbose("Pod {0} is stretched across {1} and {2}.", pod.Name, localArray.Name, peerArray.Name);
                        stretchedPodPrefixes.Add(pod.Name + PodSeparator);
                    }
                }
                if (stretchedPodPrefixes.Count == 0)
                {
                    return syncVolumes;
                }

                foreach (Volume volume in localArray.GetVolumes())
                {
                    if (!IsDestroyed(volume) && stretchedPodPrefixes.Any(prefix => volume.Name.StartsWith(prefix, StringComparison.Ordinal)))
                    {
                        syncVolumes.Add(volume.Name);
                    }
                }
                logger.Verbose("Found {0} volume(s) in stretched pods.", syncVolumes.Count);
                return syncVolumes;
            }
        }

        /// <summary>
        /// The replica link of the local pod whose remote pod is the given pod, or null.
        /// </summary>
        public static PodReplicaLink GetReplicaLinkBetweenPods(PodLogicalArray localPod, PodLogicalArray remotePod, ISRALogger logger)
        {
            if (localPod.AllPodReplicaLinks != null)
            {
                foreach (PodReplicaLink link in localPod.AllPodReplicaLinks)
                {
                    if (link.RemotePod != null && link.RemotePod.Id == remotePod.GetPodId())
                    {
                        logger.Verbose("Pod {0} has a replica link to pod {1}, direction {2}.", localPod.Name, remotePod.Name, link.Direction);
                        return link;
                    }
                }
            }
            logger.Verbose("Pod {0} has no replica link to pod {1}.", localPod.Name, remotePod.Name);
            return null;
        }

        public static bool PodsAreInActiveDRRelation(PodLogicalArray left, PodLogicalArray right, SRMCommand command)
        {
            using (var logger = command.MakeLogger())
            {
                if (!left.IsActiveDRPod || !right.IsActiveDRPod)
                {
                    return false;
                }
                return GetReplicaLinkBetweenPods(left, right, logger) != null
                    || GetReplicaLinkBetweenPods(right, left, logger) != null;
            }
        }

        /// <summary>
        /// True when every named volume carries a tag whose key starts with tagKey (test failover
        /// keys end in "_&lt;ticks&gt;") and whose value is this pod's id.
        /// </summary>
        public static bool AllVolumesInActiveDRPodAreTaggedWith(SRMCommand command, string tagKey, PodLogicalArray pod, Dictionary<string, Dictionary<string, string>> tagsOfVolumes, HashSet<string> volumeNames)
        {
            using (var logger = command.MakeLogger())
            {
                foreach (string volumeName in volumeNames)
                {
                    bool tagged = tagsOfVolumes.ContainsKey(volumeName)
                        && tagsOfVolumes[volumeName].Any(tag => tag.Key.StartsWith(tagKey, StringComparison.Ordinal) && tag.Value == pod.ArrayId);
                    if (!tagged)
                    {
                        logger.Verbose("Volume {0} in pod {1} is not tagged with {2}.", volumeName, pod.Name, tagKey);
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// A pod is in failover state when it is promoted and failover tagged every one of its
        /// volumes.
        /// </summary>
        public static bool ActiveDRPodIsInFailoverState(SRMCommand command, PodLogicalArray pod)
        {
            using (var logger = command.MakeLogger())
            {
                if (pod.GetPromotionStatus() != PodLogicalArray.Promoted)
                {
                    logger.Verbose("Pod {0} is not promoted.", pod.Name);
                    return false;
                }
                HashSet<string> volumeNames = pod.GetVolumes().Select(v => pod.GetLogicalName(v.Name)).ToHashSet();
                Dictionary<string, Dictionary<string, string>> tagsOfVolumes = pod.GetTagsOfVolumes(volumeNames);
                return AllVolumesInActiveDRPodAreTaggedWith(command, FailoverBase.FailoverTag, pod, tagsOfVolumes, volumeNames);
            }
        }

        #endregion
    }
}
