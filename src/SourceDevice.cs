/*
 * Describes a replicated source volume as reported to the caller, distinct from the nested
 * SRMCommand.SourceDevice request type.
 */
using PureStorage.Rest;
using static SelsaVio.CustomCode;

namespace SelsaVio
{
    public class SourceDevice
    {
        public readonly string id;
        public readonly string name;
        public readonly string targetKey;
        public readonly bool readWrite;
        public readonly string naaId;
        public readonly bool stretched;
        public readonly Utils.IdentifierType identifierType;
        public string State {
            get {
                return readWrite ? "read-write" : "read-only";
            }
        }
        public SourceDevice(
            LogicalArray localArray,
            string volumeName,
            string identifier,
            bool masked,
            bool syncTarget,
            Utils.IdentifierType identifierType)
        {
            // The demoted-volume suffix is removed, so a demoted volume reports the same id as its
            // original.
            this.id = Utils.RemoveSuffix(volumeName, PrepareFailoverHandler.DemotedVolumeSuffix);
            this.name = this.id;
            // A sync target uses its own id as its target key; otherwise the key comes from
            // Utils.GetTargetDeviceId.
            this.targetKey = syncTarget ? this.id : Utils.GetTargetDeviceId(localArray, this.id);
            this.readWrite = masked;
            this.naaId = identifier;
            this.stretched = syncTarget;
            this.identifierType = identifierType;
        }
    }
}
