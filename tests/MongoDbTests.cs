/*
 * Runs MongoDB jobs as a controller sends them and checks the results mostly through the server's
 * own read handlers. InitializeAsync configures one database entry whose database has a new Guid
 * name for each test. Cmd packs a NoSQL command: the kind, the command type, the collection name,
 * the lengths of five UTF-8 texts, then their bytes. A Find or Aggregation reply carries a result
 * handle at DataAt and the document count after it. That handle then feeds JsonAsync,
 * ReadRecordsAsync or Read at different offsets, and a read with the delete flag set frees what
 * later reads of the handle need.
 */
using System.Globalization;
using System.Text;
using TF6420DBSrv.ADSCommunication.Core;
using TwinCAT.Ads;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// Jobs on a MongoDB database (plug-in type 21) through the server's licensed handlers, called
    /// with the bytes a controller sends; each test has a database of its own on the server (the
    /// stand-in stubs/MongoDB/MongoStandIn) that TCDBSRV_MONGO names as host:port.
    /// </summary>
    [Collection("Server")]
    public class MongoDbTests : ConnectedServerTests
    {
        /// <summary>
        /// Command type codes as Cmd sends them in the second field of the request.
        /// </summary>
        private const short InsertMany = 2, UpdateMany = 4, Find = 5, Aggregation = 6, DeleteMany = 8, CreateCollection = 9, DropCollection = 10;

        private static readonly string Mongo = EnvValue("TCDBSRV_MONGO");

        public override Task InitializeAsync()
            => StartAsync($@"<Database Type=""21"" Name=""Mongo""><DBId>1</DBId><DBServer>{Mongo}</DBServer><DBDatabase>db{Guid.NewGuid():N}</DBDatabase></Database>");

        [Fact]
        public async Task Controller_records_written_as_a_stream_are_found_sorted_and_read_as_json()
        {
            await InsertRecordsAsync();

            // The filter keeps IDs 2 and 3, the descending sort on Value puts rec3 first, and the
            // projection drops _id so the JSON text is predictable.
            byte[] found = Status(await Cmd(Find, "c", filter: "{\"ID\":{\"$gte\":2}}", sort: "{\"Value\":-1}", project: "{\"_id\":0}"), DoneWithData).GetBytes();

            Assert.Equal(2u, BitConverter.ToUInt32(found, DataAt + 4));           // documents found
            uint handle = BitConverter.ToUInt32(found, DataAt);
            // Count 1 from index 0 gives rec3. Count 5 from index 1 gives only rec2, because
            // JsonAsync drops empty slots.
            Assert.Equal(new[] { "{ \"ID\" : 3, \"Value\" : 4.5, \"Name\" : \"rec3\" }" }, await JsonAsync(handle, 0, 1));
            Assert.Equal(new[] { "{ \"ID\" : 2, \"Value\" : 3.0, \"Name\" : \"rec2\" }" }, await JsonAsync(handle, 1, 5));
        }

        [Fact]
        public async Task Found_documents_are_read_as_records_of_their_own_layout_with_the_analyzers_schema()
        {
            await InsertRecordsAsync();
            // Sorted by ID, with _id projected away, so the records carry only ID, Value and Name.
            uint handle = await FindAsync("{\"_id\":0}");

            // from start index 1: ID LINT, Value LREAL, Name STRING of MaxStringLength, 48 bytes a record
            byte[] data = await ReadRecordsAsync(handle, 1, 2, "");
            Assert.Equal((2L, 3.0, "rec2"), (BitConverter.ToInt64(data, 0), BitConverter.ToDouble(data, 8), PlcData.ReadString(data, 16, 32)));
            Assert.Equal((3L, 4.5, "rec3"), (BitConverter.ToInt64(data, 48), BitConverter.ToDouble(data, 56), PlcData.ReadString(data, 64, 32)));

            // skip 0, top 1: the schema blob starts with its entry count
            var header = await Read(1, 16, 0, 1, handle, false, ("", 24), ("", 256), (ushort)0);
            byte[] blob = await BlobAsync(header);
            Assert.Equal(1, BitConverter.ToInt32(blob));
            // The single entry has an empty name and STRUCT:48, and describes the analyzed
            // document layout as a whole.
            Assert.Equal(new[] { ":STRUCT:48(ID:LINT:8,Value:LREAL:8,Name:STRING:32)" }, Schema(blob.Skip(4).ToArray(), 1));
        }

        [Fact]
        public async Task Documents_are_validated_against_a_controller_struct_with_remaining_fields_and_issues()
        {
            await InsertRecordsAsync();
            // There is no projection, so each document keeps its _id, which ST_Record has no
            // member for.
            uint handle = await FindAsync("");

            // MAIN.aRecords ARRAY [1..2] OF ST_Record: nId INT @0, fValue LREAL @8, sName STRING(20) @16, 40 bytes
            byte[] data = await ReadRecordsAsync(handle, 0, 2, "MAIN.aRecords");
            // nId is an INT, so ID is read as Int16. The second element starts at 40, the struct
            // size.
            Assert.Equal((1, 1.5, "rec1"), (BitConverter.ToInt16(data, 0), BitConverter.ToDouble(data, 8), PlcData.ReadString(data, 16, 21)));
            Assert.Equal((2, 3.0, "rec2"), (BitConverter.ToInt16(data, 40), BitConverter.ToDouble(data, 48), PlcData.ReadString(data, 56, 21)));

            // Offset 3 reads the validation schema. Its count at DataAt + 4 is one entry per array
            // element read.
            var validation = await Read(3, 16, handle, false);
            Assert.Equal(2, BitConverter.ToInt32(validation.GetBytes(), DataAt + 4));
            Assert.Equal(new[] { "aRecords[1]:STRUCT:40(ID:INT:2,Value:LREAL:8,Name:STRING(20):21,_id:OBJECTID:12)", "aRecords[2]:STRUCT:40(ID:INT:2,Value:LREAL:8,Name:STRING(20):21,_id:OBJECTID:12)" },
                Schema(await BlobAsync(validation), 2));

            // the fields the struct has no place for, 100 bytes a document
            byte[] remaining = (await Read(4, 200, handle, 100, false)).GetBytes();
            // Each document gets a 100-byte slot, so the second starts at DataAt + 100.
            Assert.All(new[] { 0, 100 }, at => Assert.StartsWith("{ \"_id\" : { \"$oid\" : ", PlcData.ReadString(remaining, DataAt + at, 100)));
            // a document longer than its slot is cut, and the next one keeps its slot
            byte[] cut = (await Read(4, 200, handle, 30, false)).GetBytes();
            // With 30-byte slots the second document begins at DataAt + 30 even though the first
            // was longer.
            Assert.StartsWith("{ \"_id\" : { \"$oid\" : ", PlcData.ReadString(cut, DataAt + 30, 30));

            // issue count, then 256 bytes an issue; the delete flag frees the validation info
            byte[] issues = (await Read(5, 4 + 100 * 256, handle, true)).GetBytes();
            // Eight issues for the two elements. The entry at index 3 is the _id of the first
            // element.
            Assert.Equal(8, BitConverter.ToInt32(issues, DataAt));
            Assert.Equal("aRecords[1] : ContainsRemaining, DifferentType, DifferentLength, Warning", PlcData.ReadString(issues, DataAt + 4, 256));
            Assert.Equal("aRecords[1]._id : Remaining", PlcData.ReadString(issues, DataAt + 4 + 3 * 256, 256));
            Assert.All(Enumerable.Range(0, 8), k => Assert.DoesNotContain("Valid", PlcData.ReadString(issues, DataAt + 4 + k * 256, 256)));
            // The delete flag of the previous read freed the validation info, so reading the
            // remaining fields now fails.
            Status(await Read(4, 200, handle, 100, false), Error);
        }

        [Fact]
        public async Task Documents_are_aggregated()
        {
            // The fourth document has v 10, which the $match below excludes.
            Status(await Cmd(InsertMany, "c", json: "[{\"k\":\"a\",\"v\":1},{\"k\":\"b\",\"v\":2},{\"k\":\"a\",\"v\":3},{\"k\":\"c\",\"v\":10}]"), Done);

            // The pipeline goes in the filter text. $match drops v 10, $group sums per k (a: 1 + 3
            // = 4, b: 2), and $sort orders by _id.
            var result = await Cmd(Aggregation, "c", filter: "[{\"$match\":{\"v\":{\"$lt\":10}}},{\"$group\":{\"_id\":\"$k\",\"sum\":{\"$sum\":\"$v\"}}},{\"$sort\":{\"_id\":1}}]");

            Status(result, DoneWithData);
            Assert.Equal(2u, BitConverter.ToUInt32(result.GetBytes(), DataAt + 4));
            Assert.Equal(new[] { "{ \"_id\" : \"a\", \"sum\" : 4 }", "{ \"_id\" : \"b\", \"sum\" : 2 }" }, await JsonAsync(BitConverter.ToUInt32(result.GetBytes(), DataAt), 0, 5));

            // a pipeline whose output is empty counts no documents
            Status(await Cmd(Aggregation, "c", filter: "[{\"$match\":{\"v\":{\"$gt\":100}}}]"), Done);
        }

        [Fact]
        public async Task Documents_are_updated_and_deleted()
        {
            Status(await Cmd(InsertMany, "c", json: "[{\"k\":\"a\",\"v\":1},{\"k\":\"b\",\"v\":2},{\"k\":\"a\",\"v\":3}]"), Done);

            // Both k a documents get v 0, and the k b document is then deleted, leaving two equal
            // documents.
            Status(await Cmd(UpdateMany, "c", filter: "{\"k\":\"a\"}", json: "{\"$set\":{\"v\":0}}"), Done);
            Status(await Cmd(DeleteMany, "c", filter: "{\"k\":\"b\"}"), Done);

            var found = await Cmd(Find, "c", filter: "{}", project: "{\"_id\":0}");
            Assert.Equal(new[] { "{ \"k\" : \"a\", \"v\" : 0 }", "{ \"k\" : \"a\", \"v\" : 0 }" }, await JsonAsync(BitConverter.ToUInt32(found.GetBytes(), DataAt), 0, 5));
        }

        [Fact]
        public async Task Collection_is_created_and_dropped_and_the_database_error_reaches_the_controller()
        {
            // Uses the dedicated create-collection handler, which takes the name as a 256-byte
            // string.
            Status(await CreateAsync("coll"), Done);

            // A second create, this time through the command, reports the database's
            // already-exists error.
            AssertDatabaseError(await Cmd(CreateCollection, "coll"), "already exists");

            Status(await Cmd(DropCollection, "coll"), Done);
            // Creating again succeeds only because the drop removed the collection.
            Status(await CreateAsync("coll"), Done);
        }

        [Fact]
        public async Task Collection_schema_comes_from_a_document_and_a_tables_schema_from_the_metadata_collection()
        {
            Status(await Cmd(InsertMany, "c", json: "[{\"a\":1},{\"b\":\"x\",\"c\":[true,2.5]}]"), Done);

            // start index 1: the second document
            var schema = Status(await Server.Call("NoSqlGetCollectionSchemaAsync", ADSRDWRT_NOSQLGETCOLLECTIONSCHEMA, Connection, Bytes(1, ("c", 256)), DataAt + 2000), DoneWithData);
            // the plug-in's own analyzer keeps its default string length of 256
            Assert.Equal(new[] { ":STRUCT:288(_id:OBJECTID:12,b:STRING:256,c:ARRAY:16(c[0]:BOOL:1,c[1]:LREAL:8))" }, Schema(schema.GetBytes().Skip(DataAt).ToArray(), 1));

            // a table the server creates is described in the metadata collection
            Status(await Server.CreateTable(1, "tbl", Bytes(Column("ID", 1), Column("Name", 12, 20), Column("Value", 6))), Done);
            // DBID, table name only, name
            byte[] info = (await Server.Call("SQLGetTableSchemaAsync", ADSRDWRT_SQLGETTABLESCHEMA, 0, Bytes(1u, true, ("tbl", 4)), 3 * 149)).GetBytes();
            // Each ST_SchemaValue takes 149 bytes, so entry i is cut from the reply at 149 * i.
            // Name was created with length 20 and reads back as 21.
            Assert.Equal(new[] { "ID:Int32:4", "Name:String:21", "Value:Double:8" },
                Enumerable.Range(0, 3).Select(i => new DBFunctions.ST_SchemaValue(info.Skip(149 * i).Take(149).ToArray())).Select(s => $"{s.sColumnName}:{s.sType}:{s.nLength}"));
        }

        [Fact]
        public async Task Bytes_written_into_a_binary_value_column_are_found_as_bytes()
        {
            // Timestamp, Name, Value as binary (column type Binary)
            Status(await Server.CreateTable(1, "tbl", Bytes(Column("Timestamp", 8), Column("Name", 12, 20), Column("Value", 13, 4))), Done);

            // the update mode writes by the value column's type, here as hex text
            await Server.WriteByVar(1, "tbl", "MAIN.nDint", new byte[] { 1, 2, 3, 4 }, UPDATE);

            // A raw find command returns a handle. FetchRows reads one 4-byte row, the projected
            // Value, which must equal the bytes written.
            byte[] row = await Server.FetchRows(await Server.Cmd(Connection, "{\"find\":\"tbl\",\"projection\":{\"_id\":0,\"Value\":1}}"), 1, 4);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, row);
        }

        [Fact]
        public async Task Binary_field_of_a_found_document_is_read_as_json()
        {
            Status(await Server.CreateTable(1, "bin", Bytes(Column("Name", 12, 80))), Done);
            // The document's Name is a BSON binary value given in extended JSON.
            Status(await Cmd(InsertMany, "bin", json: "[{\"Name\":{\"$binary\":{\"base64\":\"AQID\",\"subType\":\"00\"}}}]"), Done);

            // 81 bytes is the length the Name column was created with, plus one.
            byte[] row = await Server.FetchRows(await Server.Cmd(Connection, "{\"find\":\"bin\",\"projection\":{\"_id\":0}}"), 1, 81);
            // a string of the configuration's MaxStringLength (32)
            Assert.StartsWith("{ \"$binary\" : { \"base64\" : \"AQ", PlcData.ReadString(row, 0, 81));
        }

        [Fact]
        public async Task Double_written_in_update_mode_keeps_its_fraction_under_a_comma_culture()
        {
            Status(await Server.CreateTable(1, "tbl", Bytes(Column("Timestamp", 8), Column("Name", 12, 20), Column("Value", 6))), Done);
            // A culture with a comma decimal separator and a dot group separator, so 1.5 formatted
            // under it reads 1,5.
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            (comma.NumberFormat.NumberDecimalSeparator, comma.NumberFormat.NumberGroupSeparator) = (",", ".");
            CultureInfo previous = CultureInfo.CurrentCulture;
            // Restored in the finally so the changed culture does not leak into later code on this
            // flow.
            CultureInfo.CurrentCulture = comma;
            try
            {
                await Server.WriteByVar(1, "tbl", "MAIN.fValue", BitConverter.GetBytes(1.5), UPDATE);
            }
            finally
            {
                CultureInfo.CurrentCulture = previous;
            }

            var found = await Cmd(Find, "tbl", filter: "{}", project: "{\"_id\":0,\"Value\":1}");
            // Value comes back as the number 1.5, showing the update did not format it with the
            // current culture.
            Assert.Equal(new[] { "{ \"Value\" : 1.5 }" }, await JsonAsync(BitConverter.ToUInt32(found.GetBytes(), DataAt), 0, 5));
        }

        [Fact]
        public async Task Structure_members_of_the_other_number_types_are_written_as_numbers()
        {
            // ST_Values: nDint DINT @0, nUdint UDINT @4, fReal REAL @8, 12 bytes; one document a sample
            byte[] symbols = Symbol("stValues", "ST_Values", 0, 12, null, Symbol("nDint", "DINT", 0, 4, null), Symbol("nUdint", "UDINT", 4, 4, null), Symbol("fReal", "REAL", 8, 4, null));
            // -5 as DINT, 7 as UDINT and 2.5f as REAL fill the 12-byte image at offsets 0, 4 and
            // 8.
            byte[] image = Bytes(-5, 7u, BitConverter.GetBytes(2.5f));
            // Binary stream: kind 2, collection v, symbol description with its length, the sample
            // timestamp, then the image with its length.
            Status(await Server.Call("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, Connection, Bytes((short)2, ("v", 256), symbols.Length, symbols, DateTime.UtcNow.ToFileTimeUtc(), image.Length, image), 64), Done);

            var found = await Cmd(Find, "v", filter: "{}", project: "{\"_id\":0}");
            Assert.Equal(new[] { "{ \"nDint\" : -5, \"nUdint\" : 7, \"fReal\" : 2.5 }" }, await JsonAsync(BitConverter.ToUInt32(found.GetBytes(), DataAt), 0, 5));
        }

        [Fact]
        public async Task Query_notification_streams_a_find_without_skip_and_limit()
        {
            await InsertRecordsAsync();
            using var port = new AmsTestPort(Runtime);
            // The connect call answers Running, and the connection handle is read from its reply
            // at byte 10.
            uint handle = U32(Status(await Server.Call("SqlSelectNotificationConnectAsync", ADSRDWRT_SELECTNotification, 0, Bytes(1u), 14), AdsStatusReqResponse.E_Status.Running), 10);
            // Subscribes to the 8-byte status of that connection through the test port.
            var (error, hStatus) = port.AddDeviceNotification(ADSNOTIFI_SELECTNotificationStatus, handle, 8, 0);
            Assert.Equal(AdsErrorCode.NoError, error);

            // connection handle, documents per sample, cycle time in ms, query
            Status(await Server.Call("SqlSelectNotificationStartAsync", ADSRDWRT_SELECTNotification, 1, Bytes(handle, 3u, 10u, "{\"find\":\"c\"}")), AdsStatusReqResponse.E_Status.Running);
            // status: sample count, running, cancel, done, error; up to the one that is done
            byte[] status;
            // The status is a 4-byte count followed by the running, cancel, done and error bytes,
            // so byte 6 is the done flag and the loop waits until it is set.
            do status = Next(port).Data; while (status[6] == 0);
            Status(await Server.Call("SqlSelectNotificationStopAsync", ADSRDWRT_SELECTNotification, 2, Bytes(handle)));
            port.DeleteDeviceNotification(hStatus);

            // Count 3, running and cancel clear, done set, error clear.
            Assert.Equal(new byte[] { 3, 0, 0, 0, 0, 0, 1, 0 }, status);
        }

        private Task<AdsReqResponse> Cmd(short type, string collection, string filter = "", string sort = "", string project = "", string json = "")
        {
            // All five texts are always sent. An empty text encodes to zero bytes and a length of
            // 0.
            byte[][] texts = new[] { filter, sort, project, json, "" }.Select(Encoding.UTF8.GetBytes).ToArray();
            return Server.Call("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, Connection,
                Bytes((short)1, type, (collection, 256), texts.Select(t => t.Length).SelectMany(BitConverter.GetBytes).ToArray(), texts.SelectMany(t => t).ToArray()), 64);
        }

        private Task<AdsReqResponse> CreateAsync(string collection)
            => Server.Call("NoSqlCreateCollectionAsync", ADSRDWRT_NOSQLCREATECOLLECTION, Connection, PlcData.String(collection, 256), 10);

        private Task<AdsReqResponse> Read(uint offset, uint length, params object[] fields)
            => Server.Call("NoSqlReadData", ADSRDWRT_NOSQLDBREADDATA, offset, Bytes(fields), DataAt + length);

        /// <summary>
        /// Writes three ST_Record (ID 1..3, Value 1.5 * ID, Name "rec" + ID) as one sample of an
        /// ARRAY [1..3] OF ST_Record into collection c: each element becomes a document.
        /// </summary>
        private async Task InsertRecordsAsync()
        {
            // Element i lies at 40 * i. Each member's ElementName attribute sets the document
            // field name, which is why nId is stored as ID.
            byte[] Record(int i) => Symbol($"aRecords[{i + 1}]", "ST_Record", 40 * i, 40, null, Symbol("nId", "INT", 40 * i, 2, ("ElementName", "ID")),
                Symbol("fValue", "LREAL", 40 * i + 8, 8, ("ElementName", "Value")), Symbol("sName", "STRING(20)", 40 * i + 16, 21, ("ElementName", "Name")));
            byte[] symbols = Symbol("aRecords", "ARRAY [1..3] OF ST_Record", 0, 120, null, Record(0), Record(1), Record(2));
            byte[] image = new byte[120];
            for (int i = 0; i < 3; i++)
                Bytes((short)(i + 1), new byte[6], 1.5 * (i + 1), ("rec" + (i + 1), 21)).CopyTo(image, 40 * i);
            byte[] request = Bytes((short)2, ("c", 256), symbols.Length, symbols, DateTime.UtcNow.ToFileTimeUtc(), image.Length, image);   // NoSQLDBType.Binary

            Status(await Server.Call("NoSqlCmdAsync", ADSRDWRT_NOSQLCMD, Connection, request, 64), Done);
        }

        private async Task<uint> FindAsync(string projection)
        {
            // Sorting by ID keeps the documents in order 1, 2, 3 for index-based reads.
            return BitConverter.ToUInt32(Status(await Cmd(Find, "c", filter: "{}", sort: "{\"ID\":1}", project: projection), DoneWithData).GetBytes(), DataAt);
        }

        /// <summary>
        /// Reads records into the controller, validated against a controller symbol when one is named.
        /// </summary>
        private async Task<byte[]> ReadRecordsAsync(uint handle, int start, int count, string symbol)
        {
            // Validation needs a controller symbol, so an empty name reads plain records.
            bool validate = symbol != "";
            // handle, start index, record count, reserved, symbol: net id, name, port; byte alignment, delete data, validate
            var reply = await Read(0, 200, handle, start, count, 0, (validate ? "127.0.0.1.1.1" : "", 24), (symbol, 256), (ushort)(validate ? 851 : 0), (byte)8, false, validate);
            // The record bytes follow the DataAt header.
            return Status(reply, DoneWithData).GetBytes().Skip(DataAt).ToArray();
        }

        /// <summary>
        /// Documents read as text (ReadDataAsStream), each in a field of 100 characters and its end.
        /// </summary>
        private async Task<string[]> JsonAsync(uint handle, uint start, uint count)
        {
            // Each document takes 101 bytes, 100 characters and a terminator, so document i starts
            // at DataAt + 101 * i. A count of 5 needs 505 bytes.
            byte[] reply = Status(await Server.Call("ReadDataAsStream", ADSRDWRT_READDATAASSTRING, 0, Bytes(handle, start, count, 100u), DataAt + 101 * count), DoneWithData).GetBytes();
            // Empty slots past the documents found are dropped, so asking for more documents than
            // exist returns fewer.
            return Enumerable.Range(0, (int)count).Select(i => PlcData.ReadString(reply, DataAt + 101 * i, 101)).Where(t => t != "").ToArray();
        }
    }
}
