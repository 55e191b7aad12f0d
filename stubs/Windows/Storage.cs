/*
 * Stand-in for Windows.Storage and Windows.Storage.Streams: the file access mode and the byte
 * buffer with its reader and writer. Bytes really travel: a writer fills a buffer, a reader
 * empties one.
 */
namespace Windows.Storage
{
    public enum FileAccessMode
    {
        ReadWrite
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; }
    }

    public class Buffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Capacity => (uint)Bytes.Length;
        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] _bytes;
        private int _position;

        private DataReader(byte[] bytes)
        {
            _bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer) => new(((Buffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }

        public void Dispose()
        {
        }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly List<byte> _bytes = new();

        public void WriteBytes(byte[] value) => _bytes.AddRange(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }

        public void Dispose()
        {
        }
    }
}
