// Stands in for Mirror's NetworkBehaviour: the networked state of a spawned object (isServer,
// isLocalPlayer, the client start/stop callbacks) and the reading and writing of its [SyncVar] fields.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Mirror
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer { get; internal set; }
        public bool isLocalPlayer { get; internal set; }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopClient()
        {
        }

        static readonly Dictionary<System.Type, FieldInfo[]> syncFields = new Dictionary<System.Type, FieldInfo[]>();

        internal FieldInfo[] SyncFields()
        {
            if (!syncFields.TryGetValue(GetType(), out FieldInfo[] fields))
            {
                fields = GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => f.GetCustomAttribute<SyncVarAttribute>() != null).ToArray();
                syncFields[GetType()] = fields;
            }
            return fields;
        }

        /// <summary>
        /// The fields whose value differs from `known` (all of them with `all`), recorded there as
        /// known; with `hooks` the hook of each change runs (old, new) as on a host.
        /// </summary>
        internal JObject Changes(Dictionary<string, object> known, bool all, bool hooks)
        {
            JObject changes = new JObject();
            foreach (FieldInfo f in SyncFields())
            {
                object value = f.GetValue(this);
                bool had = known.TryGetValue(f.Name, out object old);
                if (!all && had && Equals(old, value))
                    continue;
                known[f.Name] = value;
                changes[f.Name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                if (hooks && had)
                    CallHook(f, old, value);
            }
            return changes;
        }

        /// <summary>
        /// Sets the received fields; with `hooks` calls each field's hook with the last known value.
        /// </summary>
        internal void Apply(JObject values, Dictionary<string, object> known, bool hooks)
        {
            foreach (FieldInfo f in SyncFields())
            {
                if (values == null || !values.TryGetValue(f.Name, out JToken token))
                    continue;
                object value = token.ToObject(f.FieldType);
                object old = known != null && known.TryGetValue(f.Name, out object k) ? k : f.GetValue(this);
                f.SetValue(this, value);
                if (known != null)
                    known[f.Name] = value;
                if (hooks)
                    CallHook(f, old, value);
            }
        }

        void CallHook(FieldInfo f, object old, object value)
        {
            string hook = f.GetCustomAttribute<SyncVarAttribute>().hook;
            if (string.IsNullOrEmpty(hook))
                return;
            MethodInfo m = GetType().GetMethod(hook, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null)
                Debug.LogError("SyncVar hook " + hook + " not found on " + GetType().Name);
            else
                m.Invoke(this, new[] { old, value });
        }
    }
}
