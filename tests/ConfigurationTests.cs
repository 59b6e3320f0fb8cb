/*
 * Tests the configuration layer without a server: reading and writing the XML file in versions 2.1
 * and 1.0, adding and deleting databases in the file, chunked upload and download of the file, the
 * verifier, the list of database plug-ins, and a device client built from the file. WriteConfig
 * fills the placeholders of a template, writes it into a temporary directory and pairs it with
 * AppConfig; every test then calls ReadConfigXML before using Config.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Configuration.Core;
using Xunit;

namespace TF6420DBSrv.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Template of a version 2.1 file; {LOGPATH} and {DBFILE} are replaced by WriteConfig
        /// before the file is written.
        /// </summary>
        internal const string ConfigV21 = @"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>
<Configuration>
	<Header><Configurator>test</Configurator><Timestamp>2026-01-01T00:00:00</Timestamp><FileVersion>2.1</FileVersion><TargetSystemNetID>127.0.0.1.1.1</TargetSystemNetID></Header>
	<GlobalConfig>
		<GCfg Name=""LogMode"">1</GCfg>
		<GCfg Name=""LogPath"">{LOGPATH}</GCfg>
		<GCfg Name=""MaxLogFileSize"">10</GCfg>
		<GCfg Name=""DBCommandTimeout"">30</GCfg>
		<GCfg Name=""MaxStringLength"">256</GCfg>
		<GCfg Name=""AdsStringEncoding"">UTF-8</GCfg>
	</GlobalConfig>
	<BaseConfig>
		<DataStores><Databases>
			<Database Type=""18"" Name=""SQLiteDB""><DBId>1</DBId><DBServer>{DBFILE}</DBServer></Database>
		</Databases></DataStores>
		<Devices>
			<AdsDevice Name=""PLC1""><DeviceId>1</DeviceId><NetID>127.0.0.1.1.1</NetID><Port>851</Port><ADSReadWriteSetting>1</ADSReadWriteSetting><Timeout>2000</Timeout></AdsDevice>
		</Devices>
		<AutoLogGroups>
			<AutoLogGroup Name=""Group1"">
				<AutoLogGrpID>1</AutoLogGrpID>
				<StartUp>MANUAL</StartUp>
				<Direction>DeviceAsSource</Direction>
				<WriteSettings><WriteMode>RINGBUFFER_COUNT</WriteMode><RingBuffPara>5</RingBuffPara><RingBuffParaUnit>Rows</RingBuffParaUnit></WriteSettings>
				<SamplingSettings><SamplingMode>CYCLIC</SamplingMode><SamplingRate>100</SamplingRate></SamplingSettings>
				<Database><DBId>1</DBId><DBTable Name=""tbl_autolog""><ID>1</ID><TableMode>STANDARD</TableMode><FailoverTableName></FailoverTableName></DBTable></Database>
				<Device><DeviceId>1</DeviceId><Timeout>2000</Timeout></Device>
				<Symbols>
					<AdsSymbol ID=""1"" Type=""INT"" IGroup=""0"" IOffset=""0"" BitSize=""16"" AllocationName=""MAIN.nCounter"">MAIN.nCounter</AdsSymbol>
				</Symbols>
			</AutoLogGroup>
		</AutoLogGroups>
	</BaseConfig>
</Configuration>";

        /// <summary>
        /// In-memory application settings; the 1.0 test shows that MaxStringLength here (64)
        /// applies when the file itself has no such entry.
        /// </summary>
        internal static IConfiguration AppConfig()
        {
            return new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Old_Configuration:MaxByteArrayLength"] = "128",
                ["Old_Configuration:MaxStringLength"] = "64",
            }).Build();
        }

        /// <summary>
        /// Writes config.xml with the log path set to the directory and the database file set to
        /// test.db in it; the returned object has not read the file yet.
        /// </summary>
        internal static ConfigurationFile WriteConfig(string dir, string xml)
        {
            string path = Path.Combine(dir, "config.xml");
            File.WriteAllText(path, xml.Replace("{LOGPATH}", dir).Replace("{DBFILE}", Path.Combine(dir, "test.db")));
            return new ConfigurationFile(AppConfig(), path);
        }

        [Fact]
        public void ConfigFile_V21_WrittenAndReadBackEqual()
        {
            string dir = TestPaths.NewTempDir();
            ConfigurationFile cfg = WriteConfig(dir, ConfigV21);
            Assert.True(cfg.ReadConfigXML());
            // Added only in memory, so the next write is what places it in a file.
            Database mysql = new Database { ID = 2, Name = "Maria", DBType = E_DatabaseType.NET_MySQL, ServerName = "localhost", DatabaseName = "db", UserID = "me", Password = "pa$$", Authentication = true };
            cfg.Config.DatabaseList.Add(2, mysql);

            string copy = Path.Combine(dir, "copy.xml");
            Assert.True(cfg.WriteConfigXML(copy, "127.0.0.1.1.1"));
            // The password must not appear in plain text in the written file, yet reading it back
            // below restores it.
            Assert.DoesNotContain("pa$$", File.ReadAllText(copy));

            var read = new ConfigurationFile(AppConfig(), copy);
            Assert.True(read.ReadConfigXML());
            Assert.Equal("2.1", read.FileVersion);
            TF6420ConfigData c = read.Config;
            // The placeholder was replaced with the full path of test.db, which survives the round
            // trip.
            Assert.Equal(Path.Combine(dir, "test.db"), c.DatabaseList[1].ServerName);
            Assert.Equal(E_DatabaseType.SQLite, c.DatabaseList[1].DBType);
            Assert.Equal("pa$$", c.DatabaseList[2].Password);
            Assert.Equal("me", c.DatabaseList[2].UserID);
            Assert.Equal(851u, c.AdsDeviceList[1].DevicePort);
            Assert.Equal("PLC1", c.AdsDeviceList[1].Name);
            Assert.Equal("127.0.0.1.1.1", c.AdsDeviceList[1].NetID);
            IAutoLogGroup g = c.AutoLogGroupList[1];
            Assert.Equal(E_WriteMode.RINGBUFFER_COUNT, g.WriteMode);
            Assert.Equal(5u, g.RingBuffParameter);
            Assert.Equal(100u, g.CycleTime);
            Assert.Equal("tbl_autolog", c.TableList[1].TableName);
            Assert.Equal("MAIN.nCounter", c.SymbolsList[1][0].Name);
            Assert.Equal("UTF-8", c.DBSrvSettings.AdsStringEncoding);
        }

        [Fact]
        public void ConfigFile_UnknownVersionIsRefused()
        {
            // Only the version number differs from a valid file, so 3.0 alone makes the read fail.
            ConfigurationFile cfg = WriteConfig(TestPaths.NewTempDir(), ConfigV21.Replace("<FileVersion>2.1", "<FileVersion>3.0"));
            Assert.False(cfg.ReadConfigXML());
        }

        [Fact]
        public void ConfigFile_V10_ReadAndConverted()
        {
            const string v10 = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Configuration>
	<Log>1</Log><LogPath MaxFileLength=""5"">{LOGPATH}</LogPath><StartUp>Manual</StartUp>
	<Databases><Database Type=""SQLite"" ValueType=""DOUBLE"" Name=""Old""><DBId>3</DBId><DBUrl>{DBFILE}</DBUrl></Database></Databases>
	<AdsDevices><AdsDevice><AdsId>1</AdsId><NetID>127.0.0.1.1.1</NetID><Port>851</Port><Timeout>1000</Timeout></AdsDevice></AdsDevices>
</Configuration>";
            string dir = TestPaths.NewTempDir();
            ConfigurationFile cfg = WriteConfig(dir, v10);
            Assert.True(cfg.ReadConfigXML());
            // The old layout is recognised as version 1.0 without a FileVersion entry.
            Assert.Equal(ConfigurationFile.ConfigurationFileType.FileType1_0, cfg.ConfigFileType);
            IDatabase db = cfg.Config.DatabaseList[3];
            Assert.Equal(E_DatabaseType.SQLite, db.DBType);
            // In a 1.0 file, ValueType DOUBLE is read as Alphanumeric.
            Assert.Equal(E_ValueType.Alphanumeric, db.DBValueType);
            Assert.Equal(Path.Combine(dir, "test.db"), db.ServerName);
            // The 1.0 file has no MaxStringLength, so the 64 from AppConfig is used.
            Assert.Equal(64, cfg.Config.DBSrvSettings.MaxStringLength);
            // an OCI database added to the 1.0 file keeps its type
            cfg.AddDatabaseConfig(new Database { ID = 7, DBType = E_DatabaseType.OCI_Oracle, ServerName = "s" }, "Oci");
            // AddDatabaseConfig changes the file itself, so a fresh read sees database 7.
            Assert.True(cfg.ReadConfigXML());
            Assert.Equal(E_DatabaseType.OCI_Oracle, cfg.Config.DatabaseList[7].DBType);

            // The data is converted and the file type set before writing, and the reread checks
            // that the 2.0 copy keeps the database path.
            cfg.Config.Convert(ConfigurationFile.ConfigurationFileType.FileType1_0, ConfigurationFile.ConfigurationFileType.FileType2_0);
            string copy = Path.Combine(dir, "v2.xml");
            cfg.ConfigFileType = ConfigurationFile.ConfigurationFileType.FileType2_0;
            Assert.True(cfg.WriteConfigXML(copy, ""));
            var read = new ConfigurationFile(AppConfig(), copy);
            Assert.True(read.ReadConfigXML());
            Assert.Equal(Path.Combine(dir, "test.db"), read.Config.DatabaseList[3].ServerName);
        }

        [Fact]
        public void ConfigFile_DatabaseAddedAndDeleted()
        {
            ConfigurationFile cfg = WriteConfig(TestPaths.NewTempDir(), ConfigV21);
            Assert.True(cfg.ReadConfigXML());
            cfg.AddDatabaseConfig(new Database { ID = 7, DBType = E_DatabaseType.NET_MySQL, ServerName = "h", UserID = "u", Password = "secret7", Authentication = true }, "Added");
            // Adding writes straight to the file at ConfigPath, again without the password in
            // plain text.
            Assert.DoesNotContain("secret7", File.ReadAllText(cfg.ConfigPath));
            Assert.True(cfg.ReadConfigXML());
            Assert.Equal("Added", cfg.Config.DatabaseList[7].Name);
            Assert.Equal("secret7", cfg.Config.DatabaseList[7].Password);
            // a password given as a password parameter, as the controller's add request gives it
            var pdb = new Database { ID = 8, DBType = E_DatabaseType.NET_MySQL, ServerName = "h", UserID = "u", Authentication = true };
            // Here the password arrives only as a connection string parameter of type password and
            // must still be stored and read back.
            pdb.ParameterList.Add(new ConnStringParameter("PWD", "secret8", ConnStringParameter.ConnStringParameterType.password));
            cfg.AddDatabaseConfig(pdb, "Pwd");
            Assert.True(cfg.ReadConfigXML());
            Assert.Equal("secret8", cfg.Config.DatabaseList[8].Password);

            // Deleting database 7 must leave database 1 in the file.
            cfg.DeleteDatabase(7);
            Assert.True(cfg.ReadConfigXML());
            Assert.False(cfg.Config.DatabaseList.ContainsKey(7));
            Assert.True(cfg.Config.DatabaseList.ContainsKey(1));
        }

        [Fact]
        public void BaseObject_SerializedAndDeserialized()
        {
            var db = new Database { ID = 4, Name = "Obj", DBType = E_DatabaseType.SQLite, ServerName = "/tmp/x.db" };
            // A single database object is serialized and rebuilt by object type without a
            // configuration file.
            string xml = TF6420BaseObjectXMLSerializer.Serialize(db);
            var back = (IDatabase)TF6420BaseObjectXMLSerializer.Deserialize(xml, E_DBSrvObjType.Database, true);
            Assert.Equal("Obj", back.Name);
            Assert.Equal(E_DatabaseType.SQLite, back.DBType);
            Assert.Equal("/tmp/x.db", back.ServerName);
        }

        [Fact]
        public void ConfigFile_UploadedAndDownloadedInChunks()
        {
            // The file starts as a bare element, so the database checked below can only come from
            // the upload.
            ConfigurationFile cfg = WriteConfig(TestPaths.NewTempDir(), "<x/>");
            byte[] xml = Encoding.UTF8.GetBytes(ConfigV21.Replace("{LOGPATH}", Path.GetTempPath()).Replace("{DBFILE}", "up.db"));
            // Sends the file in 1000-byte pieces with offset 0; a 2500-byte file, for example,
            // goes as 1000, 1000 and 500 bytes, and each answer is a four-byte status of 0.
            for (int i = 0; i < xml.Length; i += 1000)
            {
                Assert.Equal(0u, BitConverter.ToUInt32(cfg.UploadConfigXML(0, xml.AsMemory(i, Math.Min(1000, xml.Length - i)))));
            }
            // Offsets 1 and 2 follow the data; after both, the uploaded file is in effect, as the
            // database path shows.
            Assert.Equal(0u, BitConverter.ToUInt32(cfg.UploadConfigXML(1, default)));
            Assert.Equal(0u, BitConverter.ToUInt32(cfg.UploadConfigXML(2, default)));
            Assert.Equal("up.db", cfg.Config.DatabaseList[1].ServerName);

            // The start request of 8 bytes returns the file length in bytes 4 to 7.
            byte[] head = cfg.DownloadConfigXML(0, 8);
            int length = (int)BitConverter.ToUInt32(head, 4);
            var file = new List<byte>();
            while (file.Count < length)
            {
                // Each 516-byte read carries a 4-byte prefix and 512 file bytes; a 1300-byte file,
                // for example, takes three reads, and Take(length) drops the extra bytes of the
                // last one.
                file.AddRange(cfg.DownloadConfigXML(1, 516).Skip(4));
            }
            // Offset 2 closes the download before the length check below.
            cfg.DownloadConfigXML(2, 4);
            Assert.Equal(File.ReadAllBytes(cfg.ConfigPath), file.Take(length));
            // A start request with 12 bytes instead of 8 answers status 1.
            Assert.Equal(1u, BitConverter.ToUInt32(cfg.DownloadConfigXML(0, 12), 0));
        }

        [Fact]
        public void Verifier_WarnsAboutOleDb()
        {
            var data = new TF6420ConfigData();
            // Both databases are MS_Server; only the driver type differs, so exactly one warning
            // is expected.
            data.DatabaseList.Add(1, new Database { ID = 1, DBType = E_DatabaseType.MS_Server, DriverType = E_DriverType.OleDB });
            data.DatabaseList.Add(2, new Database { ID = 2, DBType = E_DatabaseType.MS_Server, DriverType = E_DriverType.SqlClient });
            var warnings = new ConfigurationVerifier().Verify(data).ToList();
            Assert.Single(warnings);
            Assert.Equal("Warning: OleDb not supported", warnings[0].Message);
        }

        [Fact]
        public void SupportedDBTypes_WrittenAndRead()
        {
            string path = Path.Combine(TestPaths.NewTempDir(), "SupportedDBTypes.xml");
            var cfg = new SupportedDBsConfig();
            cfg.AddConfig("A.dll", true);
            cfg.AddConfig("B.dll", false);
            cfg.WriteConfig(path);

            var read = new SupportedDBsConfig();
            read.ReadConfig(path);
            Assert.True(read.FileExist);
            // Enabled flags survive the file round trip per plug-in name.
            Assert.True(read.IsEnabled("A.dll"));
            Assert.False(read.IsEnabled("B.dll"));
            // A name missing from the file counts as not enabled.
            Assert.False(read.IsEnabled("C.dll"));

            var fromBytes = new SupportedDBsConfig();
            fromBytes.ReadConfig(read.CreateByteStream());
            // Reading from the byte stream keeps both entries in their written order.
            Assert.Equal(new[] { "A.dll", "B.dll" }, fromBytes.AllDBs.Select(d => d.DBTypeDllName));
        }

        [Fact]
        public void AdsDevice_ClientReadsControllerSymbol()
        {
            SharedStandIn.Ensure();
            ConfigurationFile cfg = WriteConfig(TestPaths.NewTempDir(), ConfigV21);
            Assert.True(cfg.ReadConfigXML());
            using TwinCAT.Ads.AdsClient client = ((ADSDevice)cfg.Config.AdsDeviceList[1]).CreateTcClient();
            var value = new byte[2];
            // Reads two bytes at offset 0 of index group 0x4040; the returned count must be 2 and
            // the value 42.
            Assert.Equal(2, client.Read(0x4040, 0, value));
            Assert.Equal(42, BitConverter.ToInt16(value));
        }
    }
}
