// Stand-in for the host (Unity): the server flag and the binary writer/reader of UnityEngine.Networking.
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>True on the machine that hosts the session; the host's flow sets it.</summary>
        public static bool active { get; set; }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public NetworkWriter()
        {
            _writer = new BinaryWriter(_stream);
        }

        public void Write(int value) => _writer.Write(value);
        public void Write(uint value) => _writer.Write(value);
        public void Write(string value) => _writer.Write(value ?? string.Empty);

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
            _reader = new BinaryReader(new MemoryStream(buffer, false));
        }

        public int ReadInt32() => _reader.ReadInt32();
        public uint ReadUInt32() => _reader.ReadUInt32();
        public string ReadString() => _reader.ReadString();
    }
}
