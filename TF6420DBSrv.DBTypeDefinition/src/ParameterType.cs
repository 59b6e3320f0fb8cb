namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// Parameter enums to specify the Data, which should be written in the Database
    /// </summary>
    public enum ParameterType
    {
        /// <summary>
        /// Every value is explicit, so members can be added or reordered only if the existing
        /// numbers stay as they are.
        /// </summary>
        Boolean = 0,
        Byte = 1,
        SByte = 2,
        Int16 = 3,
        Int32 = 4,
        Int64 = 5,
        UInt16 = 6,
        UInt32 = 7,
        UInt64 = 8,
        DateTime = 9,
        DateTime2 = 10,
        Double64 = 11,
        Single32 = 12,
        ByteArray = 13,
        VariableByteArray = 14,
        /// <summary>
        /// String, Text, Char and WString are separate kinds, so a handler must treat each of them
        /// rather than only String.
        /// </summary>
        String = 15,
        Text = 16,
        Char = 17,
        WString = 18,
        Pointer = 19,
        Structure = 20,
        Tag = 21
    }
}
