/*
 * Runs the commands that need no connections or parameters and checks what each response must
 * contain: the adapter's info, its capabilities, the connections it asks for, and its error and
 * warning definitions. It also checks the reply to a command name the adapter does not know. Each
 * test starts its own adapter process through the harness without writing any array file.
 */
using System.Xml.Linq;
using static SelsaVio.Tests.Harness;

namespace SelsaVio.Tests
{
    /// <summary>The commands that need no array: what the adapter is and what it answers.</summary>
    public class QueryCommandTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own harness, and therefore its own folder, which is deleted in
        /// Dispose.
        /// </summary>
        readonly Harness harness = new Harness();
        public void Dispose() => harness.Dispose();

        [Fact]
        public void QueryInfoNamesTheAdapter()
        {
            // queryInfo is sent with no Connections and no Parameters element.
            var info = harness.Run("queryInfo").Element(Srm + "AdapterInfo");
            Assert.False(string.IsNullOrEmpty((string)info.Element(Srm + "Name")));
            Assert.False(string.IsNullOrEmpty((string)info.Element(Srm + "Vendor")));
            // The version must be four dot-separated numbers, such as 1.0.0.0.
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", (string)info.Element(Srm + "Version"));
            Assert.True(Guid.TryParse((string)info.Element(Srm + "Uuid"), out _));
            Assert.StartsWith("https://", (string)info.Element(Srm + "HelpUrl"));
        }

        [Fact]
        public void QueryCapabilitiesListsEveryCommand()
        {
            var capabilities = harness.Run("queryCapabilities").Element(Srm + "AdapterCapabilities");
            // The command names are compared in response order, which here is alphabetical, so
            // adding a command means inserting it at its place in this list.
            var commands = capabilities.Element(Srm + "Commands").Elements(Srm + "Command").Select(c => (string)c.Attribute("name")).ToArray();
            Assert.Equal(new[]
            {
                "discoverArrays", "discoverDevices", "failover", "prepareFailover", "prepareRestoreReplication",
                "prepareReverseReplication", "queryCapabilities", "queryConnectionParameters", "queryErrorDefinitions",
                "queryInfo", "queryReplicationSettings", "querySyncStatus", "restoreReplication", "reverseReplication",
                "syncOnce", "testFailoverStart", "testFailoverStop",
            }, commands);
            // Devices are identified by wwn, matching the Wwn elements that discovery and failover
            // return.
            Assert.Equal("wwn", (string)capabilities.Descendants(Srm + "DeviceIdentification").Single());
            Assert.NotEmpty(capabilities.Descendants(Srm + "ArrayModel"));
        }

        [Fact]
        public void QueryConnectionParametersAsksForTheLocalAndPeerArray()
        {
            var connections = harness.Run("queryConnectionParameters").Descendants(Srm + "Connection").ToArray();
            // There are exactly two connections, localArray first and then peerArray.
            Assert.Equal(new[] { "localArray", "peerArray" }, connections.Select(c => (string)c.Attribute("id")));
            // Each connection must give its Password a non-empty Title.
            Assert.All(connections, c => Assert.False(string.IsNullOrEmpty((string)c.Element(Srm + "Password").Element(Srm + "Title"))));
        }

        [Fact]
        public void QueryErrorDefinitionsDescribesEveryCode()
        {
            var response = harness.Run("queryErrorDefinitions");
            var errors = response.Descendants(Srm + "ErrorDefinition").ToArray();
            var warnings = response.Descendants(Srm + "WarningDefinition").ToArray();
            Assert.Contains(errors, e => (string)e.Attribute("code") == "1002");
            Assert.Contains(warnings, w => (string)w.Attribute("code") == "1018");
            // 61 is the total number of error and warning definitions, so adding or removing any
            // code changes this figure.
            Assert.Equal(61, errors.Length + warnings.Length);
            Assert.All(errors.Concat(warnings), d => Assert.False(string.IsNullOrEmpty((string)d.Element(Srm + "Description"))));
        }

        [Fact]
        public void AnUnknownCommandGetsError1002NamingIt()
        {
            var error = harness.Run("frobnicate").Element(Srm + "Error");
            Assert.Equal("1002", (string)error.Attribute("code"));
            // The unknown name comes back in an element of the adapter's Err namespace, not the
            // Srm one.
            Assert.Equal("frobnicate", (string)error.Element(Err + "command"));
        }
    }
}
