/*
 * Stores one replication peer's name, array ID and sync flag, plus an id derived from them that is
 * used to match peers.
 */
using PureStorage.Rest;
using PureStorage.FlashArray.Rest.Model;

namespace SelsaVio
{
    public class PeerInfo
    {
        public readonly string arrayId;
        public readonly string id;
        public readonly bool syncrep;
        public readonly string name;
        public PeerInfo(string name, string arrayId, bool syncrep, bool activeDR = false)
        {
            this.arrayId = arrayId;
            this.name = name;
            // With activeDR set, the id depends only on arrayId; otherwise it depends on both name
            // and arrayId.
            this.id = activeDR ? Utils.GetPeerInfoNameForActiveDRPod(arrayId) : Utils.GetPeerInfoNameForPhysicalArrayOrNonActiveDRPod(name, arrayId);
            this.syncrep = syncrep;
        }
    }
}
