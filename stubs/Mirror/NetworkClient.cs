// Stands in for Mirror's NetworkClient: a TCP connection to a host (or the host's own local client),
// the copies of the objects the server spawned, and the connect/disconnect events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        public static bool isConnected { get; private set; }
        public static Action OnConnectedEvent;
        public static Action OnDisconnectedEvent;

        internal static bool active;
        internal static bool host;
        static TcpClient tcp;
        static Task connecting;
        static Connection connection;
        static readonly Dictionary<uint, NetObject> objects = new Dictionary<uint, NetObject>();

        internal static void Connect(string address, int port)
        {
            active = true;
            // Mirror connects through its active Transport, but this stub opens its own TcpClient.
            // A failure to connect shows only on a later Pump, which logs it and disconnects.
            tcp = new TcpClient();
            try
            {
                connecting = tcp.ConnectAsync(address, port);
            }
            catch (Exception e)
            {
                connecting = Task.FromException(e);
            }
        }

        /// <summary>
        /// A host's own client: connected at once, sharing the server's objects.
        /// </summary>
        internal static void ConnectHost()
        {
            active = true;
            host = true;
            isConnected = true;
            Connected();
        }

        static void Connected()
        {
            OnConnectedEvent?.Invoke();
            if (NetworkManager.singleton != null)
                NetworkManager.singleton.OnClientConnect();
        }

        internal static void Disconnect()
        {
            if (!active)
                return;

            IEnumerable<NetObject> copies = host ? NetworkServer.spawned.Values : objects.Values;
            foreach (NetObject n in copies.ToList())
            {
                if (n.go == null)
                    continue;
                foreach (NetworkBehaviour part in n.parts)
                    part.OnStopClient();
                if (!host)
                    UnityEngine.Object.Destroy(n.go);
            }
            objects.Clear();
            connection?.Close();
            tcp?.Close();
            connection = null;
            tcp = null;
            connecting = null;
            active = host = isConnected = false;

            OnDisconnectedEvent?.Invoke();
            if (NetworkManager.singleton != null)
                NetworkManager.singleton.OnClientDisconnect();
        }

        internal static void Pump()
        {
            if (!active || host)
                return;

            if (connecting != null)
            {
                if (!connecting.IsCompleted)
                    return;
                bool failed = connecting.IsFaulted || connecting.IsCanceled;
                if (failed)
                    Debug.Log("Client failed to connect: " + connecting.Exception?.GetBaseException().Message);
                connecting = null;
                if (failed)
                {
                    Disconnect();
                    return;
                }
                connection = new Connection(tcp);
                isConnected = true;
                Connected();
                if (connection == null)
                    return;
            }

            foreach (JObject message in connection.Receive())
                Handle(message);

            if (connection == null)
                return;
            if (connection.closed)
            {
                Disconnect();
                return;
            }

            // The member's changes to its own player object go to the server, standing in for commands.
            foreach (NetObject n in objects.Values.Where(o => o.owner != null && o.go != null))
            {
                // By default Mirror syncs SyncVars only from server to clients, so a client's own
                // edits stay local there. Here each owned object's changed fields are sent, and
                // `sent` keeps the same value from going again until it changes.
                JArray vars = new JArray(n.parts.Select((p, i) => LocalChanges(p, n.known[i], n.sent[i])));
                if (vars.Any(v => ((JObject)v).Count > 0))
                {
                    JObject message = NetObject.Message("sync", n.id);
                    message["vars"] = vars;
                    connection.Send(message);
                }
            }
        }

        static JObject LocalChanges(NetworkBehaviour part, Dictionary<string, object> known, Dictionary<string, object> sent)
        {
            Dictionary<string, object> seen = new Dictionary<string, object>(known);
            JObject changes = part.Changes(seen, false, false);
            foreach (JProperty p in changes.Properties().ToList())
            {
                if (sent.TryGetValue(p.Name, out object last) && Equals(last, seen[p.Name]))
                    p.Remove();
                else
                    sent[p.Name] = seen[p.Name];
            }
            return changes;
        }

        static void Handle(JObject message)
        {
            if (connection == null)
                return;
            uint id = (uint)message["id"];
            string type = (string)message["t"];
            objects.TryGetValue(id, out NetObject n);

            // Copies are matched to a prefab by name through NetworkManager.FindPrefab, whereas
            // Mirror matches the asset id of the prefab's NetworkIdentity.
            if (type == "spawn" && n == null)
            {
                GameObject prefab = NetworkManager.FindPrefab((string)message["prefab"]);
                if (prefab == null)
                {
                    Debug.LogError("Spawn failed: no registered prefab named " + message["prefab"]);
                    return;
                }
                GameObject go = UnityEngine.Object.Instantiate(prefab);
                UnityEngine.Object.DontDestroyOnLoad(go);
                n = new NetObject(id, go, (string)message["prefab"]);
                if ((bool)message["owner"])
                    n.owner = connection;
                objects[id] = n;
                JArray vars = (JArray)message["vars"];
                for (int i = 0; i < n.parts.Length; i++)
                {
                    n.parts[i].isLocalPlayer = n.owner != null;
                    n.parts[i].Apply(i < vars.Count ? (JObject)vars[i] : null, n.known[i], false);
                }
                foreach (NetworkBehaviour part in n.parts)
                    part.OnStartClient();
            }
            else if (type == "sync" && n != null && n.go != null)
            {
                JArray vars = (JArray)message["vars"];
                for (int i = 0; i < n.parts.Length && i < vars.Count; i++)
                    n.parts[i].Apply((JObject)vars[i], n.known[i], true);
            }
            else if (type == "destroy" && n != null)
            {
                objects.Remove(id);
                if (n.go != null)
                {
                    foreach (NetworkBehaviour part in n.parts)
                        part.OnStopClient();
                    UnityEngine.Object.Destroy(n.go);
                }
            }
        }

        internal static void Reset()
        {
            connection?.Close();
            tcp?.Close();
            connection = null;
            tcp = null;
            connecting = null;
            objects.Clear();
            active = host = isConnected = false;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
        }
    }
}
