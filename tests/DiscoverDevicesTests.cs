/*
 * Runs discoverDevices against array files written through the harness, usually once from each
 * array of a pair, and compares the two responses. Each test writes its arrays before discovering,
 * because every Discover call starts a new adapter process that reads those files. The helpers
 * pick devices out of the response XML by element name and by their Name child. Keys tie the two
 * sides together: the key inside a source device's TargetDevice on the protected side must equal a
 * key listed under TargetDevices on the other side. Array ids are passed as name(id), a pod name
 * with itself, or ActiveDR(pod id).
 */
using System.Xml.Linq;
using static SelsaVio.Tests.Harness;

namespace SelsaVio.Tests
{
    /// <summary>
    /// discoverDevices in each array mode: the devices each side lists, a source device's target key
    /// equal to the key its target carries when run from the other array, and the initiator groups.
    /// </summary>
    public class DiscoverDevicesTests : IDisposable
    {
        /// <summary>
        /// Each test gets a new class instance and so its own harness and temporary folder, which
        /// Dispose deletes, so array files from one test never reach another.
        /// </summary>
        readonly Harness harness = new Harness();
        public void Dispose() => harness.Dispose();

        /// <summary>
        /// localArray connects to the local address and peerArray to the peer address; arrayId
        /// selects the array or pod whose devices are listed, and peerArrayId names the other side.
        /// </summary>
        XElement Discover(string local, string peer, string arrayId, string peerArrayId) =>
            harness.Run("discoverDevices", new[] { Connection("localArray", local), Connection("peerArray", peer) },
                Parameters("DiscoverDevicesParameters", arrayId, peerArrayId));

        /// <summary>
        /// Single throws unless exactly one element of that kind has the given Name, so a missing
        /// or duplicated device fails the test at this call.
        /// </summary>
        static XElement Device(XElement response, string element, string name) =>
            response.Descendants(Srm + element).Single(d => (string)d.Element(Srm + "Name") == name);

        /// <summary>
        /// Reads the key of the TargetDevice nested in the named SourceDevice, which is the value
        /// the other array must list among its target keys.
        /// </summary>
        static string SourceKey(XElement response, string name) =>
            (string)Device(response, "SourceDevice", name).Element(Srm + "TargetDevice").Attribute("key");

        /// <summary>
        /// Distinct drops repeated keys, and the remaining keys keep document order, so tests
        /// comparing against this array depend on the response's order.
        /// </summary>
        static string[] TargetKeys(XElement response) =>
            response.Descendants(Srm + "TargetDevices").Elements(Srm + "TargetDevice").Select(d => (string)d.Attribute("key")).Distinct().ToArray();

