/*
 * Starts the server in this process against a StandInRuntime and adds SQL Server and Oracle
 * databases through the same ADS requests a controller sends, all pointing at a loopback port with
 * no listener. InitializeAsync runs before each test and yields the database ids every test uses;
 * DisposeAsync stops the server and runtime. The tests read the plug-in list and connection string
 * scripts, and compare the connection string the server builds with what each driver's own builder
 * parses. They also check that a failed open arrives as a database error and that generated SELECT
 * text uses each plug-in's quoting.
 */
using System.Data.Common;
using System.Reflection;
using System.Runtime.Loader;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Core.Server;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.DBTypeDefinition;
using TwinCAT.Ads;
using Xunit;
using static TF6420DBSrv.ADSCommunication.ADSSrvConstants;
using static TF6420DBSrv.Tests.SqlRequests;

namespace TF6420DBSrv.Tests
{
    /// <summary>
    /// The SQL Server (MsSQL) and Oracle plug-ins in a server started in this process. No such
    /// database server is at hand, so the databases added as a controller adds them point at a
    /// loopback port where nothing listens.
    /// </summary>
    [Collection("Server")]
    public class MsSqlOracleTests : IAsyncLifetime
    {
        /// <summary>
        /// Plug-in type ids, used both in the ConfigAdd request and as the expected ids in the
        /// extension list.
        /// </summary>
        private const int MsSqlTypeId = 2, OracleTypeId = 19;

        private StandInRuntime _runtime;
        private InProcessServer _server;
        private ControllerClient _controller;
        private int _closedPort;
        /// <summary>
        /// The three SQL Server databases differ only in authentication: user and password,
        /// integrated with no user, and a record without the trailing integrated-security block.
        /// </summary>
        private uint _msSql, _msSqlIntegrated, _msSqlOldClient, _oracle;

        public async Task InitializeAsync()
        {
            (_runtime, _server) = await StartAsync(() => { });
            _controller = new ControllerClient(_runtime);
            // A free port with no listener, so every connection attempt against these databases
            // fails.
            _closedPort = ServerPaths.FreeTcpPort();
            // SQL Server: server, provider, database, user, password, authentication, then integrated
            // security, driver type, mechanism (0 none, 1 user/password) and encrypt/trust flags
            byte[] msSql(bool auth, string integrated, short mechanism) => Bytes(Str($"127.0.0.1,{_closedPort}", "", "tcdb", auth ? "tc" : "", auth ? "p'w=1" : ""), auth,
                integrated == null ? new byte[0] : Bytes((integrated, 81), (short)0, mechanism, (byte)1, (byte)1));
            _msSql = await AddDatabase(MsSqlTypeId, msSql(true, "", 1));
            _msSqlIntegrated = await AddDatabase(MsSqlTypeId, msSql(false, "", 0));
            _msSqlOldClient = await AddDatabase(MsSqlTypeId, msSql(true, null, 0));
            // The Oracle fields start with the port as an integer, followed by six 256-byte
            // strings and a final byte.
            _oracle = await AddDatabase(OracleTypeId, Bytes(_closedPort, Str("127.0.0.1", "FREEPDB1", "TCP", "TC", "scott", "ti=ger"), (byte)1));
            // SqlClient waits 15 s by default; a short connect timeout as an additional parameter
            byte[] para = Bytes(1L, 0L, Str("Connect Timeout", "2"));
            // ConfigAddPara must return a 32-bit 0, and the Connect Timeout of 2 then shows up
            // later in the driver's parsed string.
            Assert.Equal(0u, U32(await _server.Call("XmlConfigAddPara", ADSRDWRT_CONFIGADDPARA, _msSql, para, 4), 0));
        }

        public Task DisposeAsync()
        {
            _controller?.Dispose();
            return StopAsync(_server, _runtime);
        }

