// Plain stand-in for Photon PUN: the information an RPC arrives with; the host says whether the master client sent it.
namespace Photon.Pun
{
    public struct PhotonMessageInfo
    {
        public bool SentByMasterClient;
    }
}
