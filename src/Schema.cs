/*
 * Defines the XmlSerializer object model for the command read from standard input, plus the
 * handler attribute and a storage port value type. SRMCommand maps the root Command element in its
 * namespace; its Parameters property is bound to a fixed element name, which
 * Program.TransformInput renames each handler's parameter element to. Logging hangs off the
 * command: MakeLogger builds a SelsaVioLoggerFactory lazily from the deserialized name, log level,
 * log directory and output file, so it belongs after deserialization, and Dispose releases the
 * factory. StoragePort puts FC port ids into colon-separated form and defines equality and hashing
 * over type and id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace SelsaVio
{
    [XmlRoot(ElementName = "Command", Namespace = SRMNamespace)]
    public class SRMCommand : IDisposable, ILoggerMaker
    {
        /// <summary>
        /// Null until the first MakeLogger call and again after Dispose; a MakeLogger call after
        /// Dispose would build a new factory and start a new log file.
        /// </summary>
        private SelsaVioLoggerFactory loggerFactory;
        
        public const string SRMNamespace = "http://www.vmware.com/srm/sra/v2";
        public const string SelsaVioNamespace = "http://www.storage-vendor.example/sra";
        /// <summary>
        /// Element name shared with Program.TransformInput, which renames handler parameter
        /// elements to it before deserialization.
        /// </summary>
        public const string SelsaVioParameters = "SelsaVio-SRMParameters";

        [XmlIgnore]
        public LogLevel LogLevel { get; private set; }
        [XmlIgnore]
        public Dictionary<string, SRMConnection> Connections
        {
            get
            {
                // A new dictionary is built on every access, keyed by connection id; two
                // connections with the same id, or one without an id, make ToDictionary throw.
                if (SRMConnections != null)
                {
                    return SRMConnections.ToDictionary(c => c.Id, c => c);
                }
                return new Dictionary<string, SRMConnection>();
            }
        }
        [XmlIgnore]
        public string LogFile
        {
            get
            {
                // The file path is null when the factory exists but could not create the file; the
                // placeholder is returned only when no factory was made.
                if (loggerFactory != null)
                {
                    return loggerFactory.logFile;
                }
                return "<Not logging to file>";
            }
        }
        [XmlIgnore]
        public ErrorWriter errorWriter { get; private set; }

        public SRMCommand()
        {
            errorWriter = new ErrorWriter();
        }
        public void Dispose()
        {
            if (loggerFactory != null)
            {
                loggerFactory.Dispose();
                loggerFactory = null;
            }
        }
        public ISRALogger MakeLogger()
        {
            // The factory reads Name, LogLevel, LogDirectory and OutputFile once, so values
            // assigned after this first call do not affect logging.
            if (loggerFactory == null)
            {
                loggerFactory = new SelsaVioLoggerFactory(Name, LogLevel, LogDirectory, OutputFile);
            }
            // Frame 1 is the method that called MakeLogger, so the logger is named after the
            // caller; without debug symbols the file name is null and the name becomes ":Method".
            var stack = new System.Diagnostics.StackFrame(1, true);
            string method = stack.GetMethod().Name;
            string file = stack.GetFileName();
            return loggerFactory.MakeLogger(method, file);
        }

        [XmlElement]
        public string Name { get; set; }

        [XmlElement]
        public string OutputFile { get; set; }

        [XmlElement("LogLevel")]
        public string SRMLogLevel
        {
            get
            {
                // Returning null makes the serializer omit this element when a command is written
                // back out.
                return null;
            }
            set
            {
                // Matching ignores case, so "Warning" and "WARNING" both give LogLevel.Warning; a
                // null or unrecognized value falls back to Verbose.
                switch (value?.ToLower())
                {
                    case "trivia":
                        LogLevel = LogLevel.Trivia;
                        break;
                    case "verbose":
                        LogLevel = LogLevel.Verbose;
                        break;
                    case "info":
                        LogLevel = LogLevel.Info;
                        break;
                    case "warning":
                        LogLevel = LogLevel.Warning;
                        break;
                    case "error":
                        LogLevel = LogLevel.Error;
                        break;
                    case "selsaviounittest":
                        LogLevel = LogLevel.SelsaVioUnitTest;
                        break;
                    default:
                        LogLevel = LogLevel.Verbose;
                        break;
                }
            }
        }

        [XmlElement]
        public string LogDirectory { get; set; }

        [XmlArray("Connections"), XmlArrayItem("Connection", typeof(SRMConnection))]
        public SRMConnection[] SRMConnections { get; set; }

        /// <summary>
        /// Filled only after TransformInput has renamed the handler's parameter element to
        /// SelsaVioParameters.
        /// </summary>
        [XmlElement(SelsaVioParameters)]
        public SRMParameters Parameters { get; set; }

        public class SRMConnection
        {
            [XmlAttribute("id")]
            public string Id { get; set; }

            [XmlElement]
            public string Username { get; set; }

            [XmlElement]
            public string Password { get; set; }

            [XmlIgnore]
            public string Address
            {
                get
                {
                    // Only the first listed address is used; with no addresses this is null.
                    if (Addresses != null && Addresses.Length > 0)
                    {
                        return Addresses[0];
                    }
                    return null;
                }
            }

            [XmlArray, XmlArrayItem("Address", typeof(string))]
            public string[] Addresses { get; set; }
        }

        public class SRMParameters
        {
            [XmlElement]
            public string ArrayId { get; set; }

            [XmlElement]
            public string PeerArrayId { get; set; }

            [XmlArray, XmlArrayItem("AccessGroup", typeof(AccessGroup))]
            public AccessGroup[] AccessGroups { get; set; }

            [XmlArray, XmlArrayItem("TargetDevice", typeof(TargetDevice))]
            public TargetDevice[] TargetDevices { get; set; }

            [XmlArray, XmlArrayItem("SourceDevice", typeof(SourceDevice))]
            public SourceDevice[] SourceDevices { get; set; }

            [XmlArray, XmlArrayItem("Device", typeof(Device))]
            public Device[] Devices { get; set; }

            [XmlArray, XmlArrayItem("ConsistencyGroup", typeof(ConsistencyGroup))]
            public ConsistencyGroup[] ConsistencyGroups { get; set; }

            [XmlArray, XmlArrayItem("TargetGroup", typeof(TargetGroup))]
            public TargetGroup[] TargetGroups { get; set; }

            public string ExtractLocalArraySerial(SRMCommand command)
            {
                return ExtractArraySerialFromID(command, ArrayId);
            }

            public string ExtractPeerArraySerial(SRMCommand command)
            {
                return ExtractArraySerialFromID(command, PeerArrayId);
            }

            private string ExtractArraySerialFromID(SRMCommand command, string arrayID)
            {
                // Example: "Array1 (ABC123)" matches "(ABC123)" and yields "ABC123"; only the
                // first parenthesised group is taken.
                using (var logger = command.MakeLogger())
                {
                    logger.Verbose("Array ID given by SRM is {0}", arrayID);

                    // Array IDs send by SRM client are in the format <LocalArrayName> (<SerialNumber>).
                    // Attempt to extract serial number in between the parentheses.
                    var arraySerialRegEx = System.Text.RegularExpressions.Regex.Match(arrayID, @"\(.*?\)");
                    if (!arraySerialRegEx.Success)
                    {
                        // An id without a pair of parentheses gives null, which the caller has to
                        // handle.
                        logger.Error("{0} does not contain an array serial.", arrayID);
                        return null;
                    }

                    string arraySerial = arraySerialRegEx.Value;
                    // Strip leading and trailing parentheses to get actual serial number
                    arraySerial = arraySerial.Substring(1, arraySerial.Length - 2);

                    logger.Verbose("Parsed out array serial {0}", arraySerial);
                    return arraySerial;
                }
            }
        }

        public class TargetGroup
        {
            [XmlAttribute("key")]
            public string Key { get; set; }

            [XmlArray, XmlArrayItem("TargetDevice", typeof(TargetDevice))]
            public TargetDevice[] TargetDevices { get; set; }
        }

        public class ConsistencyGroup
        {
            [XmlAttribute("id")]
            public string Id { get; set; }
            [XmlAttribute("syncId")]
            public string SyncId { get; set; }
            [XmlElement("syncSource")]
            public string SyncSource { get; set; }
        }

        public class AccessGroup
        {
            [XmlAttribute("id")]
            public string Id { get; set; }

            [XmlElement("Initiator")]
            public Initiator[] Initiators { get; set; }
        }

        public class Initiator
        {
            [XmlAttribute("id")]
            public string Id { get; set; }

            [XmlAttribute("type")]
            public string Type { get; set; }
        }

        public class TargetDevice
        {
            [XmlAttribute("key")]
            public string Key { get; set; }

            [XmlAttribute("isolationRequired")]
            public string IsolationRequired { get; set; }

            [XmlArray, XmlArrayItem("AccessGroup", typeof(AccessGroup))]
            public AccessGroup[] AccessGroups { get; set; }
        }

        public class SourceDevice
        {
            [XmlAttribute("id")]
            public string Id { get; set; }

            [XmlAttribute("syncId")]
            public string SyncId { get; set; }
        }

        public class Device
        {
            [XmlAttribute("id")]
            public string Id { get; set; }

            [XmlElement]
            public ReplicationSettings ReplicationSettings { get; set; }

            [XmlArray, XmlArrayItem("AccessGroup", typeof(AccessGroup))]
            public AccessGroup[] AccessGroups { get; set; }
        }

        public class ReplicationSettings
        {
            [XmlElement("Host")]
            public string[] Hosts { get; set; }

            [XmlElement("HostGroup")]
            public string[] HostGroups { get; set; }
        }
    }

    /// <summary>
    /// commandName is compared against SRMCommand.Name to pick a handler, and parameterName, when
    /// not null, is the element renamed to the shared parameters element before deserialization.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SRMCommandHandlerAttribute : Attribute
    {
        public string commandName { get; private set; }
        public string rootElement { get; private set; }
        public string parameterName { get; private set; }
        public RequiredArrays reqArrays { get; private set; }
        public SRMCommandHandlerAttribute(string commandName, string rootElement, string parameterName, RequiredArrays reqArrays)
        {
            this.commandName = commandName;
            this.rootElement = rootElement;
            this.parameterName = parameterName;
            this.reqArrays = reqArrays;
        }
    }

    public class StoragePort
    {
        public readonly PortType type;
        private readonly string rawId;
        private string cachedId;
        /// <summary>
        /// Computed once and cached; ids stored by the constructor are returned unchanged.
        /// </summary>
        public string id
        {
            get
            {
                if (cachedId == null)
                {
                    String temp = rawId;
                    // Pads with leading zeros to at least 16 characters and an even length: "abc"
                    // becomes "0000000000000abc", and a 17-character id gets one zero to make 18.
                    while (temp.Length < 16 || temp.Length % 2 != 0)
                    {
                        temp = temp.Insert(0, "0");
                    }
                    int len = temp.Length;
                    // Inserts a colon before every pair except the first, working from the right
                    // so earlier positions do not shift: "10000000c9abcdef" becomes
                    // "10:00:00:00:c9:ab:cd:ef".
                    for (int i = 1; i < len / 2; i++)
                    {
                        temp = temp.Insert(len - 2 * i, ":");
                    }
                    cachedId = temp;
                }
                return cachedId;
            }
        }
        public enum PortType
        {
            iSCSI =0,
            FC=1,
            NVMe=2
        }

        public StoragePort(string type, string id)
        {
            // Lowercased with the invariant culture; "FC" and "fc" both map to FC, "nvme" to NVMe,
            // and any other value, including "iscsi", to iSCSI.
            type = type.ToLower(CultureInfo.InvariantCulture);
            switch (type)
            {
                case "fc":
                    this.type = PortType.FC;
                    break;
                case "nvme":
                    this.type = PortType.NVMe;
                    break;
                default:
                    this.type = PortType.iSCSI;
                    break;
            }
            //If it already has a ':' in the WWN, this already has the right format
            if (this.type != PortType.FC || id.IndexOf(':') >= 0)
            {
                this.cachedId = id;
            }
            else
            {
                rawId = id;
                cachedId = null;
            }
        }
        public override bool Equals(object other)
        {
            // The exact runtime type must match, so an instance of a derived class never equals a
            // base instance.
            if (other == null || this.GetType() != other.GetType())
            {
                return false;
            }
            StoragePort otherPort = other as StoragePort;
            // A formatted FC id always contains colons, so FC ports compare case-insensitively and
            // other types compare ordinally.
            if (type == PortType.FC && id.IndexOf(':') >= 0)
            {
                //FC ports expressed as ':'-separated WWNs are compared
                //case-insensitively with the other port object
                return otherPort.type == type && otherPort.id.Equals(id, StringComparison.InvariantCultureIgnoreCase);
            }
            else
            {
                return otherPort.type == type && otherPort.id == id;
            }
        }
        public override int GetHashCode()
        {
            // FC equality ignores case, so the hash of a ':'-separated FC id ignores case too.
            if (type == PortType.FC && id.IndexOf(':') >= 0)
            {
                // The hash ignores case in the same cases where Equals does, so ports that compare
                // equal also hash alike.
                return type.GetHashCode() ^ StringComparer.InvariantCultureIgnoreCase.GetHashCode(id);
            }
            return type.GetHashCode() ^ id.GetHashCode();
        }
    }
}
