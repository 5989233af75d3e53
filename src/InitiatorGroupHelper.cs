/*
 * Builds one initiator group per host connection found on an array and writes those groups as XML.
 * GetInitiatorGroupsFromHostConnections takes pairs of array id and connection. For each pair it
 * finds the connected host by name in that array's host set and skips hosts with no IQNs, WWNs or
 * NQNs. It then names the group with GetHostInitiatorGroupId and fills it through
 * CreateInitiatorGroup, adding one StoragePort per initiator. WriteInitiatorGroups writes only
 * groups that hold initiators, and it writes nothing when no group has any.
 */
using PureStorage.FlashArray.Rest.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace SelsaVio
{
    public abstract class InitiatorGroupHelperBase
    {
        public abstract string GetHostInitiatorGroupId(Host host, string arrayId);

        public abstract InitiatorGroup CreateInitiatorGroup(string initiatorGroupId, Host host, long lun);

        public abstract List<InitiatorGroup> GetInitiatorGroupsFromHostConnections(ISRALogger logger, IList<Tuple<string, Connection>> allConnections, Dictionary<string, HashSet<Host>> allHosts);
    }

    public class InitiatorGroupHelper : InitiatorGroupHelperBase
    {
        public override string GetHostInitiatorGroupId(Host host, string arrayId)
        {
            // For a host named "esx1" on array id "A1", the id is "host-esx1-on-array-A1". The
            // same host on two arrays therefore gets two distinct ids.
            return string.Format("host-{0}-on-array-{1}", host.Name, arrayId);
        }

        public override InitiatorGroup CreateInitiatorGroup(string initiatorGroupId, Host host, long lun)
        {
            // The group starts with no initiators. They are appended in iSCSI, FC, NVMe order, and
            // a null list adds none of its type.
            InitiatorGroup initiatorGroup = new InitiatorGroup(initiatorGroupId, host, lun);
            // The host's initiators, typed as FailoverHelperImpl.MapAccessGroupToHosts types them.
            host.Iqns?.ForEach(iqn => initiatorGroup.AddInitiator(new StoragePort("iSCSI", iqn)));
            host.Wwns?.ForEach(wwn => initiatorGroup.AddInitiator(new StoragePort("FC", wwn)));
            host.Nqns?.ForEach(nqn => initiatorGroup.AddInitiator(new StoragePort("NVMe", nqn)));
            return initiatorGroup;
        }

        /// <summary>
        /// Linear search with string.Equals, so the match is exact and case-sensitive. The first
        /// matching host is returned, and a null set or no match gives null.
        /// </summary>
        public Host GetHost(string hostName, HashSet<Host> allHosts)
        {
            if (allHosts != null)
            {
                foreach (var h in allHosts)
                {
                    if (h.Name.Equals(hostName))
                    {
                        return h;
                    }
                }
            }

            return null;
        }

        public override List<InitiatorGroup> GetInitiatorGroupsFromHostConnections(ISRALogger logger, IList<Tuple<string, Connection>> allConnections, Dictionary<string, HashSet<Host>> allHosts)
        {
            List<InitiatorGroup> initiatorGroups = new List<InitiatorGroup>();
            foreach (var tuple in allConnections)
            {
                string arrayId = tuple.Item1;
                Connection connection = tuple.Item2;
                // Each connection's array id must be a key of allHosts, because the dictionary
                // indexer throws KeyNotFoundException for a missing key.
                Host host = GetHost(connection.Host.Name, allHosts[arrayId]);
                if (host == null)
                {
                    logger.Error("Host {0} not found on array.", connection.Host);
                    continue;
                }

                // A null list of IQNs, WWNs or NQNs counts as empty.
                if (host.Nqns == null)
                {
                    // Without an NQN list only IQNs and WWNs are counted. For example, 0 IQNs plus
                    // 2 WWNs sums to 2 and the host is kept, while 0 plus 0 is skipped.
                    if (((host.Iqns?.Count ?? 0) + (host.Wwns?.Count ?? 0)) == 0)
                    {
                        logger.Warning("Host {0} has neither IQNs nor WWNs - ignored", host.Name);
                        continue;
                    }
                }
                else if (((host.Iqns?.Count ?? 0) + (host.Wwns?.Count ?? 0) + host.Nqns?.Count) == 0)
                {
                    // Reached when the NQN list exists but is empty and the IQN and WWN lists are
                    // null or empty, so the sum is 0.
                    logger.Warning("Host {0} has no IQNs, WWNs or NQNs - ignored", host.Name);
                    continue;
                }

                string initiatorGroupId = GetHostInitiatorGroupId(host, arrayId);
                // A connection with no LUN value gets LUN 0 through GetValueOrDefault. Connections
                // are not deduplicated, so two connections for the same host and array yield two
                // groups with the same id.
                initiatorGroups.Add(CreateInitiatorGroup(initiatorGroupId, host, connection.Lun.GetValueOrDefault()));
            }
            return initiatorGroups;
        }

        /// <summary>
        /// The writer must be positioned where a child element may start. Each group is written
        /// with its id, followed by one Initiator element per port carrying its type and id. An
        /// empty list, or a list whose groups all lack initiators, leaves the writer untouched.
        /// </summary>
        public static void WriteInitiatorGroups(ILoggerMaker command, List<InitiatorGroup> initiatorGroups, XmlWriter writer)
        {
            using (var logger = command.MakeLogger())
            {
                if (initiatorGroups.Count > 0)
                {
                    /*
                     * We believe that the local control plane does not need to know about the initiators of hosts or host groups.
                     * Thus we are ommitting the InitiatorGroup element when no initiators are found.
                     */
                    if (initiatorGroups.Any(initiatorGroup => initiatorGroup.initiators.Count > 0))
                    {
                        writer.WriteStartElement("InitiatorGroups");
                        foreach (InitiatorGroup initiatorGroup in initiatorGroups)
                        {
                            if (initiatorGroup.initiators.Count > 0)
                            {
                                writer.WriteStartElement("InitiatorGroup");
                                writer.WriteAttributeString("id", initiatorGroup.id);

                                foreach (StoragePort initiator in initiatorGroup.initiators)
                                {
                                    writer.WriteStartElement("Initiator");
                                    writer.WriteAttributeString("type", initiator.type.ToString());
                                    writer.WriteAttributeString("id", initiator.id);
                                    writer.WriteEndElement(); // Initiator
                                }

                                writer.WriteEndElement(); // InitiatorGroup
                            }
                        }

                        writer.WriteEndElement(); // InitiatorGroups
                    }
                }
            }
        }
    }

    /// <summary>
    /// The fields are readonly, but the initiator list itself grows through AddInitiator after
    /// construction.
    /// </summary>
    public class InitiatorGroup
    {
        public readonly string id;
        public readonly long lun;
        public readonly List<StoragePort> initiators;
        public readonly Host host;

        public InitiatorGroup(string id, Host host, long lun)
        {
            this.id = id;
            this.lun = lun;
            this.host = host;
            this.initiators = new List<StoragePort>();
        }

        public void AddInitiator(StoragePort initiator)
        {
            this.initiators.Add(initiator);
        }

        public bool IsViaNVMe()
        {
            // The answer comes from the host's NQN list, not from the initiators added to this
            // group. A null or empty list gives false.
            return host.Nqns != null && host.Nqns.Count > 0;
        }
    }
}
