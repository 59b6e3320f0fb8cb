/*
 * Column data types. Undefined is -1 and the rest count up from BigInt at 0, so Integer is 1 and
 * Array is 21. Inserting a member shifts every later number.
 */
using System;

namespace TF6420DBSrv.DBTypeDefinition
{
    public enum ColumnType
    {
        Undefined = -1,
        BigInt,
        Integer,
        SmallInt,
        TinyInt,
        Bit,
        Money,
        Float,
        Real,
        DateTime,
        NText,
        NChar, 
        Image,
        NVarChar,
        Binary,
        VarBinary, 
        Text_WStr,
        Char_WStr,
        VarChar_WStr,
        Struct,
        RefCursor,
        Tag,
        Array,
    }
}
