/*
 * Exercises the in-memory path that serves database results to the PLC. DBDataAdapter stores a
 * DBDataInfo under a handle, then hands out fixed-layout byte records and schema entries, and
 * finally releases them. ST_SchemaValue turns column descriptions into byte records, reads them
 * back and checks them against a PLC struct layout. BinaryMemoryReader walks a parameter list
 * packed the way the controller sends it. Each test builds its input bytes by hand, so the offsets
 * in the assertions are the contract under check, and every adapter call after AddValues needs the
 * handle taken from its stream.
 */
using System.Text;
using TF6420DBSrv.Core;
using TF6420DBSrv.Data;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Errors;
using Xunit;
using static TF6420DBSrv.DBFunctions;
using E_ColumnType = TF6420DBSrv.Configuration.BaseObjects.E_ColumnType;

namespace TF6420DBSrv.Tests
{
    public class DBFunctionsTests
    {
        /// <summary>
        /// Returns a zero-filled buffer of the given length with the ASCII text at its start,
        /// matching a fixed-size PLC STRING field. For example, Fixed("sName", 256) gives 5 text
        /// bytes followed by 251 zeros; text longer than the length makes CopyTo throw.
        /// </summary>
        private static byte[] Fixed(string text, int length)
        {
            byte[] buffer = new byte[length];
            Encoding.ASCII.GetBytes(text).CopyTo(buffer, 0);
            return buffer;
        }

        // Schema as a plug-in reports it for: ID INTEGER, Value REAL, Name VARCHAR(20).
        private static DataSchema PluginSchema(string valueType, int valueLength)
        {
            // Only the Value column varies, so a caller can build the matching Double/8 layout or
            // a mismatching Single/4 one; Name's length of 21 lines up with the 21 bytes of
            // STRING(20) used in the PLC layout below.
            return new DataSchema
            {
                new DataSchemaItem("ID", "Int32", 4, 0, false, null, ColumnType.Integer),
                new DataSchemaItem("Value", valueType, valueLength, 0, false, null, ColumnType.Float),
                new DataSchemaItem("Name", "String", 21, 0, false, null, ColumnType.NVarChar),
            };
        }

        [Fact]
        public async Task DataAdapter_StoresResultReadsPlcRecordsAndReleases()
        {
            var result = new DBDataInfo(PluginSchema("Double", 8));
            result.Data.Add(new object[] { 7, 2.5, "abc" });
            result.Data.Add(new object[] { 8, -1.25, "defg" });

            var adapter = new DBDataAdapter { ByteAlignment = 8 };
            // The returned stream starts with the handle in bytes 0-3 and the row count in bytes
            // 4-7; the handle is required by every later call on this adapter.
            T_HSQLData hsql = adapter.AddValues(result);
            uint handle = BitConverter.ToUInt32(hsql.ByteStream, 0);
            Assert.Equal(2u, BitConverter.ToUInt32(hsql.ByteStream, 4));

            // 8-byte aligned PLC records: DINT at 0, LREAL at 8, STRING(20) at 16, padded to 40.
            byte[] rows = await adapter.ReadValuesAsync(handle, 0, 2, 80, 255, 255, false);
            // Records are 40 bytes here, so a request for two rows from index 0 fills 80 bytes,
            // and the second row's fields sit at 40, 48 and 56, which is 40 plus the first row's
            // offsets.
            Assert.Equal(7, BitConverter.ToInt32(rows, 0));
            Assert.Equal(2.5, BitConverter.ToDouble(rows, 8));
            // The 21-byte string field is zero-padded after the text, so trailing zeros are
            // trimmed before comparing.
            Assert.Equal("abc", Encoding.ASCII.GetString(rows, 16, 21).TrimEnd('\0'));
            Assert.Equal(8, BitConverter.ToInt32(rows, 40));
            Assert.Equal(-1.25, BitConverter.ToDouble(rows, 48));
            Assert.Equal("defg", Encoding.ASCII.GetString(rows, 56, 21).TrimEnd('\0'));

            // Second row only, from index 1.
            byte[] second = await adapter.ReadValuesAsync(handle, 1, 1, 40, 255, 255, false);
            // Reading from index 1 puts the second row at offset 0 of a buffer sized for one
            // 40-byte record.
            Assert.Equal(8, BitConverter.ToInt32(second, 0));

            List<ST_SchemaValue> schema = adapter.GetSchemaInfo(handle);
            Assert.Equal(new[] { "ID", "Value", "Name" }, schema.Select(s => s.sColumnName));
            // The 149-byte column record holds the name zero-padded in its first 128 bytes and the
            // length as a 32-bit integer at offset 144.
            byte[] nameColumn = schema[2].GetSQLSchemaBytes();
            Assert.Equal("Name", Encoding.ASCII.GetString(nameColumn, 0, 128).TrimEnd('\0'));
            Assert.Equal(21, BitConverter.ToInt32(nameColumn, 144));

            // Once DeleteValues runs, the handle is gone: the schema lookup returns null and a
            // read yields an all-zero buffer instead of throwing.
            adapter.DeleteValues(handle);
            Assert.Null(adapter.GetSchemaInfo(handle));
            Assert.All(await adapter.ReadValuesAsync(handle, 0, 2, 80, 255, 255, false), b => Assert.Equal(0, b));
        }

