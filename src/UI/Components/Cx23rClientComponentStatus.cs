namespace Quatezo.Common.UI.Components
{
    /// <summary>
    /// Represents the current status of a recorder component.
    /// </summary>
    public enum Cx23rClientComponentStatus
    {
        /// <summary>
        /// The component is disconnected.
        /// </summary>
        Disconnected = 0,

        /// <summary>
        /// The component is connecting.
        /// </summary>
        Connecting,

        /// <summary>
        /// The component is running.
        /// </summary>
        Connected,
    }
}
