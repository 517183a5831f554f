// Stand-in for the host (Unity): the server flag and the binary writer/reader of UnityEngine.Networking.
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public NetworkWriter()
        {
            _writer = new BinaryWriter(_stream, new UTF8Encoding(false));
        }

        public void Write(int value)
        {
            _writer.Write(value);
        }

        public void Write(uint value)
        {
            _writer.Write(value);
        }

        public void Write(ulong value)
        {
            _writer.Write(value);
        }

        public void Write(byte value)
        {
            _writer.Write(value);
        }

        public void Write(bool value)
        {
            _writer.Write(value);
        }

        public void Write(string value)
        {
            // A null string goes out as an empty one.
            _writer.Write(value ?? string.Empty);
        }

        public void Write(float value)
        {
            _writer.Write(value);
        }

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader _reader;

        public NetworkReader(byte[] buffer)
        {
            _reader = new BinaryReader(new MemoryStream(buffer, false), new UTF8Encoding(false));
        }

        public int ReadInt32()
        {
            return _reader.ReadInt32();
        }

        public uint ReadUInt32()
        {
            return _reader.ReadUInt32();
        }

        public ulong ReadUInt64()
        {
            return _reader.ReadUInt64();
        }

        public byte ReadByte()
        {
            return _reader.ReadByte();
        }

        public bool ReadBoolean()
        {
            return _reader.ReadBoolean();
        }

        public string ReadString()
        {
            return _reader.ReadString();
        }

        public float ReadSingle()
        {
            return _reader.ReadSingle();
        }
    }
}
