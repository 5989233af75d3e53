using SelsaVio.Schema;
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
            LogicalArray array,
            string sourceVolumeName,
            string naaId,
            bool readWrite,
            bool stretched,
            Utils.IdentifierType type)
        {
            // The suffix is removed so the device id and target key match the volume's plain name.
            this.id = Utils.RemoveSuffix(sourceVolumeName, "-selsavio-demoted");
            this.name = this.id;
            // A stretched volume keeps its own id as the target key. Other volumes are mapped
            // through the array.
            this.targetKey = stretched ? this.id : Utils.GetTargetDeviceId(array, this.id);
            this.readWrite = readWrite;
            this.naaId = naaId;
            this.stretched = stretched;
            this.identifierType = type;
        }
    }
}
