// Stand-in for the array REST client library: clients, options, errors, telemetry.
using System.Diagnostics;
using System.Net;
using PureStorage.Rest2;

namespace PureStorage.Rest
{
    public enum PureUserRole { ReadOnly, OpsAdmin, StorageAdmin, ArrayAdmin }

    public enum PureRestErrorCode
    {
        NetworkError,
        TimedOut,
        Forbidden,
        Unauthorized,
        NotFound,
        WebExceptionRaised,
        ApiTokenBodyParamNotExists,
        AclToken403Retry,
        CannotMakeAccessTokenRequest,
        VolumeGroupAlreadyExists,
        VolumeGroupNameReserved,
        EntityExists,
        ObjectNotFound,
        BadRequest
    }

    public class PureRestException : Exception
    {
        public PureRestException(string message, PureRestErrorCode errorCode, Exception innerException)
            : base(message ?? errorCode.ToString(), innerException)
        {
            ErrorCode = errorCode;
        }

        public PureRestException(string message, PureRestErrorCode errorCode, HttpStatusCode status)
            : this(message, errorCode, (Exception)null)
        {
            HttpStatusCodeFromPurity = status;
        }

        public PureRestErrorCode ErrorCode { get; }
        public HttpStatusCode? HttpStatusCodeFromPurity { get; }
    }

    public class ClientInfo
    {
        public string ClientName { get; set; }
        public string ClientVersion { get; set; }
    }

    public class PureRestClientOptions
    {
        public PureUserRole RoleRequired { get; set; } = PureUserRole.ReadOnly;
        public int HttpTimeoutInMilliseconds { get; set; } = 60000;
        public bool IgnoreCertificateError { get; set; }
        public ClientInfo ClientInfo { get; set; }
    }

    public class SupportedApis
    {
        public SupportedApis(List<string> values) { Values = values; }
        public List<string> Values { get; }
    }

    /// <summary>REST 1 client; used only to read the array's supported API versions.</summary>
    public class PureRestClient
    {
        private PureRestClient(ArrayFile array) { ArraySupportedApis = new SupportedApis(new List<string>(array.ApiVersions)); }

        public SupportedApis ArraySupportedApis { get; }

        public static PureRestClient Create(string username, string password, string endpoint, string apiVersion,
            PureRestClientOptions options, object handler)
        {
            string host = new Uri(endpoint).Host;
            Trace.Log("PureRestClient.Create {0} {1}", endpoint, apiVersion);
            // Unlike the real client, which talks to the array over HTTPS, this reads the JSON
            // file named after the endpoint's host, so the handler, the timeout and the
            // certificate option play no part.
            ArrayFile array = ArrayStore.Load(host);
            array.Login(username, password, options);
            if (!array.ApiVersions.Contains(apiVersion))
                throw new PureRestException($"API version {apiVersion} is not supported.",
                    PureRestErrorCode.CannotMakeAccessTokenRequest, HttpStatusCode.NotImplemented);
            return new PureRestClient(array);
        }
    }

    /// <summary>REST 2 client.</summary>
    public class PureClient
    {
        public PureClient(string host, string username, string password, PureRestClientOptions options, string apiVersion)
        {
            Trace.Log("PureClient {0} {1}", host, apiVersion);
            ArrayFile array = ArrayStore.Load(host);
            Role = array.Login(username, password, options);
            if (!array.ApiVersions.Contains(apiVersion))
                throw new PureRestException($"API version {apiVersion} is not supported.",
                    PureRestErrorCode.NotFound, HttpStatusCode.NotFound);
            ApiVersion = apiVersion;
            ArrayName = array.Name;
            HttpEndpoint = new UriBuilder("https", host).Uri + "api/" + apiVersion;
            SupportedVersions = new List<string>(array.ApiVersions);
            API = new FlashArrayApi(host);
            // Unlike the real client, constructing one here also copies this array's pods into the
            // files of connected arrays and rewrites its own file.
            ArrayStore.Sync(array);
        }

        public FlashArrayApi API { get; }
        public string ApiVersion { get; }
        public string ArrayName { get; }
        public string HttpEndpoint { get; }
        public IList<string> SupportedVersions { get; }
        public PureUserRole Role { get; }
    }

    public class PhoneHomeMessage
    {
        public string Message { get; set; }
        public string Severity { get; set; }
        public string Type { get; set; }
        public string UTCTime { get; set; }
    }

    public static class PhoneHomeManager
    {
        public static void PhoneHomeMessages(PureClient client, List<PhoneHomeMessage> messages)
        {
            // The arrays keep no telemetry; only check that the array is still there.
            ArrayStore.Load(client.API.Host);
            Trace.Log("PhoneHomeMessages {0} message(s)", messages?.Count ?? 0);
        }
    }

    internal static class Trace
    {
        private static readonly TraceSource Source = new TraceSource("PureStorage.Rest", SourceLevels.Verbose);

        public static void Log(string format, params object[] args) =>
            Source.TraceEvent(TraceEventType.Verbose, 0, format, args);
    }
}
