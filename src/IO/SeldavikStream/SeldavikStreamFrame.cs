/*
 * One decoded frame, its type and payload bytes, created only inside this assembly by the reader.
 */
namespace Quatezo.Common.IO.SeldavikStream
{
    public class SeldavikStreamFrame
    {
        internal SeldavikStreamFrame(SeldavikStreamFrameType type, byte[] data)
        {
            this.Type = type;
            this.Data = data;
        }

        public SeldavikStreamFrameType Type { get; private set; }

        public byte[] Data { get; private set; }
    }
}
