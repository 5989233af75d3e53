/*
 * Drives prepareFailover on A and failover on B for replicated, stretched and ActiveDR pairs, then
 * reads the array files back to check what the commands changed. The arrays are written by helpers
 * imported from TestFailoverTests, which also supply RunOnB and the device lists for B. Running a
 * command a second time checks the warnings given for devices already handled, and malformed
 * devices check the error codes.
 */
using System.Xml.Linq;
using static SelsaVio.Tests.Harness;
using static SelsaVio.Tests.TestFailoverTests;

namespace SelsaVio.Tests
{
    /// <summary>prepareFailover on the protected array A, then failover on the recovery array B, in each array mode.</summary>
    public class FailoverTests : IDisposable
    {
        /// <summary>
        /// Each test instance has its own harness and temporary folder, deleted in Dispose.
        /// </summary>
        readonly Harness harness = new Harness();
        public void Dispose() => harness.Dispose();

        /// <summary>
        /// prepareFailover is sent only a localArray connection to arraya, with no peer connection.
        /// </summary>
        XElement PrepareFailover(string arrayId, string peerArrayId, params object[] children) =>
            harness.Run("prepareFailover", new[] { Connection("localArray", "arraya") }, Parameters("PrepareFailoverParameters", arrayId, peerArrayId, children));

        /// <summary>
        /// A null id produces a SourceDevice without an id attribute, which is how error 1027 is
        /// provoked.
        /// </summary>
        internal static XElement SourceDevices(params string[] ids) =>
            Element("SourceDevices", ids.Select(id => Element("SourceDevice", id == null ? null : new XAttribute("id", id))));

        [Fact]
        public void PhysicalArraysPrepareFailoverDemotesDisconnectsAndKeepsVolumesInHelperGroups()
        {
            WriteReplicatedPair(harness);

            var response = PrepareFailover("A(a-1)", "B(b-2)", SourceDevices("vol1", "vol2"));

            // Each of the two devices gets one Success element.
            Assert.Equal(2, response.Descendants(Srm + "Success").Count());
            Assert.Empty(WarningCodes(response));
            var a = harness.ReadArray("arraya");
            // Both demoted volumes carry the selsavio-demoted tag. Every host connection on A is
            // removed, and both volumes stay in the helper group selsavio-pg1.
            Assert.All(new[] { "vol1", "vol2" }, name => Assert.Contains("selsavio-demoted", TagKeys(Named(a, "volumes", name))));
            Assert.Empty(a["connections"].AsArray());
            Assert.Equal(new[] { "vol1", "vol2" }, Named(a, "protection_groups", "selsavio-pg1")["volumes"].AsArray().Select(v => (string)v));

            // A second prepareFailover on the same volumes gives warning 1018 once per device
            // instead of an error.
            Assert.Equal(new[] { "1018", "1018" }, WarningCodes(PrepareFailover("A(a-1)", "B(b-2)", SourceDevices("vol1", "vol2"))));
        }

        [Fact]
        public void PhysicalArraysFailoverMakesVolumesFromTheNewestSnapshotsTaggedAndConnected()
        {
            WriteReplicatedPair(harness);

            // Failover keys are the source array id and volume name joined by a colon, as in
            // a-1:vol1.
            var response = RunOnB(harness, "failover", "B(b-2)", TargetDevices("a-1:vol1", "a-1:vol2"));

            var b = harness.ReadArray("arrayb");
            foreach (var name in new[] { "vol1", "vol2" })
            {
                var device = response.Descendants(Srm + "TargetDevice").Single(d => (string)d.Attribute("key") == "a-1:" + name);
                Assert.Equal("a-1:" + name, (string)device.Attribute("id"));
                // Each device is named after the replicated snapshot it was made from: A:pg1.2
                // plus "." plus the volume name.
                Assert.Equal("A:pg1.2." + name, (string)device.Descendants(Srm + "Name").Single());
                var volume = Named(b, "volumes", name);
                Assert.Contains("selsavio-failover", TagKeys(volume));
                Assert.Equal(new[] { "esx2" }, Hosts(b, name));
                // The Wwn is naa.624a9370 followed by the new volume's serial on B in lower case.
                Assert.Equal("naa.624a9370" + ((string)volume["serial"]).ToLower(), (string)device.Descendants(Srm + "Wwn").Single());
            }
        }

