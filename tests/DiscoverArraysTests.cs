/*
 * Tests the discoverArrays command against file-backed arrays. Each test writes JSON array files
 * through the harness, runs the command with a local and a peer connection, and checks the Array
 * and PeerArray elements of the XML response or its error codes. xUnit makes a fresh instance, and
 * so a fresh harness, for each test and disposes it afterwards.
 */
using System.Xml.Linq;
using static SelsaVio.Tests.Harness;

namespace SelsaVio.Tests
{
    /// <summary>discoverArrays and the connection errors every array command starts with.</summary>
    public class DiscoverArraysTests : IDisposable
    {
        readonly Harness harness = new Harness();
        public void Dispose() => harness.Dispose();

        /// <summary>
        /// The local connection goes to arraya with the given user and password, so tests vary only
        /// these to provoke login failures; the peer connection always goes to arrayb.
        /// </summary>
        XElement Discover(string localPassword = "secret", string localUser = "admin") =>
            harness.Run("discoverArrays", new[] { Connection("localArray", "arraya", localUser, localPassword), Connection("peerArray", "arrayb") });

        /// <summary>
        /// Single throws unless exactly one Array carries the name, so a duplicated or missing
        /// array fails the test here rather than giving an empty peer list.
        /// </summary>
        static string[] Peers(XElement response, string arrayName) =>
            response.Descendants(Srm + "Array").Single(a => (string)a.Element(Srm + "Name") == arrayName)
                .Descendants(Srm + "PeerArray").Select(p => (string)p.Attribute("id")).ToArray();

        [Fact]
        public void ListsTheLocalArrayWithItsPeerAndAPodThatReplicatesToIt()
        {
            harness.WriteArray("arraya", "A", "a-1", """
                "volumes":[{"name":"vol1"},{"name":"podA::pv1"}],"pods":[{"name":"podA"}],
                "protection_groups":[{"name":"pg1","volumes":["vol1"],"targets":[{"name":"B"}]},
                                     {"name":"podA::ppg","volumes":["podA::pv1"],"targets":[{"name":"B"}]}],
                """ + ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", ConnectionToA);

            var response = Discover();

            // The pod is listed as an array of its own after the array holding it, and both name B
            // by its name and id as peer.
            Assert.Equal(new[] { "A", "podA" }, response.Descendants(Srm + "Array").Select(a => (string)a.Element(Srm + "Name")));
            Assert.Equal("A(a-1)", (string)response.Descendants(Srm + "Array").First().Attribute("id"));
            Assert.Equal(new[] { "B(b-2)" }, Peers(response, "A"));
            Assert.Equal(new[] { "B(b-2)" }, Peers(response, "podA"));
            // The connection to B is async-replication, so B is no stretched-storage peer of A or podA.
            Assert.All(response.Descendants(Srm + "PeerArray"), p => Assert.Null(p.Attribute("stretchedStorage")));
        }

        [Fact]
        public void ListsAnArrayGivenWithTwoAddressesOnce()
        {
            harness.WriteArray("arraya", "A", "a-1", ConnectionToB);
            // Both files give the same name and id, so the comma-separated local address must
            // yield one Array entry, not two.
            harness.WriteArray("arraya2", "A", "a-1", ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", ConnectionToA);

            var response = harness.Run("discoverArrays", new[] { Connection("localArray", "arraya,arraya2"), Connection("peerArray", "arrayb") });

            Assert.Equal(new[] { "A(a-1)" }, response.Descendants(Srm + "Array").Select(a => (string)a.Attribute("id")));
        }

        [Fact]
        public void ListsAnActiveDRPodWithThePodItIsLinkedTo()
        {
            harness.WriteArray("arraya", "A", "a-1", """
                "pods":[{"name":"podA","id":"pod-a"}],"volumes":[{"name":"podA::dr1"}],
                "pod_replica_links":[{"local_pod":"podA","remote_pod":"podB","remote_array":"B"}],
                """ + ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", """
                "pods":[{"name":"podB","id":"pod-b","promotion_status":"demoted"}],
                """ + ConnectionToA);

            var response = Discover();

            // podA has no promotion status, which Complete fills in as promoted; paired with the
            // demoted podB, the pods are identified by their own ids, not by their arrays' ids.
            Assert.Equal(new[] { "ActiveDR(pod-b)" }, Peers(response, "podA"));
            Assert.Equal("ActiveDR(pod-a)", (string)response.Descendants(Srm + "Array").Single(a => (string)a.Element(Srm + "Name") == "podA").Attribute("id"));
        }

        [Fact]
        public void ConnectionFailuresGetTheirOwnErrors()
        {
            harness.WriteArray("arraya", "A", "a-1", ConnectionToB);
            harness.WriteArray("arrayb", "B", "b-2", ConnectionToA);
            Assert.Equal(new[] { "1005" }, ErrorCodes(Discover(localPassword: "wrong")));
            Assert.Equal(new[] { "1019" }, ErrorCodes(Discover(localUser: "viewer")));

            // Without its file, ArrayStore.Load throws a NetworkError for arraya, which the
            // command reports as 1004.
            File.Delete(Path.Combine(harness.Folder, "arraya.json"));
            var unreachable = Discover();
            Assert.Equal(new[] { "1004" }, ErrorCodes(unreachable));
        }
    }
}
