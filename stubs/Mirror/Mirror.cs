// Stand-in for Mirror's NetworkIdentity, NetworkBehaviour and NetworkManager: only the members the
// plug-in and the game stand-in use; nothing goes over a network. Not Mirror itself; see README.md.
using UnityEngine;

namespace Mirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        public ulong sceneId;
        private bool hasSpawned;

        private void Awake()
        {
            // A copy that still counts as spawned is taken for one already handled and removed.
            if (hasSpawned)
            {
                Debug.LogError(name + " has already spawned");
                Destroy(gameObject);
            }
            hasSpawned = true;
        }
    }

    public class NetworkBehaviour : MonoBehaviour { }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public int maxConnections = 100;

        public virtual void Awake() => singleton = this;
    }
}
