/*
 * Maps the server's parameter types to ODBC command parameter types. The one-argument overload
 * picks a column-type string from ColumnTypes by index, decides whether the caller's length passes
 * through, and calls the three-argument overload. That overload builds the CommandParameterType
 * from the .NET type name, an OdbcType, the column-type string and the length. ColumnTypes and
 * DBTypes both hold 18 entries and share indexes.
 */
using TF6420DBSrv.DBTypeDefinition;
using System.Data.Odbc;
using System;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    public class SQLCommandBuilder_ODBC : SQLCommandBuilder
    {
        /// <summary>
        /// Picks the ColumnTypes slot for each parameter type; only byte arrays, strings, chars,
        /// Text and Structure pass the caller's length, all other types force 0.
        /// </summary>
        public override ICommandParameterType CreateCmdParameterType(ParameterType type, int length = 0)
        {
            // Unsigned types share the slot of the signed type of the same width, e.g. UInt32 and
            // Int32 both take ColumnTypes[1]. Boolean takes slot 4 and Byte takes slot 3, and both
            // slots are TinyInt in DBTypes.
            switch (type)
            {
                case ParameterType.Boolean: return CreateCmdParameterType(type, ColumnTypes[4], 0);
                case ParameterType.Byte: return CreateCmdParameterType(type, ColumnTypes[3], 0);
                case ParameterType.SByte: return CreateCmdParameterType(type, ColumnTypes[3], 0);
                case ParameterType.Int16: return CreateCmdParameterType(type, ColumnTypes[2], 0);
                case ParameterType.Int32: return CreateCmdParameterType(type, ColumnTypes[1], 0);
                case ParameterType.Int64: return CreateCmdParameterType(type, ColumnTypes[0], 0);
                case ParameterType.UInt16: return CreateCmdParameterType(type, ColumnTypes[2], 0);
                case ParameterType.UInt32: return CreateCmdParameterType(type, ColumnTypes[1], 0);
                case ParameterType.UInt64: return CreateCmdParameterType(type, ColumnTypes[0], 0);
                case ParameterType.DateTime: return CreateCmdParameterType(type, ColumnTypes[8], 0);
                case ParameterType.DateTime2: return CreateCmdParameterType(type, ColumnTypes[8], 0);
                case ParameterType.Double64: return CreateCmdParameterType(type, ColumnTypes[6], 0);
                case ParameterType.Single32: return CreateCmdParameterType(type, ColumnTypes[7], 0);
                case ParameterType.ByteArray: return CreateCmdParameterType(type, ColumnTypes[13], length);
                case ParameterType.VariableByteArray: return CreateCmdParameterType(type, ColumnTypes[14], length);
                case ParameterType.String: return CreateCmdParameterType(type, ColumnTypes[12], length);
                case ParameterType.WString: return CreateCmdParameterType(type, ColumnTypes[9], length);
                case ParameterType.Char: return CreateCmdParameterType(type, ColumnTypes[10], length);
                // Text is sent as NVarChar (see the overload below), so it takes the string
                // length from the caller.
                case ParameterType.Text: return CreateCmdParameterType(type, ColumnTypes[15], length);
                // Structure, Pointer and unknown types get an empty column-type string; only
                // Structure keeps the length.
                case ParameterType.Structure: return CreateCmdParameterType(type, "", length);
                case ParameterType.Pointer: return CreateCmdParameterType(type, "", 0);
                default: return CreateCmdParameterType(type, "", 0);
            }
        }

        /// <summary>
        /// Here too, length is kept only for ByteArray, VariableByteArray, String, WString, Char,
        /// Text and Structure, and every other case passes 0 whatever the caller gave. SByte and
        /// the unsigned types use the signed ODBC type of the same width.
        /// </summary>
        public override ICommandParameterType CreateCmdParameterType(ParameterType type, string columnType, int length)
        {
            switch (type)
            {
                case ParameterType.Boolean: return new CommandParameterType(typeof(System.Boolean).Name, OdbcType.Bit, columnType, 0);
                case ParameterType.Byte: return new CommandParameterType(typeof(System.Byte).Name, OdbcType.TinyInt, columnType, 0);
                case ParameterType.SByte: return new CommandParameterType(typeof(System.SByte).Name, OdbcType.TinyInt, columnType, 0);
                case ParameterType.Int16: return new CommandParameterType(typeof(System.Int16).Name, OdbcType.SmallInt, columnType, 0);
                case ParameterType.Int32: return new CommandParameterType(typeof(System.Int32).Name, OdbcType.Int, columnType, 0);
                case ParameterType.Int64: return new CommandParameterType(typeof(System.Int64).Name, OdbcType.BigInt, columnType, 0);
                case ParameterType.UInt16: return new CommandParameterType(typeof(System.UInt16).Name, OdbcType.SmallInt, columnType, 0);
                case ParameterType.UInt32: return new CommandParameterType(typeof(System.UInt32).Name, OdbcType.Int, columnType, 0);
                case ParameterType.UInt64: return new CommandParameterType(typeof(System.UInt64).Name, OdbcType.BigInt, columnType, 0);
                case ParameterType.DateTime: return new CommandParameterType(typeof(System.DateTime).Name, OdbcType.DateTime, columnType, 0);
                // DateTime2 differs from DateTime only in its ODBC type, Timestamp instead of
                // DateTime.
                case ParameterType.DateTime2: return new CommandParameterType(typeof(System.DateTime).Name, OdbcType.Timestamp, columnType, 0);
                case ParameterType.Double64: return new CommandParameterType(typeof(System.Double).Name, OdbcType.Double, columnType, 0);
                case ParameterType.Single32: return new CommandParameterType(typeof(System.Single).Name, OdbcType.Real, columnType, 0);
                case ParameterType.ByteArray: return new CommandParameterType(typeof(System.Byte[]).Name, OdbcType.Binary, columnType, length);
                case ParameterType.VariableByteArray: return new CommandParameterType(typeof(System.Byte[]).Name, OdbcType.VarBinary, columnType, length);
                case ParameterType.String: return new CommandParameterType(typeof(System.String).Name, OdbcType.VarChar, columnType, length);
                case ParameterType.WString: return new CommandParameterType(typeof(System.String).Name, OdbcType.VarChar, columnType, length);
                case ParameterType.Char: return new CommandParameterType(typeof(System.Char).Name, OdbcType.Char, columnType, length);
                case ParameterType.Text: return new CommandParameterType(typeof(System.String).Name, OdbcType.NVarChar, columnType, length);
                // Structure, Pointer and unknown types all get OdbcType.UniqueIdentifier and
                // differ only by the name "Struct", "Pointer" or "".
                case ParameterType.Structure: return new CommandParameterType("Struct", OdbcType.UniqueIdentifier, columnType, length);
                case ParameterType.Pointer: return new CommandParameterType("Pointer", OdbcType.UniqueIdentifier, columnType, 0);
                default: return new CommandParameterType("", OdbcType.UniqueIdentifier, columnType, 0);
            }
        }

        /// <summary>
        /// Delegates unchanged, so ODBC uses the base date-time text format.
        /// </summary>
        public override string GetDateTimeString(DateTime dt)
        {
            return base.GetDateTimeString(dt);
        }

        /// <summary>
        /// Delegates unchanged, so ODBC uses the base SQL syntax items.
        /// </summary>
        public override SQLCmdSyntaxItems GetSyntaxItems()
        {
            return base.GetSyntaxItems();
        }

        /// <summary>
        /// Its 18 entries start as null and are not set in this class. The indexes match DBTypes,
        /// e.g. slot 12 (VarChar) is used for String.
        /// </summary>
        public readonly string[] ColumnTypes = new string[18];

        /// <summary>
        /// Slots 3 and 4 are both TinyInt. Slots 5, 11, 16 and 17 (Decimal, Image, NChar, NVarChar)
        /// are not picked by CreateCmdParameterType.
        /// </summary>
        public readonly OdbcType[] DBTypes =
        {   OdbcType.BigInt,
            OdbcType.Int,
            OdbcType.SmallInt,
            OdbcType.TinyInt,
            OdbcType.TinyInt,
            OdbcType.Decimal,
            OdbcType.Double,
            OdbcType.Real,
            OdbcType.DateTime,
            OdbcType.Text,
            OdbcType.Char,
            OdbcType.Image,
            OdbcType.VarChar,
            OdbcType.Binary,
            OdbcType.VarBinary,
            OdbcType.NText,
            OdbcType.NChar,
            OdbcType.NVarChar
        };
        /// <summary>
        /// All setup is done by the field initializers above.
        /// </summary>
        public SQLCommandBuilder_ODBC()
        {
        }
    }
}
