using System.Text;
using TF6420DBSrv.ADSCommunication.Core;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// The MongoDB stand-in (stubs/MongoDB/MongoStandIn) on a free loopback port, started once for
    /// the test class.
    /// </summary>
    public sealed class MongoStandIn : ChildProcess
    {
        public int Port { get; }

        public MongoStandIn()
        {
            StartProcess(Path.Combine(ServerPaths.Bin, "MongoStandIn.dll"), "--port", "0");
            WaitForLine("listening on 127.0.0.1:");
            Port = int.Parse(Lines.First(l => l.Contains("listening on")).Split(':').Last());
        }
    }

    /// <summary>
    /// Jobs on a MongoDB database (plug-in type 21) through the server's licensed handlers, called
    /// with the bytes a controller sends; each test has a database of its own on the stand-in.
    /// </summary>
    [Collection("Server")]
    public class MongoDbTests : IAsyncLifetime, IClassFixture<MongoStandIn>
    {
        private const int Done = 3, DoneWithData = 4, Error = 2, StatusAt = 8, DataAt = 10;
        private const short InsertMany = 2, UpdateMany = 4, Find = 5, Aggregation = 6, DeleteMany = 8, CreateCollection = 9, DropCollection = 10;

        private readonly MongoStandIn _mongo;
        private StandInRuntime _runtime;
        private InProcessServer _server;
        private uint _connection;

        public MongoDbTests(MongoStandIn mongo) => _mongo = mongo;

        public async Task InitializeAsync()
        {
            try
            {
                ServerPaths.ResetServerFiles();
                Directory.CreateDirectory(Path.GetDirectoryName(ServerPaths.ConfigFile));
                File.WriteAllText(ServerPaths.ConfigFile, Config($"127.0.0.1:{_mongo.Port}", "db" + Guid.NewGuid().ToString("N")));
                _runtime = StandInRuntime.Start();
                _server = await InProcessServer.StartAsync(_runtime);
                var open = await _server.InvokeHandlerAsync("SQLDBConOpenAsync", ADSRDWRT_SQLDBCONOPEN, 0, BitConverter.GetBytes(1u), 14);
                _connection = BitConverter.ToUInt32(open.GetBytes(), DataAt);
            }
            catch
            {
                await DisposeAsync();
                throw;
            }
        }

        public Task DisposeAsync()
        {
            _server?.Dispose();
            _runtime?.Dispose();
            ServerPaths.ResetServerFiles();
            return Task.CompletedTask;
        }

        [Fact]
        public async Task Controller_records_written_as_a_stream_are_found_sorted_and_read_as_json()
        {
            await InsertRecordsAsync();

            var found = await Cmd(Find, "c", filter: "{\"ID\":{\"$gte\":2}}", sort: "{\"Value\":-1}", project: "{\"_id\":0}");

            Assert.Equal(DoneWithData, Status(found));
            Assert.Equal(2u, BitConverter.ToUInt32(found.GetBytes(), DataAt + 4));           // documents found
            uint handle = BitConverter.ToUInt32(found.GetBytes(), DataAt);
            Assert.Equal(new[] { "{ \"ID\" : 3, \"Value\" : 4.5, \"Name\" : \"rec3\" }" }, await JsonAsync(handle, 0, 1));
            Assert.Equal(new[] { "{ \"ID\" : 2, \"Value\" : 3.0, \"Name\" : \"rec2\" }" }, await JsonAsync(handle, 1, 5));
        }

        [Fact]
        public async Task Found_documents_are_read_as_records_of_their_own_layout_with_the_analyzers_schema()
        {
            await InsertRecordsAsync();
            uint handle = await FindAsync("{\"_id\":0}");

            // from start index 1: ID LINT, Value LREAL, Name STRING of MaxStringLength, 48 bytes a record
            byte[] data = await ReadRecordsAsync(handle, 1, 2, "");
            Assert.Equal((2L, 3.0, "rec2"), (BitConverter.ToInt64(data, 0), BitConverter.ToDouble(data, 8), PlcData.ReadString(data, 16, 32)));
            Assert.Equal((3L, 4.5, "rec3"), (BitConverter.ToInt64(data, 48), BitConverter.ToDouble(data, 56), PlcData.ReadString(data, 64, 32)));

            // skip 0, top 1: the schema blob starts with its entry count
            var header = await Read(1, 16, 0, 1, handle, false, ("", 24), ("", 256), (ushort)0);
            byte[] blob = await BlobAsync(header);
            Assert.Equal(1, BitConverter.ToInt32(blob));
            Assert.Equal(new[] { ":STRUCT:48(ID:LINT:8,Value:LREAL:8,Name:STRING:32)" }, Schema(blob.Skip(4).ToArray(), 1));
        }

        [Fact]
        public async Task Documents_are_validated_against_a_controller_struct_with_remaining_fields_and_issues()
        {
            await InsertRecordsAsync();
            uint handle = await FindAsync("");

            // MAIN.aRecords ARRAY [1..2] OF ST_Record: nId INT @0, fValue LREAL @8, sName STRING(20) @16, 40 bytes
            byte[] data = await ReadRecordsAsync(handle, 0, 2, "MAIN.aRecords");
            Assert.Equal((1, 1.5, "rec1"), (BitConverter.ToInt16(data, 0), BitConverter.ToDouble(data, 8), PlcData.ReadString(data, 16, 21)));
            Assert.Equal((2, 3.0, "rec2"), (BitConverter.ToInt16(data, 40), BitConverter.ToDouble(data, 48), PlcData.ReadString(data, 56, 21)));

            var validation = await Read(3, 16, handle, false);
            Assert.Equal(2, BitConverter.ToInt32(validation.GetBytes(), DataAt + 4));
            Assert.Equal(new[] { "aRecords[1]:STRUCT:40(ID:INT:2,Value:LREAL:8,Name:STRING(20):21,_id:OBJECTID:12)", "aRecords[2]:STRUCT:40(ID:INT:2,Value:LREAL:8,Name:STRING(20):21,_id:OBJECTID:12)" },
                Schema(await BlobAsync(validation), 2));

            // the fields the struct has no place for, 100 bytes a document
            byte[] remaining = (await Read(4, 200, handle, 100, false)).GetBytes();
            Assert.All(new[] { 0, 100 }, at => Assert.StartsWith("{ \"_id\" : { \"$oid\" : ", PlcData.ReadString(remaining, DataAt + at, 100)));

            // issue count, then 256 bytes an issue; the delete flag frees the validation info
            byte[] issues = (await Read(5, 4 + 100 * 256, handle, true)).GetBytes();
            Assert.Equal(8, BitConverter.ToInt32(issues, DataAt));
            Assert.Equal("aRecords[1] : ContainsRemaining, DifferentType, DifferentLength, Warning", PlcData.ReadString(issues, DataAt + 4, 256));
            Assert.Equal("aRecords[1]._id : Remaining", PlcData.ReadString(issues, DataAt + 4 + 3 * 256, 256));
            Assert.Equal(Error, Status(await Read(4, 200, handle, 100, false)));
        }

        [Fact]
        public async Task Documents_are_aggregated()
        {
            Assert.Equal(Done, Status(await Cmd(InsertMany, "c", json: "[{\"k\":\"a\",\"v\":1},{\"k\":\"b\",\"v\":2},{\"k\":\"a\",\"v\":3},{\"k\":\"c\",\"v\":10}]")));

            var result = await Cmd(Aggregation, "c", filter: "[{\"$match\":{\"v\":{\"$lt\":10}}},{\"$group\":{\"_id\":\"$k\",\"sum\":{\"$sum\":\"$v\"}}},{\"$sort\":{\"_id\":1}}]");

            Assert.Equal(DoneWithData, Status(result));
            Assert.Equal(2u, BitConverter.ToUInt32(result.GetBytes(), DataAt + 4));
            Assert.Equal(new[] { "{ \"_id\" : \"a\", \"sum\" : 4 }", "{ \"_id\" : \"b\", \"sum\" : 2 }" }, await JsonAsync(BitConverter.ToUInt32(result.GetBytes(), DataAt), 0, 5));
        }

        [Fact]
        public async Task Documents_are_updated_and_deleted()
        {
            Assert.Equal(Done, Status(await Cmd(InsertMany, "c", json: "[{\"k\":\"a\",\"v\":1},{\"k\":\"b\",\"v\":2},{\"k\":\"a\",\"v\":3}]")));

            Assert.Equal(Done, Status(await Cmd(UpdateMany, "c", filter: "{\"k\":\"a\"}", json: "{\"$set\":{\"v\":0}}")));
            Assert.Equal(Done, Status(await Cmd(DeleteMany, "c", filter: "{\"k\":\"b\"}")));

            var found = await Cmd(Find, "c", filter: "{}", project: "{\"_id\":0}");
            Assert.Equal(new[] { "{ \"k\" : \"a\", \"v\" : 0 }", "{ \"k\" : \"a\", \"v\" : 0 }" }, await JsonAsync(BitConverter.ToUInt32(found.GetBytes(), DataAt), 0, 5));
        }

        [Fact]
        public async Task Collection_is_created_and_dropped_and_the_database_error_reaches_the_controller()
        {
            Assert.Equal(Done, Status(await CreateAsync("coll")));

            var again = await Cmd(CreateCollection, "coll");
            Assert.Equal(Error, Status(again));
            Assert.Equal(new Errors.HRESULT(Errors.HRESULT.E_Facility.eTcDBSrv_DB, true, 67).Value, BitConverter.ToInt32(again.GetBytes(), 0));
            Assert.Contains("already exists", ((AdsStatusReqResponse)again).ErrorMsg);

            Assert.Equal(Done, Status(await Cmd(DropCollection, "coll")));
            Assert.Equal(Done, Status(await CreateAsync("coll")));
        }

        [Fact]
        public async Task Collection_schema_comes_from_a_document_and_a_tables_schema_from_the_metadata_collection()
        {
            Assert.Equal(Done, Status(await Cmd(InsertMany, "c", json: "[{\"a\":1},{\"b\":\"x\",\"c\":[true,2.5]}]")));

            // start index 1: the second document
            var schema = await _server.InvokeHandlerAsync("NoSqlGetCollectionSchemaAsync", ADSRDWRT_NOSQLGETCOLLECTIONSCHEMA, _connection, Bytes(1, ("c", 256)), DataAt + 2000);
            Assert.Equal(DoneWithData, Status(schema));
            // the plug-in's own analyzer keeps its default string length of 256
            Assert.Equal(new[] { ":STRUCT:288(_id:OBJECTID:12,b:STRING:256,c:ARRAY:16(c[0]:BOOL:1,c[1]:LREAL:8))" }, Schema(schema.GetBytes().Skip(DataAt).ToArray(), 1));

            // a table the server creates is described in the metadata collection: name[51], properties[81], length, type, attributes
            byte[] Column(string name, short type, uint length) => Bytes((name, 51), ("", 81), length, type, (short)0);
            var table = await _server.InvokeHandlerAsync("PLCDBTableCreateAsync", ADSRDWRT_PLCDBCREATETABLE, 1, Bytes(("tbl", 256), Column("ID", 1, 0), Column("Name", 12, 20), Column("Value", 6, 0)), 10);
            Assert.Equal(Done, Status(table));
            // DBID, table name only, name
            byte[] info = (await _server.InvokeHandlerAsync("SQLGetTableSchemaAsync", ADSRDWRT_SQLGETTABLESCHEMA, 0, Bytes(1u, true, ("tbl", 4)), 3 * 149)).GetBytes();
            Assert.Equal(new[] { "ID:Int32:4", "Name:String:21", "Value:Double:8" },
                Enumerable.Range(0, 3).Select(i => new DBFunctions.ST_SchemaValue(info.Skip(149 * i).Take(149).ToArray())).Select(s => $"{s.sColumnName}:{s.sType}:{s.nLength}"));
        }

        private static int Status(AdsReqResponse reply) => BitConverter.ToInt16(reply.GetBytes(), StatusAt);

        private Task<AdsReqResponse> Cmd(short type, string collection, string filter = "", string sort = "", string project = "", string json = "")
        {
            byte[][] texts = new[] { filter, sort, project, json, "" }.Select(Encoding.UTF8.GetBytes).ToArray();
            return _server.InvokeHandlerAsync("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, _connection,
                Bytes((short)1, type, (collection, 256), texts.Select(t => t.Length).SelectMany(BitConverter.GetBytes).ToArray(), texts.SelectMany(t => t).ToArray()), 64);
        }

        private Task<AdsReqResponse> CreateAsync(string collection)
            => _server.InvokeHandlerAsync("NoSqlCreateCollectionAsync", ADSRDWRT_NOSQLCREATECOLLECTION, _connection, PlcData.String(collection, 256), 10);

        private Task<AdsReqResponse> Read(uint offset, uint length, params object[] fields)
            => _server.InvokeHandlerAsync("NoSqlReadData", ADSRDWRT_NOSQLDBREADDATA, offset, Bytes(fields), DataAt + length);

        /// <summary>
        /// Writes three ST_Record (ID 1..3, Value 1.5 * ID, Name "rec" + ID) as one sample of an
        /// ARRAY [1..3] OF ST_Record into collection c: each element becomes a document.
        /// </summary>
        private async Task InsertRecordsAsync()
        {
            byte[] Record(int i) => Symbol($"aRecords[{i + 1}]", "ST_Record", 40 * i, 40, null, Symbol("nId", "INT", 40 * i, 2, ("ElementName", "ID")),
                Symbol("fValue", "LREAL", 40 * i + 8, 8, ("ElementName", "Value")), Symbol("sName", "STRING(20)", 40 * i + 16, 21, ("ElementName", "Name")));
            byte[] symbols = Symbol("aRecords", "ARRAY [1..3] OF ST_Record", 0, 120, null, Record(0), Record(1), Record(2));
            byte[] image = new byte[120];
            for (int i = 0; i < 3; i++)
                Bytes((short)(i + 1), new byte[6], 1.5 * (i + 1), ("rec" + (i + 1), 21)).CopyTo(image, 40 * i);
            byte[] request = Bytes((short)2, ("c", 256), symbols.Length, symbols, DateTime.UtcNow.ToFileTimeUtc(), image.Length, image);   // NoSQLDBType.Binary

            Assert.Equal(Done, Status(await _server.InvokeHandlerAsync("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, _connection, request, 64)));
        }

        private async Task<uint> FindAsync(string projection)
        {
            var found = await Cmd(Find, "c", filter: "{}", sort: "{\"ID\":1}", project: projection);
            Assert.Equal(DoneWithData, Status(found));
            return BitConverter.ToUInt32(found.GetBytes(), DataAt);
        }

        /// <summary>
        /// Reads records into the controller, validated against a controller symbol when one is named.
        /// </summary>
        private async Task<byte[]> ReadRecordsAsync(uint handle, int start, int count, string symbol)
        {
            bool validate = symbol != "";
            // handle, start index, record count, reserved, symbol: net id, name, port; byte alignment, delete data, validate
            var reply = await Read(0, 200, handle, start, count, 0, (validate ? "127.0.0.1.1.1" : "", 24), (symbol, 256), (ushort)(validate ? 851 : 0), (byte)8, false, validate);
            Assert.Equal(DoneWithData, Status(reply));
            return reply.GetBytes().Skip(DataAt).ToArray();
        }

        /// <summary>
        /// Documents read as text (ReadDataAsStream), each in a field of 100 characters and its end.
        /// </summary>
        private async Task<string[]> JsonAsync(uint handle, uint start, uint count)
        {
            var reply = await _server.InvokeHandlerAsync("ReadDataAsStream", ADSRDWRT_READDATAASSTRING, 0, Bytes(handle, start, count, 100u), DataAt + 101 * count);
            Assert.Equal(DoneWithData, Status(reply));
            return Enumerable.Range(0, (int)count).Select(i => PlcData.ReadString(reply.GetBytes(), DataAt + 101 * i, 101)).Where(t => t != "").ToArray();
        }

        /// <summary>
        /// Fetches a schema blob in blocks of 200 bytes (offset 2) from the 16-byte header of
        /// offset 1 or 3: endian flag, entry count, size, blob id.
        /// </summary>
        private async Task<byte[]> BlobAsync(AdsReqResponse header)
        {
            int size = BitConverter.ToInt32(header.GetBytes(), DataAt + 8);
            uint id = BitConverter.ToUInt32(header.GetBytes(), DataAt + 12);
            var blob = new MemoryStream();
            for (int block = 1; blob.Length < size; block++)
                blob.Write((await Read(2, 1 + 200, id, block)).GetBytes(), DataAt + 1, (int)Math.Min(200, size - blob.Length));
            return blob.ToArray();
        }

        /// <summary>
        /// Schema entries as name:type:length(dependents).
        /// </summary>
        private static string[] Schema(byte[] entries, int count)
        {
            var reader = new Core.BinaryMemoryReader(entries, Encoding.UTF8);
            string Text(DBFunctions.ST_SchemaValue s) => $"{s.sColumnName}:{s.sType}:{s.nLength}" + (s.DependentSchemaValues.Count > 0 ? $"({string.Join(",", s.DependentSchemaValues.Select(Text))})" : "");
            return Enumerable.Range(0, count).Select(_ => Text(new DBFunctions.ST_SchemaValue(reader))).ToArray();
        }

        /// <summary>
        /// Request bytes as a controller lays them out; (text, n) is a fixed field of n bytes.
        /// </summary>
        private static byte[] Bytes(params object[] fields)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            foreach (object f in fields)
            {
                switch (f)
                {
                    case uint u: w.Write(u); break;
                    case int i: w.Write(i); break;
                    case long l: w.Write(l); break;
                    case short h: w.Write(h); break;
                    case ushort us: w.Write(us); break;
                    case double d: w.Write(d); break;
                    case bool b: w.Write(b); break;
                    case byte by: w.Write(by); break;
                    case ValueTuple<string, int> t: w.Write(PlcData.String(t.Item1, t.Item2)); break;
                    case byte[] a: w.Write(a); break;
                    default: throw new ArgumentException(f.GetType().Name);
                }
            }
            return s.ToArray();
        }

        /// <summary>
        /// A symbol description record as stubs/IoT/IoTStream.cs lays it out.
        /// </summary>
        private static byte[] Symbol(string name, string type, int offset, int size, (string, string)? attribute, params byte[][] subSymbols)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            void Text(string t) { w.Write((ushort)Encoding.UTF8.GetByteCount(t)); w.Write(Encoding.UTF8.GetBytes(t)); }
            Text(name); Text(type); w.Write(offset); w.Write(size);
            w.Write((ushort)(attribute == null ? 0 : 1));
            if (attribute != null) { Text(attribute.Value.Item1); Text(attribute.Value.Item2); }
            w.Write((ushort)subSymbols.Length);
            foreach (byte[] sub in subSymbols) w.Write(sub);
            return s.ToArray();
        }

        private static string Config(string server, string database) => $@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>
<Configuration>
	<Header><Configurator>test</Configurator><Timestamp>2026-01-01T00:00:00</Timestamp><FileVersion>2.1</FileVersion><TargetSystemNetID>127.0.0.1.1.1</TargetSystemNetID></Header>
	<GlobalConfig><GCfg Name=""LogMode"">1</GCfg><GCfg Name=""LogPath"">{TestPaths.NewTempDir()}</GCfg><GCfg Name=""DBCommandTimeout"">30</GCfg><GCfg Name=""MaxStringLength"">32</GCfg><GCfg Name=""AdsStringEncoding"">UTF-8</GCfg></GlobalConfig>
	<BaseConfig>
		<DataStores><Databases>
			<Database Type=""21"" Name=""Mongo""><DBId>1</DBId><DBServer>{server}</DBServer><DBDatabase>{database}</DBDatabase></Database>
		</Databases></DataStores>
		<Devices></Devices><AutoLogGroups></AutoLogGroups>
	</BaseConfig>
</Configuration>";
    }
}