        [Fact]
        public void Plugins_are_listed_with_their_connection_string_scripts()
        {
            var extensions = _controller.Read(ADSREAD_DBTYPEEXTENSIONS, 0, 20 * 341);
            // Each extension entry is 341 bytes, with the type id as an Int32 at offset 0 and the
            // display name as an 81-byte string at offset 4.
            var ids = Enumerable.Range(0, extensions.Data.Length / 341).Select(i => BitConverter.ToInt32(extensions.Data, i * 341)).ToList();

            Assert.Equal("MS SQL Server", PlcData.ReadString(extensions.Data, ids.IndexOf(MsSqlTypeId) * 341 + 4, 81));
            Assert.Equal("Oracle ODP", PlcData.ReadString(extensions.Data, ids.IndexOf(OracleTypeId) * 341 + 4, 81));
            foreach (int id in new[] { MsSqlTypeId, OracleTypeId })
            {
                var script = _controller.Read(ADSREAD_CONNSTRINGSCRIPT, (uint)id, 8192);
                Assert.Equal(AdsErrorCode.NoError, script.Error);
                // The script arrives length-prefixed, which BinaryReader.ReadString decodes before
                // the text is parsed.
                var parsed = new ConnectionStringBuilder(new BinaryReader(new MemoryStream(script.Data)).ReadString());
                Assert.Equal(id, parsed.DBTypeID);
                Assert.Contains(parsed.Entries, e => e.Key == "Authentication_Password");
            }
        }

        [Fact]
        public void Connection_string_of_a_configured_database_is_the_one_the_driver_parses()
        {
            DbConnectionStringBuilder ms = DriverBuilder(_msSql), integrated = DriverBuilder(_msSqlIntegrated), oldClient = DriverBuilder(_msSqlOldClient), ora = DriverBuilder(_oracle);

            // The quote and equals sign in the password must survive the built string, so the
            // driver parses them back unchanged.
            Assert.Equal(($"127.0.0.1,{_closedPort}", "tcdb", "tc", "p'w=1", false), ((string)ms["Data Source"], (string)ms["Initial Catalog"], (string)ms["User ID"], (string)ms["Password"], (bool)ms["Integrated Security"]));
            Assert.Equal(("True", true, 2), (ms["Encrypt"].ToString(), (bool)ms["TrustServerCertificate"], (int)ms["Connect Timeout"]));
            // With authentication off and mechanism 0, the user is empty and Integrated Security
            // is true. Without the block, the user stays and Integrated Security is false.
            Assert.Equal(("", true), ((string)integrated["User ID"], (bool)integrated["Integrated Security"]));
            Assert.Equal(("tc", false), ((string)oldClient["User ID"], (bool)oldClient["Integrated Security"]));
            // The Oracle plug-in turns host, port, protocol and service name into a full connect
            // descriptor.
            Assert.Equal($"(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=127.0.0.1)(PORT={_closedPort})))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=FREEPDB1)))", ora["Data Source"]);
            Assert.Equal(("scott", "ti=ger"), ((string)ora["User Id"], (string)ora["Password"]));
        }

        [Fact]
        public async Task Opening_a_closed_port_reaches_the_controller_as_database_error()
        {
            foreach (uint database in new[] { _msSql, _oracle })
            {
                // Opening against the closed port must come back with status Error, for both
                // plug-ins alike.
                var response = Status(await _server.Call("SQLDBConOpenAsync", ADSRDWRT_SQLDBCONOPEN, 0, Bytes(database), 14), AdsStatusReqResponse.E_Status.Error);

                Assert.Equal(TF6420DBSrv.Errors.TcDBSrvException.E_ErrorType.DataBaseError, response.ErrorType);
                // Only the top half of the HRESULT is compared: the failure bit 0x80000000 plus
                // the database facility shifted left by 16. The low 16 bits may vary with the
                // driver's failure.
                Assert.Equal(0x80000000u | ((uint)TF6420DBSrv.Errors.HRESULT.E_Facility.eTcDBSrv_DB << 16), (uint)response.ErrorID.Value & 0xFFFF0000u);   // database facility
            }
        }

