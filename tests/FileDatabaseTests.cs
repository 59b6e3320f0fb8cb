using System.Text;
using System.Xml.Linq;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Core.Server;
using TwinCAT.Ads;
using Xunit;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// A runtime stand-in and an in-process server whose configuration has the file databases:
    /// XML (DBID 1, an empty database XmlDB with its schema), ASCII in the old format (DBID 2,
    /// separator "|") and ASCII in the new format (DBID 3, separator ","); autolog group 1 logs
    /// two controller symbols cyclically into the old-format ASCII file of DBID 4.
    /// </summary>
    public sealed class FileDatabaseFixture : IAsyncLifetime
    {
        public StandInRuntime Runtime { get; private set; }
        public InProcessServer Server { get; private set; }
        public string Dir { get; } = TestPaths.NewTempDir();
        public string XmlFile => Path.Combine(Dir, "db.xml");
        public string XsdFile => Path.Combine(Dir, "db.xsd");
        public string OldAscii => Path.Combine(Dir, "old.txt");
        public string NewAscii => Path.Combine(Dir, "new.csv");
        public string AutologAscii => Path.Combine(Dir, "autolog.txt");

        public async Task InitializeAsync()
        {
            File.WriteAllText(XmlFile, @"<?xml version=""1.0"" encoding=""utf-8""?><XmlDB />");
            File.WriteAllText(XsdFile, @"<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema""><xs:element name=""XmlDB""><xs:complexType><xs:sequence minOccurs=""1"" maxOccurs=""1"" /></xs:complexType></xs:element></xs:schema>");
            Directory.CreateDirectory(Path.GetDirectoryName(ServerPaths.ConfigFile));
            File.WriteAllText(ServerPaths.ConfigFile, $@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>
<Configuration>
	<Header><Configurator>test</Configurator><Timestamp>2026-01-01T00:00:00</Timestamp><FileVersion>2.1</FileVersion><TargetSystemNetID>127.0.0.1.1.1</TargetSystemNetID></Header>
	<GlobalConfig><GCfg Name=""LogMode"">1</GCfg><GCfg Name=""LogPath"">{Dir}</GCfg><GCfg Name=""DBCommandTimeout"">30</GCfg><GCfg Name=""MaxStringLength"">256</GCfg><GCfg Name=""AdsStringEncoding"">UTF-8</GCfg></GlobalConfig>
	<BaseConfig><DataStores><Databases>
		<Database Type=""10"" Name=""Xml""><DBId>1</DBId><DBServer>{XmlFile}</DBServer><DBDatabase>XmlDB</DBDatabase><DBScheme>{XsdFile}</DBScheme></Database>
		<Database Type=""3"" Name=""AsciiOld""><DBId>2</DBId><DBServer>{OldAscii}</DBServer><OLDASCIIFormat>true</OLDASCIIFormat><ASCIISeparator>|</ASCIISeparator><DBValueType>Double</DBValueType></Database>
		<Database Type=""3"" Name=""AsciiNew""><DBId>3</DBId><DBServer>{NewAscii}</DBServer><OLDASCIIFormat>false</OLDASCIIFormat><ASCIISeparator>,</ASCIISeparator></Database>
		<Database Type=""3"" Name=""AsciiLog""><DBId>4</DBId><DBServer>{AutologAscii}</DBServer><OLDASCIIFormat>true</OLDASCIIFormat><ASCIISeparator>;</ASCIISeparator><DBValueType>Double</DBValueType></Database>
	</Databases></DataStores>
	<Devices><AdsDevice Name=""PLC""><DeviceId>1</DeviceId><NetID>127.0.0.1.1.1</NetID><Port>851</Port><ADSReadWriteSetting>2</ADSReadWriteSetting><Timeout>2000</Timeout></AdsDevice></Devices>
	<AutoLogGroups><AutoLogGroup Name=""G1""><AutoLogGrpID>1</AutoLogGrpID><StartUp>MANUAL</StartUp><Direction>DeviceAsSource</Direction>
		<WriteSettings><WriteMode>APPEND</WriteMode></WriteSettings><SamplingSettings><SamplingMode>CYCLIC</SamplingMode><SamplingRate>40</SamplingRate></SamplingSettings>
		<Database><DBId>4</DBId><DBTable Name=""log""><ID>1</ID><TableMode>STANDARD</TableMode><FailoverTableName></FailoverTableName></DBTable></Database>
		<Device><DeviceId>1</DeviceId><Timeout>2000</Timeout></Device>
		<Symbols><AdsSymbol ID=""1"" Type=""INT"" IGroup=""0"" IOffset=""0"" BitSize=""16"" AllocationName=""Counter"">MAIN.nCounter</AdsSymbol><AdsSymbol ID=""2"" Type=""LREAL"" IGroup=""0"" IOffset=""0"" BitSize=""64"" AllocationName=""MAIN.fValue"">MAIN.fValue</AdsSymbol></Symbols>
	</AutoLogGroup></AutoLogGroups></BaseConfig>
</Configuration>");
            Runtime = StandInRuntime.Start();
            Server = await InProcessServer.StartAsync(Runtime);
        }

        public Task DisposeAsync()
        {
            Server?.Dispose();
            Runtime?.Dispose();
            ServerPaths.ResetServerFiles();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The licensed jobs on the file databases (XML and ASCII) behind the licence check: the
    /// handlers are called with the bytes a controller sends.
    /// </summary>
    [Collection("Server")]
    public class FileDatabaseTests : IClassFixture<FileDatabaseFixture>
    {
        private const uint PLCDBWRITE = 0x10002100, PLCDBREAD = 0x10002200, PLCDBCREATETABLE = 0x10002301, SQLDBCONOPEN = 0x10001101,
            SQLDBCONCLOSE = 0x10001102, SQLDBCMD = 0x10001200, SQLDBCMDNODATARETURN = 0x10001210, SQLDBREADDATA = 0x10001400, SQLGETTABLESCHEMA = 0x10001500;
        private const short UPDATE = 0, APPEND = 1;
        private const uint XML = 1, ASCII_OLD = 2, ASCII_NEW = 3;

        private readonly FileDatabaseFixture _fx;

        public FileDatabaseTests(FileDatabaseFixture fx) => _fx = fx;

        /// <summary>
        /// Request bytes as the controller lays them out: uint 4, short/ushort 2, double 8, bool/byte 1,
        /// (text, length) a fixed string field, string a zero-terminated text, byte[] as is.
        /// </summary>
        private static byte[] Bytes(params object[] fields)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            foreach (object f in fields)
            {
                switch (f)
                {
                    case uint u: w.Write(u); break;
                    case short s: w.Write(s); break;
                    case ushort us: w.Write(us); break;
                    case double d: w.Write(d); break;
                    case bool b: w.Write(b); break;
                    case byte by: w.Write(by); break;
                    case ValueTuple<string, int> t: w.Write(PlcData.String(t.Item1, t.Item2)); break;
                    case string text: w.Write(Encoding.UTF8.GetBytes(text + "\0")); break;
                    case byte[] a: w.Write(a); break;
                    default: throw new ArgumentException(f.GetType().Name);
                }
            }
            return ms.ToArray();
        }

        private Task<AdsReqResponse> Call(string handler, uint group, uint offset, byte[] data, uint readLength = 10)
            => _fx.Server.InvokeHandlerAsync(handler, group, offset, data, readLength);

        private static AdsStatusReqResponse Status(AdsReqResponse r, AdsStatusReqResponse.E_Status status = AdsStatusReqResponse.E_Status.Done)
        {
            var s = Assert.IsType<AdsStatusReqResponse>(r);
            Assert.True(s.Status == status, $"status {s.Status}, error 0x{s.ErrorID.Value:X8} {s.ErrorMsg}");
            return s;
        }

        // column name[51], properties[81], length, E_ColumnType, attributes
        private static byte[] Column(string name, ushort type, uint length = 0) => Bytes((name, 51), ("", 81), length, type, (short)0);
        private static readonly byte[] StandardColumns = Bytes(Column("ID", 0), Column("Timestamp", 8), Column("Name", 12, 80), Column("Value", 6));

        private Task<AdsReqResponse> CreateTable(uint dbId, string table, byte[] columns)
            => Call("PLCDBTableCreateAsync", PLCDBCREATETABLE, dbId, Bytes((table, 256), columns));

        private static string NewTable() => "t" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// The rows of an XML table as attribute name/value maps.
        /// </summary>
        private List<Dictionary<string, string>> XmlRows(string table)
            => XDocument.Load(_fx.XmlFile).Root.Element(table).Elements("row").Select(r => r.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)).ToList();

        /// <summary>
        /// Stores a value buffer (PLCDBWrite / ADDITEM) and returns its handle.
        /// </summary>
        private async Task<uint> AddValue(byte[] value)
            => BitConverter.ToUInt32((await Call("PLCDBWriteAddValueList", PLCDBWRITE, PLCDBIndexOffset.ADDITEM, value, 4)).GetBytes(), 0);

        // DBID, value handle, ring-buffer parameter, ADS port, write mode, symbol, DB name, table
        private async Task<AdsReqResponse> WriteByVar(uint dbId, string table, string symbol, byte[] value, short mode)
            => await Call("PLCDbWriteAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYVAR,
                Bytes(dbId, await AddValue(value), 0u, (ushort)851, mode, (symbol, 256), (symbol + "_db", 256), (table, 256)));

        /// <summary>
        /// The controller fetches the rows of a result handle (SQLSELECT: handle, index, count, alignment, release).
        /// </summary>
        private async Task<byte[]> FetchRows(AdsReqResponse r, uint count, uint readLength)
        {
            byte[] header = Status(r, AdsStatusReqResponse.E_Status.Done_WithData).GetBytes();
            Assert.Equal(count, BitConverter.ToUInt32(header, 14));
            AdsReqResponse rows = await Call("ReadDataAsync", SQLDBREADDATA, 0, Bytes(BitConverter.ToUInt32(header, 10), 0u, count, (byte)8, true), readLength);
            Assert.Equal(AdsErrorCode.NoError, rows.ADSReturnCode);
            return rows.GetBytes();
        }

        // DB name, table, DBID, order by (3 = Value), order type (1 = DESC); row: ID LINT, Timestamp DT, Name STRING(80), Value LREAL @96
        private async Task<(long, string, double)[]> ReadByName(uint dbId, string table, string name, uint count)
        {
            byte[] data = await FetchRows(await Call("PLCDBReadAsync", PLCDBREAD, PLCDBIndexOffset.ADDITEM, Bytes((name, 256), (table, 256), dbId, (short)3, (short)1), 18), count, count * 104);
            return Enumerable.Range(0, (int)count).Select(i => i * 104).Select(o => (BitConverter.ToInt64(data, o), PlcData.ReadString(data, o + 12, 81), BitConverter.ToDouble(data, o + 96))).ToArray();
        }

        #region XML

        [Fact]
        public async Task Xml_table_is_created_in_the_database_file_and_its_schema()
        {
            string table = NewTable();

            Status(await CreateTable(XML, table, StandardColumns));

            Assert.NotNull(XDocument.Load(_fx.XmlFile).Root.Element(table));
            XNamespace xs = "http://www.w3.org/2001/XMLSchema";
            var type = XDocument.Load(_fx.XsdFile).Root.Elements(xs + "complexType").Single(t => (string)t.Attribute("name") == table + "_Type");
            Assert.Equal(new[] { "ID:bigint", "Timestamp:datetime", "Name:nvarchar_80", "Value:float" },
                type.Descendants(xs + "attribute").Select(a => $"{a.Attribute("name").Value}:{a.Attribute("type").Value}"));
            // the same table again is refused
            Status(await CreateTable(XML, table, StandardColumns), AdsStatusReqResponse.E_Status.Error);
        }

        [Fact]
        public async Task Xml_table_schema_lists_the_columns_with_their_types()
        {
            string table = NewTable();
            Status(await CreateTable(XML, table, StandardColumns));

            // DBID, only table name, table; reply: per column name[128], type[16], byte length, read-only
            AdsReqResponse r = await Call("SQLGetTableSchemaAsync", SQLGETTABLESCHEMA, 0, Bytes(XML, true, table), 10 * 149);

            byte[] data = r.GetBytes();
            Assert.Equal(AdsErrorCode.NoError, r.ADSReturnCode);
            Assert.Equal(new[] { ("ID", "Int64", 8), ("Timestamp", "DateTime", 4), ("Name", "String", 81), ("Value", "Double", 8) },
                Enumerable.Range(0, 4).Select(i => i * 149).Select(o => (PlcData.ReadString(data, o, 128), PlcData.ReadString(data, o + 128, 16), BitConverter.ToInt32(data, o + 144))));
        }

        [Fact]
        public async Task Xml_controller_values_are_appended_and_updated_by_name()
        {
            string table = NewTable();
            Status(await CreateTable(XML, table, StandardColumns));

            Status(await WriteByVar(XML, table, "MAIN.nCounter", BitConverter.GetBytes((short)42), APPEND));
            Status(await WriteByVar(XML, table, "MAIN.fValue", BitConverter.GetBytes(1.5), APPEND));
            Status(await WriteByVar(XML, table, "MAIN.fValue", BitConverter.GetBytes(2.5), UPDATE));

            var rows = XmlRows(table);
            Assert.Equal(new[] { ("1", "MAIN.nCounter_db", "42"), ("2", "MAIN.fValue_db", "2.5") }, rows.Select(r => (r["ID"], r["Name"], r["Value"])));
            Assert.True(DateTime.TryParse(rows[0]["Timestamp"], out _));
        }

        // ST_Record array element: nId INT @0, fValue LREAL @8, sName STRING(20) @16, size 40
        private static byte[] Record(short id, double value, string name) => Bytes(id, new byte[6], value, (name, 21), new byte[3]);

        [Fact]
        public async Task Xml_struct_rows_are_written_by_their_column_names()
        {
            string table = NewTable();
            Status(await CreateTable(XML, table, Bytes(Column("Num", 2), Column("Value", 6), Column("Name", 12, 20))));

            // DBID, value handle, table, column names
            Status(await Call("PLCDbWriteStructAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYSTRUCT,
                Bytes(XML, await AddValue(Bytes(Record(1, 1.25, "first"), Record(2, 2.5, "second"))), (table, 256), ("Num", 51), ("Value", 51), ("Name", 51))));

            Assert.Equal(new[] { ("1", "1.25", "first"), ("2", "2.5", "second") }, XmlRows(table).Select(r => (r["Num"], r["Value"], r["Name"])));
        }

        [Fact]
        public async Task Xml_sql_subset_inserts_and_selects_rows_by_condition()
        {
            string table = NewTable();
            Status(await CreateTable(XML, table, Bytes(Column("ID", 1), Column("Name", 12, 20), Column("Value", 6))));
            uint handle = BitConverter.ToUInt32(Status(await Call("SQLDBConOpenAsync", SQLDBCONOPEN, 0, Bytes(XML), 14), AdsStatusReqResponse.E_Status.Running).GetBytes(), 10);

            foreach (string values in new[] { "1, 'one', 1.5", "2, 'two', 2.5", "3, 'three', 3.5" })
                Status(await Call("SqlCmdAsync", SQLDBCMDNODATARETURN, handle, Bytes($"INSERT INTO {table} (ID, Name, Value) VALUES ({values})"), 18));
            // record with byte alignment 8: Name STRING(20), Value LREAL @24
            byte[] data = await FetchRows(await Call("SqlCmdAsync", SQLDBCMD, handle, Bytes($"SELECT Name, Value FROM {table} WHERE Value > 2"), 18), 2, 2 * 32);
            Status(await Call("SqlDbConClose", SQLDBCONCLOSE, 0, Bytes(handle)));

            Assert.Equal(new[] { ("two", 2.5), ("three", 3.5) }, new[] { 0, 32 }.Select(o => (PlcData.ReadString(data, o, 21), BitConverter.ToDouble(data, o + 24))));
            Assert.Equal(3, XmlRows(table).Count);
        }

        [Fact]
        public async Task Xml_rows_of_a_name_are_read_into_the_controller_in_the_asked_order()
        {
            string table = NewTable();
            Status(await CreateTable(XML, table, StandardColumns));
            foreach (double v in new[] { 1.0, 3.0 })
                Status(await WriteByVar(XML, table, "MAIN.fValue", BitConverter.GetBytes(v), APPEND));
            Status(await WriteByVar(XML, table, "MAIN.nDint", BitConverter.GetBytes(7), APPEND));

            Assert.Equal(new[] { (2L, "MAIN.fValue_db", 3.0), (1L, "MAIN.fValue_db", 1.0) }, await ReadByName(XML, table, "MAIN.fValue_db", 2));
        }

        #endregion

        #region ASCII

        [Fact]
        public async Task Ascii_old_format_writes_timestamp_name_and_value_with_the_separator_and_reads_them_back()
        {
            Status(await WriteByVar(ASCII_OLD, "ignored", "MAIN.nCounter", BitConverter.GetBytes((short)42), APPEND));
            Status(await WriteByVar(ASCII_OLD, "ignored", "MAIN.fValue", BitConverter.GetBytes(1.5), APPEND));
            Status(await WriteByVar(ASCII_OLD, "ignored", "MAIN.fValue", BitConverter.GetBytes(2.5), UPDATE));

            var lines = File.ReadAllLines(_fx.OldAscii).Select(l => l.Split('|')).ToArray();
            Assert.Equal(new[] { "MAIN.nCounter_db|42", "MAIN.fValue_db|2.5" }, lines.Select(f => f[1] + "|" + f[2]));
            Assert.All(lines, f => Assert.True(DateTime.TryParse(f[0], out _)));
            Assert.Equal(new[] { (2L, "MAIN.fValue_db", 2.5) }, await ReadByName(ASCII_OLD, "ignored", "MAIN.fValue_db", 1));
        }

        [Fact]
        public async Task Ascii_new_format_creates_its_header_from_the_table_columns_writes_and_reads_back()
        {
            Status(await CreateTable(ASCII_NEW, "tbl", StandardColumns));
            Status(await WriteByVar(ASCII_NEW, "tbl", "MAIN.nDint", BitConverter.GetBytes(-7), APPEND));
            Status(await WriteByVar(ASCII_NEW, "tbl", "MAIN.fValue", BitConverter.GetBytes(3.25), APPEND));

            string[] lines = File.ReadAllLines(_fx.NewAscii);
            Assert.Equal("ID:BigInt,Timestamp:DateTime,Name:NVarChar:80,Value:Float", lines[0]);
            Assert.Equal(new[] { "1,MAIN.nDint_db,-7", "2,MAIN.fValue_db,3.25" }, lines.Skip(1).Select(l => l.Split(',')).Select(f => $"{f[0]},{f[2]},{f[3]}"));
            Assert.Equal(new[] { (2L, "MAIN.fValue_db", 3.25) }, await ReadByName(ASCII_NEW, "tbl", "MAIN.fValue_db", 1));
        }

        [Fact]
        public async Task Commands_outside_what_a_file_database_can_do_end_in_an_error_status()
        {
            async Task<AdsStatusReqResponse> Command(uint dbId, string sql)
            {
                uint handle = BitConverter.ToUInt32(Status(await Call("SQLDBConOpenAsync", SQLDBCONOPEN, 0, Bytes(dbId), 14), AdsStatusReqResponse.E_Status.Running).GetBytes(), 10);
                try { return Status(await Call("SqlCmdAsync", SQLDBCMD, handle, Bytes(sql), 18), AdsStatusReqResponse.E_Status.Error); }
                finally { await Call("SqlDbConClose", SQLDBCONCLOSE, 0, Bytes(handle)); }
            }

            // an ASCII file takes no SQL; the XML subset needs an existing table
            Assert.NotEqual(0, (await Command(ASCII_NEW, "SELECT * FROM tbl")).ErrorID.Value);
            Assert.NotEqual(0, (await Command(XML, "INSERT INTO nosuchtable (ID) VALUES (1)")).ErrorID.Value);
        }

        [Fact]
        public async Task Autolog_group_logs_the_controller_values_cyclically_into_an_ascii_file()
        {
            const uint PLCAUTOLOG = 0x10002400;
            string[][] Rows() => File.Exists(_fx.AutologAscii) ? File.ReadAllLines(_fx.AutologAscii).Select(l => l.Split(';')).ToArray() : Array.Empty<string[]>();

            // start group 1, then stop all
            Status(await Call("PLCAutologAsync", PLCAUTOLOG, 2, BitConverter.GetBytes(1u)));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (Rows().Length < 6 && sw.ElapsedMilliseconds < 15000)
                await Task.Delay(50);
            Status(await Call("PLCAutologAsync", PLCAUTOLOG, 1, BitConverter.GetBytes(0u)));

            string[][] rows = Rows();
            Assert.True(rows.Length >= 6, $"{rows.Length} rows");
            Assert.Equal(new[] { "Counter;42", "MAIN.fValue;3.14159" }, rows.Take(2).Select(f => f[1] + ";" + f[2]));
            Assert.All(rows, f => Assert.True(DateTime.TryParse(f[0], out _)));
            // stopped: no more rows
            await Task.Delay(300);
            Assert.Equal(rows.Length, Rows().Length);
        }

        #endregion
    }
}
