namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// Available Write Mode
    /// Used in the WritePLCDB-Function.
    /// TF6420 Documentation is maybe a little bit confusing... TwinCAT use this destinction.
    /// </summary>
    public enum WriteMode
    {
        /// <summary>
        /// No write mode applied
        /// </summary>
        None = 0,

        /// <summary>
        /// Updates an existing row or insert if no matching key is found
        /// </summary>
        Update = 1,

        /// <summary>
        /// Append data to DataBase
        /// </summary>
        Append = 2,

        /// <summary>
        /// Time-based ring buffer (existing rows are updated, new rows are appended cyclically, restart point is time-based if the table is empty
        /// </summary>
        TimeBasedRingbuffer = 3,

        /// <summary>
        /// Count-based ring buffer (existing rows are updated, new rows are appended cyclically, restart point is time-based if the table is empty
        /// </summary>
        CountBasedRingbuffer = 4
    }
}
