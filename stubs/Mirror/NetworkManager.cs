// Stands in for Mirror's NetworkManager: the scene's network manager (one, kept across scenes) that
// starts and stops the host and the client on TCP port 7777 (or MIRROR_PORT) of networkAddress and
// pumps the network every frame.
using UnityEngine;

namespace Mirror
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; private set; }

        /// <summary>
        /// The TCP port of the host and client: Mirror's transport default, or MIRROR_PORT from the environment
        /// (so a second host process can use the port a test picked). Tests may set another after Engine.Reset.
        /// </summary>
        public static int Port = DefaultPort();

        public string networkAddress = "localhost";
        public GameObject playerPrefab;

        public virtual void Awake()
        {
            if (singleton != null && singleton != this)
            {
                Destroy(gameObject);
                return;
            }
            singleton = this;
            DontDestroyOnLoad(gameObject);
            Engine.FrameStart -= Pump;
            Engine.FrameStart += Pump;
            Engine.Resetting -= Reset;
            Engine.Resetting += Reset;
        }

        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("Server or client already started.");
                return;
            }
            if (!NetworkServer.Listen(Port))
                return;
            NetworkClient.ConnectHost();
            if (playerPrefab != null)
            {
                GameObject player = Instantiate(playerPrefab);
                DontDestroyOnLoad(player);
                NetworkServer.Spawn(player, null, true);
            }
        }

        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("Client already started.");
                return;
            }
            NetworkClient.Connect(networkAddress, Port);
        }

        public void StopHost()
        {
            NetworkClient.Disconnect();
            NetworkServer.Stop();
        }

        public void StopClient()
        {
            NetworkClient.Disconnect();
        }

        public virtual void OnClientConnect()
        {
        }

        public virtual void OnClientDisconnect()
        {
        }

        /// <summary>
        /// A client makes its copy of a spawned object from the prefab of that name: the player prefab
        /// or a prefab the host registered (Engine.BuildPrefab and Engine.Prefabs).
        /// </summary>
        internal static GameObject FindPrefab(string name)
        {
            if (singleton != null && singleton.playerPrefab != null && singleton.playerPrefab.name == name)
                return singleton.playerPrefab;
            return Engine.Prefabs.TryGetValue(name, out Object prefab) ? prefab as GameObject : null;
        }

        static void Pump()
        {
            NetworkServer.Pump();
            NetworkClient.Pump();
        }

        static void Reset()
        {
            NetworkClient.Reset();
            NetworkServer.Stop(false);
            singleton = null;
            Port = DefaultPort();
        }

        static int DefaultPort()
        {
            return int.TryParse(System.Environment.GetEnvironmentVariable("MIRROR_PORT"), out int port) ? port : 7777;
        }
    }
}