        [Theory]
        [InlineData(MsSqlTypeId, "dbo", "SELECT [id], [value] FROM [dbo].[tbl_data]")]
        [InlineData(OracleTypeId, "TC", "SELECT \"id\", \"value\" FROM \"TC\".\"tbl_data\"")]
        public async Task Sql_text_is_built_in_the_dialect_of_the_plugin(int typeId, string schema, string expected)
        {
            // Describes a SELECT of columns id and value from tbl_data in the given schema, with
            // the column names as 51-byte fields.
            byte[] request = Bytes(0, new byte[4], 0, 2, Str(schema, "tbl_data"), ("id", 51), ("value", 51));

            var (error, data) = _controller.ReadWrite(ADSRDWRT_CREATESQLCMD, (uint)typeId, request, 64);

            Assert.Equal(AdsErrorCode.NoError, error);
            // The response holds the generated command's handle at offset 10 and the text length
            // at offset 18. The text itself is read back through ReadDataAsync using that handle.
            int textLength = BitConverter.ToInt32(data, 18);
            var rows = await _server.Call("ReadDataAsync", ADSRDWRT_SQLDBREADDATA, 0, Bytes(BitConverter.ToUInt32(data, 10), 0, 1, (byte)8, true), (uint)textLength);
            // Trimming removes the padding, so only the quoting differs between plug-ins: brackets
            // for SQL Server, double quotes for Oracle.
            Assert.Equal(expected, PlcData.ReadString(rows.GetBytes(), 0, textLength).Trim());
        }

        /// <summary>
        /// Concatenates each value as a 256-byte PLC string field.
        /// </summary>
        private static byte[] Str(params string[] values) => values.SelectMany(v => PlcData.String(v, 256)).ToArray();

        /// <summary>
        /// Adds a temporary database as a controller does (ConfigAdd, offset 1) and returns its id.
        /// </summary>
        private async Task<uint> AddDatabase(int dbType, byte[] fields)
        {
            // Prefixes the fields with a zero short and the type id as a short; the 4-byte reply
            // holds the new database id.
            return U32(await _server.Call("XmlConfigAdd", ADSRDWRT_CONFIGADD, 1, Bytes((short)0, (short)dbType, fields), 4), 0);
        }

        /// <summary>
        /// The connection string the server's connector for the database opens with, in the
        /// connection string builder of the driver the plug-in loads.
        /// </summary>
        private DbConnectionStringBuilder DriverBuilder(uint database)
        {
            // Private members are reached by reflection, so renaming CreateAsyncDbConnector or
            // _dbTypeAssemblies breaks this helper at run time, not at compile time.
            TcDbServer server = _server.Server;
            var connector = (AsyncDBConnector)typeof(TcDbServer).GetMethod("CreateAsyncDbConnector", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(server, new object[] { server.ConfigurationData.DatabaseList[database] });
            var plugins = (List<DBTypeAssembly>)typeof(TcDbServer).GetField("_dbTypeAssemblies", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(server);
            DBTypeAssembly plugin = plugins.First(p => p.DBType.DBTypeID == (int)server.ConfigurationData.DatabaseList[database].DBType);
            string driver = plugin.DBType.DBTypeID == MsSqlTypeId ? "Microsoft.Data.SqlClient" : "Oracle.ManagedDataAccess";
            // The driver is loaded from the plug-in's own AssemblyLoadContext, so the builder
            // comes from the driver assembly the plug-in uses. The first type whose name ends in
            // ConnectionStringBuilder and that derives from DbConnectionStringBuilder is taken.
            Type type = AssemblyLoadContext.GetLoadContext(plugin.DLL).LoadFromAssemblyName(new AssemblyName(driver)).GetTypes().First(t => t.Name.EndsWith("ConnectionStringBuilder") && t.IsSubclassOf(typeof(DbConnectionStringBuilder)));
            // Passing the server's string to the driver builder's constructor makes the driver
            // parse it, so the asserts see the driver's reading of it.
            return (DbConnectionStringBuilder)Activator.CreateInstance(type, connector.CreateConnectionString());
        }
    }
}
