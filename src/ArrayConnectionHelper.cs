/*
 * Opens a connection to a physical array in two stages: a REST 1 client at a fixed version is
 * created only to read the array's list of supported API versions. A REST 2 client is then built
 * at the newest configured version found in that list and wrapped in a PhysicalArray. The abstract
 * class gives callers one way to obtain physical and pod logical arrays. GetPodLogicalArray takes
 * the resulting physical array and a pod and builds a logical view sourced from that array.
 */
using PureStorage.FlashArray.Rest.Model;
using PureStorage.Rest;
using PureStorage.Rest2;
using System;

namespace SelsaVio
{
    public abstract class ArrayConnectionHelper
    {
        public abstract PhysicalArray GetPhysicalArray(SRMCommand.SRMConnection connection,
            PureRestClientOptions restClientOptions, UriBuilder endPointBuilder, SRMCommand command);
        public abstract PodLogicalArray GetPodLogicalArray(SRMCommand command, PhysicalArray array, Pod pod);
    }

    /// <summary>
    /// Each call to GetPhysicalArray builds fresh clients; nothing is kept in fields between calls.
    /// </summary>
    public class ArrayConnectionHelperImpl : ArrayConnectionHelper
    {
        /// <summary>
        /// The REST 2 client gets only the host name, whereas the REST 1 client receives the full
        /// endpoint string; both take credentials from the connection.
        /// </summary>
        private PureClient GetRest2Client(string arrayHostName, SRMCommand.SRMConnection connection,
                    PureRestClientOptions restClientOptions, string apiVersion, ISRALogger logger)
        {
            logger.Verbose("Attempting to create rest2 client using api version {0}.", apiVersion);
            return new PureClient(arrayHostName, connection.Username, connection.Password, restClientOptions, apiVersion);
        }

        public override PhysicalArray GetPhysicalArray(SRMCommand.SRMConnection connection,
            PureRestClientOptions restClientOptions, UriBuilder endPointBuilder, SRMCommand command)
        {
            // The logger is disposed whether the method returns or throws, so it covers both the
            // version probe and the REST 2 selection.
            using (ISRALogger logger = command.MakeLogger())
            {
                // Create rest1 client only to get the supported rest versions.
                PureRestClient restClient = null;
                string apiVersion = "1.16";
                // A failure here ends the whole connection attempt: no REST 2 client is tried
                // without the supported-version list.
                try
                {
                    restClient = PureRestClient.Create(connection.Username, connection.Password,
                                        endPointBuilder.ToString(), apiVersion, restClientOptions, null);
                }
                catch (PureRestException ex)
                {
                    // The unsupported-version case is rethrown as a new exception carrying only
                    // the CannotMakeAccessTokenRequest code, the same code used when no REST 2
                    // version matches below; any other failure is logged and rethrown unchanged.
                    if (ex.HttpStatusCodeFromPurity == System.Net.HttpStatusCode.NotImplemented &&
                        ex.ErrorCode == PureRestErrorCode.CannotMakeAccessTokenRequest)
                    {
                        logger.Verbose("Rest client for version {0} isn't supported.", apiVersion);
                        throw new PureRestException(null, PureRestErrorCode.CannotMakeAccessTokenRequest, null);
                    }
                    else
                    {
                        logger.Error("Failed to create rest client.");
                        logger.Error("Exception message: {0}", ex.Message);
                        logger.Error(ex.StackTrace);
                        throw;
                    }
                }
                var supportedApis = restClient.ArraySupportedApis.Values;
                PureClient rest2Client = null;
                // Rest2 api versions ordered from the newest to the oldest.
                string[][] apiVersionSettings = new string[][]
                {
                    new string[] { "PgroupIdAPIVersion", "2.26" },
                    new string[] { "DefaultProtectionAPIVersion", "2.16" },
                    new string[] { "MemberDestroyedAPIVersion", "2.9" },
                    new string[] { "ArrayConnectionAPIVersion", "2.4" }
                };
                // Walks the table in order and stops at the first version the array reports; for
                // example, an array listing 2.4 and 2.9 but neither 2.16 nor 2.26 gets a 2.9
                // client, provided the settings return the listed values.
                foreach (string[] setting in apiVersionSettings)
                {
                    // Each version comes from Utils.GetSetting keyed by the setting name, with the
                    // table's version as the second argument.
                    string version = Utils.GetSetting<string>(setting[0], setting[1]);
                    if (supportedApis.IndexOf(version) != -1)
                    {
                        // An exception while building a client at a supported version is logged
                        // and rethrown; the loop does not fall back to an older version.
                        try
                        {
                            rest2Client = GetRest2Client(endPointBuilder.Host, connection, restClientOptions, version, logger);
                        }
                        catch (Exception e)
                        {
                            logger.Error("Creation of rest2 client failed.");
                            logger.Error("Exception message: {0}", e.Message);
                            logger.Error(e.StackTrace);
                            throw;
                        }
                        if (rest2Client != null)
                        {
                            break;
                        }
                    }
                }
                // Reached when no configured version appears in the supported list; it reports the
                // same error code as the unsupported REST 1 case.
                if (rest2Client == null)
                {
                    throw new PureRestException(null, PureRestErrorCode.CannotMakeAccessTokenRequest, null);
                }
                return new PhysicalArray(rest2Client);
            }
        }

        /// <summary>
        /// The command is passed on to AddSourceArray, which registers the given physical array as
        /// the pod view's source.
        /// </summary>
        public override PodLogicalArray GetPodLogicalArray(SRMCommand command, PhysicalArray array, Pod pod)
        {
            var lArray = new PodLogicalArray(array, pod);
            lArray.AddSourceArray(command, array); // Populate source array.
            return lArray;
        }
    }
}
