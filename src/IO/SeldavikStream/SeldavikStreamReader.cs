using System;
using System.IO;

namespace Quatezo.Common.IO.SeldavikStream
{
    /// <summary>
    /// Reads frames, each a type byte, a 4-byte little-endian payload length and the payload.
    /// </summary>
    public class SeldavikStreamReader : IDisposable
    {
        private readonly BinaryReader _reader;

        public SeldavikStreamReader(Stream stream)
        {
            _reader = new BinaryReader(stream);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }

        /// <summary>
        /// Throws EndOfStreamException when the stream ends before a whole frame.
        /// </summary>
        public SeldavikStreamFrame ReadFrame()
        {
            var type = (SeldavikStreamFrameType) _reader.ReadByte();
            int length = _reader.ReadInt32();
            byte[] data = _reader.ReadBytes(length);
            if (data.Length != length)
                throw new EndOfStreamException();
            return new SeldavikStreamFrame(type, data);
        }
    }
}
