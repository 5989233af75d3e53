namespace SelsaVio
{
    /// <summary>
    /// The record for one replicated target volume, holding its key, display name, stretched state
    /// and device identifier.
    /// </summary>
    public class TargetDevice
    {
        public readonly string key;
        public readonly string name;
        // Stretched means that there are MEDIATOR connections to this volume
        public readonly bool stretched;

        public readonly string naaId;

        /// <summary>
        /// Stretched is stored as given by the caller.
        /// </summary>
        public TargetDevice(LogicalArray sourceArray, string volumeName, string naaId, bool stretched) 
        {
            // Usually this is not needed, there will be no suffix,
            // however when test fail over & fail over is done after clean-up has gone wrong
            // the suffix might still be there.

            volumeName = Utils.RemoveSuffix(volumeName, PrepareFailoverHandler.DemotedVolumeSuffix); 

            name = "Replica of " + Utils.GetRemoteObjectName(sourceArray, volumeName); // avoid calls to GetRemoteVolume, which might call the array again.
            // The key is built from the volume name after the suffix is removed, so a leftover
            // suffix still yields the same key as the clean volume.
            key = Utils.GetTargetDeviceId(sourceArray, volumeName);
            this.naaId = naaId;
            this.stretched = stretched;
        }
    }

}
