namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// Definition needed by TwinCAT
    /// Specification: "TF6420-DataBase-Server-IG.pdf" -> "Table Version"
    /// </summary>
    public enum StandardTableValueType
    {
        /// <summary>
        /// Non handled type
        /// </summary>
        NONE = 0,

        /// <summary>
        /// This Prefix is recognized by the TwinCAT FB and writes the data into the Database with this format.
        /// </summary>
        Alphanumeric = 1,

        /// <summary>
        /// Byte prefix used, to transfer the whole PLC Data to the TwinCAT DataBase module.
        /// Must contains "DataBuffer" as column name, which will contain the Data as a binary blob
        /// Optional  first timestamp (WINAPI-Format).
        /// Data Start offset is 12 byte.
        /// </summary>
        ByteStream = 2
    }
}
