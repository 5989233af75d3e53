using PureStorage.FlashArray.Rest.Model;

namespace SelsaVio
{
    public class FailedOverTargetDevice
    {
        public readonly string key;
        public readonly string name;
        public readonly string naaId;
        public readonly Volume localVolume;
        public readonly string state;
        public readonly string id;
        public readonly Utils.IdentifierType identifierType;

#pragma warning disable CS8618
        public FailedOverTargetDevice()
        {
        }
#pragma warning restore CS8618

        /// <summary>
        /// The display name strips the "-selsavio-demoted" suffix from the raw source name. The key
        /// and id both come from the source name.
        /// </summary>
        public FailedOverTargetDevice(LogicalArray peerArray, Volume targetVolume, string sourceName, string subscriberName, string identifier, bool masked, Utils.IdentifierType identifierType)
        {
            name = "Replica of " + Utils.RemoveSuffix(sourceName, PrepareFailoverHandler.DemotedVolumeSuffix);
            key = Utils.GetTargetDeviceId(peerArray, subscriberName);
            id = key;
            this.naaId = identifier;
            this.localVolume = targetVolume;
            // The readWrite flag is reported as "read-write" or "read-only".
            state = masked ? "read-write" : "read-only";
            this.identifierType = identifierType;
        }
    }
}
