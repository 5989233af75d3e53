/*
 * Names which arrays are required: local, one peer, all peers, or none.
 */
namespace SelsaVio
{
    public enum RequiredArrays
    {
        LocalOnly,
        LocalAndPeer,
        LocalAndAllPeers,
        None
    }
}
