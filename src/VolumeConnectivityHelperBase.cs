/*
 * Declares the connect, disconnect and connection-lookup operations as abstract members and
 * supplies the volume-group handling they share. A name of the form group/volume is split at its
 * first slash. RemoveVolumeFromVGroup patches the volume out of its group and returns the bare
 * name, and AddVolumeToVGroup patches the bare name back into that group. Names without a group
 * part skip both patches. Callers need to pair the two calls, since the volume stays outside its
 * group until AddVolumeToVGroup runs.
 */
using System;
using System.Collections.Generic;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;

namespace SelsaVio
{
    public abstract class VolumeConnectivityHelperBase
    {
        public abstract void DisconnectVolumeFromHGroup(ILoggerMaker command, string volume, string hgroup,
            PureClient client);

        public abstract Connection ConnectVolumeToHGroup(ILoggerMaker command, string volume, string hgroup,
            PureClient client);

        public abstract void DisconnectVolumeFromHost(ILoggerMaker command, string volume, string host,
            PureClient client);

        public abstract Connection ConnectVolumeToHost(ILoggerMaker command, string volume, string host,
            PureClient client);

        public abstract HashSet<string> DisconnectVolumeFromHosts(ILoggerMaker command, string volumeName, IList<Connection> hostConnections,
            PureClient client);

        public abstract HashSet<string> DisconnectVolumeFromHGroups(ILoggerMaker command, string volumeName,
            IList<Connection> hGroupConnections, PureClient client, HashSet<string> skipHGroups);

        public abstract IList<Connection> GetHostConnections(IList<Connection> allConnections);
        public abstract IList<Connection> GetHostGroupConnections(IList<Connection> allConnections);
        public abstract IList<Connection> GetAllConnections(string volumeName, PureClient client);

        protected string RemoveVolumeFromVGroup(ILoggerMaker command, string volume, PureClient client)
        {
            using var logger = command.MakeLogger();
            
            var vGroupName = GetVGroupName(volume);
            var volumeWithoutVgroup = RemoveVgroupPrefixIfApplicable(volume);
            if (vGroupName != string.Empty) {
                logger.Verbose("Move volume {0} out of vgroup {1}", volume, vGroupName);
                // The patch sets only vgroup, to a reference with an empty name; every other field
                // is null.
                var volumePatch = new VolumePatch(destroyed: null, name: null, originReference: null,
                    priorityAdjustment: null, providerSpaceUsedBytes: null, qos: null, timeRemaining: null,
                    vgroup: new Reference(null, "") );
                
                // The patch uses the full group/volume name, because the volume is still in the
                // group at this point.
                client.API.Patch_Volumes(volumePatch: volumePatch, names: new List<string> { volume });
            }

            return volumeWithoutVgroup;
        }

        internal static string GetVGroupName(string volume)
        {
            // Returns the text before the first slash, or an empty string when there is none,
            // because Math.Max turns IndexOf's -1 into a length of 0. For example, "vg1/vol1"
            // gives "vg1", while "vol1" and "/vol1" both give "".
            return volume.Substring(0, Math.Max(volume.IndexOf('/'), 0));
        }

        protected string RemoveVgroupPrefixIfApplicable(string volume)
        {
            // IndexOf returns -1 when there is no slash, so the +1 starts at 0 and the whole name
            // is kept; "vg1/vol1" gives "vol1".
            return volume.Substring(volume.IndexOf("/") + 1);
        }

        protected string AddVolumeToVGroup(ILoggerMaker command, string volume, PureClient client)
        {
            using var logger = command.MakeLogger();
            var vGroupName = GetVGroupName(volume);
            var volumeWithoutVgroup = RemoveVgroupPrefixIfApplicable(volume);
            if (vGroupName != string.Empty) {
                logger.Verbose("Move volume {0} back in vgroup {1}", volumeWithoutVgroup, vGroupName);
                var volumePatch = new VolumePatch(destroyed: null, name: null, originReference: null,
                    priorityAdjustment: null, providerSpaceUsedBytes: null, qos: null, timeRemaining: null,
                    vgroup: new Reference(null, vGroupName) );
                
                // The volume is outside the group here, so the patch must address it by its bare
                // name.
                client.API.Patch_Volumes(volumePatch: volumePatch, names: new List<string> { volumeWithoutVgroup});
            }
            
            return volumeWithoutVgroup;
        }
    }
}