        [Fact]
        public void PhysicalArraysListSourceAndTargetDevicesWithTheHostsInitiators()
        {
            // vol1 is in pg1, which replicates to B, and is connected to cluster1, whose host esx1
            // has one FC and one iSCSI initiator; vol2 is in no protection group and has no
            // connection.
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"vol1","serial":"0123456789ABCDEF01234567"},{"name":"vol2"}],
                "hosts":[{"name":"esx1","wwns":["21000024FF000001"],"iqns":["iqn.2024-01.example:esx1"],"host_group":"cluster1"}],
                "host_groups":[{"name":"cluster1"}],"connections":[{"volume":"vol1","host_group":"cluster1"}],
                "protection_groups":[{"name":"pg1","volumes":["vol1"],"targets":[{"name":"B"}]}],
                """ + ConnectionToB);
            // A:pg0 is left on B from a pgroup A no longer has: skipped.
            harness.WriteArray("arrayb", "B", "b-2", "\"protection_groups\":[{\"name\":\"A:pg0\",\"source\":\"A\"},{\"name\":\"A:pg1\",\"source\":\"A\"}]," + ConnectionToA);

            // Discovering from A with B as peer makes A's protected volumes the source devices.
            var fromA = Discover("arraya", "arrayb", "A(a-1)", "B(b-2)");
            var source = Device(fromA, "SourceDevice", "vol1");
            // Only vol1 is listed, because vol2 belongs to no protection group that targets B.
            Assert.Single(fromA.Descendants(Srm + "SourceDevice"));
            Assert.Equal("read-write", (string)source.Attribute("state"));
            // The Wwn is naa.624a9370 followed by the 24-digit serial in lower case, so serial
            // 0123456789ABCDEF01234567 gives naa.624a93700123456789abcdef01234567.
            Assert.Equal("naa.624a93700123456789abcdef01234567", (string)source.Descendants(Srm + "Wwn").Single());
            var group = fromA.Descendants(Srm + "InitiatorGroup").Single();
            // The group id joins host and array id: host esx1 on array a-1 gives
            // host-esx1-on-array-a-1.
            Assert.Equal("host-esx1-on-array-a-1", (string)group.Attribute("id"));
            // The iSCSI initiator is listed before the FC one, and the FC WWN 21000024FF000001 is
            // written as colon-separated byte pairs, 21:00:00:24:FF:00:00:01.
            Assert.Equal(new[] { "iSCSI iqn.2024-01.example:esx1", "FC 21:00:00:24:FF:00:00:01" },
                group.Elements(Srm + "Initiator").Select(i => i.Attribute("type").Value + " " + i.Attribute("id").Value));

            // With local and peer swapped, B is the discovering side. Its only target key must be
            // the key A gave vol1. A:pg0 adds no target because A has no pg0.
            var fromB = Discover("arrayb", "arraya", "B(b-2)", "A(a-1)");
            Assert.Equal(new[] { SourceKey(fromA, "vol1") }, TargetKeys(fromB));
            // The target name is "Replica of " followed by the source array name and volume name.
            Assert.Equal("Replica of A:vol1", (string)fromB.Descendants(Srm + "TargetDevice").Single().Element(Srm + "Name"));
        }

        [Fact]
        public void AProtectionGroupOfAHostGroupListsNoPodVolumeConnectedToAHostOfTheGroup()
        {
            // pg1 protects host group cluster1 rather than listing volumes. vol1 is connected
            // through cluster1, while the pod volume podA::pv1 is connected directly to esx1, a
            // member of cluster1.
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"vol1"},{"name":"podA::pv1"}],"pods":[{"name":"podA"}],
                "hosts":[{"name":"esx1","wwns":["21000024FF000001"],"host_group":"cluster1"}],"host_groups":[{"name":"cluster1"}],
                "connections":[{"volume":"vol1","host_group":"cluster1"},{"volume":"podA::pv1","host":"esx1"}],
                "protection_groups":[{"name":"pg1","host_groups":["cluster1"],"targets":[{"name":"B"}]}],
                """ + ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", ConnectionToA);

            var fromA = Discover("arraya", "arrayb", "A(a-1)", "B(b-2)");

