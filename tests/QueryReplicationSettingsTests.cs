/*
 * Runs queryReplicationSettings against an array pair written in the constructor and flattens each
 * SourceDevice's ReplicationSettings into "LocalName value" strings. vol1 and the pod volume
 * podA::pv1 have the same connections, so the physical and pod cases expect identical settings.
 * Other tests check the error codes for an unknown device and for a device without an id.
 */
using System.Xml.Linq;
using static SelsaVio.Tests.Harness;

namespace SelsaVio.Tests
{
    /// <summary>queryReplicationSettings: the hosts and host groups of physical and pod volumes, and the device errors.</summary>
    public class QueryReplicationSettingsTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own harness and folder, deleted in Dispose.
        /// </summary>
        readonly Harness harness = new Harness();
        public void Dispose() => harness.Dispose();

        /// <summary>
        /// A new instance is built for each test, so every test starts from freshly written array
        /// files.
        /// </summary>
        public QueryReplicationSettingsTests()
        {
            // vol1 and podA::pv1 are each connected to host group cluster1 (host esx1) and to host esx2.
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"vol1"},{"name":"podA::pv1"}],"pods":[{"name":"podA"}],
                "hosts":[{"name":"esx1","wwns":["21000024FF000001"],"host_group":"cluster1"},{"name":"esx2","iqns":["iqn.2024-01.example:esx2"]}],
                "host_groups":[{"name":"cluster1"}],
                "connections":[{"volume":"vol1","host_group":"cluster1"},{"volume":"vol1","host":"esx2"},
                               {"volume":"podA::pv1","host_group":"cluster1"},{"volume":"podA::pv1","host":"esx2"}],
                "protection_groups":[{"name":"podA::ppg","volumes":["podA::pv1"],"targets":[{"name":"B"}]}],
                "array_connections":[{"name":"B","management_address":"arrayb"}]
                """);
            // B holds podA:ppg with source podA, the counterpart of the pod's own group podA::ppg
            // on A.
            harness.WriteArray("arrayb", "B", "b-2", """
                "protection_groups":[{"name":"podA:ppg","source":"podA"}],
                "array_connections":[{"name":"A","management_address":"arraya"}]
                """);
        }

        /// <summary>A null id writes a SourceDevice without id.</summary>
        XElement Query(string arrayId, params string[] ids) =>
            harness.Run("queryReplicationSettings", new[] { Connection("localArray", "arraya"), Connection("peerArray", "arrayb") },
                Parameters("QueryReplicationSettingsParameters", arrayId, "B(b-2)",
                    Element("SourceDevices", ids.Select(id => Element("SourceDevice", id == null ? null : new XAttribute("id", id))))));

        /// <summary>
        /// Settings keep document order, and LocalName drops any namespace prefix, so the expected
        /// strings are written without one.
        /// </summary>
        static string[] Settings(XElement response, string id) =>
            response.Descendants(Srm + "SourceDevice").Single(d => (string)d.Attribute("id") == id)
                .Element(Srm + "ReplicationSettings").Elements().Select(e => e.Name.LocalName + " " + e.Value).ToArray();

        [Fact]
        public void ListsTheHostsAndHostGroupsOfAPhysicalVolume()
        {
            // esx2 is listed as a Host and cluster1 as a HostGroup. esx1 is not listed on its own
            // because it reaches vol1 only through cluster1.
            Assert.Equal(new[] { "Host esx2", "HostGroup cluster1" }, Settings(Query("A(a-1)", "vol1"), "vol1"));
        }

        [Fact]
        public void ListsTheHostsAndHostGroupsOfAPodVolume()
        {
            // Within pod id podA(podA) the volume is addressed by its short name pv1, yet it gets
            // the same settings as vol1.
            Assert.Equal(new[] { "Host esx2", "HostGroup cluster1" }, Settings(Query("podA(podA)", "pv1"), "pv1"));
        }

        [Fact]
        public void AnUnknownDeviceGetsItsOwnError1012()
        {
            var response = Query("A(a-1)", "nosuchvolume", "vol1");
            var unknown = response.Descendants(Srm + "SourceDevice").Single(d => (string)d.Attribute("id") == "nosuchvolume");
            // The unknown device carries its own 1012 error, while vol1 in the same command still
            // gets its settings.
            Assert.Equal(new[] { "1012" }, ErrorCodes(unknown));
            Assert.NotEmpty(Settings(response, "vol1"));
        }

        [Fact]
        public void ADeviceWithoutIdFailsTheCommandWith1027()
        {
            // A device without an id fails the whole command with a single 1027 error.
            Assert.Equal(new[] { "1027" }, ErrorCodes(Query("A(a-1)", "vol1", null)));
        }
    }
}
