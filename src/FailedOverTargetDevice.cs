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
        public FailedOverTargetDevice(LogicalArray array, Volume localVolume, string rawSourceVolumeName, string sourceVolumeName, string naaId, bool readWrite, Utils.IdentifierType type)
        {
            name = "Replica of " + Utils.RemoveSuffix(rawSourceVolumeName, "-selsavio-demoted");
            key = Utils.GetTargetDeviceId(array, sourceVolumeName);
            id = key;
            this.naaId = naaId;
            this.localVolume = localVolume;
            // The readWrite flag is reported as "read-write" or "read-only".
            state = readWrite ? "read-write" : "read-only";
            identifierType = type;
        }
    }
}