            // Only vol1 is a source device; podA::pv1 is left out even though its host esx1
            // belongs to the protected group.
            Assert.Equal(new[] { "vol1" }, fromA.Descendants(Srm + "SourceDevice").Select(d => (string)d.Element(Srm + "Name")));
        }

        [Fact]
        public void APodWhoseProtectionGroupReplicatesToAThirdArray()
        {
            // The pod's own group podA::ppg replicates pv1 to a third array, C. On C the matching
            // group is podA:ppg with source podA.
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"podA::pv1"}],"pods":[{"name":"podA"}],
                "protection_groups":[{"name":"podA::ppg","volumes":["podA::pv1"],"targets":[{"name":"C"}]}],
                "array_connections":[{"name":"C","management_address":"arrayc"}]
                """);
            harness.WriteArray("arrayc", "C", "c-3", "\"protection_groups\":[{\"name\":\"podA:ppg\",\"source\":\"podA\"}]," + ConnectionToA);

            // The pod id podA(podA) makes discovery run within the pod, so the source device is
            // named pv1 without the pod prefix.
            var fromPod = Discover("arraya", "arrayc", "podA(podA)", "C(c-3)");
            var fromC = Discover("arrayc", "arraya", "C(c-3)", "podA(podA)");

            // C's single target key must match the key the pod side gave pv1.
            Assert.Equal(new[] { SourceKey(fromPod, "pv1") }, TargetKeys(fromC));
        }

        [Fact]
        public void AnActiveDRPodPairIsAConsistencyGroupAndATargetGroup()
        {
            // podA on A replicates to podB on B; on B the link is inbound and podB is demoted, so
            // B is the receiving side.
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"podA::dr1"}],"pods":[{"name":"podA","id":"pod-a"}],
                "pod_replica_links":[{"local_pod":"podA","remote_pod":"podB","remote_array":"B"}],
                """ + ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", """
                "volumes":[{"name":"podB::dr1"}],"pods":[{"name":"podB","id":"pod-b","promotion_status":"demoted"}],
                "pod_replica_links":[{"local_pod":"podB","remote_pod":"podA","remote_array":"A","direction":"inbound"}],
                """ + ConnectionToA);

            // ActiveDR ids name each pod by its id, pod-a or pod-b, not by its pod name.
            var fromA = Discover("arraya", "arrayb", "ActiveDR(pod-a)", "ActiveDR(pod-b)");
            var fromB = Discover("arrayb", "arraya", "ActiveDR(pod-b)", "ActiveDR(pod-a)");

            // From A the pod appears as a consistency group carrying the pod id; from B it appears
            // as exactly one target group, and both must carry the same group key.
            var consistencyGroup = fromA.Descendants(Srm + "ConsistencyGroup").Single();
            var targetGroup = fromB.Descendants(Srm + "TargetGroups").Elements(Srm + "TargetGroup").Single();
            Assert.Equal("pod-a", (string)consistencyGroup.Attribute("id"));
            Assert.Equal((string)consistencyGroup.Element(Srm + "TargetGroup").Attribute("key"), (string)targetGroup.Attribute("key"));
            Assert.Equal(new[] { SourceKey(fromA, "dr1") }, TargetKeys(fromB));
        }

        [Fact]
        public void AnActiveDRPodPairAfterFailoverIsDemotedOnOneSideAndFailedOverOnTheOther()
        {
            // Roles are reversed after failover: podA is demoted with an inbound link, while podB
            // is promoted with an outbound link. podB's volume is tagged selsavio-failover with
            // the value pod-b and connected to host esx9.
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"podA::dr1"}],"pods":[{"name":"podA","id":"pod-a","promotion_status":"demoted"}],
                "pod_replica_links":[{"local_pod":"podA","remote_pod":"podB","remote_array":"B","direction":"inbound"}],
                """ + ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", """
                "volumes":[{"name":"podB::dr1","tags":[{"namespace":"selsavio","key":"selsavio-failover","value":"pod-b"}]}],
                "hosts":[{"name":"esx9","iqns":["iqn.2024-01.example:esx9"]}],"connections":[{"volume":"podB::dr1","host":"esx9"}],
                "pods":[{"name":"podB","id":"pod-b"}],
                "pod_replica_links":[{"local_pod":"podB","remote_pod":"podA","remote_array":"A","direction":"outbound"}],
                """ + ConnectionToA);

            var fromA = Discover("arraya", "arrayb", "ActiveDR(pod-a)", "ActiveDR(pod-b)");
            var fromB = Discover("arrayb", "arraya", "ActiveDR(pod-b)", "ActiveDR(pod-a)");

            // The consistency group of the demoted pod is reported read-only.
            Assert.Equal("read-only", (string)fromA.Descendants(Srm + "ConsistencyGroup").Single().Attribute("state"));
            // B still lists dr1 as a target device with the key A gives its source dr1, but in
            // read-write state because it has been failed over.
            var failedOver = fromB.Descendants(Srm + "TargetDevice").Single();
            Assert.Equal(SourceKey(fromA, "dr1"), (string)failedOver.Attribute("key"));
            Assert.Equal("read-write", (string)failedOver.Attribute("state"));
            // The initiator group comes from esx9, the host connected on B, so it is named with
            // B's array id b-2.
            Assert.Equal("host-esx9-on-array-b-2", (string)fromB.Descendants(Srm + "InitiatorGroup").Single().Attribute("id"));
        }

        [Fact]
        public void StretchedPodVolumesAreSyncSourceDevicesOnBothArrays()
        {
            // Both arrays get the same body because podS is stretched across A and B and holds sv1
            // on each.
            const string body = """
                "volumes":[{"name":"podS::sv1","id":"v-1"}],"pods":[{"name":"podS","arrays":[{"name":"A"},{"name":"B"}]}],
                "hosts":[{"name":"esx1","wwns":["21000024FF000001"]}],"connections":[{"volume":"podS::sv1","host":"esx1"}],
                """;
            harness.WriteArray("arraya", "A", "a-1", body + ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", body + ConnectionToA);

            // Both directions run through the same checks, since each array reports sv1 as its own
            // source device.
            foreach (var response in new[] { Discover("arraya", "arrayb", "A(a-1)", "B(b-2)"), Discover("arrayb", "arraya", "B(b-2)", "A(a-1)") })
            {
                var device = Device(response, "SourceDevice", "podS::sv1");
                // stretchedStorage is written as the string "true".
                Assert.Equal("true", (string)device.Attribute("stretchedStorage"));
                // A stretched volume's target key is its full name, podS::sv1, which is the same
                // on both arrays.
                Assert.Equal("podS::sv1", SourceKey(response, "podS::sv1"));
            }
        }

        [Fact]
        public void FailedOverAndTestFailedOverVolumesAreTargetDevicesOfTheirOwnKind()
        {
            // pg1 on A replicates both vol1 and vol2 to B.
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"vol1"},{"name":"vol2"}],
                "protection_groups":[{"name":"pg1","volumes":["vol1","vol2"],"targets":[{"name":"B"}]}],
                """ + ConnectionToB);
            // As failover and testFailoverStart leave them: made from the replicated snapshots under
            // the plain names, tagged, and connected to a host.
            harness.WriteArray("arrayb", "B", "b-2", """
                "volumes":[{"name":"vol1","source":"A:vol1","tags":[{"namespace":"selsavio","key":"selsavio-failover","value":"b-2"}]},
                           {"name":"vol2","source":"A:vol2","tags":[{"namespace":"selsavio","key":"selsavio-testFailover","value":"b-2"}]}],
                "hosts":[{"name":"esx9","iqns":["iqn.2024-01.example:esx9"]}],
                "connections":[{"volume":"vol1","host":"esx9"},{"volume":"vol2","host":"esx9"}],
                "protection_groups":[{"name":"A:pg1","source":"A"}],
                """ + ConnectionToA);

            var fromA = Discover("arraya", "arrayb", "A(a-1)", "B(b-2)");
            var fromB = Discover("arrayb", "arraya", "B(b-2)", "A(a-1)");

            // Both volumes are targets on B. vol2's key comes before vol1's, in response order
            // rather than the order of A's volume list.
            Assert.Equal(new[] { SourceKey(fromA, "vol2"), SourceKey(fromA, "vol1") }, TargetKeys(fromB));
            var failedOver = Device(fromB, "TargetDevice", "Replica of A:vol1");
            // The volume tagged selsavio-failover is read-write and carries no Snapshot element.
            Assert.Equal("read-write", (string)failedOver.Attribute("state"));
            Assert.Null(failedOver.Element(Srm + "Snapshot"));
            var testFailedOver = Device(fromB, "TargetDevice", "Replica of A:vol2");
            // The volume tagged selsavio-testFailover keeps a Snapshot whose id is its key plus
            // "-snap".
            Assert.Equal(SourceKey(fromA, "vol2") + "-snap", (string)testFailedOver.Element(Srm + "Snapshot").Attribute("id"));
        }
    }
}
