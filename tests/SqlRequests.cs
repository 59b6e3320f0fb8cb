using System.Data.Common;
using System.Reflection;
using System.Text;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Core.Server;
using TwinCAT.Ads;
using TwinCAT.Ams;
using Xunit;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// The requests of the licensed database jobs as a controller sends them, made on an in-process
    /// server behind the licence check, and the reading of the test databases; shared by the MySQL,
    /// PostgreSQL, ODBC and file database tests.
    /// </summary>
    internal static class SqlRequests
    {
        public const uint SQLDBCONOPEN = 0x10001101, SQLDBCONCLOSE = 0x10001102, SQLDBCMD = 0x10001200, SQLDBCMDNODATARETURN = 0x10001210,
            SQLSTOREDPROC = 0x10001300, SQLEXEC = 0x10001301, SQLGETSTOREDPROCVAL = 0x10001302, SQLSTOREDPROCCONFIGURATOR = 0x10001303, SQLSTOREDPROCVOID = 0x10001310,
            SQLDBREADDATA = 0x10001400, DBINFO = 0x10001500, PLCDBWRITE = 0x10002100, PLCDBREAD = 0x10002200, PLCDBCREATETABLE = 0x10002301,
            PLCDBCREATEDATABASE = 0x10002302, PLCAUTOLOG = 0x10002400, PLCDBCOMMAND = 0x10002500, PLCDBCMDEXECUTE = 0x10002501,
            SELECTNOTIFICATION = 0x10006001, SELECTNOTIFICATIONSTATUS = 0x10006002;
        public const short UPDATE = 0, APPEND = 1, RINGBUFFER_TIME = 2, RINGBUFFER_COUNT = 3;
        // stored-procedure parameter directions and column types
        public const short Input = 0, Output = 1, InputOutput = 2, Integer = 1, TinyInt = 3, Float = 6, NText = 9, NVarChar = 12;

        /// <summary>
        /// Writes a 2.1 configuration with the databases, then starts a runtime stand-in and an
        /// in-process server on it.
        /// </summary>
        public static Task<(StandInRuntime, InProcessServer)> StartAsync(params Database[] databases) => StartAsync(() =>
        {
            var cfg = new ConfigurationFile(ConfigurationTests.AppConfig(), ServerPaths.ConfigFile) { FileVersion = "2.1" };
            cfg.Config.DBSrvSettings = new ServerSettings(false);
            foreach (Database db in databases)
                cfg.Config.DatabaseList.Add(db.ID, db);
            Assert.True(cfg.WriteConfigXML(ServerPaths.ConfigFile, "127.0.0.1.1.1"));
        });

        public static async Task<(StandInRuntime, InProcessServer)> StartAsync(Action writeConfiguration)
        {
            ServerPaths.ResetServerFiles();
            Directory.CreateDirectory(Path.GetDirectoryName(ServerPaths.ConfigFile));
            writeConfiguration();
            StandInRuntime runtime = StandInRuntime.Start();
            try
            {
                return (runtime, await InProcessServer.StartAsync(runtime));
            }
            catch
            {
                runtime.Dispose();
                throw;
            }
        }

        public static Task StopAsync(InProcessServer server, StandInRuntime runtime)
        {
            server?.Dispose();
            runtime?.Dispose();
            ServerPaths.ResetServerFiles();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The ADO.NET connection string of a test database, from its environment variable (set by .ci/run).
        /// </summary>
        public static DbConnectionStringBuilder Env(string name) => new DbConnectionStringBuilder
        {
            ConnectionString = Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} (a test database's connection string, set by .ci/run) is not set")
        };

        /// <summary>
        /// Request bytes as the controller lays them out: uint/int 4, short/ushort 2, double 8,
        /// bool/byte 1, (text, length) a fixed string field, string a zero-terminated text, byte[] as is.
        /// </summary>
        public static byte[] Bytes(params object[] fields)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            foreach (object f in fields)
            {
                switch (f)
                {
                    case uint u: w.Write(u); break;
                    case int i: w.Write(i); break;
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

        public static Task<AdsReqResponse> Call(this InProcessServer server, string handler, uint group, uint offset, byte[] data, uint readLength = 10)
            => server.InvokeHandlerAsync(handler, group, offset, data, readLength);

        public static AdsStatusReqResponse Status(AdsReqResponse r, AdsStatusReqResponse.E_Status expected = AdsStatusReqResponse.E_Status.Done)
        {
            var s = Assert.IsType<AdsStatusReqResponse>(r);
            Assert.True(s.Status == expected, $"status {s.Status}, error 0x{s.ErrorID.Value:X8} {s.ErrorMsg}");
            return s;
        }

        public static uint U32(AdsReqResponse r, int offset) => BitConverter.ToUInt32(r.GetBytes(), offset);

        public static string UniqueName(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 12);

        public static async Task<uint> Open(this InProcessServer server, uint dbId)
            => U32(Status(await server.Call("SQLDBConOpenAsync", SQLDBCONOPEN, 0, Bytes(dbId), 14), AdsStatusReqResponse.E_Status.Running), 10);

        public static Task<AdsReqResponse> Close(this InProcessServer server, uint handle) => server.Call("SqlDbConClose", SQLDBCONCLOSE, 0, Bytes(handle));

        public static Task<AdsReqResponse> Cmd(this InProcessServer server, uint handle, string sql, uint group = SQLDBCMD) => server.Call("SqlCmdAsync", group, handle, Bytes(sql), 18);

        /// <summary>
        /// The controller fetches the rows of a result handle (SQLSELECT: handle, index, count, alignment, release).
        /// </summary>
        public static async Task<byte[]> FetchRows(this InProcessServer server, AdsReqResponse r, uint count, uint readLength, byte align = 8)
        {
            byte[] header = Status(r, AdsStatusReqResponse.E_Status.Done_WithData).GetBytes();
            Assert.Equal(count, BitConverter.ToUInt32(header, 14));
            AdsReqResponse rows = await server.Call("ReadDataAsync", SQLDBREADDATA, 0, Bytes(BitConverter.ToUInt32(header, 10), 0u, count, align, true), readLength);
            Assert.Equal(AdsErrorCode.NoError, rows.ADSReturnCode);
            return rows.GetBytes();
        }

        /// <summary>
        /// Stores a value buffer (PLCDBWrite / ADDITEM) and returns its handle.
        /// </summary>
        public static async Task<uint> AddValue(this InProcessServer server, byte[] value)
            => U32(await server.Call("PLCDBWriteAddValueList", PLCDBWRITE, PLCDBIndexOffset.ADDITEM, value, 4), 0);

        // tDBWrite_Header: DBID, value handle, ring-buffer parameter, ADS port, write mode, symbol, DB name (symbol + "_db"), table
        public static async Task WriteByVar(this InProcessServer server, uint dbId, string table, string symbol, byte[] value, short mode, uint ringPara = 0)
            => Status(await server.Call("PLCDbWriteAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYVAR,
                Bytes(dbId, await server.AddValue(value), ringPara, (ushort)851, mode, (symbol, 256), (symbol + "_db", 256), (table, 256))));

        /// <summary>
        /// The server reads MAIN.fValue (LREAL) from the controller itself and appends it as "fValue" (PLCDBWrite / ADDITEMS:
        /// DBID, NetID, port, connection type (1 bySymbolName), timeout, ring-buffer parameter, table, symbol, DB name,
        /// index group, index offset, size, data type, bit size, write mode).
        /// </summary>
        public static async Task WriteFValueBySymbol(this InProcessServer server, uint dbId, string table)
            => Status(await server.Call("PLCDBWriteBySymbolAsync", PLCDBWRITE, PLCDBIndexOffset.ADDITEMS,
                Bytes(dbId, ("", 24), (ushort)851, (short)1, 5000u, 0u, (table, 256), ("MAIN.fValue", 256), ("fValue", 256), 0u, 0u, 0u, (short)0, (short)64, APPEND)));

        // DB name, table, DBID, order by (3 = Value), order type (1 = DESC); row: ID LINT, Timestamp DT, Name STRING(80), Value LREAL @96
        public static async Task<(long, string, double)[]> ReadByName(this InProcessServer server, uint dbId, string table, string name, uint count)
        {
            byte[] data = await server.FetchRows(await server.Call("PLCDBReadAsync", PLCDBREAD, PLCDBIndexOffset.ADDITEM, Bytes((name, 256), (table, 256), dbId, (short)3, (short)1), 18), count, count * 104);
            return Enumerable.Range(0, (int)count).Select(i => i * 104).Select(o => (BitConverter.ToInt64(data, o), PlcData.ReadString(data, o + 12, 81), BitConverter.ToDouble(data, o + 96))).ToArray();
        }

        // table, DBID, order type (1 = DESC), order by, pad, columns; row: Value LREAL, Name STRING(80), size 96
        public static async Task<(double, string)[]> ReadValueAndName(this InProcessServer server, uint dbId, string table, string orderBy, uint count)
        {
            byte[] data = await server.FetchRows(await server.Call("PLCDBReadStructAsync", PLCDBREAD, PLCDBIndexOffset.ADDALLBYSTRUCT,
                Bytes((table, 256), dbId, (short)1, (orderBy, 51), (byte)0, ("Value", 51), ("Name", 51)), 18), count, count * 96);
            return Enumerable.Range(0, (int)count).Select(i => i * 96).Select(o => (BitConverter.ToDouble(data, o), PlcData.ReadString(data, o + 8, 81))).ToArray();
        }

        // ST_Record array element: nId INT @0, fValue LREAL @8, sName STRING(20) @16, size 40
        public static byte[] Record(short id, double value, string name) => Bytes(id, new byte[6], value, (name, 21), new byte[3]);

        // DBID, value handle, table, column names
        public static async Task WriteRecords(this InProcessServer server, uint dbId, string table, params byte[][] records)
            => Status(await server.Call("PLCDbWriteStructAsync", PLCDBWRITE, PLCDBIndexOffset.ADDALLBYSTRUCT,
                Bytes(dbId, await server.AddValue(records.SelectMany(r => r).ToArray()), (table, 256), ("Num", 51), ("Value", 51), ("Name", 51))));

        /// <summary>
        /// Stores the value rows and the parameter list (PLCDBCommandPara: DBID, value handle, then per
        /// parameter name, size, type, 2 pad bytes) and returns the parameter list handle.
        /// </summary>
        public static async Task<uint> AddParameters(this InProcessServer server, uint dbId, byte[] rows, params (string Name, uint Size, short Type)[] parameters)
        {
            var info = new ReadWriteCallbackInfo(Bytes(new object[] { dbId, await server.AddValue(rows) }.Concat(parameters.SelectMany(p => new object[] { (p.Name, 256), p.Size, p.Type, (short)0 })).ToArray()),
                new ST_ADSInfo(E_ADSType.eADS_ReadWrite, new AmsAddress(AmsNetId.Local, 0), 1, PLCDBCOMMAND, 0, 4, 0));
            return U32(await server.Server.PLCDBCommandAddParaListAsync(info), 0);
        }

        public static Task<AdsReqResponse> Command(this InProcessServer server, uint handle, string sql) => server.Call("PLCDBCommandAsync", PLCDBCMDEXECUTE, handle, Encoding.UTF8.GetBytes(sql));

        // command rows: a DINT @0, b LREAL @8, c STRING(20) @16, size 40
        public static byte[] CmdRow(int a, double b, string c) => Bytes(a, new byte[4], b, (c, 21), new byte[3]);
        public static readonly (string, uint, short)[] CmdParameters = { ("a", 4, 4), ("b", 8, 11), ("c", 21, 12) };

        // column name[51], properties[81], length, E_ColumnType (0 BigInt, 6 Float, 8 DateTime, 12 NVarChar), attributes
        public static byte[] Column(string name, ushort type, uint length = 0, string property = "") => Bytes((name, 51), (property, 81), length, type, (short)0);
        public static readonly byte[] StandardColumns = Bytes(Column("ID", 0, 8, "IDENTITY(1,1)"), Column("Timestamp", 8, 4), Column("Name", 12, 80), Column("Value", 6, 8));

        public static Task<AdsReqResponse> CreateTable(this InProcessServer server, uint dbId, string table, byte[] columns)
            => server.Call("PLCDBTableCreateAsync", PLCDBCREATETABLE, dbId, Bytes((table, 256), columns));

        /// <summary>
        /// Schema records of the reply: name[128], type[16], length, read-only flag.
        /// </summary>
        public static IEnumerable<string> SchemaRecords(byte[] data, int offset = 0)
            => Enumerable.Range(0, (data.Length - offset) / 149).Select(i => offset + i * 149).Where(o => data[o] != 0)
                .Select(o => $"{PlcData.ReadString(data, o, 128)} {PlcData.ReadString(data, o + 128, 16)} {BitConverter.ToInt32(data, o + 144)}");

        // DBID, table name only, name; the reply holds up to 10 schema records
        public static async Task<IEnumerable<string>> TableSchema(this InProcessServer server, uint dbId, string table)
        {
            AdsReqResponse r = await server.Call("SQLGetTableSchemaAsync", DBINFO, SQLDBInfoIndexTable.DBInfo_GetTableXYSchema, Bytes(dbId, true, table), 10 * 149);
            Assert.Equal(AdsErrorCode.NoError, r.ADSReturnCode);
            return SchemaRecords(r.GetBytes());
        }

        // per stored-procedure parameter: direction, column type, size, name, pad
        public static byte[] SpParameters(params (short Direction, short Type, uint Size, string Name)[] parameters)
            => parameters.SelectMany(p => Bytes(p.Direction, p.Type, p.Size, (p.Name, 51), (byte)0)).ToArray();

        public static readonly byte[] SpAbc = SpParameters((Input, Integer, 4, "a"), (InputOutput, Float, 8, "b"), (Output, NVarChar, 21, "c"));

        // SQLSPNEWCONFIG: name, connection handle, pad, parameters; returns the configuration handle
        public static async Task<uint> SpConfig(this InProcessServer server, string procedure, uint connection, byte[] parameters)
            => U32(await server.Call("SqlSpCreateNewConfig", SQLEXEC, StoredProceduresOperationIndexTable.SQLSPNEWCONFIG, Bytes((procedure, 256), connection, 0u, parameters), 4), 0);

        public static Task<AdsReqResponse> SpRelease(this InProcessServer server, uint sp)
            => server.Call("SqlSpReleaseConfig", SQLEXEC, StoredProceduresOperationIndexTable.SQLSPRELEASECONFIG, Bytes(sp), 0);

        // DBID, name, parameters
        public static async Task<IEnumerable<string>> SpSchema(this InProcessServer server, uint dbId, string procedure, byte[] parameters)
        {
            AdsReqResponse r = await server.Call("SQLGetTableSchemaSPAsync", DBINFO, SQLDBInfoIndexTable.DBInfo_GetStoredProcedureNameSchema, Bytes(dbId, (procedure, 256), parameters), 10 * 149);
            Assert.Equal(AdsErrorCode.NoError, r.ADSReturnCode);
            return SchemaRecords(r.GetBytes());
        }

        /// <summary>
        /// The connection class of a driver the plug-in of the folder ships.
        /// </summary>
        public static Type DriverConnection(string pluginFolder, string dll, string type)
            => Assembly.LoadFrom(Path.Combine(ServerPaths.PluginDir, pluginFolder, dll)).GetType(type);

        /// <summary>
        /// Runs SQL on a test database through a driver's connection class; values as parameters
        /// named prefix + index (prefix null: positional).
        /// </summary>
        public static List<object[]> Query(Type connectionType, string connectionString, string sql, string prefix, object[] values)
        {
            using var conn = (DbConnection)Activator.CreateInstance(connectionType, connectionString);
            conn.Open();
            using DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter p = cmd.CreateParameter();
                if (prefix != null)
                    p.ParameterName = prefix + i;
                p.Value = values[i];
                cmd.Parameters.Add(p);
            }
            using DbDataReader reader = cmd.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }
    }
}
