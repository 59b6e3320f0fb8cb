/*
 * Drives the XML and ASCII file-database jobs of an in-process server through the InProcessServer
 * helpers, then checks the resulting files directly on disk. FileDatabaseFixture writes the
 * database files and the server configuration into one temp directory, and every test in the class
 * shares that server and those files. XML tests each create a fresh table in the shared XML file,
 * while the ASCII tests write to fixed files. Request builders and command constants come from
 * SqlRequests and ADSSrvConstants, imported statically.
 */
using System.Xml.Linq;
using TF6420DBSrv.ADSCommunication.Core;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// A runtime stand-in and an in-process server whose configuration has the file databases:
    /// XML (DBID 1, an empty database XmlDB with its schema), ASCII in the old format (DBID 2,
    /// separator "|") and ASCII in the new format (DBID 3, separator ","); autolog group 1 logs
    /// two controller symbols cyclically into the old-format ASCII file of DBID 4. DBID 5 is an XML
    /// database with a table measures whose schema names its root element otherwise.
    /// </summary>
    public sealed class FileDatabaseFixture : IAsyncLifetime
    {
        /// <summary>
        /// Runtime and Server are assigned once in InitializeAsync and released together in
        /// DisposeAsync.
        /// </summary>
        public StandInRuntime Runtime { get; private set; }
        public InProcessServer Server { get; private set; }
        /// <summary>
        /// Picked once when the fixture is built; every file path below is derived from it.
        /// </summary>
        public string Dir { get; } = TestPaths.NewTempDir();
        public string XmlFile => Path.Combine(Dir, "db.xml");
        public string XsdFile => Path.Combine(Dir, "db.xsd");
        public string OldAscii => Path.Combine(Dir, "old.txt");
        public string NewAscii => Path.Combine(Dir, "new.csv");
        public string AutologAscii => Path.Combine(Dir, "autolog.txt");
        public string OtherXml => Path.Combine(Dir, "other.xml");
        public string OtherXsd => Path.Combine(Dir, "other.xsd");

        /// <summary>
        /// StartAsync takes a callback that writes the database files and ServerPaths.ConfigFile,
        /// and yields the runtime and server as one tuple.
        /// </summary>
        public async Task InitializeAsync() => (Runtime, Server) = await StartAsync(() =>
        {
            // An empty XML database whose root element XmlDB matches DBDatabase; created tables
            // add their own complexType to the schema next to this root.
            File.WriteAllText(XmlFile, @"<?xml version=""1.0"" encoding=""utf-8""?><XmlDB />");
            File.WriteAllText(XsdFile, @"<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema""><xs:element name=""XmlDB""><xs:complexType><xs:sequence minOccurs=""1"" maxOccurs=""1"" /></xs:complexType></xs:element></xs:schema>");
            File.WriteAllText(OtherXml, @"<?xml version=""1.0"" encoding=""utf-8""?><XmlOther><measures /></XmlOther>");
            // The schema's root element is Data while the XML root is XmlOther; measures is
            // declared through measures_Type.
            File.WriteAllText(OtherXsd, @"<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema""><xs:complexType name=""measures_Type""><xs:sequence><xs:element name=""row"" minOccurs=""0"" maxOccurs=""unbounded""><xs:complexType><xs:attribute name=""ID"" type=""xs:long"" /></xs:complexType></xs:element></xs:sequence></xs:complexType><xs:element name=""Data""><xs:complexType><xs:sequence><xs:element name=""measures"" type=""measures_Type"" /></xs:sequence></xs:complexType></xs:element></xs:schema>");
            // Autolog group 1 starts manually and reads device 1 as its source. It samples both
            // symbols cyclically at SamplingRate 40 and appends to table log of DBID 4; the first
            // symbol is logged under its AllocationName Counter.
            File.WriteAllText(ServerPaths.ConfigFile, ConfigXml(Dir, $@"
		<Database Type=""10"" Name=""Xml""><DBId>1</DBId><DBServer>{XmlFile}</DBServer><DBDatabase>XmlDB</DBDatabase><DBScheme>{XsdFile}</DBScheme></Database>
		<Database Type=""3"" Name=""AsciiOld""><DBId>2</DBId><DBServer>{OldAscii}</DBServer><OLDASCIIFormat>true</OLDASCIIFormat><ASCIISeparator>|</ASCIISeparator><DBValueType>Double</DBValueType></Database>
		<Database Type=""3"" Name=""AsciiNew""><DBId>3</DBId><DBServer>{NewAscii}</DBServer><OLDASCIIFormat>false</OLDASCIIFormat><ASCIISeparator>,</ASCIISeparator></Database>
		<Database Type=""3"" Name=""AsciiLog""><DBId>4</DBId><DBServer>{AutologAscii}</DBServer><OLDASCIIFormat>true</OLDASCIIFormat><ASCIISeparator>;</ASCIISeparator><DBValueType>Double</DBValueType></Database>
		<Database Type=""10"" Name=""XmlOther""><DBId>5</DBId><DBServer>{OtherXml}</DBServer><DBDatabase>XmlOther</DBDatabase><DBScheme>{OtherXsd}</DBScheme></Database>",
	@"<Devices><AdsDevice Name=""PLC""><DeviceId>1</DeviceId><NetID>127.0.0.1.1.1</NetID><Port>851</Port><ADSReadWriteSetting>2</ADSReadWriteSetting><Timeout>2000</Timeout></AdsDevice></Devices>
	<AutoLogGroups><AutoLogGroup Name=""G1""><AutoLogGrpID>1</AutoLogGrpID><StartUp>MANUAL</StartUp><Direction>DeviceAsSource</Direction>
		<WriteSettings><WriteMode>APPEND</WriteMode></WriteSettings><SamplingSettings><SamplingMode>CYCLIC</SamplingMode><SamplingRate>40</SamplingRate></SamplingSettings>
		<Database><DBId>4</DBId><DBTable Name=""log""><ID>1</ID><TableMode>STANDARD</TableMode><FailoverTableName></FailoverTableName></DBTable></Database>
		<Device><DeviceId>1</DeviceId><Timeout>2000</Timeout></Device>
		<Symbols><AdsSymbol ID=""1"" Type=""INT"" IGroup=""0"" IOffset=""0"" BitSize=""16"" AllocationName=""Counter"">MAIN.nCounter</AdsSymbol><AdsSymbol ID=""2"" Type=""LREAL"" IGroup=""0"" IOffset=""0"" BitSize=""64"" AllocationName=""MAIN.fValue"">MAIN.fValue</AdsSymbol></Symbols>
	</AutoLogGroup></AutoLogGroups>"));
        });

        /// <summary>
        /// xUnit calls this once after every test of the class has run.
        /// </summary>
        public Task DisposeAsync() => StopAsync(Server, Runtime);
    }

    /// <summary>
    /// The licensed jobs on the file databases (XML and ASCII) behind the licence check: the
    /// handlers are called with the bytes a controller sends.
    /// </summary>
    [Collection("Server")]
    public class FileDatabaseTests : IClassFixture<FileDatabaseFixture>
    {
        /// <summary>
        /// Database ids as configured by the fixture.
        /// </summary>
        private const uint XML = 1, ASCII_OLD = 2, ASCII_NEW = 3;

        private readonly FileDatabaseFixture _fx;
        private readonly InProcessServer _srv;

        public FileDatabaseTests(FileDatabaseFixture fx) => (_fx, _srv) = (fx, fx.Server);

        /// <summary>
        /// Gives each test its own table name with prefix t, so tests sharing the one XML file
        /// don't meet.
        /// </summary>
        private static string NewTable() => UniqueName("t");

        /// <summary>
        /// The rows of an XML table as attribute name/value maps.
        /// </summary>
        private List<Dictionary<string, string>> XmlRows(string table)
            => XDocument.Load(_fx.XmlFile).Root.Element(table).Elements("row").Select(r => r.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)).ToList();

        #region XML

        [Fact]
        public async Task Xml_table_is_created_in_the_database_file_and_its_schema()
        {
            string table = NewTable();

            Status(await _srv.CreateTable(XML, table, StandardColumns));

            Assert.NotNull(XDocument.Load(_fx.XmlFile).Root.Element(table));
            XNamespace xs = "http://www.w3.org/2001/XMLSchema";
            // The schema gains a complexType named table + "_Type" whose attributes carry column
            // names with SQL-like types, the nvarchar length as a suffix.
            var type = XDocument.Load(_fx.XsdFile).Root.Elements(xs + "complexType").Single(t => (string)t.Attribute("name") == table + "_Type");
            Assert.Equal(new[] { "ID:bigint", "Timestamp:datetime", "Name:nvarchar_80", "Value:float" },
                type.Descendants(xs + "attribute").Select(a => $"{a.Attribute("name").Value}:{a.Attribute("type").Value}"));
            // the same table again is refused
            Status(await _srv.CreateTable(XML, table, StandardColumns), AdsStatusReqResponse.E_Status.Error);
        }

        [Fact]
        public async Task Xml_table_schema_lists_the_columns_with_their_types()
        {
            string table = NewTable();
            Status(await _srv.CreateTable(XML, table, StandardColumns));

            // Each column reads back as name, .NET type and byte size; 81 is an 80-character
            // string with its terminating byte.
            Assert.Equal(new[] { "ID Int64 8", "Timestamp DateTime 4", "Name String 81", "Value Double 8" }, await _srv.TableSchema(XML, table));
        }

        [Fact]
        public async Task Xml_controller_values_are_appended_and_updated_by_name()
        {
            string table = NewTable();
            Status(await _srv.CreateTable(XML, table, StandardColumns));

            // The value bytes follow the controller type: 2 bytes for INT, 8 for LREAL, 4 for
            // DINT.
            await _srv.WriteByVar(XML, table, "MAIN.nCounter", BitConverter.GetBytes((short)42), APPEND);
            await _srv.WriteByVar(XML, table, "MAIN.fValue", BitConverter.GetBytes(1.5), APPEND);
            await _srv.WriteByVar(XML, table, "MAIN.fValue", BitConverter.GetBytes(2.5), UPDATE);
            // a name without a row gets one
            await _srv.WriteByVar(XML, table, "MAIN.nDint", BitConverter.GetBytes(-7), UPDATE);

            var rows = XmlRows(table);
            // Names get the suffix _db, and IDs run 1, 2, 3 in order of creation; the update
            // changed the fValue row in place from 1.5 to 2.5.
            Assert.Equal(new[] { ("1", "MAIN.nCounter_db", "42"), ("2", "MAIN.fValue_db", "2.5"), ("3", "MAIN.nDint_db", "-7") }, rows.Select(r => (r["ID"], r["Name"], r["Value"])));
            Assert.True(DateTime.TryParse(rows[0]["Timestamp"], out _));
        }

        [Fact]
        public async Task Xml_count_ring_buffer_numbers_its_rows_and_keeps_the_newest()
        {
            string table = NewTable();
            Status(await _srv.CreateTable(XML, table, StandardColumns));

            // A ring buffer of 2 keeps the two newest rows: after 10, 20, 30 and 40, rows 1 and 2
            // are gone, and IDs keep counting (3, 4) rather than restarting.
            foreach (short v in new short[] { 10, 20, 30, 40 })
                await _srv.WriteByVar(XML, table, "MAIN.nCounter", BitConverter.GetBytes(v), RINGBUFFER_COUNT, 2);

            Assert.Equal(new[] { ("3", "30"), ("4", "40") }, XmlRows(table).Select(r => (r["ID"], r["Value"])));
        }

        [Fact]
        public async Task Xml_struct_rows_are_written_by_their_column_names()
        {
            string table = NewTable();
            // Record builds rows in the byte layout of these three columns; the XML attributes
            // take the column names.
            Status(await _srv.CreateTable(XML, table, Bytes(Column("Num", 2), Column("Value", 6), Column("Name", 12, 20))));

            await _srv.WriteRecords(XML, table, Record(1, 1.25, "first"), Record(2, 2.5, "second"));

            Assert.Equal(new[] { ("1", "1.25", "first"), ("2", "2.5", "second") }, XmlRows(table).Select(r => (r["Num"], r["Value"], r["Name"])));
        }

        [Fact]
        public async Task Xml_sql_subset_inserts_and_selects_rows_by_condition()
        {
            string table = NewTable();
            Status(await _srv.CreateTable(XML, table, Bytes(Column("ID", 1), Column("Name", 12, 20), Column("Value", 6))));
            uint handle = await _srv.Open(XML);

            // ADSRDWRT_SQLDBCMDNODATARETURN runs each insert without expecting rows back.
            foreach (string values in new[] { "1, 'one', 1.5", "2, 'two', 2.5", "3, 'three', 3.5" })
                Status(await _srv.Cmd(handle, $"INSERT INTO {table} (ID, Name, Value) VALUES ({values})", ADSRDWRT_SQLDBCMDNODATARETURN));
            // record with byte alignment 8: Name STRING(20), Value LREAL @24
            byte[] data = await _srv.FetchRows(await _srv.Cmd(handle, $"SELECT Name, Value FROM {table} WHERE Value > 2"), 2, 2 * 32);
            Status(await _srv.Close(handle));

            Assert.Equal(new[] { ("two", 2.5), ("three", 3.5) }, new[] { 0, 32 }.Select(o => (PlcData.ReadString(data, o, 21), BitConverter.ToDouble(data, o + 24))));
            // The select leaves the file's three rows in place.
            Assert.Equal(3, XmlRows(table).Count);

            // lower-case keywords: the column list is taken in its own order, and select finds its columns
            handle = await _srv.Open(XML);
            // The column list is given in another order than the table's, so the values must be
            // matched by name.
            Status(await _srv.Cmd(handle, $"insert into {table} (Value, ID, Name) values (0.5, 4, 'four')", ADSRDWRT_SQLDBCMDNODATARETURN));
            data = await _srv.FetchRows(await _srv.Cmd(handle, $"select Name, Value from {table} where Value < 1"), 1, 32);
            Status(await _srv.Close(handle));
            Assert.Equal(("four", 0.5), (PlcData.ReadString(data, 0, 21), BitConverter.ToDouble(data, 24)));
        }

        [Fact]
        public async Task Xml_table_dropped_where_the_schema_cannot_follow_keeps_the_schema_file()
        {
            // The schema text is read first so it can be compared after the drop; the drop's own
            // status is not checked.
            string schema = File.ReadAllText(_fx.OtherXsd);
            uint handle = await _srv.Open(5);
            await _srv.Cmd(handle, "DROP TABLE measures", ADSRDWRT_SQLDBCMDNODATARETURN);
            await _srv.Close(handle);

            Assert.Equal(schema, File.ReadAllText(_fx.OtherXsd));
        }

        [Fact]
        public async Task Xml_rows_of_a_name_are_read_into_the_controller_in_the_asked_order()
        {
            string table = NewTable();
            Status(await _srv.CreateTable(XML, table, StandardColumns));
            foreach (double v in new[] { 1.0, 3.0 })
                await _srv.WriteByVar(XML, table, "MAIN.fValue", BitConverter.GetBytes(v), APPEND);
            await _srv.WriteByVar(XML, table, "MAIN.nDint", BitConverter.GetBytes(7), APPEND);

            // Asked for two fValue rows, ReadByName gives (ID, name, value) in descending ID order
            // here: 2 with 3.0, then 1 with 1.0; the nDint row is excluded by its name.
            Assert.Equal(new[] { (2L, "MAIN.fValue_db", 3.0), (1L, "MAIN.fValue_db", 1.0) }, await _srv.ReadByName(XML, table, "MAIN.fValue_db", 2));
        }

        #endregion

        #region ASCII

        [Fact]
        public async Task Ascii_old_format_writes_timestamp_name_and_value_with_the_separator_and_reads_them_back()
        {
            // the old format has no header: creating the table creates the empty file
            Status(await _srv.CreateTable(ASCII_OLD, "ignored", StandardColumns));
            Assert.Equal("", File.ReadAllText(_fx.OldAscii));

            await _srv.WriteByVar(ASCII_OLD, "ignored", "MAIN.nCounter", BitConverter.GetBytes((short)42), APPEND);
            await _srv.WriteByVar(ASCII_OLD, "ignored", "MAIN.fValue", BitConverter.GetBytes(1.5), APPEND);
            await _srv.WriteByVar(ASCII_OLD, "ignored", "MAIN.fValue", BitConverter.GetBytes(2.5), UPDATE);

            var lines = File.ReadAllLines(_fx.OldAscii).Select(l => l.Split('|')).ToArray();
            // Each line is timestamp|name|value; UPDATE rewrote the fValue line, so only two lines
            // remain.
            Assert.Equal(new[] { "MAIN.nCounter_db|42", "MAIN.fValue_db|2.5" }, lines.Select(f => f[1] + "|" + f[2]));
            Assert.All(lines, f => Assert.True(DateTime.TryParse(f[0], out _)));
            // Reading one row back gives ID 2 for the second line and the updated value 2.5.
            Assert.Equal(new[] { (2L, "MAIN.fValue_db", 2.5) }, await _srv.ReadByName(ASCII_OLD, "ignored", "MAIN.fValue_db", 1));
        }

        [Fact]
        public async Task Ascii_new_format_creates_its_header_from_the_table_columns_writes_and_reads_back()
        {
            Status(await _srv.CreateTable(ASCII_NEW, "tbl", StandardColumns));
            await _srv.WriteByVar(ASCII_NEW, "tbl", "MAIN.nDint", BitConverter.GetBytes(-7), APPEND);
            await _srv.WriteByVar(ASCII_NEW, "tbl", "MAIN.fValue", BitConverter.GetBytes(3.25), APPEND);

            string[] lines = File.ReadAllLines(_fx.NewAscii);
            // The header lists name:type for each column, with the length as a third part for
            // NVarChar.
            Assert.Equal("ID:BigInt,Timestamp:DateTime,Name:NVarChar:80,Value:Float", lines[0]);
            // Data lines are ID,Timestamp,Name,Value; the timestamp field is skipped in this
            // check.
            Assert.Equal(new[] { "1,MAIN.nDint_db,-7", "2,MAIN.fValue_db,3.25" }, lines.Skip(1).Select(l => l.Split(',')).Select(f => $"{f[0]},{f[2]},{f[3]}"));
            Assert.Equal(new[] { (2L, "MAIN.fValue_db", 3.25) }, await _srv.ReadByName(ASCII_NEW, "tbl", "MAIN.fValue_db", 1));
        }

        [Fact]
        public async Task Commands_outside_what_a_file_database_can_do_end_in_an_error_status()
        {
            // Opens a handle, expects an error status and closes the handle even when the
            // assertion fails.
            async Task<AdsStatusReqResponse> Command(uint dbId, string sql)
            {
                uint handle = await _srv.Open(dbId);
                try { return Status(await _srv.Cmd(handle, sql), AdsStatusReqResponse.E_Status.Error); }
                finally { await _srv.Close(handle); }
            }

            // an ASCII file takes no SQL; the XML subset needs an existing table
            Assert.NotEqual(0, (await Command(ASCII_NEW, "SELECT * FROM tbl")).ErrorID.Value);
            Assert.NotEqual(0, (await Command(XML, "INSERT INTO nosuchtable (ID) VALUES (1)")).ErrorID.Value);
        }

        [Fact]
        public async Task Autolog_group_logs_the_controller_values_cyclically_into_an_ascii_file()
        {
            // Reads the autolog file as separated fields; it is empty until the first sample is
            // written.
            string[][] Rows() => File.Exists(_fx.AutologAscii) ? File.ReadAllLines(_fx.AutologAscii).Select(l => l.Split(';')).ToArray() : Array.Empty<string[]>();

            // start group 1, then stop all
            Status(await _srv.Call("PLCAutologAsync", ADSRDWRT_PLCDBAUTOLOG, 2, BitConverter.GetBytes(1u)));
            // Six rows are three samples of two symbols each.
            await Until(() => Task.FromResult(Rows().Length >= 6));
            Status(await _srv.Call("PLCAutologAsync", ADSRDWRT_PLCDBAUTOLOG, 1, BitConverter.GetBytes(0u)));

            string[][] rows = Rows();
            Assert.True(rows.Length >= 6, $"{rows.Length} rows");
            // The first two rows form one sample: each symbol's value under the name configured
            // for it.
            Assert.Equal(new[] { "Counter;42", "MAIN.fValue;3.14159" }, rows.Take(2).Select(f => f[1] + ";" + f[2]));
            Assert.All(rows, f => Assert.True(DateTime.TryParse(f[0], out _)));
            // stopped: no more rows
            await Task.Delay(300);
            // The row count taken after stopping must not have grown.
            Assert.Equal(rows.Length, Rows().Length);
        }

        #endregion
    }
}