        [Fact]
        public async Task DataAdapter_RefusesBsonResultAndDbNullWhenNotAllowed()
        {
            var adapter = new DBDataAdapter();
            // A MongoBson result carries no relational schema, so reading it as PLC records is
            // refused with the NoSqlDB facility.
            var bson = new DBDataInfo(new List<ST_SchemaValue>(), E_DataInfoType.MongoBson);
            bson.Data.Add(new object[] { "{}" });
            uint bsonHandle = BitConverter.ToUInt32(adapter.AddValues(bson).ByteStream, 0);
            var ex = await Assert.ThrowsAsync<TcDBSrvException>(() => adapter.ReadValuesAsync(bsonHandle, 0, 1, 16, 255, 255, false));
            Assert.Equal(HRESULT.E_Facility.eTcDbSrv_NoSqlDB, ex.ErrorCode.Facility);

            // A DBNull field fails the read with the Internal facility unless the last argument is
            // true, in which case the null field is written as zeros. With the adapter's default
            // alignment the record is packed: ID at 0, the 8-byte Value at 4 and Name at 12.
            var withNull = new DBDataInfo(PluginSchema("Double", 8));
            withNull.Data.Add(new object[] { 1, DBNull.Value, "x" });
            uint nullHandle = BitConverter.ToUInt32(adapter.AddValues(withNull).ByteStream, 0);
            ex = await Assert.ThrowsAsync<TcDBSrvException>(() => adapter.ReadValuesAsync(nullHandle, 0, 1, 40, 255, 255, false));
            Assert.Equal(HRESULT.E_Facility.eTcDBSrv_Internal, ex.ErrorCode.Facility);
            byte[] zeroFilled = await adapter.ReadValuesAsync(nullHandle, 0, 1, 40, 255, 255, true);
            Assert.Equal(1, BitConverter.ToInt32(zeroFilled, 0));
            Assert.Equal((byte)'x', zeroFilled[12]);
        }

