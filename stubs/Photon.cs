// Stand-in for Photon PUN: the network state a client reads, set by the host.
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; set; }
        public static bool IsMasterClient { get; set; }
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>Whether this client owns the object; the local player's is, until set.</summary>
        public bool IsMine { get; set; } = true;
    }
}
