// Stand-in for Zorro.Core: scene and asset singletons, Optionable, BuildVersion, and the binary serializer (Zorro.Core.Serizalization).
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>The behaviour of type T in the loaded scene.</summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = FindAnyObjectByType<T>(FindObjectsInactive.Include);
                return _instance;
            }
        }

        protected virtual void Awake() => _instance = this as T;
    }

    /// <summary>The loaded asset of type T.</summary>
    public class SingletonAsset<T> : ScriptableObject where T : ScriptableObject
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault();
                return _instance;
            }
        }
    }

    /// <summary>The behaviour of type T that is loaded, made on first use if there is none, and kept across scenes.</summary>
    public class RetrievableResourceSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = FindAnyObjectByType<T>(FindObjectsInactive.Include);
                if (_instance == null)
                {
                    GameObject go = new GameObject(typeof(T).Name);
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<T>();
                }
                return _instance;
            }
        }
    }

    public struct Optionable<T>
    {
        public bool IsSome;
        public T Value;
        public bool IsNone => !IsSome;

        public static Optionable<T> None => default;
        public static Optionable<T> Some(T value) => new Optionable<T> { IsSome = true, Value = value };
    }

    public struct BuildVersion
    {
        public string Version;
        public string BuildName;

        public BuildVersion(string version, string buildName)
        {
            Version = version ?? string.Empty;
            BuildName = buildName;
        }

        /// <summary>The part two clients must share to play together: the version without the build name.</summary>
        public string ToMatchmaking() => Version;
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinarySerializer serializer);
        void Deserialize(BinaryDeserializer deserializer);

        static byte[] ToManagedArray<T>(T data) where T : IBinarySerializable
        {
            BinarySerializer serializer = new BinarySerializer();
            data.Serialize(serializer);
            return serializer.ToArray();
        }

        static T GetFromManagedArray<T>(byte[] buffer) where T : IBinarySerializable, new()
        {
            T data = new T();
            data.Deserialize(new BinaryDeserializer(buffer));
            return data;
        }
    }

    public class BinarySerializer
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public BinarySerializer() { _writer = new BinaryWriter(_stream, Encoding.UTF8); }

        public void WriteByte(byte value) => _writer.Write(value);
        public void WriteBool(bool value) => _writer.Write(value);
        public void WriteUShort(ushort value) => _writer.Write(value);
        public void WriteInt(int value) => _writer.Write(value);
        public void WriteFloat(float value) => _writer.Write(value);
        public void WriteString(string value) => _writer.Write(value ?? string.Empty);

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }
    }

    public class BinaryDeserializer
    {
        private readonly BinaryReader _reader;

        public BinaryDeserializer(byte[] buffer) { _reader = new BinaryReader(new MemoryStream(buffer ?? new byte[0]), Encoding.UTF8); }

        public byte ReadByte() => _reader.ReadByte();
        public bool ReadBool() => _reader.ReadBoolean();
        public ushort ReadUShort() => _reader.ReadUInt16();
        public int ReadInt() => _reader.ReadInt32();
        public float ReadFloat() => _reader.ReadSingle();
        public string ReadString() => _reader.ReadString();
    }
}
