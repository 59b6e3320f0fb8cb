namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// Unknown is 0 so that a default value is never taken as a runnable SQL command.
    /// </summary>
    public enum SQLCommandType
    {
        /// <summary>
        /// Unknown, cant be used
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// SQL Select Command for reading data from the sql-DB
        /// </summary>
        SELECT = 1,

        /// <summary>
        /// SQL Insert Command for writing data to the sql-DB
        /// </summary>
        INSERT = 2,

        /// <summary>
        /// SQL Update Command for updating data to the sql-DB
        /// </summary>
        UPDATE = 3,

        /// <summary>
        /// SQL Create Command for creating new sql-DB Tables
        /// </summary>
        CREATE = 4,

        /// <summary>
        /// SQL Delete Command for deleting data from the sql-DB
        /// </summary>
        DELETE = 5,

        /// <summary>
        /// Drop Command for deleting tables from the sql-DB
        /// </summary>
        DROP = 6
    }
}
