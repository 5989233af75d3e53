/*
 * Base for command handlers that turn one SRMCommand into an XML response string. HandleCommand
 * runs WriteResponse, which reads the handler type's command attribute and calls the subclass's
 * PrepareHandler. It then retries ProcessCommand over every pairing of the local and peer arrays'
 * REST 2 clients until one succeeds. PrepareArrays builds the array model those steps use: it
 * reads the array serials, connects to every address in the command's connections, discovers pods
 * and their peer links, checks connectivity and picks the local and peer arrays. Error parameters
 * and warnings gather in shared lists and become either the error document or a warnings block in
 * the success document, after which telemetry goes out through each REST 2 client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Reflection;
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;

namespace SelsaVio
{
    /// <summary>
    /// Maps, lists and chosen arrays fill up while one command is handled; apart from errorParams,
    /// which is cleared before each ProcessCommand attempt, nothing in this class empties them.
    /// </summary>
    internal abstract class SRMCommandHandlerBase
    {
        #region Protected and Internal Members

        /// <summary>
        /// These are the only two connection IDs ConnectToInputArrays accepts; any other key in
        /// command.Connections fails the command with ErrorBadArrayPair.
        /// </summary>
        internal const string LocalArrayKey = "localArray";
        internal const string PeerArrayKey = "peerArray";

        /// <summary>
        /// Serials read from the command parameters by GetPairInfo; peerArrayID stays unset when
        /// the command ignores the peer.
        /// </summary>
        private string localArrayID;
        private string peerArrayID;

        /// <summary>
        /// Chosen by InstantiateArrayPair from idToArrayMap. TryOnRest2ClientsUntilSuccess switches
        /// its active REST 2 client before each attempt, and LogTelemetry checks whether it is a
        /// pod or a physical array.
        /// </summary>
        protected LogicalArray localArray;
        /// <summary>
        /// Copies of the local array's ID and name, taken as soon as InstantiateArrayPair finds it.
        /// </summary>
        protected string cachedLocalArrayId;
        protected string cachedLocalArrayName;

        /// <summary>
        /// Set only when the command needs a peer and InstantiateArrayPair finds it, otherwise
        /// null; GetAllRest2ClientsAsList and LogTelemetry both accept null here.
        /// </summary>
        protected LogicalArray peerArray;
        protected string cachedPeerArrayId;
        protected string cachedPeerArrayName;

        /// <summary>
        /// Read from the handler type's command attribute at the start of WriteResponse. It decides
        /// whether a peer serial is read, whether a peer connection must be present and which peer
        /// connection errors are fatal.
        /// </summary>
        protected RequiredArrays RequiredArraysForCommand;

        #endregion

        #region Abstract Methods

        /// <summary>
        /// Called before every ProcessCommand attempt, so it is where a handler discards state left
        /// by an earlier attempt with another client pair.
        /// </summary>
        internal abstract void ResetHandler();
        /// <summary>
        /// Called once by WriteResponse after RequiredArraysForCommand is set. Any result other
        /// than Success skips processing and produces the error document from the error parameters
        /// gathered so far.
        /// </summary>
        internal abstract CustomCode PrepareHandler(SRMCommand command);

        /// <summary>
        /// May run several times, once per local/peer REST client pair, until it returns Success.
        /// Other codes let the loop go on, and exceptions are logged before the next pair is tried.
        /// </summary>
        internal abstract CustomCode ProcessCommand(SRMCommand command);

        /// <summary>
        /// This method is the last step
        /// ALL exceptions and logging must be done in this method
        /// </summary>
        /// <param name="writer"></param>
        internal abstract void WriteResponseDetails(SRMCommand command, XmlTextWriter writer);

        #endregion

        #region Error Handling

        /// <summary>
        /// This class keeps track of various connection errors encountered when
        /// making array REST connections
        /// </summary>
        public class ConnectionError
        {
            /// <summary>
            /// ConnectionId is LocalArrayKey or PeerArrayKey, and Address is the single address
            /// that failed, not the whole comma-separated list.
            /// </summary>
            public string ConnectionId { get; set; }
            public string Address { get; set; }
            public string UserName { get; set; }

            /// <summary>
            /// The REST failure whose ErrorCode TranslateError maps to a CustomCode.
            /// </summary>
            public PureRestException Exception { get; set; }

            /// <summary>
            /// The constructor does not set this; TranslateError only logs it and derives its own
            /// code from the exception.
            /// </summary>
            public CustomCode ErrorCode { get; set; }

            public ConnectionError(string connectionId, string address, string userName, PureRestException exception)
            {
                this.ConnectionId = connectionId;
                this.Address = address;
                this.UserName = userName;
                this.Exception = exception;
            }
        }

        /// <summary>
        /// This method translates known exceptions to CustomCodes and
        /// provides the parameters for the error xml
        /// </summary>
        /// <param name="command"></param>
        /// <param name="connectionError"></param>
        /// <returns></returns>
        private CustomCode TranslateError(SRMCommand command, ConnectionError connectionError)
        {
            // Maps the REST error to a CustomCode and appends that code's parameters to
            // errorParams in a fixed order. For example, Unauthorized yields
            // ErrorArrayUnauthorized with address, user name, exception message and log file,
            // because both of the first two parameter blocks below match it.
            using (ISRALogger logger = command.MakeLogger())
            {
                if (connectionError.Exception != null)
                {
                    logger.Exception(connectionError.Exception);
                }

                logger.Verbose(
                    "Fatal Error: Connection failed to FlashArray at {0} using connection {1} and username {2}, ErrorCode = {3}",
                    connectionError.Address, connectionError.ConnectionId, connectionError.UserName, connectionError.ErrorCode);

                PureRestErrorCode errorCode = connectionError.Exception.ErrorCode;
                // Any REST error code not tested below stays ErrorPureException.
                CustomCode errorToBeReported = CustomCode.ErrorPureException;

                // translate errors
                if (errorCode == PureRestErrorCode.NetworkError || errorCode == PureRestErrorCode.TimedOut)
                {
                    errorToBeReported = CustomCode.ErrorArrayUnreachable;
                }
                else if (errorCode == PureRestErrorCode.Forbidden)
                {
                    errorToBeReported = CustomCode.ErrorArrayInsufficientPermissions;
                }
                else if (errorCode == PureRestErrorCode.Unauthorized)
                {
                    errorToBeReported = CustomCode.ErrorArrayUnauthorized;
                }
                else if (errorCode == PureRestErrorCode.NotFound)
                {
                    // A NotFound reply is reported as an unsupported Purity version.
                    errorToBeReported = CustomCode.ErrorPurityVersionNotSupported;
                }

                // hand over parameters
                if (errorToBeReported == CustomCode.ErrorArrayInsufficientPermissions
                    || errorToBeReported == CustomCode.ErrorArrayUnauthorized)
                {
                    AppendErrorParam(connectionError.Address);
                    AppendErrorParam(connectionError.UserName);
                }
                if (errorToBeReported == CustomCode.ErrorArrayUnreachable
                    || errorToBeReported == CustomCode.ErrorPureException
                    || errorToBeReported == CustomCode.ErrorArrayUnauthorized)
                {
                    AppendErrorParam(connectionError.Exception.Message);
                    AppendErrorParam(command.LogFile);
                }
                if (errorToBeReported == CustomCode.ErrorPurityVersionNotSupported)
                {
                    AppendErrorParam(connectionError.Address);
                }

                return errorToBeReported;
            }
        }

        #endregion

        /// <summary>
        /// After HandleCommand returns, holds the full response text, either the success XML or the
        /// error document; only WriteResponse sets it.
        /// </summary>
        public string resultString { get; private set; }

        #region Command Handling

        /// <summary>
        /// Entry point of a command: writes the response for the given command,
        /// which prepares the handler, processes the command and renders the result or error.
        /// </summary>
        /// <param name="command"></param>
        public void HandleCommand(SRMCommand command)
        {
            // The response is not returned here; callers read it from resultString afterwards.
            using (ISRALogger logger = command.MakeLogger())
            {
                WriteResponse(command);
            }
        }

        private List<PureClient> GetAllRest2ClientsAsList(LogicalArray array)
        {
            // A null array, such as peerArray when the peer is ignored, gives an empty list rather
            // than an exception.
            if (array == null) return new List<PureClient>();
            return new List<PureClient>(array.GetAllRest2Clients().Values);
        }

        private CustomCode TryOnRest2ClientsUntilSuccess(SRMCommand command)
        {
            using(ISRALogger logger = command.MakeLogger())
            {
                // Pairs are tried with local clients in the outer loop and peer clients in the
                // inner one; two local clients and no peer clients give the pairs (c1, null) and
                // (c2, null). The first Success returns at once. Once all pairs have run, any
                // PartialSuccess turns into Success, otherwise the last failure code is returned,
                // and the last exception is rethrown only if every pair threw.
                bool failed = false;
                bool partialSuccess = false;
                CustomCode customCode = CustomCode.Success;
                // This placeholder is never thrown as is: the padding below guarantees at least
                // one attempt, and the throw is reached only when every attempt threw.
                Exception lastException = new Exception();

                List<PureClient> localClients = GetAllRest2ClientsAsList(localArray);
                List<PureClient> peerClients = GetAllRest2ClientsAsList(peerArray);

                // Padding with null keeps at least one iteration, so an array without REST 2
                // clients still gets an attempt without its client being switched.
                if (localClients.Count == 0) localClients.Add(null);
                if (peerClients.Count == 0) peerClients.Add(null);

                for (int localIndex = 0; localIndex < localClients.Count; localIndex++)
                {
                    for (int peerIndex = 0; peerIndex < peerClients.Count; peerIndex++)
                    {
                        PureClient localClient = localClients[localIndex];
                        PureClient peerClient = peerClients[peerIndex];
                        // A null entry leaves that array's current client unchanged.
                        if (localClient != null)
                        {
                            logger.Verbose("Setting rest client of local array: {0}", localClient.ArrayName);
                            localArray.SetRest2Client(localClient);
                        }
                        if (peerClient != null)
                        {
                            logger.Verbose("Setting rest client of peer array: {0}", peerClient.ArrayName);
                            peerArray.SetRest2Client(peerClient);
                        }
                        try
                        {
                            ResetHandler();
                            // Parameters from an earlier failed attempt are dropped, so the error
                            // document describes the last attempt only. Warnings are not cleared
                            // here and build up across attempts.
                            errorParams.Clear();

                            customCode = ProcessCommand(command);

                            if (customCode == CustomCode.Success)
                            {
                                return customCode;
                            }
                            else if (customCode == CustomCode.PartialSuccess)
                            {
                                // The loop keeps going in case a later pair gives full Success;
                                // this flag alone makes the final result Success, even if later
                                // pairs fail or throw.
                                partialSuccess = true;
                            }
                            else
                            {
                                // A failure code does not stop the loop either; it is kept in
                                // customCode in case no pair does better.
                                failed = true;
                                logger.Verbose("Processing command with current rest client pair was unsuccesful.");
                            }
                        }
                        catch(Exception ex)
                        {
                            logger.Verbose("Exception when trying to process command with current rest client pair.");
                            logger.Verbose("Exception message: {0}", ex.Message);
                            logger.Verbose(ex.StackTrace);
                            // Only the last exception survives; earlier ones remain only in the
                            // log.
                            lastException = ex;
                        }
                    }
                }

                if (partialSuccess) return CustomCode.Success;
                // customCode here is the last non-success code returned, since Success returns
                // early and exceptions leave the variable unchanged.
                if (failed) return customCode;
                throw lastException;
            }            
        }

        /// <summary>
        /// This combines the message writer, error handler with the main handle command method.
        /// </summary>
        /// <param name="command"></param>
        private void WriteResponse(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                // This has to be set before PrepareHandler, since PrepareArrays,
                // ConnectToInputArrays and VerifyConnectivity all branch on it.
                RequiredArraysForCommand = Utils.GetCommandAttribute(GetType()).reqArrays;

                // Processing runs only after a successful preparation; a failed preparation goes
                // straight to the error document.
                CustomCode result = PrepareHandler(command);
                if (result == CustomCode.Success)
                {
                    result = TryOnRest2ClientsUntilSuccess(command);
                }

                // Exactly one of the two branches below fills this, so resultString is never left
                // unset after a call.
                string response = null;
                if (result == CustomCode.Success)
                {
                    using (MemoryStream outStream = new MemoryStream())
                    using (XmlTextWriter writer = new XmlTextWriter(outStream, Encoding.UTF8))
                    {
                        // The success document has a Response element carrying the SRM namespace
                        // and the vendor prefixes, then the optional root element wrapping the
                        // handler's details, then any warnings.
                        writer.Formatting = Formatting.Indented;

                        // these 3 are common to all commands
                        writer.WriteStartDocument();
                        writer.WriteStartElement("Response");
                        writer.WriteAttributeString("xmlns", SRMCommand.SRMNamespace);
                        writer.WriteAttributeString("xmlns:purestorage", "http://www.storagevendor.example/sra");
                        writer.WriteAttributeString("xmlns:northwindarrays", "http://www.northwindarrays.example/sra");

                        // derivations now have more freedom, which makes the root element an optional
                        string rootElement = Utils.GetCommandAttribute(GetType()).rootElement;
                        if (rootElement != null)
                        {
                            writer.WriteStartElement(rootElement);
                        }
                        WriteResponseDetails(command, writer);
                        if (rootElement != null)
                        {
                            writer.WriteEndElement();
                        }
                        
                        // Warnings come after the details and the root element, as the last
                        // children of Response.
                        WriteWarningsToResponse(command, writer);

                        writer.WriteEndElement();
                        writer.WriteEndDocument();

                        writer.Flush();

                        // The stream is rewound after Flush so the reader sees the whole document;
                        // the StreamReader's encoding detection consumes the UTF-8 byte order mark
                        // that Encoding.UTF8 writes.
                        outStream.Position = 0;
                        response = new StreamReader(outStream).ReadToEnd();
                    }
                }
                else
                {
                    // errorParams goes to MakeError in the order it was filled, by
                    // AppendErrorParam and TranslateError.
                    response = command.errorWriter.MakeError(result, errorParams.ToArray());
                }

                logger.SetOutput(response);
                resultString = response;

                // Telemetry runs for success and failure alike, after the response has been
                // stored.
                LogTelemetry(command, result, logger);
            }
        }

        /// <summary>
        /// The environment label is derived from the chosen arrays' types. A pod local array with a
        /// physical peer gives PodTo3rdSite, two pods give ActiveDR, and anything else, including a
        /// missing peer, stays Standard.
        /// </summary>
        private void LogTelemetry(SRMCommand command, CustomCode result, ISRALogger logger)
        {
            List<PureClient> allRest2Clients = new List<PureClient>();
            allRest2Clients.AddRange(GetAllRest2ClientsAsList(localArray));
            allRest2Clients.AddRange(GetAllRest2ClientsAsList(peerArray));
            int physicalCount = 0, podCount = 0;
            if (localArray is PodLogicalArray) podCount++;
            else if (localArray is PhysicalArray) physicalCount++;
            if (peerArray is PodLogicalArray) podCount++;
            else if (peerArray is PhysicalArray) physicalCount++;
            string environment = "Standard";
            if (physicalCount == 1 && podCount == 1) environment = "PodTo3rdSite";
            else if (podCount == 2) environment = "ActiveDR";
            string errorText = "N/A";
            // On failure the CustomCode's enum name is sent as the error text.
            if (result != CustomCode.Success) errorText = result.ToString();
            // Each call tags its message with a fresh GUID.
            string id = Guid.NewGuid().ToString();
            PhoneHomeMessage message = new PhoneHomeMessage()
            {
                Message = $"__TELEMETRY__ Event=completeWorkflow, ID={id}, Environment={environment}, Name={command.Name}, Error={errorText}",
                Severity = "INFO",
                Type = "SRA",
                UTCTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
            };
            // Only discoverDevices reports the NvmeSupport setting, which counts as off when
            // unset.
            if (command.Name == "discoverDevices")
            {
                message.Message += $", NVMeSupport={(Utils.GetSetting<bool>("NvmeSupport", false) ? "on" : "off")}";
            }
            // The same message goes out once per REST 2 client of both arrays, so an array with
            // three clients sends it three times. A failure on one client is logged as a warning
            // and the remaining clients are still tried.
            foreach(PureClient client in allRest2Clients)
            {
                try
                {
                    PhoneHomeManager.PhoneHomeMessages(client, new List<PhoneHomeMessage>() { message });
                }
                catch(Exception ex)
                {
                    logger.Warning("Problem phoning home telemetry {0}", ex);
                }
            }
        }


        /// <summary>
        /// This method is to be used during development to check output in Visual Studio
        /// </summary>
        /// <param name="command"></param>
        /// <param name="output"></param>
        [Conditional("DEBUG")]
        [ExcludeFromCodeCoverage]
        private void ValidateResponse(SRMCommand command, string output)
        {
            // Because of the Conditional attribute, calls to this method are dropped from builds
            // without DEBUG defined.
            using (ISRALogger logger = command.MakeLogger())
            {
                var assembly = Assembly.GetExecutingAssembly();

                // validate outbound XML
                var settings = new XmlReaderSettings();

                string[] resourceNames = GetType().Assembly.GetManifestResourceNames();
                logger.Verbose("Found {0} resource(s)", resourceNames.Length);
                foreach (string resourceName in resourceNames)
                {
                    // Every embedded resource whose extension is .xsd, in any letter case, joins
                    // one schema set used to check the output.
                    if (Path.GetExtension(resourceName).ToLower() == ".xsd")
                    {
                        logger.Verbose("Adding {0} to validation set.", resourceName);
                        settings.Schemas.Add(null, XmlReader.Create(assembly.GetManifestResourceStream(resourceName)));
                    }
                }

                settings.ValidationType = ValidationType.Schema;
                settings.ValidationFlags |= System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
                // Schema errors and warnings do not throw; each is logged as an error line by this
                // handler.
                settings.ValidationEventHandler += delegate (object sender, System.Xml.Schema.ValidationEventArgs e)
                {
                    logger.Error("Output failed to validate: {0} (severity: {1})", e.Message, e.Severity);
                };

                // Reading the whole output through the validating reader triggers validation;
                // malformed XML throws instead and ends up in the catch below.
                try
                {
                    XmlReader reader = XmlReader.Create(new StringReader(output), settings);
                    while (reader.Read()) ;

                    // This line is also reached when schema problems were reported through the
                    // handler, since those do not stop reading.
                    logger.Verbose("Successfully validated output.");
                }
                catch (Exception ex)
                {
                    logger.Error("Error when parsing output:");
                    logger.Exception(ex);
                }
            }
        }

        #endregion

        /// <summary>
        /// Positional parameters for the error document, filled by AppendErrorParam and
        /// TranslateError and cleared before each ProcessCommand attempt.
        /// </summary>
        List<string> errorParams = new List<string>();
        private void WriteWarningsToResponse(SRMCommand command, XmlTextWriter writer)
        {
            // With no warnings added, nothing is written, not even an empty warnings element.
            if (warningParams.Count > 0)
            {
                command.errorWriter.StartWarningsTag(writer);

                foreach (var warning in warningParams)
                {
                    command.errorWriter.AppendSingleWarning(writer, warning.Item1, warning.Item2.ToArray());
                }

                command.errorWriter.EndWarningsTag(writer);
            }
        }

        /// <summary>
        /// Each entry is one warning, made of its code and its own parameter list, and entries are
        /// written in the order they were added.
        /// </summary>
        List<Tuple<CustomCode, List<String>>> warningParams = new List<Tuple<CustomCode, List<string>>>();

        /// <summary>
        /// Copies the params array into a new list, so a call without parameters still adds a
        /// warning with an empty list.
        /// </summary>
        internal void AppendWarningParam(CustomCode code, params string[] parameters)
        {
            List<String> listParams = new List<string>(parameters);
            warningParams.Add(new Tuple<CustomCode, List<string>>(code, listParams));
        }

        internal void AppendErrorParam(String parameter)
        {
            errorParams.Add(parameter);
        }

        #region Support Methods

        /// <summary>
        /// Holds every physical array and pod found, keyed by ArrayId; a physical array reached on
        /// several addresses overwrites its own entry and keeps the last connection.
        /// </summary>
        protected Dictionary<string, LogicalArray> idToArrayMap = new Dictionary<string, LogicalArray>();
        /// <summary>
        /// Candidates for the local side: physical arrays reached through the local connection,
        /// each listed once, plus pods first seen through it.
        /// </summary>
        protected List<LogicalArray> detectedLocalArrays = new List<LogicalArray>();
        /// <summary>
        /// Pods keyed by name. The first physical array reporting a pod creates it, and later ones
        /// are added as its source arrays.
        /// </summary>
        protected Dictionary<string, PodLogicalArray> podNameToPodMap = new Dictionary<string, PodLogicalArray>();
        protected Dictionary<string, PhysicalArray> arrayIdToPhysicalArrayMap = new Dictionary<string, PhysicalArray>();

        /// <summary>
        /// Holds one entry per address that threw PureRestException in ConnectToInputArrays,
        /// including failures during pod discovery for that address.
        /// </summary>
        protected List<ConnectionError> connectionErrors = new List<ConnectionError>();

        /// <summary>
        /// Creates the physical array and pod objects; being a public field, it can be assigned
        /// another ArrayConnectionHelper before PrepareArrays runs.
        /// </summary>
        public ArrayConnectionHelper arrayConnectionHelper = new ArrayConnectionHelperImpl();

        /// <summary>
        /// Decides from connectionErrors whether the command can go on, returning the translated
        /// code of the first fatal error, or Success.
        /// </summary>
        internal CustomCode VerifyConnectivity(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                logger.Verbose("Verifying connectivity to required FlashArray(s)");

                // no chance to continue without the local array
                ConnectionError localError = connectionErrors.FirstOrDefault(ce => ce.ConnectionId == LocalArrayKey);
                // A local address failure is fatal only if no local array was found at all. With
                // addresses a and b where a fails and b answers, detectedLocalArrays has one entry
                // and the check passes.
                if (localError != null)
                {
                    logger.Verbose("Fatal error connecting to local FlashArray {0}", localError.Address);
                    if (detectedLocalArrays.Count == 0)
                    {
                        return TranslateError(command, localError);
                    }
                }

                // if we got back from the REST layer that the peer REST endpoint cannot be reached, it implies that we are
                // not collapsing two peers into a single peer entity inside our internal model.
                // this means we CAN proceed with the connected array without the peer array 

                IEnumerable<ConnectionError> peerErrorsEnumerable = connectionErrors.Where(ce => ce.ConnectionId == PeerArrayKey);

                // Peer failures are fatal depending on RequiredArraysForCommand; commands that
                // need no peer ignore them.
                if (peerErrorsEnumerable.Count() > 0)
                {
                    if (RequiredArraysForCommand == RequiredArrays.LocalAndAllPeers)
                    {
                        logger.Verbose("Fatal error connecting to a peer FlashArray");
                        // Only the first peer error is translated and reported.
                        return TranslateError(command, peerErrorsEnumerable.ToList()[0]);                        
                    }
                    else if (RequiredArraysForCommand == RequiredArrays.LocalAndPeer && GetArrayById(peerArrayID) == null)
                    {
                        // With LocalAndPeer, the failure matters only if the requested peer serial
                        // was not registered through another of its addresses.
                        logger.Verbose("Fatal error connecting to required peer FlashArray");
                        return TranslateError(command, peerErrorsEnumerable.ToList()[0]);

                    }
                    else
                    {
                        logger.Verbose("Ignoring errors with peer FlashArray(s) - not using these connection(s)");
                    }
                }

                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Connect to the required FlashArray(s) on each of their front-end addresses, using the /api path.
        /// </summary>
        /// <param name="command">The command holding the connections</param>
        internal CustomCode ConnectToInputArrays(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                logger.Verbose("Instantiating arrays from connection parameters");

                // The local connection is always required, the peer connection only for
                // LocalAndPeer and LocalAndAllPeers; each missing one is named as the error
                // parameter.
                if (!command.Connections.Keys.Contains(LocalArrayKey))
                {
                    logger.Error("Unable to find required ConnectionID {0}", LocalArrayKey);
                    AppendErrorParam(LocalArrayKey);
                    return CustomCode.ErrorBadArrayPair;
                }

                if (!command.Connections.Keys.Contains(PeerArrayKey))
                {
                    if (RequiredArraysForCommand == RequiredArrays.LocalAndPeer
                        || RequiredArraysForCommand == RequiredArrays.LocalAndAllPeers)
                    {
                        logger.Error("Unable to find required ConnectionID {0}", PeerArrayKey);
                        AppendErrorParam(PeerArrayKey);
                        return CustomCode.ErrorBadArrayPair;
                    }
                }

                // disallow any random connection IDs
                string unknownConnection = command.Connections.Keys.FirstOrDefault(k => !k.Equals(LocalArrayKey) && !k.Equals(PeerArrayKey));
                // Any third key, or a misspelled one, rejects the whole command before any
                // connection is attempted.
                if (!string.IsNullOrEmpty(unknownConnection))
                {
                    logger.Error("Unrecognized ConnectionID {0}", unknownConnection);
                    AppendErrorParam(unknownConnection);
                    return CustomCode.ErrorBadArrayPair;
                }

                // for all (max 2)
                foreach (string connectionId in command.Connections.Keys)
                {
                    // Each comma-separated address below is its own attempt, so a connection
                    // listing two addresses makes two connections, and a failure on one does not
                    // stop the other.
                    var connection = command.Connections[connectionId];

                    logger.Verbose("Connecting to FlashArray(s) {0} using connection {1}", connection.Address, connectionId);

                    // for all front-end ports, max 4
                    foreach (string virtualIp in connection.Address.Split(','))
                    {
                        try
                        {
                            // The URI uses https, the trimmed address as host and api as path.
                            UriBuilder ub = new UriBuilder();
                            ub.Host = virtualIp.Trim();
                            ub.Scheme = "https";
                            ub.Path = "api";

                            logger.Verbose("Attempting to connect to end point {0}", ub);

                            // connection timeouts are fully configurable

                            int timeout = Utils.GetSetting("HTTPTimeoutInSeconds", 60);

                            logger.Verbose("HTTP timeout is {0} seconds.", timeout);

                            // The timeout setting is in seconds with a default of 60 and is
                            // converted to milliseconds here, so 60 becomes 60000. The client is
                            // asked for the storage admin role, and certificate errors are not
                            // ignored.
                            PureRestClientOptions options = new PureRestClientOptions()
                            {
                                RoleRequired = PureUserRole.StorageAdmin,
                                HttpTimeoutInMilliseconds = timeout * 1000,
                                IgnoreCertificateError = false,
                                ClientInfo = new ClientInfo()
                                {
                                    ClientName = "SRA",
                                    ClientVersion = Utils.GetAssemblyAttribute<AssemblyFileVersionAttribute>("Version")
                                }
                            };

                            // A failure here throws PureRestException, which the catch below
                            // records against this address.
                            PhysicalArray array = arrayConnectionHelper.GetPhysicalArray(connection, options, ub, command);

                            logger.Verbose("Successfully connected to FlashArray at {0}", array.GetRest2ClientHttpEndpoint());
                            logger.Verbose("Name: {0}", array.Name);
                            logger.Verbose("Serial: {0}", array.ArrayId);
                            logger.Verbose("Version: {0}", array.Version);
                            logger.Verbose("Role: {0}", array.GetRest2ClientRole());
                            List<string> supportedVersions = new List<string>(array.GetRest2ClientSupportedVersions());
                            logger.Verbose("Supported API: {0}", string.Join(",", supportedVersions.ToArray()));

                            // An array without an ID stops the whole connection pass at once, with
                            // the connection's full address list as parameter.
                            if (string.IsNullOrEmpty(array.ArrayId))
                            {
                                // this should always be non-null, but better to be safe and explicit...
                                logger.Error("Array at {0} has null or empty ID - failing", connection.Address);
                                AppendErrorParam(connection.Address);
                                return CustomCode.ErrorArrayIdNotAvailable;
                            }
                            else
                            {
                                idToArrayMap[array.ArrayId] = array;
                                arrayIdToPhysicalArrayMap[array.ArrayId] = array;
                                // Only the local connection feeds detectedLocalArrays; arrays
                                // reached through the peer connection are only in the maps.
                                if (connectionId.Equals(LocalArrayKey))
                                {
                                    // An array reached on several addresses is listed once, as the
                                    // maps above keep it: with its latest connection.
                                    int known = detectedLocalArrays.FindIndex(a => a.ArrayId == array.ArrayId);
                                    if (known >= 0) detectedLocalArrays[known] = array;
                                    else detectedLocalArrays.Add(array);
                                }                               
                            }

                            // Pod discovery runs inside the same try, so its REST failures are
                            // also recorded as connection errors for this address.
                            DiscoverPodsInArray(array, connectionId, command);
                        }
                        catch (PureRestException ex)
                        {
                            logger.Warning(
                                "Connection failed to FlashArray at {0} using connection {1} and username {2}",
                                virtualIp, connectionId, connection.Username);
                            logger.Exception(ex);

                            // Only PureRestException is caught; any other exception leaves this
                            // method and aborts the command.
                            connectionErrors.Add(new ConnectionError(connectionId, virtualIp, connection.Username, ex));
                        }
                    }
                }

                // Both peer passes need every pod from every address, so they run after all
                // connections: physical arrays gain pod peers first, then pods are linked with
                // each other.
                AugmentPeerListOfPhysicalArraysWithDiscoveredPods(command);
                DiscoverActiveDRPodPeerRelationships(command);

                foreach(string key in idToArrayMap.Keys)
                {
                    LogicalArray array = idToArrayMap[key];
                    logger.Verbose("Found array with name {0} and id {1}.", array.Name, key);
                    foreach(PeerInfo peer in array.Peers)
                    {
                        logger.Verbose("Array {0} has peer array with id {1}", array.Name, peer.id);
                    }
                }
                logger.Verbose("Instantiated {0} array(s)", idToArrayMap.Keys.Count);

                // Success does not mean every address answered; VerifyConnectivity judges
                // connectionErrors next.
                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Each unordered pair of pods is tested once, and a match links both pods to each other.
        /// The break stops testing further partners for the left pod after its first match: with
        /// pods A, B and C, if A and B are related, A and C are not tested, though B and C still
        /// are.
        /// </summary>
        private void DiscoverActiveDRPodPeerRelationships(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                List<string> podIDs = new List<string>(podNameToPodMap.Keys);
                for (int i = 0; i < podIDs.Count - 1; i++)
                {
                    for (int j = i + 1; j < podIDs.Count; j++)
                    {
                        string leftId = podIDs[i];
                        string rightId = podIDs[j];
                        PodLogicalArray left = podNameToPodMap[leftId];
                        PodLogicalArray right = podNameToPodMap[rightId];
                        if (Utils.PodsAreInActiveDRRelation(left, right, command))
                        {
                            logger.Verbose("Found ActiveDR relation between {0} and {1}.", leftId, rightId);
                            left.AddPeer(new PeerInfo(right.Name, right.ArrayId, true, true));
                            right.AddPeer(new PeerInfo(left.Name, left.ArrayId, true, true));
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every physical array is tested against every pod. A match adds the pod as a peer of the
        /// physical array, passing the pod name for both of PeerInfo's first two arguments, while
        /// the pod gains no entry here.
        /// </summary>
        private void AugmentPeerListOfPhysicalArraysWithDiscoveredPods(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                foreach (string key in arrayIdToPhysicalArrayMap.Keys)
                {
                    PhysicalArray physicalArray = arrayIdToPhysicalArrayMap[key];
                    foreach (string podKey in podNameToPodMap.Keys)
                    {
                        PodLogicalArray pod = podNameToPodMap[podKey];
                        if (pod.IsPeerOf(command, physicalArray))
                        {
                            logger.Verbose("Pod with id {0} is a peer of physical array {1}.", pod.Name, physicalArray.Name);
                            physicalArray.AddPeer(new PeerInfo(pod.Name, pod.Name, true, false));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks if given array has any pod as new source array, adds it to map if it is new
        /// to this SRA, or just adds itself as source array for this pod. In earlier case
        /// it marks the pod as local array, if this is the array the request came in on. This
        /// way a pod may end up as mixture of fabricated source and locally detected arrays.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="connectionId"></param>
        /// <param name="command"></param>
        private void DiscoverPodsInArray(PhysicalArray array, string connectionId, SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                foreach (PureStorage.FlashArray.Rest.Model.Pod pod in array.GetArrayPurePods())
                {
                    logger.Verbose("Array {0} contains pod {1}.", array.Name, pod.Name);
                    // Pods are matched by name across arrays. Only the array that reports a pod
                    // first decides whether it joins detectedLocalArrays, so a pod first seen
                    // through the peer connection is not added when the local connection reports
                    // it later.
                    if (!podNameToPodMap.ContainsKey(pod.Name))
                    {
                        logger.Verbose("Creating new logical pod with id {0}.", pod.Name);
                        PodLogicalArray logicalPod = arrayConnectionHelper.GetPodLogicalArray(command, array, pod);
                        if (connectionId.Equals(LocalArrayKey))
                        {
                            logger.Verbose("Adding pod with name {0} to detected local arrays", pod.Name);
                            detectedLocalArrays.Add(logicalPod);
                        }
                        // The pod is stored under its ArrayId in idToArrayMap, so GetArrayById can
                        // return it like a physical array.
                        idToArrayMap[logicalPod.ArrayId] = logicalPod;
                        podNameToPodMap[logicalPod.Name] = logicalPod;
                    }
                    else
                    {
                        logger.Verbose("Found existing pod with id {0}. Adding {1} as source array of this pod.", pod.Name, array.Name);
                        // Later reports only add a source array; the pod object created first is
                        // kept.
                        podNameToPodMap[pod.Name].AddSourceArray(command, array);
                    }
                }
            }
        }


        /// <summary>
        /// Returns null for an unknown ID. The id itself must not be null, because
        /// Dictionary.TryGetValue throws ArgumentNullException for a null key.
        /// </summary>
        protected LogicalArray GetArrayById(string id)
        {
            LogicalArray result = null;
            idToArrayMap.TryGetValue(id, out result);
            return result;
        }

        /// <summary>
        /// Get the serials of local and peer arrays
        /// </summary>
        /// <param name="command">The command holding the parameters</param>
        private CustomCode GetPairInfo(SRMCommand command, bool ignorePeerArray)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                // The local serial is required even when the peer is ignored, including for
                // RequiredArrays.None.
                localArrayID = command.Parameters.ExtractLocalArraySerial(command);
                if (string.IsNullOrEmpty(localArrayID))
                {
                    // The parameter names which side is missing, using the same error code for
                    // both.
                    AppendErrorParam("Source array");
                    return CustomCode.ErrorArrayIDMissing;
                }

                // peer array id
                if (!ignorePeerArray)
                {
                    peerArrayID = command.Parameters.ExtractPeerArraySerial(command);
                    if (string.IsNullOrEmpty(peerArrayID))
                    {
                        AppendErrorParam("Peer array");
                        return CustomCode.ErrorArrayIDMissing;
                    }
                    logger.Verbose("The given array pair is {0} (local) => {1} (peer)", localArrayID, peerArrayID);
                }
                else
                {
                    logger.Verbose("The given array is {0} (local)", localArrayID);
                }

                return CustomCode.Success;
            }
        }

        /// <summary>
        /// Instantiates the array objects from the given serials;
        /// Validates that the pair is known and that they are paired with each other.
        /// </summary>
        /// <param name="command">The command being handled</param>
        private CustomCode InstantiateArrayPair(SRMCommand command, bool ignorePeerArray)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                logger.Verbose("Looking for local array {0}", localArrayID);
                localArray = GetArrayById(localArrayID);
                // A missing local array gives ErrorBadArrayPair with the requested serial as
                // parameter.
                if (localArray == null || localArray.ArrayId != localArrayID)
                {
                    logger.Error("Cannot find local array with ID {0}", localArrayID);
                    AppendErrorParam(localArrayID);
                    return CustomCode.ErrorBadArrayPair;
                }
                cachedLocalArrayId = localArray.ArrayId;
                cachedLocalArrayName = localArray.Name;
                logger.Verbose("Found local array {0} named {1}", localArrayID, cachedLocalArrayName);

                // commands that only need the local array (e.g. discovery or failover)
                // do not look up the peer array

                if (!ignorePeerArray)
                {
                    logger.Verbose("Looking for peer array...");
                    var peersList = localArray.Peers;
                    logger.Verbose("Local array has {0} peer(s)", peersList.Count);
                    // The peer must appear in the local array's Peers list by arrayId and also be
                    // present in idToArrayMap. A peer that is listed but not connected breaks out
                    // of the loop and falls through to ErrorBadArrayPair.
                    foreach (var peer in peersList)
                    {
                        if (peer.arrayId == peerArrayID)
                        {
                            logger.Verbose("Found peer array {0}", peer.id);
                            peerArray = GetArrayById(peer.arrayId);
                            if (peerArray == null)
                            {
                                // this can happen if peers cannot be reached
                                logger.Error("Peer with id {0} was not listed in <Connections>", peer.arrayId);
                                break;
                            }
                            cachedPeerArrayId = peerArray.ArrayId;
                            cachedPeerArrayName = peerArray.Name;
                            // Only this path sets peerArray and its cached ID and name.
                            return CustomCode.Success;
                        }
                    }
                    logger.Error("Cannot find a peer with ID {0} among {1}'s peers.", peerArrayID, cachedLocalArrayId);
                    AppendErrorParam(peerArrayID);

                    return CustomCode.ErrorBadArrayPair;
                }

                return CustomCode.Success;
            }
        }

        /// <summary>
        /// The method to be called by the command handler prior to running its ProcessCommand.
        /// </summary>
        /// <param name="command"></param>
        public CustomCode PrepareArrays(SRMCommand command)
        {
            using (ISRALogger logger = command.MakeLogger())
            {
                // None and LocalOnly skip the peer, and every other value looks it up.
                bool ignorePeerArray = RequiredArraysForCommand == RequiredArrays.None
                    || RequiredArraysForCommand == RequiredArrays.LocalOnly;

                // The steps stop at the first non-success: serials, connections, connectivity
                // check, then array selection. Selection needs the maps that the connection step
                // fills, and the check needs its connectionErrors.
                CustomCode result = GetPairInfo(command, ignorePeerArray);
                if (result != CustomCode.Success)
                    return result;

                result = ConnectToInputArrays(command);
                if (result != CustomCode.Success)
                    return result;

                result = VerifyConnectivity(command);
                if (result != CustomCode.Success)
                    return result;

                result = InstantiateArrayPair(command, ignorePeerArray);
                if (result != CustomCode.Success)
                    return result;

                return CustomCode.Success;
            }
        }

        #endregion

    }
}
