/*
 * Tests syncOnce and querySyncStatus with arraya always local and arrayb as peer. Each test writes
 * JSON state for both arrays and runs syncOnce to get a sync id for each device or group. Most
 * then feed that id back to querySyncStatus and check the reported status and the snapshots on
 * each array. The tests cover physical protection groups, a pod replicating its group, an ActiveDR
 * replica link and a stretched pod. They also cover the error and warning codes returned for bad
 * input.
 */
using System.Xml.Linq;
using static SelsaVio.Tests.Harness;

namespace SelsaVio.Tests
{
    /// <summary>syncOnce and querySyncStatus in each array mode, and their error paths.</summary>
    public class SyncTests : IDisposable
    {
        readonly Harness harness = new Harness();
        public void Dispose() => harness.Dispose();

        /// <summary>
        /// The connection pair is fixed here. Only the name syncOnce maps to SyncOnceParameters;
        /// any other name is sent as QuerySyncStatusParameters.
        /// </summary>
        XElement Run(string name, string arrayId, string peerArrayId, params object[] children) =>
            harness.Run(name, new[] { Connection("localArray", "arraya"), Connection("peerArray", "arrayb") },
                Parameters(name == "syncOnce" ? "SyncOnceParameters" : "QuerySyncStatusParameters", arrayId, peerArrayId, children));

        /// <summary>
        /// Each tuple makes one SourceDevice, and a null part leaves that attribute out. syncOnce
        /// calls pass a null syncId; querySyncStatus calls pass the id returned earlier.
        /// </summary>
        static XElement Devices(params (string id, string syncId)[] devices) => Element("SourceDevices",
            devices.Select(d => Element("SourceDevice", d.id == null ? null : new XAttribute("id", d.id),
                d.syncId == null ? null : new XAttribute("syncId", d.syncId))));

        /// <summary>
        /// syncId is optional for the same reason: syncOnce omits it and querySyncStatus supplies
        /// it.
        /// </summary>
        static XElement Group(string id, string syncId = null) => Element("ConsistencyGroups", Element("ConsistencyGroup",
            new XAttribute("id", id), syncId == null ? null : new XAttribute("syncId", syncId)));

        /// <summary>The DeviceSync of each source device (or consistency group) by id: (sync id, status).</summary>
        static Dictionary<string, (string id, string status)> Syncs(XElement response) =>
            response.Descendants(Srm + "DeviceSync").ToDictionary(s => (string)s.Parent.Attribute("id"),
                s => ((string)s.Attribute("id"), (string)s.Attribute("status")));

        /// <summary>
        /// A missing list makes the null-conditional yield null, and ?? turns that into an empty
        /// array, so tests can assert Empty on lists an array never had.
        /// </summary>
        static string[] Names(System.Text.Json.Nodes.JsonObject array, string list) =>
            array[list]?.AsArray().Select(x => (string)x["name"]).ToArray() ?? new string[0];

