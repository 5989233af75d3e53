/*
 * Tests testFailoverStart and testFailoverStop on arrayb as the recovery array. It also holds
 * internal setup and helper members that ReverseReplicationTests reuses through a static using.
 * The setup methods write JSON state for both arrays in physical, ActiveDR and stretched-pod
 * modes. RunOnB sends each command with access group ag1, whose initiator iqn.b belongs to esx2,
 * so volumes exposed on B connect to esx2. Each test starts a test failover, checks volumes, tags,
 * connections and WWNs, then stops it and checks that B is back to its earlier contents.
 */
using System.Text.Json.Nodes;
using System.Xml.Linq;
using static SelsaVio.Tests.Harness;

namespace SelsaVio.Tests
{
    /// <summary>testFailoverStart and testFailoverStop on the recovery array B, in each array mode.</summary>
    public class TestFailoverTests : IDisposable
    {
        /// <summary>
        /// A new Harness is made for every test instance and released in Dispose.
        /// </summary>
        readonly Harness harness = new Harness();
        public void Dispose() => harness.Dispose();

        /// <summary>
        /// A protects host esx1, and so vol1 and vol2 connected to it, in pg1 towards B; B holds the
        /// replicated group A:pg1 with two completed snapshots (A:pg1.2 the newer) and host esx2
        /// with initiator iqn.b.
        /// </summary>
        internal static void WriteReplicatedPair(Harness harness)
        {
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"vol1"},{"name":"vol2"}],"hosts":[{"name":"esx1","iqns":["iqn.a"]}],
                "connections":[{"volume":"vol1","host":"esx1"},{"volume":"vol2","host":"esx1"}],
                "protection_groups":[{"name":"pg1","hosts":["esx1"],"targets":[{"name":"B"}]}],
                "array_connections":[{"name":"B","management_address":"arrayb"}]
                """);
            // Each volume snapshot names its source as A:vol1 or A:vol2, which becomes the source
            // of the test volume made from it.
            harness.WriteArray("arrayb", "B", "b-2", """
                "hosts":[{"name":"esx2","iqns":["iqn.b"]}],"protection_groups":[{"name":"A:pg1","source":"A"}],
                "protection_group_snapshots":[
                  {"name":"A:pg1.1","source":"A:pg1","created":"2024-01-01T00:00:00Z","started":"2024-01-01T00:00:00Z","completed":"2024-01-01T00:01:00Z"},
                  {"name":"A:pg1.2","source":"A:pg1","created":"2024-01-02T00:00:00Z","started":"2024-01-02T00:00:00Z","completed":"2024-01-02T00:01:00Z"}],
                "volume_snapshots":[
                  {"name":"A:pg1.1.vol1","source":"A:vol1","created":"2024-01-01T00:00:00Z"},{"name":"A:pg1.1.vol2","source":"A:vol2","created":"2024-01-01T00:00:00Z"},
                  {"name":"A:pg1.2.vol1","source":"A:vol1","created":"2024-01-02T00:00:00Z"},{"name":"A:pg1.2.vol2","source":"A:vol2","created":"2024-01-02T00:00:00Z"}],
                "array_connections":[{"name":"A","management_address":"arraya"}]
                """);
        }

        /// <summary>ActiveDR: podA on A (promoted) replicates dr1 and dr2 to podB on B (demoted).</summary>
        internal static void WriteActiveDRPair(Harness harness)
        {
            // On A only dr1 is connected to esx1; dr2 is connected to no host.
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"podA::dr1"},{"name":"podA::dr2"}],"hosts":[{"name":"esx1","iqns":["iqn.a"]}],
                "connections":[{"volume":"podA::dr1","host":"esx1"}],"pods":[{"name":"podA","id":"pod-a"}],
                "pod_replica_links":[{"local_pod":"podA","remote_pod":"podB","remote_array":"B"}],
                "array_connections":[{"name":"B","management_address":"arrayb"}]
                """);
            // B's pod is demoted and its link is inbound; a test failover on B has to promote it.
            harness.WriteArray("arrayb", "B", "b-2", """
                "volumes":[{"name":"podB::dr1"},{"name":"podB::dr2"}],"hosts":[{"name":"esx2","iqns":["iqn.b"]}],
                "pods":[{"name":"podB","id":"pod-b","promotion_status":"demoted"}],
                "pod_replica_links":[{"local_pod":"podB","remote_pod":"podA","remote_array":"A","direction":"inbound"}],
                "array_connections":[{"name":"A","management_address":"arraya"}]
                """);
        }

        /// <summary>Target devices exposed to access group ag1 (initiator iqn.b); a null key leaves the key out.</summary>
        internal static XElement TargetDevices(params string[] keys) => Element("TargetDevices", keys.Select(key =>
            Element("TargetDevice", key == null ? null : new XAttribute("key", key), Element("AccessGroups", Element("AccessGroup", new XAttribute("id", "ag1"))))));

        /// <summary>
        /// A single TargetGroup keyed peer-of-pod-a holds every key; ReverseReplicationTests
        /// addresses the group by the same key.
        /// </summary>
        internal static XElement ActiveDRGroup(params string[] keys) =>
            Element("TargetGroups", Element("TargetGroup", new XAttribute("key", "peer-of-pod-a"), TargetDevices(keys)));

        /// <summary>Runs a command on B (its parameter element is named after it) with access group ag1.</summary>
        internal static XElement RunOnB(Harness harness, string name, string arrayId, params object[] children) =>
            harness.Run(name, new[] { Connection("localArray", "arrayb") },
                Parameters(char.ToUpper(name[0]) + name.Substring(1) + "Parameters", arrayId, null,
                    Element("AccessGroups", Element("AccessGroup", new XAttribute("id", "ag1"),
                        Element("Initiator", new XAttribute("id", "iqn.b"), new XAttribute("type", "iSCSI")))), children));

        /// <summary>
        /// Returns null when no entry has that name, which the reverse tests assert on. It throws
        /// if the list is absent or two entries share the name.
        /// </summary>
        internal static JsonObject Named(JsonObject array, string list, string name) =>
            array[list].AsArray().Select(o => o.AsObject()).SingleOrDefault(o => (string)o["name"] == name);

        /// <summary>
        /// Lists the host names connected to the volume, in list order, and is empty when there are
        /// none.
        /// </summary>
        internal static string[] Hosts(JsonObject array, string volume) =>
            array["connections"].AsArray().Where(c => (string)c["volume"] == volume).Select(c => (string)c["host"]).ToArray();

        /// <summary>
        /// The volume must have a tags list, or AsArray fails on null.
        /// </summary>
        internal static string[] TagKeys(JsonObject volume) => volume["tags"].AsArray().Select(t => (string)t["key"]).ToArray();

        [Fact]
        public void PhysicalArraysStartMakesTestVolumesFromTheNewestSnapshotsAndStopEradicatesThem()
        {
            WriteReplicatedPair(harness);

            // Start runs on B with the device keys prefixed by A's id a-1.
            var start = RunOnB(harness, "testFailoverStart", "B(b-2)", TargetDevices("a-1:vol1", "a-1:vol2"));

            var b = harness.ReadArray("arrayb");
            foreach (var name in new[] { "vol1", "vol2" })
            {
                var device = start.Descendants(Srm + "TargetDevice").Single(d => (string)d.Attribute("key") == "a-1:" + name);
                // Each device reports the newer snapshot, pg1.2, as its snapshot id.
                Assert.Equal("A:pg1.2." + name, (string)device.Element(Srm + "Snapshot").Attribute("id"));
                var volume = Named(b, "volumes", name);
                // The test volume on B takes the plain name and has the replicated source A:vol1
                // or A:vol2.
                Assert.Equal("A:" + name, (string)volume["source"]);
                Assert.Contains("selsavio-testFailover", TagKeys(volume));
                Assert.Equal(new[] { "esx2" }, Hosts(b, name));
                // The WWN is naa.624a9370 followed by the lowercased serial; a serial ABC gives
                // naa.624a9370abc.
                Assert.Equal("naa.624a9370" + ((string)volume["serial"]).ToLower(), (string)device.Descendants(Srm + "Wwn").Single());
            }

            var stop = RunOnB(harness, "testFailoverStop", "B(b-2)", TargetDevices("a-1:vol1", "a-1:vol2"));

            Assert.Equal(2, stop.Descendants(Srm + "Success").Count());
            b = harness.ReadArray("arrayb");
            Assert.Empty(b["volumes"].AsArray());
            Assert.Empty(b["connections"].AsArray());
            // Stop removes the test volumes and their connections but keeps all four replicated
            // snapshots.
            Assert.Equal(4, b["volume_snapshots"].AsArray().Count);
        }

        /// <summary>Pod podS stretched across A and B holds podS::sv1, connected to esx1 on A.</summary>
        internal static void WriteStretchedPair(Harness harness)
        {
            // The same pod text goes to both arrays so each sees podS stretched over A and B. The
            // connections are typed sync-replication.
            const string pod = "\"volumes\":[{\"name\":\"podS::sv1\"}],\"pods\":[{\"name\":\"podS\",\"arrays\":[{\"name\":\"A\"},{\"name\":\"B\"}]}]";
            harness.WriteArray("arraya", "A", "a-1", pod + ",\"hosts\":[{\"name\":\"esx1\",\"iqns\":[\"iqn.a\"]}],\"connections\":[{\"volume\":\"podS::sv1\",\"host\":\"esx1\"}]," +
                "\"array_connections\":[{\"name\":\"B\",\"management_address\":\"arrayb\",\"type\":\"sync-replication\"}]");
            harness.WriteArray("arrayb", "B", "b-2", pod + ",\"hosts\":[{\"name\":\"esx2\",\"iqns\":[\"iqn.b\"]}]," +
                "\"array_connections\":[{\"name\":\"A\",\"management_address\":\"arraya\",\"type\":\"sync-replication\"}]");
        }

        [Fact]
        public void StretchedVolumeStartConnectsACopyOutsideThePodAndStopEradicatesIt()
        {
            WriteStretchedPair(harness);

            var start = RunOnB(harness, "testFailoverStart", "B(b-2)", TargetDevices("podS::sv1"));

            // A stretched volume is its own snapshot, so the reported id is podS::sv1.
            Assert.Equal("podS::sv1", (string)start.Descendants(Srm + "Snapshot").Single().Attribute("id"));
            var b = harness.ReadArray("arrayb");
            // The copy is named podS-sv1, a dash in place of the double colon, so it sits outside
            // the pod. It is tagged and connected to esx2.
            Assert.Contains("selsavio-testFailover", TagKeys(Named(b, "volumes", "podS-sv1")));
            Assert.Equal(new[] { "esx2" }, Hosts(b, "podS-sv1"));

            var stop = RunOnB(harness, "testFailoverStop", "B(b-2)", TargetDevices("podS::sv1"));

            Assert.Single(stop.Descendants(Srm + "Success"));
            // After stop, only the original stretched volume is left on B.
            Assert.Equal(new[] { "podS::sv1" }, harness.ReadArray("arrayb")["volumes"].AsArray().Select(v => (string)v["name"]));
        }

        [Fact]
        public void ActiveDRStartPromotesTheTargetPodAndConnectsItsVolumesAndStopDemotesIt()
        {
            WriteActiveDRPair(harness);

            var start = RunOnB(harness, "testFailoverStart", "ActiveDR(pod-b)", ActiveDRGroup("pod-a:dr1", "pod-a:dr2"));

            Assert.Empty(ErrorCodes(start));
            // Both pod volumes get a WWN and a connection to esx2, although on A only dr1 was
            // connected.
            Assert.Equal(2, start.Descendants(Srm + "Wwn").Count());
            var b = harness.ReadArray("arrayb");
            Assert.Equal("promoted", (string)Named(b, "pods", "podB")["promotion_status"]);
            Assert.Equal(new[] { "esx2" }, Hosts(b, "podB::dr1"));
            Assert.Equal(new[] { "esx2" }, Hosts(b, "podB::dr2"));

            var stop = RunOnB(harness, "testFailoverStop", "ActiveDR(pod-b)", ActiveDRGroup("pod-a:dr1", "pod-a:dr2"));

            // Stop answers with one Success for the whole group, demotes podB and removes every
            // connection.
            Assert.Single(stop.Descendants(Srm + "Success"));
            b = harness.ReadArray("arrayb");
            Assert.Equal("demoted", (string)Named(b, "pods", "podB")["promotion_status"]);
            Assert.Empty(b["connections"].AsArray());

            // A demoted pod with a volume still connected is not taken for a stopped test.
            b["connections"] = JsonNode.Parse("""[{"volume":"podB::dr1","host":"esx2"}]""");
            // The edited state is written back before stop runs again.
            harness.WriteArray("arrayb", b.ToJsonString());
            // Stop then gives warning 1054 for the group.
            Assert.Equal(new[] { "1054" }, WarningCodes(RunOnB(harness, "testFailoverStop", "ActiveDR(pod-b)", ActiveDRGroup("pod-a:dr1", "pod-a:dr2"))));
        }

        [Fact]
        public void ADeviceWithoutReplicatedSnapshotGets1011AndADeviceWithoutKey1027()
        {
            WriteReplicatedPair(harness);

            // vol3 has no replicated snapshot on B, while vol1 does.
            var response = RunOnB(harness, "testFailoverStart", "B(b-2)", TargetDevices("a-1:vol1", "a-1:vol3"));

            var vol3 = response.Descendants(Srm + "TargetDevice").Single(d => (string)d.Attribute("key") == "a-1:vol3");
            Assert.Equal(new[] { "1011" }, ErrorCodes(vol3));
            // 1011 is attached to the vol3 device and is the only code in the whole response, so
            // vol1 starts without error.
            Assert.Equal(new[] { "1011" }, ErrorCodes(response));
            // A target device without a key gives 1027.
            Assert.Equal(new[] { "1027" }, ErrorCodes(RunOnB(harness, "testFailoverStart", "B(b-2)", TargetDevices("a-1:vol2", null))));
        }
    }
}
