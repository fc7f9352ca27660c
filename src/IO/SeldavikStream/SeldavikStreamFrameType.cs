namespace Quatezo.Common.IO.SeldavikStream
{
    /// <summary>
    /// Represents the kind of data contained in the a GDS stream frame.
    /// </summary>
    public enum SeldavikStreamFrameType : byte
    {
        /// <summary>
        /// A frame containing channel data.
        /// </summary>
        Data = 1,

        /// <summary>
        /// A channel containing metadata.
        /// </summary>
        Metadata = 2
    }
}