        [Fact]
        public void SchemaValue_SerialisesAndVerifiesAgainstPlcRecordLayout()
        {
            // Relational 149-byte column record, and the "string_tag" marker.
            var column = new ST_SchemaValue("Name", "STRING(80)", 81, 0, true, null);
            byte[] sql = column.GetSQLSchemaBytes();
            Assert.Equal(149, sql.Length);
            // The byte constructor reverses GetSQLSchemaBytes, and the round trip must give a
            // value equal to the original.
            Assert.Equal(column, new ST_SchemaValue(sql));
            // A type of "string_tag" reads back as type "string" with the column marked as a Tag
            // column.
            var tag = new ST_SchemaValue(new ST_SchemaValue("Site", "string_tag", 32, 0, false, null).GetSQLSchemaBytes());
            Assert.Equal("string", tag.sType);
            Assert.Equal(E_ColumnType.Tag, tag.eDBColumnType);

            // A PLC column for table creation becomes a plug-in schema item of the same column type.
            var created = new ST_SchemaValue(new ST_ColumnInfo("Value", E_ColumnType.Real, 4, "REAL"));
            // ConvertSchema keeps the column name and length and maps the PLC Real column type to
            // the plug-in's Real.
            DataSchemaItem item = AsyncDBConnector.ConvertSchema(new List<ST_SchemaValue> { created })[0];
            Assert.Equal(("Value", ColumnType.Real, 4), (item.ColumnName, item.TcDBSrvColumnType, item.Length));

            // The PLC record layout STRUCT { nId : DINT; fValue : LREAL; sName : STRING(20); } as
            // 159-byte records with dependents, as sent by the controller.
            var plcRecord = new ST_SchemaValue("stRecord", "STRUCT", 33, 0, false, null);
            plcRecord.DependentSchemaValues.Add(new ST_SchemaValue("nId", "DINT", 4, 0, false, null));
            plcRecord.DependentSchemaValues.Add(new ST_SchemaValue("fValue", "LREAL", 8, 0, false, null));
            plcRecord.DependentSchemaValues.Add(new ST_SchemaValue("sName", "STRING(20)", 21, 0, false, null));
            // Three dependents give 4 × 159 bytes, one record for the struct plus one per member.
            // The ReadOnlyMemory constructor rebuilds the dependents from these records, member
            // order included.
            byte[] layout = plcRecord.GetNoSQLSchemaBytes();
            Assert.Equal(4 * 159, layout.Length);
            var received = new ST_SchemaValue(new ReadOnlyMemory<byte>(layout));
            Assert.Equal(plcRecord, received);
            Assert.Equal("sName", received.DependentSchemaValues[2].sColumnName);

            // Builds the struct from a plug-in schema the way a table result describes its
            // columns, so that VerifySchema compares the database columns with the PLC members.
            ST_SchemaValue TableRow(DataSchema columns)
            {
                var row = new ST_SchemaValue("stRecord", "STRUCT", 33, 0, false, null);
                row.DependentSchemaValues.AddRange(new DBDataInfo(columns).Schema);
                return row;
            }

            // Int32/4, Double/8 and String/21 line up with DINT, LREAL and STRING(20), so the
            // result is exactly Valid with no other flag set.
            Assert.Equal(ValidationResult.Valid, TableRow(PluginSchema("Double", 8)).VerifySchema(received));

            // A Single of length 4 checked against an LREAL of length 8 sets both the type and
            // length flags, together with Error.
            ValidationResult mismatch = TableRow(PluginSchema("Single", 4)).VerifySchema(received);
            Assert.True(mismatch.HasFlag(ValidationResult.DifferentType));
            Assert.True(mismatch.HasFlag(ValidationResult.DifferentLength));
            Assert.True(mismatch.HasFlag(ValidationResult.Error));
        }

        [Fact]
        public void BinaryMemoryReader_ReadsCommandParameterRecords()
        {
            // Parameter list as FB_PLCDBCmd sends it: DBID, value handle, then per parameter a
            // STRING(255) name, UDINT size, INT type and 2 padding bytes.
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(3u);
            writer.Write(1001u);
            // Each parameter record is 256 + 4 + 2 + 2 = 264 bytes. The short type codes are cast
            // to the parameter type enum and asserted below as String and, through
            // ParseCmdParameterType, as "Double".
            foreach (var (name, size, type) in new[] { ("sName", 81u, (short)12), ("fValue", 8u, (short)11) })
            {
                writer.Write(Fixed(name, 256));
                writer.Write(size);
                writer.Write(type);
                writer.Write((short)0);
            }

            var reader = new BinaryMemoryReader(stream.ToArray(), Encoding.ASCII);
            // The two header UDINTs are read in argument order, as DBID and then value handle.
            var parameters = new PLCDBCmdParameterValues(reader.ReadUInt32(), reader.ReadUInt32());
            // The loop relies on isEndOfMemory turning true right after the last 264-byte record;
            // any further read, even of one byte, then throws ArgumentOutOfRangeException.
            while (!reader.isEndOfMemory)
            {
                string name = reader.ReadString(256);
                uint size = reader.ReadUInt32();
                short type = reader.ReadInt16();
                reader.Skip(2);
                parameters.ParameterList.Add(new PLCDBCmdParameterValues.PLCDBCmdParameter(name, size, (PLCDBCmdParameterValues.E_PLCDBCmdParameterType)type));
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => reader.ReadString(1));

            Assert.Equal((3u, 1001u), (parameters.DBID, parameters.ValueHandle));
            Assert.Equal(PLCDBCmdParameterValues.E_PLCDBCmdParameterType.String, parameters.ParameterList[0].ParameterType);
            Assert.Equal("Double", PLCDBCmdParameterValues.PLCDBCmdParameter.ParseCmdParameterType(parameters.ParameterList[1].ParameterType));

            // Parameters are ordered by their placeholders in the command text.
            parameters.SortParameterList("INSERT INTO t (v, n) VALUES ({fValue}, '{sName}')");
            // The {fValue} placeholder comes before '{sName}' in the command text, so fValue moves
            // ahead of sName even though it was added second.
            Assert.Equal(new[] { "fValue", "sName" }, parameters.ParameterList.Select(p => p.ParameterName));
        }
    }
}
