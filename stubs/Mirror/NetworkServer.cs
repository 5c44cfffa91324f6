// Stands in for Mirror's NetworkServer: a TCP listener that accepts members, makes a player object per
// connection, spawns objects on every client and sends their [SyncVar] changes out each frame.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; private set; }

        static TcpListener listener;
        static uint nextId;
        static readonly List<Connection> connections = new List<Connection>();
        internal static readonly Dictionary<uint, NetObject> spawned = new Dictionary<uint, NetObject>();

        internal static bool Listen(int port)
        {
            try
            {
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
            }
            catch (SocketException e)
            {
                Debug.LogError("Server could not listen on port " + port + ": " + e.Message);
                listener = null;
                return false;
            }
            active = true;
            return true;
        }

        public static void Spawn(GameObject obj)
        {
            Spawn(obj, null, false);
        }

        internal static void Spawn(GameObject obj, Connection owner, bool hostOwned)
        {
            if (!active)
            {
                Debug.LogWarning("SpawnObject for " + obj.name + ", NetworkServer is not active.");
                return;
            }

            // The prefab is recorded as the object's name without "(Clone)", and no
            // NetworkIdentity is needed. Mirror identifies spawnable prefabs by their
            // NetworkIdentity asset id and refuses objects that have none.
            NetObject n = new NetObject(++nextId, obj, obj.name.Replace("(Clone)", "").Trim());
            n.owner = owner;
            n.hostOwned = hostOwned;
            for (int i = 0; i < n.parts.Length; i++)
            {
                n.parts[i].isServer = true;
                n.parts[i].isLocalPlayer = hostOwned;
                n.parts[i].Changes(n.known[i], true, false);
            }
            spawned[n.id] = n;

            foreach (Connection c in connections)
                c.Send(SpawnMessage(n, c));

            if (NetworkClient.host)
            {
                foreach (NetworkBehaviour part in n.parts)
                    part.OnStartClient();
            }
        }

        static JObject SpawnMessage(NetObject n, Connection to)
        {
            JObject message = NetObject.Message("spawn", n.id);
            message["prefab"] = n.prefab;
            message["owner"] = n.owner == to;
            message["vars"] = new JArray(n.known.Select(k => (object)new JObject(k.Select(kv =>
                new JProperty(kv.Key, kv.Value == null ? JValue.CreateNull() : JToken.FromObject(kv.Value))))));
            return message;
        }

        static void Broadcast(JObject message)
        {
            foreach (Connection c in connections)
                c.Send(message);
        }

        internal static void Pump()
        {
            if (!active)
                return;

            while (listener.Pending())
            {
                Connection c = new Connection(listener.AcceptTcpClient());
                connections.Add(c);
                foreach (NetObject n in spawned.Values)
                    c.Send(SpawnMessage(n, c));

                GameObject prefab = NetworkManager.singleton != null ? NetworkManager.singleton.playerPrefab : null;
                if (prefab != null)
                {
                    // The player object is made as soon as a connection is accepted. In Mirror it
                    // is made later, when the client, once ready, asks to add a player.
                    c.player = Object.Instantiate(prefab);
                    Object.DontDestroyOnLoad(c.player);
                    Spawn(c.player, c, false);
                }
            }

            foreach (Connection c in connections.ToList())
            {
                // A member's changes to its own player object stand in for its commands.
                foreach (JObject message in c.Receive())
                {
                    // Mirror keeps server authority over SyncVars by default, but here the owner's
                    // values are written directly, and no hooks run on the server.
                    if ((string)message["t"] == "sync" && spawned.TryGetValue((uint)message["id"], out NetObject n)
                        && n.owner == c && n.go != null)
                    {
                        JArray vars = (JArray)message["vars"];
                        for (int i = 0; i < n.parts.Length && i < vars.Count; i++)
                            n.parts[i].Apply((JObject)vars[i], null, false);
                    }
                }

                if (c.closed)
                {
                    connections.Remove(c);
                    c.Close();
                    if (c.player != null)
                        Object.Destroy(c.player);
                }
            }

            foreach (NetObject n in spawned.Values.ToList())
            {
                if (n.go == null || (n.owner != null && n.owner.closed))
                {
                    spawned.Remove(n.id);
                    Broadcast(NetObject.Message("destroy", n.id));
                    continue;
                }

                JArray vars = new JArray(n.parts.Select((p, i) => p.Changes(n.known[i], false, NetworkClient.host)));
                if (vars.Any(v => ((JObject)v).Count > 0))
                {
                    JObject message = NetObject.Message("sync", n.id);
                    message["vars"] = vars;
                    Broadcast(message);
                }
            }
        }

        internal static void Stop(bool destroy = true)
        {
            foreach (Connection c in connections)
                c.Close();
            connections.Clear();
            listener?.Stop();
            listener = null;
            active = false;
            foreach (NetObject n in spawned.Values)
            {
                if (destroy && n.go != null)
                    Object.Destroy(n.go);
            }
            spawned.Clear();
        }
    }
}