        [Fact]
        public void StretchedVolumeIsLeftOnTheProtectedSiteAndConnectedOnTheRecoverySite()
        {
            WriteStretchedPair(harness);

            // prepareFailover succeeds for the stretched volume but leaves its connection to esx1
            // on A in place.
            Assert.Single(PrepareFailover("A(a-1)", "B(b-2)", SourceDevices("podS::sv1")).Descendants(Srm + "Success"));
            Assert.Equal(new[] { "esx1" }, Hosts(harness.ReadArray("arraya"), "podS::sv1"));

            var response = RunOnB(harness, "failover", "B(b-2)", TargetDevices("podS::sv1"));

            Assert.Equal("read-write", (string)response.Descendants(Srm + "TargetDevice").Single().Attribute("state"));
            Assert.Equal(new[] { "esx2" }, Hosts(harness.ReadArray("arrayb"), "podS::sv1"));
        }

        [Fact]
        public void StretchedVolumeNeedingIsolationGets1058OnlyWhenItIsDisconnectedOnTheProtectedSite()
        {
            // isolationRequired is set once on the shared element, so both failover runs below
            // send it.
            var devices = TargetDevices("podS::sv1");
            devices.Element(Srm + "TargetDevice").SetAttributeValue("isolationRequired", "true");
            WriteStretchedPair(harness);

            // Without the protected array nothing is disconnected there.
            Assert.Empty(WarningCodes(RunOnB(harness, "failover", "B(b-2)", devices)));
            Assert.Equal(new[] { "esx1" }, Hosts(harness.ReadArray("arraya"), "podS::sv1"));

            // The pair is written again so the second run starts from the same array files.
            WriteStretchedPair(harness);
            // This run also passes arraya as peerArray and an access group. The stretched volume
            // is disconnected on A, and the adapter answers with warning 1058.
            var response = harness.Run("failover", new[] { Connection("localArray", "arrayb"), Connection("peerArray", "arraya") },
                Parameters("FailoverParameters", "B(b-2)", null, Element("AccessGroups", Element("AccessGroup", new XAttribute("id", "ag1"),
                    Element("Initiator", new XAttribute("id", "iqn.b"), new XAttribute("type", "iSCSI")))), devices));

            Assert.Equal(new[] { "1058" }, WarningCodes(response));
            Assert.Empty(Hosts(harness.ReadArray("arraya"), "podS::sv1"));
        }

        [Fact]
        public void ActiveDRPrepareFailoverDemotesTheSourcePodAndFailoverPromotesTheTargetPod()
        {
            WriteActiveDRPair(harness);

            // For ActiveDR, prepareFailover is given a consistency group identified by the pod id,
            // not a list of devices.
            var prepare = PrepareFailover("ActiveDR(pod-a)", "ActiveDR(pod-b)", Element("ConsistencyGroups", Element("ConsistencyGroup", new XAttribute("id", "pod-a"))));

            Assert.Single(prepare.Descendants(Srm + "Success"));
            var a = harness.ReadArray("arraya");
            Assert.Equal("demoted", (string)Named(a, "pods", "podA")["promotion_status"]);
            Assert.Empty(a["connections"].AsArray());

            // ActiveDR failover names its devices by pod id and volume, as in pod-a:dr1.
            var response = RunOnB(harness, "failover", "ActiveDR(pod-b)", ActiveDRGroup("pod-a:dr1", "pod-a:dr2"));

            Assert.Empty(ErrorCodes(response));
            // One Wwn per failed-over volume means both dr1 and dr2 were recovered.
            Assert.Equal(2, response.Descendants(Srm + "Wwn").Count());
            var b = harness.ReadArray("arrayb");
            Assert.Equal("promoted", (string)Named(b, "pods", "podB")["promotion_status"]);
            Assert.All(new[] { "podB::dr1", "podB::dr2" }, name =>
            {
                Assert.Contains("selsavio-failover", TagKeys(Named(b, "volumes", name)));
                Assert.Equal(new[] { "esx2" }, Hosts(b, name));
            });
        }

        [Fact]
        public void FailoverDeviceWithoutReplicatedSnapshotOrWithAnInvalidKeyGets1011AndPrepareFailoverDeviceWithoutId1027()
        {
            WriteReplicatedPair(harness);

            // a-1:vol3 has no replicated snapshot, and vol4 lacks the array-id prefix, so its key
            // is invalid.
            var response = RunOnB(harness, "failover", "B(b-2)", TargetDevices("a-1:vol1", "a-1:vol3", "vol4"));

            foreach (var key in new[] { "a-1:vol3", "vol4" })
                Assert.Equal(new[] { "1011" }, ErrorCodes(response.Descendants(Srm + "TargetDevice").Single(d => (string)d.Attribute("key") == key)));
            // Only the two bad devices get 1011; vol1 in the same command gets no error.
            Assert.Equal(new[] { "1011", "1011" }, ErrorCodes(response));
            // A SourceDevice without an id fails prepareFailover with a single 1027 rather than
            // one error per device.
            Assert.Equal(new[] { "1027" }, ErrorCodes(PrepareFailover("A(a-1)", "B(b-2)", SourceDevices("vol1", null))));
        }
    }
}