        [Fact]
        public void PhysicalArraysSnapshotTheProtectionGroupOnceAndReplicateIt()
        {
            // vol2 is also in a group that does not replicate: the sync must go through pg1.
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"vol1"},{"name":"vol2"}],
                "protection_groups":[{"name":"pg1","volumes":["vol1","vol2"],"targets":[{"name":"B"}]},{"name":"local","volumes":["vol2"]}],
                """ + ConnectionToB);
            // B starts with nothing but its connection back to A.
            harness.WriteArray("arrayb", "B", "b-2", ConnectionToA);

            // Both volumes go in one syncOnce call.
            var syncs = Syncs(Run("syncOnce", "A(a-1)", "B(b-2)", Devices(("vol1", null), ("vol2", null))));

            string syncId = syncs["vol1"].id;
            // Both devices share one sync id, because a single snapshot of pg1 covers both.
            Assert.Equal(syncId, syncs["vol2"].id);
            Assert.StartsWith("pg1.", syncId);
            Assert.EndsWith("-selsavio", syncId);
            // A holds that group snapshot once. B holds it prefixed with the source array name
            // "A:".
            Assert.Equal(new[] { syncId }, Names(harness.ReadArray("arraya"), "protection_group_snapshots"));
            Assert.Equal(new[] { "A:" + syncId }, Names(harness.ReadArray("arrayb"), "protection_group_snapshots"));
            // B also holds one volume snapshot per member, named after the group snapshot; vol1
            // becomes "A:" + syncId + ".vol1".
            Assert.Equal(new[] { "A:" + syncId + ".vol1", "A:" + syncId + ".vol2" }, Names(harness.ReadArray("arrayb"), "volume_snapshots"));

            // Querying with the returned id reports both devices complete.
            var status = Syncs(Run("querySyncStatus", "A(a-1)", "B(b-2)", Devices(("vol1", syncId), ("vol2", syncId))));
            Assert.Equal((syncId, "complete"), status["vol1"]);
            Assert.Equal((syncId, "complete"), status["vol2"]);
        }

        [Fact]
        public void SyncOnceJoinsATransferStillRunningWithAWarning()
        {
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"vol1"}],"protection_groups":[{"name":"pg1","volumes":["vol1"],"targets":[{"name":"B"}]}],
                """ + ConnectionToB);
            // B already holds A:pg1.7 with a start time and progress 0.5 but no completion time,
            // so a transfer is still running.
            harness.WriteArray("arrayb", "B", "b-2", """
                "protection_groups":[{"name":"A:pg1","source":"A"}],
                "protection_group_snapshots":[{"name":"A:pg1.7","source":"A:pg1","started":"2026-01-01T00:00:00Z","progress":0.5}],
                """ + ConnectionToA);

            var response = Run("syncOnce", "A(a-1)", "B(b-2)", Devices(("vol1", null)));

            // syncOnce reports that running snapshot, without the A: prefix, as pg1.7 in progress.
            // It warns 500 and takes no new snapshot on A.
            Assert.Equal(("pg1.7", "inProgress"), Syncs(response)["vol1"]);
            Assert.Equal(new[] { "500" }, WarningCodes(response));
            Assert.Empty(Names(harness.ReadArray("arraya"), "protection_group_snapshots"));
        }

        [Fact]
        public void APodReplicatesItsProtectionGroupToAThirdArray()
        {
            // The protection group lives inside pod podA and targets B.
            harness.WriteArray("arraya", "A", "a-1", """
                "pods":[{"name":"podA"}],"volumes":[{"name":"podA::pv1"}],
                "protection_groups":[{"name":"podA::ppg","volumes":["podA::pv1"],"targets":[{"name":"B"}]}],
                """ + ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", ConnectionToA);

            // The local id is podA(podA), and the device is named pv1 without the pod prefix.
            string syncId = Syncs(Run("syncOnce", "podA(podA)", "B(b-2)", Devices(("pv1", null))))["pv1"].id;

            Assert.StartsWith("podA::ppg.", syncId);
            // B names the snapshot with the pod name and a single colon; a sync id of podA::ppg.x
            // appears as podA:ppg.x.
            Assert.Equal(new[] { "podA:" + syncId.Substring("podA::".Length) }, Names(harness.ReadArray("arrayb"), "protection_group_snapshots"));
            Assert.Equal((syncId, "complete"), Syncs(Run("querySyncStatus", "podA(podA)", "B(b-2)", Devices(("pv1", syncId))))["pv1"]);
        }

        [Fact]
        public void AnActiveDRPairAnswersFromItsReplicaLink()
        {
            harness.WriteArray("arraya", "A", "a-1", """
                "pods":[{"name":"podA","id":"pod-a"}],"volumes":[{"name":"podA::dr1"}],
                "pod_replica_links":[{"local_pod":"podA","remote_pod":"podB","remote_array":"B"}],
                """ + ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", """
                "pods":[{"name":"podB","id":"pod-b","promotion_status":"demoted"}],
                """ + ConnectionToA);

            // In ActiveDR mode the sync is addressed to the group pod-a over the replica link from
            // podA to podB.
            var sync = Syncs(Run("syncOnce", "ActiveDR(pod-a)", "ActiveDR(pod-b)", Group("pod-a")))["pod-a"];
            Assert.Equal("inProgress", sync.status);
            // The first answer is in progress, with a positive numeric id that querySyncStatus
            // then reports complete.
            Assert.True(long.Parse(sync.id) > 0);
            Assert.Equal((sync.id, "complete"), Syncs(Run("querySyncStatus", "ActiveDR(pod-a)", "ActiveDR(pod-b)", Group("pod-a", sync.id)))["pod-a"]);

            var file = harness.ReadArray("arraya");
            // ReadArray returns a mutable JsonObject, so the test pauses the link in place and
            // writes the whole state back.
            file["pod_replica_links"][0]["paused"] = true;
            harness.WriteArray("arraya", file.ToJsonString());
            // With the link paused, syncOnce fails with 1059, and the earlier id is reported as
            // still in progress.
            Assert.Equal(new[] { "1059" }, ErrorCodes(Run("syncOnce", "ActiveDR(pod-a)", "ActiveDR(pod-b)", Group("pod-a"))));
            Assert.Equal((sync.id, "inProgress"), Syncs(Run("querySyncStatus", "ActiveDR(pod-a)", "ActiveDR(pod-b)", Group("pod-a", sync.id)))["pod-a"]);
        }

        [Fact]
        public void StretchedVolumesAreAlwaysInSync()
        {
            // The same pod text goes to both arrays, so A and B each list the pod sp as stretched
            // over both.
            const string stretched = "\"pods\":[{\"name\":\"sp\",\"arrays\":[{\"name\":\"A\"},{\"name\":\"B\"}]}],\"volumes\":[{\"name\":\"sp::sv1\"}],";
            harness.WriteArray("arraya", "A", "a-1", stretched + ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", stretched + ConnectionToA);

            // A stretched volume is reported complete at once, with its own name as sync id, and
            // no group snapshot is taken.
            Assert.Equal(("sp::sv1", "complete"), Syncs(Run("syncOnce", "A(a-1)", "B(b-2)", Devices(("sp::sv1", null))))["sp::sv1"]);
            Assert.Empty(Names(harness.ReadArray("arraya"), "protection_group_snapshots"));
            Assert.Equal(("sp::sv1", "complete"), Syncs(Run("querySyncStatus", "A(a-1)", "B(b-2)", Devices(("sp::sv1", "sp::sv1"))))["sp::sv1"]);
        }

        [Fact]
        public void DevicesThatCannotBeSyncedGetTheirErrors()
        {
            // vol3 is only in the group local, which has no targets.
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"vol1"},{"name":"vol3"}],
                "protection_groups":[{"name":"pg1","volumes":["vol1"],"targets":[{"name":"B"}]},{"name":"local","volumes":["vol3"]}],
                """ + ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", ConnectionToA);

            var response = Run("syncOnce", "A(a-1)", "B(b-2)", Devices(("vol3", null), ("nope", null)));
            // vol3 gives 1009 and the unknown volume nope gives 1012, in that order, and nothing
            // is snapshotted.
            Assert.Equal(new[] { "1009", "1012" }, ErrorCodes(response));
            Assert.Empty(Names(harness.ReadArray("arraya"), "protection_group_snapshots"));
            // A device with no id gives 1027.
            Assert.Equal(new[] { "1027" }, ErrorCodes(Run("syncOnce", "A(a-1)", "B(b-2)", Devices((null, null)))));

            // This takes a real snapshot of pg1 first, so the made-up id below is checked against
            // a group that does have snapshots.
            string syncId = Syncs(Run("syncOnce", "A(a-1)", "B(b-2)", Devices(("vol1", null))))["vol1"].id;
            var status = Run("querySyncStatus", "A(a-1)", "B(b-2)", Devices(("vol1", "pg1.unknown-selsavio"), ("vol3", "local.1")));
            // An unknown sync id for vol1 and an id from the non-replicating group for vol3 each
            // give 1010.
            Assert.Equal(new[] { "1010", "1010" }, ErrorCodes(status));
            // querySyncStatus without a syncId gives 1027.
            Assert.Equal(new[] { "1027" }, ErrorCodes(Run("querySyncStatus", "A(a-1)", "B(b-2)", Devices(("vol1", null)))));
        }
    }
}
