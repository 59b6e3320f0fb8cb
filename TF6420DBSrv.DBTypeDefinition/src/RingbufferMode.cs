namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// Enum for the RingBuffer-Mode
    /// </summary>
    public enum RingbufferMode
    {
        /// <summary>
        /// Time is 0, so an unset ring-buffer mode defaults to time-based.
        /// </summary>
        Time = 0,
        Count = 1
    }
}
