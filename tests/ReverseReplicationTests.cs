/*
 * Tests the reverse-replication sequence on two arrays whose state is written and read back
 * through a Harness. Each test first drives a failover using the shared setup and runner helpers
 * from TestFailoverTests. It then runs prepareReverseReplication with arraya local and arrayb as
 * peer, and reverseReplication the other way round. After each step it inspects the response XML
 * and both arrays' JSON state. A closing discoverDevices run on B checks that replication now
 * points from B towards A.
 */
using System.Xml.Linq;
using static SelsaVio.Tests.Harness;
using static SelsaVio.Tests.TestFailoverTests;

namespace SelsaVio.Tests
{
    /// <summary>
    /// After prepareFailover on A and failover on B: prepareReverseReplication on A (peer B), then
    /// reverseReplication on B (peer A), in each array mode.
    /// </summary>
    public class ReverseReplicationTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own Harness and
        /// nothing carries over between tests.
        /// </summary>
        readonly Harness harness = new Harness();
        public void Dispose() => harness.Dispose();

        /// <summary>Runs a command with local and peer array; its parameter element is named after it.</summary>
        XElement Run(string name, string local, string peer, string arrayId, string peerArrayId, params object[] children) =>
            harness.Run(name, new[] { Connection("localArray", local), Connection("peerArray", peer) },
                Parameters(char.ToUpper(name[0]) + name.Substring(1) + "Parameters", arrayId, peerArrayId, children));

        /// <summary>
        /// Each id becomes one Device. A null id passes null in place of the id attribute, which
        /// the last test uses to send a device with no id.
        /// </summary>
        static XElement Devices(params string[] ids) =>
            Element("Devices", ids.Select(id => Element("Device", id == null ? null : new XAttribute("id", id))));

        /// <summary>
        /// ActiveDR mode addresses pods as one consistency group instead of as single devices.
        /// </summary>
        static XElement Group(string id) => Element("ConsistencyGroups", Element("ConsistencyGroup", new XAttribute("id", id)));

        /// <summary>
        /// Shared physical-array setup. It writes the replicated pair, prepares failover on A alone
        /// for vol1 and vol2, then fails over on B.
        /// </summary>
        void FailOverPhysicalArrays()
        {
            WriteReplicatedPair(harness);
            // prepareFailover gets only a local connection and names the devices as A knows them
            // (vol1). The failover on B uses keys prefixed with A's id, as in a-1:vol1.
            harness.Run("prepareFailover", new[] { Connection("localArray", "arraya") },
                Parameters("PrepareFailoverParameters", "A(a-1)", "B(b-2)", Element("SourceDevices", Element("SourceDevice", new XAttribute("id", "vol1")), Element("SourceDevice", new XAttribute("id", "vol2")))));
            RunOnB(harness, "failover", "B(b-2)", TargetDevices("a-1:vol1", "a-1:vol2"));
        }

        [Fact]
        public void PhysicalArraysReverseReplicationProtectsTheFailedOverVolumesTowardsTheOldProtectedArray()
        {
            FailOverPhysicalArrays();

            // Prepare runs on A, where the failed-over volumes still carry their plain names.
            var prepare = Run("prepareReverseReplication", "arraya", "arrayb", "A(a-1)", "B(b-2)", Devices("vol1", "vol2"));

            Assert.Equal(2, prepare.Descendants(Srm + "Success").Count());
            // Prepare leaves one snapshot per volume on A, named volume + ".PrepareReverse", in
            // device order.
            Assert.Equal(new[] { "vol1.PrepareReverse", "vol2.PrepareReverse" }, harness.ReadArray("arraya")["volume_snapshots"].AsArray().Select(s => (string)s["name"]));

            // Local and peer ids swap for the reverse step, and B is given the same a-1:-prefixed
            // keys that failover used.
            var reverse = Run("reverseReplication", "arrayb", "arraya", "B(b-2)", "A(a-1)", Devices("a-1:vol1", "a-1:vol2"));

            Assert.Equal(2, reverse.Descendants(Srm + "Success").Count());
            Assert.Empty(WarningCodes(reverse));
            var a = harness.ReadArray("arraya");
            // After the reverse step, the prepare snapshots and any selsavio-pg1 group are gone
            // from A.
            Assert.Empty(a["volume_snapshots"].AsArray());
            Assert.Null(Named(a, "protection_groups", "selsavio-pg1"));
            var b = harness.ReadArray("arrayb");
            var pg1 = Named(b, "protection_groups", "pg1");
            Assert.Equal(new[] { "vol1", "vol2" }, pg1["volumes"].AsArray().Select(v => (string)v));
            // pg1 on B now holds both volumes and targets A, so protection runs from B to A.
            Assert.Equal(new[] { "A" }, pg1["targets"].AsArray().Select(t => (string)t["name"]));
            // The failover tags are removed from both volumes on B.
            Assert.All(new[] { "vol1", "vol2" }, name => Assert.Empty(TagKeys(Named(b, "volumes", name))));

            var discovered = Run("discoverDevices", "arrayb", "arraya", "B(b-2)", "A(a-1)");

            // Discovery on B lists the volumes as sources whose target keys now carry B's id b-2
            // in place of a-1.
            Assert.Equal(new[] { "b-2:vol1", "b-2:vol2" }, discovered.Descendants(Srm + "SourceDevice").Select(d => (string)d.Element(Srm + "TargetDevice").Attribute("key")));
        }

