/*
 * Takes volumes through prepareFailover on A and failover on B, then prepareRestoreReplication on
 * B and restoreReplication on A, and reads the array files back. FailOver captures vol1's
 * ReplicationSettings before the failover so restoreReplication can be given them in the form the
 * query wrote. Repeated runs check warnings 1028 and 1029 for devices already handled. Other tests
 * cover a pod volume, a grouped volume that cannot be reconnected, and devices without ids.
 */
using System.Xml.Linq;
using static SelsaVio.Tests.FailoverTests;
using static SelsaVio.Tests.Harness;
using static SelsaVio.Tests.TestFailoverTests;

namespace SelsaVio.Tests
{
    /// <summary>
    /// After prepareFailover on A and failover on B: prepareRestoreReplication on B, then restoreReplication on A
    /// (and on a pod on A).
    /// </summary>
    public class RestoreReplicationTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own harness and folder, deleted in Dispose.
        /// </summary>
        readonly Harness harness = new Harness();
        public void Dispose() => harness.Dispose();

        /// <summary>
        /// Host and HostGroup settings built by hand are placed in this namespace, and Device
        /// declares a prefix for it on the Device element.
        /// </summary>
        static readonly XNamespace Purestorage = "http://www.storagevendor.example/sra";

        /// <summary>A Device with ReplicationSettings, whose Host and HostGroup elements keep their prefix as SRM sends them.</summary>
        static XElement Device(string id, XElement settings) =>
            Element("Device", new XAttribute("id", id), new XAttribute(XNamespace.Xmlns + "purestorage", Purestorage), settings);

        /// <summary>Runs a command on array "a" or "b" (or a pod on it) with the other one as its peer.</summary>
        XElement Run(string name, string on, params object[] children) => RunOn(name, on, on == "a" ? "A(a-1)" : "B(b-2)", children);

        /// <summary>
        /// The parameter element is the command name with its first letter capitalised plus
        /// "Parameters", so restoreReplication gives RestoreReplicationParameters. The peer id is
        /// always the other array's id.
        /// </summary>
        XElement RunOn(string name, string on, string arrayId, params object[] children) =>
            harness.Run(name, new[] { Connection("localArray", "array" + on), Connection("peerArray", on == "a" ? "arrayb" : "arraya") },
                Parameters(char.ToUpper(name[0]) + name.Substring(1) + "Parameters", arrayId, on == "a" ? "B(b-2)" : "A(a-1)", children));

        /// <summary>A null id writes a Device without id.</summary>
        static XElement Devices(params object[] devices) =>
            Element("Devices", devices.Select(d => d as XElement ?? Element("Device", d == null ? null : new XAttribute("id", d))));

