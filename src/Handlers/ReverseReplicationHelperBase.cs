/*
 * Declares one abstract operation, implemented by ReverseReplicationHelperImpl, that cleans
 * leftover demoted volumes off a peer array.
 */
using System.Collections.Generic;
using PureStorage.FlashArray.Rest.Model;

namespace SelsaVio.Handlers
{
    public abstract class ReverseReplicationHelperBase
    {

        public abstract void CleanupLeftoverDemotedVolumes(SRMCommand command, HashSet<string> targetVolumes,
            LogicalArray peerArray, string nameOfLocalArray);
    }
}