        [Fact]
        public void ActiveDRReverseReplicationRemovesTheFailoverTagsAndThePromotedPodBecomesTheSource()
        {
            WriteActiveDRPair(harness);
            harness.Run("prepareFailover", new[] { Connection("localArray", "arraya") },
                Parameters("PrepareFailoverParameters", "ActiveDR(pod-a)", "ActiveDR(pod-b)", Group("pod-a")));
            // The failed-over group is keyed peer-of-pod-a, as built by ActiveDRGroup.
            RunOnB(harness, "failover", "ActiveDR(pod-b)", ActiveDRGroup("pod-a:dr1", "pod-a:dr2"));

            Assert.Single(Run("prepareReverseReplication", "arraya", "arrayb", "ActiveDR(pod-a)", "ActiveDR(pod-b)", Group("pod-a")).Descendants(Srm + "Success"));
            // reverseReplication names the group by that same peer-of-pod-a key, not by pod-b.
            var reverse = Run("reverseReplication", "arrayb", "arraya", "ActiveDR(pod-b)", "ActiveDR(pod-a)", Group("peer-of-pod-a"));

            Assert.Single(reverse.Descendants(Srm + "Success"));
            var b = harness.ReadArray("arrayb");
            // The pod volumes on B lose their tags.
            Assert.All(new[] { "podB::dr1", "podB::dr2" }, name => Assert.Empty(TagKeys(Named(b, "volumes", name))));

            var discovered = Run("discoverDevices", "arrayb", "arraya", "ActiveDR(pod-b)", "ActiveDR(pod-a)");

            var group = discovered.Descendants(Srm + "ConsistencyGroup").Single();
            Assert.Equal("pod-b", (string)group.Attribute("id"));
            // Discovery reports pod-b as the only group, with target keys rewritten from pod-a to
            // pod-b.
            Assert.Equal(new[] { "pod-b:dr1", "pod-b:dr2" }, group.Descendants(Srm + "TargetDevice").Select(d => (string)d.Attribute("key")));
        }

        [Fact]
        public void ASecondPrepareReverseReplicationWarns1030AndADeviceWithoutIdGets1027()
        {
            FailOverPhysicalArrays();
            Run("prepareReverseReplication", "arraya", "arrayb", "A(a-1)", "B(b-2)", Devices("vol1"));

            // Repeating prepare for vol1 gives warning 1030, and the next line checks that no
            // second snapshot was added.
            Assert.Equal(new[] { "1030" }, WarningCodes(Run("prepareReverseReplication", "arraya", "arrayb", "A(a-1)", "B(b-2)", Devices("vol1"))));
            Assert.Single(harness.ReadArray("arraya")["volume_snapshots"].AsArray());
            // A device without an id gives 1027, and it is the only code returned, although vol2
            // is also in the request.
            Assert.Equal(new[] { "1027" }, ErrorCodes(Run("prepareReverseReplication", "arraya", "arrayb", "A(a-1)", "B(b-2)", Devices("vol2", null))));
            // The reverse step reports the same 1027 for a device without an id.
            Assert.Equal(new[] { "1027" }, ErrorCodes(Run("reverseReplication", "arrayb", "arraya", "B(b-2)", "A(a-1)", Devices("a-1:vol1", null))));
        }
    }
}
