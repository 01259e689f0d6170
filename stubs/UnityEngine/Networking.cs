// Stand-in for the Unity engine's networking (UnityEngine.Networking) as a single-process host: the
// server is active during a run, spawned objects get net ids that FindLocalObject finds, writers and
// readers are real byte buffers. Also the engine's addressable loading and active scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Always true in this stub, so every behaviour acts as if it holds authority; in Unity's
        /// networking it is true only where the local client or server actually has authority over
        /// the object.
        /// </summary>
        public bool hasAuthority => true;
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>() ? GetComponent<NetworkIdentity>().netId : default;
    }

    public class NetworkIdentity : MonoBehaviour
    {
        [NonSerialized] public NetworkInstanceId netId;
        public bool hasAuthority => true;
    }

    [Serializable]
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
        public bool IsEmpty() => Value == 0;
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
    }

    public static class NetworkServer
    {
        public static bool active;
        static uint nextId;
        static readonly Dictionary<uint, GameObject> spawned = new Dictionary<uint, GameObject>();

        /// <summary>Gives the object a net id and puts it in the scene if it is not yet there.</summary>
        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>() ?? obj.AddComponent<NetworkIdentity>();
            if (identity.netId.IsEmpty()) identity.netId = new NetworkInstanceId(++nextId);
            spawned[identity.netId.Value] = obj;
            if (!obj.scene.isLoaded) Engine.Enter(obj);
        }
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
        public static GameObject FindLocalObject(NetworkInstanceId id) =>
            spawned.TryGetValue(id.Value, out GameObject go) && go ? go : null;
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream, Encoding.UTF8); }
        public byte[] ToArray() => stream.ToArray();
        public void Write(byte v) => writer.Write(v);
        public void Write(bool v) => writer.Write(v);
        public void Write(int v) => writer.Write(v);
        public void Write(uint v) => writer.Write(v);
        public void Write(float v) => writer.Write(v);
        public void Write(string v) => writer.Write(v ?? "");
        public void Write(byte[] buffer, int count) => writer.Write(buffer, 0, count);
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }
        public void Write(NetworkInstanceId id) => Write(id.Value);
        public void Write(GameObject go)
        {
            NetworkIdentity identity = go ? go.GetComponent<NetworkIdentity>() : null;
            Write(identity ? identity.netId.Value : 0u);
        }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8); }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBoolean() => reader.ReadBoolean();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public float ReadSingle() => reader.ReadSingle();
        public string ReadString() => reader.ReadString();
        public byte[] ReadBytes(int count) => reader.ReadBytes(count);
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadUInt32());
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        internal AsyncOperationHandle(T result) { this.result = result; }
        public T Result => result;
        /// <summary>
        /// Returns the result at once, because LoadAssetAsync has already built it synchronously;
        /// in Addressables, loading runs asynchronously and this call blocks until it finishes.
        /// </summary>
        public T WaitForCompletion() => result;
    }

    /// <summary>Loads the host's content by address; the content registers a builder per address.</summary>
    public static class Addressables
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        /// <summary>Builds the asset at an address on its first load; filled by the host's content.</summary>
        public static Func<string, Object> builder;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            string address = key?.ToString() ?? "";
            if (!loaded.TryGetValue(address, out Object asset))
            {
                bool was = Engine.creatingPrefab;
                Engine.creatingPrefab = true;
                try { asset = builder?.Invoke(address); }
                finally { Engine.creatingPrefab = was; }
                loaded[address] = asset;
            }
            if (asset == null) throw new InvalidKeyException(address);
            return new AsyncOperationHandle<T>((T)asset);
        }
    }

    public class InvalidKeyException : Exception { public InvalidKeyException(string key) : base("No asset at " + key) { } }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal bool loaded;
        public string name;
        public bool isLoaded => loaded;
    }
    public static class SceneManager
    {
        /// <summary>The host's current scene name.</summary>
        public static string activeSceneName = "title";
        /// <summary>
        /// Always reports a loaded scene named by activeSceneName in this stub, whereas Unity
        /// returns the scene the engine has actually loaded and made active.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { loaded = true, name = activeSceneName };
    }
}
