using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace SelsaVio.Tests
{
    /// <summary>
    /// Runs the built adapter as SRM does: one process per command, the command XML on standard
    /// input, the stand-in arrays in a fresh folder named by ARRAY_STANDIN_DIR.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        public static readonly XNamespace Srm = "http://www.vmware.com/srm/sra/v2";
        public static readonly XNamespace Err = "http://www.northwindarrays.example/sra";
        /// <summary>Array connections (JSON members) of arrays A at "arraya" and B at "arrayb" to each other.</summary>
        public const string ConnectionToB = "\"array_connections\":[{\"name\":\"B\",\"management_address\":\"arrayb\"}]";
        public const string ConnectionToA = "\"array_connections\":[{\"name\":\"A\",\"management_address\":\"arraya\"}]";
        public readonly string Folder = Directory.CreateTempSubdirectory("selsavio-").FullName;

        public void Dispose() => Directory.Delete(Folder, true);

        public void WriteArray(string address, string json) => File.WriteAllText(Path.Combine(Folder, address + ".json"), json);

        /// <summary>
        /// Writes an array file with the boilerplate every array needs (controller, API versions,
        /// user admin/secret); body holds the rest of its members as JSON, without braces.
        /// </summary>
        public void WriteArray(string address, string name, string id, string body = null) => WriteArray(address,
            $$"""{"name":"{{name}}","id":"{{id}}","version":"6.5.0","controllers":[{"name":"CT0","model":"X20"}],"api_versions":["1.16","2.4","2.9","2.16","2.26"],"users":[{"name":"admin","password":"secret","role":"storage_admin"},{"name":"viewer","password":"secret","role":"readonly"}]{{(body == null ? "" : "," + body)}}}""");

        public JsonObject ReadArray(string address) => JsonNode.Parse(File.ReadAllText(Path.Combine(Folder, address + ".json"))).AsObject();

        static string ProgramPath()
        {
            // tests/bin/<Configuration>/net10.0 → src/bin/<Configuration>/net10.0
            var here = new DirectoryInfo(AppContext.BaseDirectory);
            var configuration = here.Parent.Name;
            var root = here.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, "src", "bin", configuration, "net10.0", "SelsaVio.dll");
        }

        public static XElement Connection(string id, string address, string user = "admin", string password = "secret") =>
            new XElement(Srm + "Connection", new XAttribute("id", id),
                new XElement(Srm + "Addresses", new XElement(Srm + "Address", address)),
                new XElement(Srm + "Username", user), new XElement(Srm + "Password", password));

        /// <summary>Runs one command and returns the response document (the Response element).</summary>
        public XElement Run(string name, XElement[] connections = null, XElement parameters = null)
        {
            var output = Path.Combine(Folder, name + "-" + Guid.NewGuid() + ".xml");
            var command = new XElement(Srm + "Command",
                new XElement(Srm + "Name", name),
                new XElement(Srm + "OutputFile", output),
                new XElement(Srm + "LogLevel", "verbose"),
                new XElement(Srm + "LogDirectory", Path.Combine(Folder, "logs")),
                connections == null ? null : new XElement(Srm + "Connections", connections),
                parameters);
            var start = new ProcessStartInfo("dotnet", $"\"{ProgramPath()}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["ARRAY_STANDIN_DIR"] = Folder;
            using var process = Process.Start(start);
            process.StandardInput.Write(command.ToString());
            process.StandardInput.Close();
            var stderr = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(File.Exists(output), $"no response for {name}: {stderr.Result}");
            return XElement.Load(output);
        }

        /// <summary>The parameter element of a command: ArrayId, PeerArrayId and the given children.</summary>
        public static XElement Parameters(string element, string arrayId, string peerArrayId, params object[] children) =>
            new XElement(Srm + element,
                arrayId == null ? null : new XElement(Srm + "ArrayId", arrayId),
                peerArrayId == null ? null : new XElement(Srm + "PeerArrayId", peerArrayId),
                children);

        public static XElement Element(string name, params object[] content) => new XElement(Srm + name, content);

        /// <summary>The codes of the Error elements anywhere in a response.</summary>
        public static string[] ErrorCodes(XElement response) =>
            response.Descendants(Srm + "Error").Select(e => (string)e.Attribute("code")).ToArray();

        public static string[] WarningCodes(XElement response) =>
            response.Descendants(Srm + "Warning").Select(e => (string)e.Attribute("code")).ToArray();
    }
}
