/*
 * Connects and disconnects volumes to and from hosts and host groups through a PureClient, and
 * sorts a volume's connections into host and host-group ones. Each single connect or disconnect
 * first patches the volume out of its volume group and acts on the bare name. In a finally block
 * it then patches the volume back, so the volume returns to its group even when the call throws.
 * The plural disconnect methods loop over connection lists and return the set of names they
 * handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;

namespace SelsaVio
{
    public class VolumeConnectivityHelper : VolumeConnectivityHelperBase
    {
        public override IList<Connection> GetHostConnections(IList<Connection> allConnections) 
        {
            // Connections that also name a host group are excluded here, so they are handled only
            // through GetHostGroupConnections and not counted twice.
            return allConnections.ToList().FindAll(conn => conn.Host?.Name != null && conn.HostGroup?.Name == null) ?? new List<Connection>();
        }

        public override IList<Connection> GetHostGroupConnections(IList<Connection> allConnections)
        {
            // Any connection with a host group name counts here, whether or not it also names a
            // host.
            return allConnections.ToList().FindAll(conn => conn.HostGroup?.Name != null) ?? new List<Connection>();
        }

        public override IList<Connection> GetAllConnections(string volumeName, PureClient client)
        {
            // Only connections for this one volume are requested, and the filter drops any
            // connection whose host or host group name contains a colon.
            var queryFilter = "not(contains(host.name, ':')) and not(contains(host_group.name, ':'))";
            return client.API.Get_Connections(
                    memberNames: new List<string> { volumeName }, filter: queryFilter)
                .Data.Items;
        }

        public override void DisconnectVolumeFromHost(ILoggerMaker command, string volume, string host,
            PureClient client)
        {
            using var logger = command.MakeLogger();
            var volumeWithoutVgroup = RemoveVolumeFromVGroup(command, volume, client);
            
            logger.Verbose("Disconnect Volume {0} from Host {1}", volumeWithoutVgroup, host);
            try
            {
                // If the delete throws, the exception propagates after the finally block has put
                // the volume back in its group.
                client.API.Delete_Connections(hostNames: new List<string> { host },
                    volumeNames: new List<string> { volumeWithoutVgroup });
            }
            finally
            {
                // add volume back to vgroup, also when the delete failed
                AddVolumeToVGroup(command, volume, client);
            }
        }
        
        public override HashSet<string> DisconnectVolumeFromHosts(ILoggerMaker command, string volumeName, IList<Connection> hostConnections,
            PureClient client)
        {
            using var logger = command.MakeLogger();
            // A host name is added only after its disconnect returns, so if a disconnect throws,
            // the set is lost with the exception and the caller gets no partial result.
            var skipHosts = new HashSet<string>();
            foreach (var hostConn in hostConnections)
            {
                logger.Verbose("Disconnecting {0} from {1}", volumeName, hostConn.Host);
                DisconnectVolumeFromHost(command, volumeName, hostConn.Host.Name, client);
                skipHosts.Add(hostConn.Host.Name);
            }
            return skipHosts;
        }

        public override void DisconnectVolumeFromHGroup(ILoggerMaker command, string volume, string hgroup,
            PureClient client)
        {
            using var logger = command.MakeLogger();
            var volumeWithoutVgroup = RemoveVolumeFromVGroup(command, volume, client);
            
            logger.Verbose("Disconnect Volume {0} from HGroup {1}", volumeWithoutVgroup, hgroup);
            try
            {
                client.API.Delete_Connections(hostGroupNames: new List<string> { hgroup },
                    volumeNames: new List<string> { volumeWithoutVgroup });
            }
            finally
            {
                // add volume back to vgroup, also when the delete failed
                AddVolumeToVGroup(command, volume, client);
            }
        }

        /// <summary>
        /// skipHGroups is changed in place and also returned, so the caller's set grows, and a host
        /// group named twice in the list is disconnected only once.
        /// </summary>
        public override HashSet<string> DisconnectVolumeFromHGroups(ILoggerMaker command, string volumeName,
            IList<Connection> hGroupConnections, PureClient client, HashSet<string> skipHGroups)
        {
            using var logger = command.MakeLogger();
            foreach (var conn in hGroupConnections)
            {
                var hgroup = conn.HostGroup.Name;
                // For example, if skipHGroups holds {hg1} and the connections name hg1 and hg2,
                // only hg2 is disconnected and the result is {hg1, hg2}.
                if (skipHGroups.Contains(hgroup))
                {
                    logger.Verbose("Already disconnected from host group {0}", hgroup);
                    continue;
                }
                logger.Verbose("Disconnecting {0} from {1}", volumeName, hgroup);
                DisconnectVolumeFromHGroup(command, volumeName, hgroup, client);
                skipHGroups.Add(hgroup);
            }

            return skipHGroups;
        }

        public override Connection ConnectVolumeToHGroup(ILoggerMaker command, string volume, string hgroup,
            PureClient client)
        {
            using var logger = command.MakeLogger();
            
            var volumeWithoutVgroup = RemoveVolumeFromVGroup(command, volume, client);
            logger.Verbose("Connect Volume {0} to HGroup {1}", volumeWithoutVgroup, hgroup);
            // Only the first connection the array returns is kept; an empty result makes First
            // throw, and the volume is still put back in its group.
            try
            {
                return client.API
                    .Post_Connections(hostGroupNames: new List<string> { hgroup }, volumeNames: new List<string> { volumeWithoutVgroup }).Data
                    .Items.First();
            }
            finally
            {
                // add volume back to vgroup, also when the post failed
                AddVolumeToVGroup(command, volume, client);
            }
        }

        public override Connection ConnectVolumeToHost(ILoggerMaker command, string volume, string host,
            PureClient client)
        {
            using var logger = command.MakeLogger();
            
            var volumeWithoutVgroup = RemoveVolumeFromVGroup(command, volume, client);
            logger.Verbose("Connect Volume {0} to Host {1}", volumeWithoutVgroup, host);
            // As with the host group case, an empty result throws, and the volume is still moved
            // back into its volume group.
            try
            {
                return client.API
                    .Post_Connections(hostNames: new List<string> { host }, volumeNames: new List<string> { volumeWithoutVgroup }).Data.Items
                    .First();
            }
            finally
            {
                // add volume back to vgroup, also when the post failed
                AddVolumeToVGroup(command, volume, client);
            }
        }

    }
}
