// Stand-in for Mirror, the networking library: no networking, only the state the plug-in reads, which
// the host's part sets. No library source was used.
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isLocalPlayer { get; set; }

        // Every networked object is spawned on the client while a client runs.
        public bool isClient => NetworkClient.active;

        public NetworkConnectionToClient connectionToClient { get; set; }
    }

    public class NetworkConnectionToClient
    {
        /// <summary>The round-trip time in seconds.</summary>
        public double rtt { get; set; }
    }
}