        /// <summary>
        /// The replicated pair, with vol1 on A connected to host group cl1 (host esx1) and host esx3 and
        /// vol2 to cl1, pg1 protecting cl1; returns what queryReplicationSettings gave for vol1, then
        /// fails vol1 and vol2 over to B.
        /// </summary>
        XElement FailOver()
        {
            // Only A's file is rewritten after the shared pair, so that it holds cl1, esx3 and
            // pg1's host-group protection.
            WriteReplicatedPair(harness);
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"vol1"},{"name":"vol2"}],"host_groups":[{"name":"cl1"}],
                "hosts":[{"name":"esx1","iqns":["iqn.a"],"host_group":"cl1"},{"name":"esx3","iqns":["iqn.c"]}],
                "connections":[{"volume":"vol1","host_group":"cl1"},{"volume":"vol1","host":"esx3"},{"volume":"vol2","host_group":"cl1"}],
                "protection_groups":[{"name":"pg1","host_groups":["cl1"],"targets":[{"name":"B"}]}],
                "array_connections":[{"name":"B","management_address":"arrayb"}]
                """);
            // The settings are read before prepareFailover, while vol1 still has both of its
            // connections.
            var settings = Run("queryReplicationSettings", "a", SourceDevices("vol1")).Descendants(Srm + "SourceDevice").Single().Element(Srm + "ReplicationSettings");
            Assert.Equal(2, Run("prepareFailover", "a", SourceDevices("vol1", "vol2")).Descendants(Srm + "Success").Count());
            // Failover must succeed without errors so that later steps start from failed-over
            // volumes.
            Assert.Empty(ErrorCodes(RunOnB(harness, "failover", "B(b-2)", TargetDevices("a-1:vol1", "a-1:vol2"))));
            return settings;
        }

        [Fact]
        public void PrepareRestoreReplicationDisconnectsAndEradicatesTheFailedOverVolumes()
        {
            FailOver();

            var response = Run("prepareRestoreReplication", "b", Devices("a-1:vol1", "a-1:vol2"));

            Assert.Equal(2, response.Descendants(Srm + "Success").Count());
            Assert.Empty(WarningCodes(response));
            var b = harness.ReadArray("arrayb");
            // The failed-over volumes are eradicated from B, not only disconnected.
            Assert.Empty(b["volumes"].AsArray());
            Assert.Empty(b["connections"].AsArray());

            // Running it again warns 1028 once per device.
            Assert.Equal(new[] { "1028", "1028" }, WarningCodes(Run("prepareRestoreReplication", "b", Devices("a-1:vol1", "a-1:vol2"))));
        }

        [Fact]
        public void RestoreReplicationGivesTheDemotedVolumesBackTheirHostsAndRemovesTheHelperGroups()
        {
            var settings = FailOver();
            Run("prepareRestoreReplication", "b", Devices("a-1:vol1", "a-1:vol2"));
            // vol1 carries its settings as queryReplicationSettings wrote them; vol2 has none.
            var vol1 = Device("vol1", settings);

            // vol1 is sent with the captured settings, and vol2 is sent with only its id.
            var response = Run("restoreReplication", "a", Devices(vol1, "vol2"));

            Assert.Equal(2, response.Descendants(Srm + "Success").Count());
            Assert.Empty(WarningCodes(response));
            var a = harness.ReadArray("arraya");
            // The selsavio tags are removed from both volumes.
            Assert.All(new[] { "vol1", "vol2" }, name => Assert.Empty(TagKeys(Named(a, "volumes", name))));
            // Order sorts the connection strings so the check does not depend on write order. vol1
            // regains cl1 and esx3, while vol2, sent without settings, gets no connection back.
            Assert.Equal(new[] { "vol1 cl1", "vol1 esx3" },
                a["connections"].AsArray().Select(c => (string)c["volume"] + " " + ((string)c["host"] ?? (string)c["host_group"])).Order());
            // Only pg1 remains; the selsavio-pg1 helper group is gone.
            Assert.Equal(new[] { "pg1" }, a["protection_groups"].AsArray().Select(p => (string)p["name"]));

            // Running it again warns 1029 once per device.
            Assert.Equal(new[] { "1029", "1029" }, WarningCodes(Run("restoreReplication", "a", Devices(vol1, "vol2"))));
        }

        [Fact]
        public void RestoreReplicationUntagsADemotedPodVolume()
        {
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"podA::pv1"}],"pods":[{"name":"podA"}],"hosts":[{"name":"esx1","iqns":["iqn.a"]}],
                "connections":[{"volume":"podA::pv1","host":"esx1"}],
                "protection_groups":[{"name":"podA::ppg","volumes":["podA::pv1"],"targets":[{"name":"B"}]}],
                "array_connections":[{"name":"B","management_address":"arrayb"}]
                """);
            harness.WriteArray("arrayb", "B", "b-2", """
                "protection_groups":[{"name":"podA:ppg","source":"podA"}],"array_connections":[{"name":"A","management_address":"arraya"}]
                """);
            // Inside the pod, prepareFailover addresses the volume by its short name pv1.
            Assert.Single(RunOn("prepareFailover", "a", "podA(podA)", SourceDevices("pv1")).Descendants(Srm + "Success"));
            // The settings are built directly, naming host esx1 in the prefixed namespace.
            var pv1 = Device("pv1", Element("ReplicationSettings", new XElement(Purestorage + "Host", "esx1")));

            Assert.Empty(WarningCodes(RunOn("restoreReplication", "a", "podA(podA)", Devices(pv1))));

            var a = harness.ReadArray("arraya");
            Assert.Empty(TagKeys(Named(a, "volumes", "podA::pv1")));
            Assert.Equal(new[] { "esx1" }, Hosts(a, "podA::pv1"));
            // A second restore of the same pod volume warns 1029.
            Assert.Equal(new[] { "1029" }, WarningCodes(RunOn("restoreReplication", "a", "podA(podA)", Devices(pv1))));
        }

        [Fact]
        public void AGroupedVolumeThatCannotBeReconnectedIsPutBackInItsVolumeGroup()
        {
            // The volume sits in group vg1 already renamed with the -selsavio-demoted suffix.
            harness.WriteArray("arraya", "A", "a-1", """
                "volume_groups":[{"name":"vg1"}],"volumes":[{"name":"vg1/vol1-selsavio-demoted"}],"hosts":[{"name":"esx1","iqns":["iqn.a"]}],
                """ + ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", ConnectionToA);
            // esx9 is no longer on the array, so connecting to it fails.
            var vol1 = Device("vg1/vol1", Element("ReplicationSettings", new XElement(Purestorage + "Host", "esx9")));

            // Connecting to esx9 fails, so the device gets a single 1014 error.
            Assert.Equal(new[] { "1014" }, ErrorCodes(Run("restoreReplication", "a", Devices(vol1))));

            // Despite the error, the volume is renamed back to vg1/vol1 within its group.
            Assert.Equal(new[] { "vg1/vol1" }, harness.ReadArray("arraya")["volumes"].AsArray().Select(v => (string)v["name"]));
        }

        [Fact]
        public void ADeviceWithoutIdGets1027()
        {
            WriteReplicatedPair(harness);

            // Both restore commands fail with a single 1027 when one of their devices lacks an id.
            Assert.Equal(new[] { "1027" }, ErrorCodes(Run("prepareRestoreReplication", "b", Devices("a-1:vol1", null))));
            Assert.Equal(new[] { "1027" }, ErrorCodes(Run("restoreReplication", "a", Devices("vol1", null))));
        }
    }
}
