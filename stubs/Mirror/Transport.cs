// Stands in for Mirror's transport and spawn bookkeeping: one TCP connection carrying line-delimited
// JSON messages, read without blocking each frame, and the record of one spawned object.
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Mirror
{
    internal class Connection
    {
        readonly TcpClient tcp;
        readonly List<byte> pending = new List<byte>();
        public bool closed;
        public GameObject player;

        public Connection(TcpClient tcp)
        {
            this.tcp = tcp;
            tcp.NoDelay = true;
        }

        public void Send(JObject message)
        {
            if (closed)
                return;
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None) + "\n");
                tcp.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (System.Exception)
            {
                closed = true;
            }
        }

        /// <summary>
        /// The complete messages that have arrived; marks the connection closed when the peer has gone.
        /// </summary>
        public List<JObject> Receive()
        {
            List<JObject> messages = new List<JObject>();
            if (closed)
                return messages;
            try
            {
                Socket socket = tcp.Client;
                byte[] buffer = new byte[8192];
                while (socket.Available > 0)
                {
                    int n = socket.Receive(buffer);
                    pending.AddRange(buffer.Take(n));
                }
                if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
                    closed = true;
            }
            catch (System.Exception)
            {
                closed = true;
            }
            int end;
            while ((end = pending.IndexOf((byte)'\n')) >= 0)
            {
                string line = Encoding.UTF8.GetString(pending.GetRange(0, end).ToArray());
                pending.RemoveRange(0, end + 1);
                messages.Add(JObject.Parse(line));
            }
            return messages;
        }

        public void Close()
        {
            closed = true;
            tcp.Close();
        }
    }

    /// <summary>
    /// A spawned object: its id, prefab name, owner, parts and the SyncVar values last synced per part.
    /// </summary>
    internal class NetObject
    {
        public uint id;
        public GameObject go;
        public string prefab;
        public Connection owner;
        public bool hostOwned;
        public NetworkBehaviour[] parts;
        public Dictionary<string, object>[] known;
        public Dictionary<string, object>[] sent;

        public NetObject(uint id, GameObject go, string prefab)
        {
            this.id = id;
            this.go = go;
            this.prefab = prefab;
            parts = go.GetComponentsInChildren<NetworkBehaviour>(true);
            known = parts.Select(p => new Dictionary<string, object>()).ToArray();
            sent = parts.Select(p => new Dictionary<string, object>()).ToArray();
        }

        public static JObject Message(string type, uint id)
        {
            return new JObject { ["t"] = type, ["id"] = id };
        }
    }
}
