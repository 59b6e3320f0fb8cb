/*
 * Connects the database server's connector interfaces to one MongoDB database and turns their
 * table, command, notification, NoSQL and ring-buffer calls into driver operations. Settings must
 * be assigned first. Connect then reads it to build the client and stores the client and database
 * handle in _client and _mongoDatabase, which every later call uses. Schemas are not inferred from
 * data. They come from one document per collection in the Tc3DatabaseServer_MetaData collection,
 * which CreateTable writes and a drop command removes. columnTypeDictionary turns their column
 * types into type names. Results leave as a DataSchema plus rows of plain .NET values from
 * ConvertToNeutralValue, or, on the NoSQL path, as a live driver fluent object in a single cell.
 * Failures are reported through DBTypeExtensionStatus and rethrown as DBTypeException through
 * ThrowDBTypeException.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TF6420DBSrv.DBTypeDefinition;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TF6420DBSrv.DBTypeExtension.MongoDB
{
    public partial class DBType_MongoDB : IDBType, IDBConnector, IDBConnectorNoSQL, ITcDBSrvConnector
    {
        // Static collection to track resolving assemblies and prevent recursion
        private static readonly Dictionary<string, string> AssemblyRedirects = new Dictionary<string, string>
        {
            { "System.Runtime.CompilerServices.Unsafe", "5.0.0.0" },
            { "System.Memory", "4.5.5" },
            { "System.Buffers", "4.5.1" }
        };
        /// <summary>
        /// Names of assemblies whose resolution is in progress. CurrentDomain_AssemblyResolve adds
        /// a name on entry and removes it in its finally block, so a nested request for the same
        /// name returns null instead of recursing. The set is static and shared by every instance
        /// of the class.
        /// </summary>
        private static readonly HashSet<string> ResolvingAssemblies = new HashSet<string>();

        /// <summary>
        /// A new source is created by each ExecuteQuery_Notification call and cancelled by
        /// ExecuteQuery_NotificationStop. A second run replaces the field, so a stop then reaches
        /// only the latest run.
        /// </summary>
        CancellationTokenSource NotificationCts;
        /// <summary>
        /// Holds one schema document per registered collection. GetTableSchemaByMetadata,
        /// GetCollectionsInMetadata, CreateTable, CreateDatabase and DeleteCollectionFromMetaData
        /// all address it by this name.
        /// </summary>
        const string TcDbSrvMetadataCollection = "Tc3DatabaseServer_MetaData";

        /// <summary>
        /// Connect assigns it before the ping test, so it is set even when the ping failed. State
        /// reports Open exactly while it is non-null.
        /// </summary>
        private IMongoClient _client;
        /// <summary>
        /// Database named by the Connection_Database setting. Every collection operation goes
        /// through this handle except CreateDatabase's, which uses its own.
        /// </summary>
        private IMongoDatabase _mongoDatabase;

        /// <summary>
        /// Maps a column type number, as stored in the metadata by casting ColumnType to int, to
        /// the .NET type name put into DataSchemaItem.TypeName. Several types collapse onto one
        /// name; for example 1, 2 and 3 all give "Int32". A stored type outside 0 to 17 makes the
        /// lookup in GetTableSchemaByMetadata throw KeyNotFoundException. The "Byte[]" entries
        /// decide where stored hex text is turned back into bytes on reading.
        /// </summary>
        private static Dictionary<int, string> columnTypeDictionary = new Dictionary<int, string>()
        {
            { 0 ,"Int64" },     // DSCT_INT64 
            { 1 ,"Int32" },     // DSCT_INT32
            { 2 ,"Int32" },     // DSCT_INT16
            { 3 ,"Int32" },     // DSCT_INT8
            { 4 ,"Boolean" },   // DSCT_BOOL
            { 5 ,"Double" },    // DSCT_FLOAT64
            { 6 ,"Double" },    // DSCT_FLOAT32
            { 7 ,"Double" },    // DSCT_DECIMAL
            { 8 ,"DateTime" },  // DSCT_DATETIME
            { 9 ,"String" },    // DSCT_STRING
            { 10 ,"String" },   // DSCT_TWINCAT_STRING
            { 11 ,"Byte[]" },   // DSCT_BINARY
            { 12 ,"String" },   // DSCT_XML
            { 13 ,"Byte[]" },   // DSCT_TWINCAT_POINTER
            { 14 ,"Byte[]" },   // DSCT_TWINCAT_REFERENCE
            { 15 ,"String" },   // DSCT_TWINCAT_WSTRING
            { 16 ,"String" },   // DSCT_TWINCAT_JSON
            { 17 ,"String" },   // DSCT_TWINCAT_BSON
        };

        /// <summary>
        /// Refilled from the settings whenever Settings is assigned, exposed through
        /// ConnectionStringBuilder and disposed in Dispose.
        /// </summary>
        private ConnectionStringBuilder_MongoDB connStrBuilder;
        /// <summary>
        /// Cached result of GetValueType, shared by all tables of this instance. NONE means it has
        /// not been determined yet.
        /// </summary>
        private StandardTableValueType _ValueType = StandardTableValueType.NONE;

        /// <summary>
        /// Backing field for Settings. Connect, schema lookup, the ring buffer and the X509 path
        /// all read configuration from it, so it must be assigned before any of them runs.
        /// </summary>
        private DBTypeSettings _Settings;

        // Added for Metadata and to Json
        private JsonWriterSettings jsonWriterSettings = new JsonWriterSettings() { OutputMode = JsonOutputMode.RelaxedExtendedJson };
        /// <summary>
        /// Stage kinds understood by AggregatePipe. ExecuteQuery_NoSQL passes unknown, which
        /// appends each stage document unchanged.
        /// </summary>
        private enum PipeType
        {
            unknown = 0,
            match = 1,
            project = 2,
            group = 3,
            output = 4
        }



        /// <summary>
        /// Registers the class names of the connector, the connection string builder and the
        /// command builder. Settings is still unset here, so the builder gets its entries only when
        /// Settings is assigned.
        /// </summary>
        public DBType_MongoDB()
        {
            connStrBuilder = new ConnectionStringBuilder_MongoDB();

            ClassNames = new ClassDictionary(
                new KeyValuePair<ClassType, string>(ClassType.Connector, GetType().Name),
                new KeyValuePair<ClassType, string>(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_MongoDB).Name),
                new KeyValuePair<ClassType, string>(ClassType.CommandBuilder, typeof(SQLCommandBuilder_MongoDB).Name));
        }

        /// <summary>
        /// Loads an assembly from the directory of the executing assembly when its simple name is a
        /// key of AssemblyRedirects and a .dll of that name exists there. Only the key decides; the
        /// version string mapped to it plays no part in the choice. Every other case, including any
        /// exception, returns null and leaves the outcome to the runtime's default resolution.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // HashSet.Add returns false when the name is already being resolved, for example
                // when LoadFrom below raises another request for the same assembly.
                if (!ResolvingAssemblies.Add(args.Name))
                {
                    // Prevent recursion
                    return null;
                }

                // Get the directory of the current executable
                string executableDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Writes the probe directory to the console on every resolve request that gets
                // this far.
                Console.WriteLine("Current Assembly Location: " + executableDirectory);
                // Extract the assembly name, version, culture, and public key token from args.Name
                var parts = args.Name.Split(',');
                // args.Name is a full display name of the form "Name, Version=..., Culture=...,
                // PublicKeyToken=...". parts[0] is the simple name and parts[1] the version field.
                if (parts.Length >= 2)
                {
                    var assemblyNameOnly = parts[0];
                    var version = parts[1].Trim();

                    Version requestedVersion = null;

                    // Parse the requested version
                    if (version.StartsWith("Version="))
                    {
                        // Version.Parse throws on a malformed value, and the catch turns that into
                        // a null return. A second field that does not start with "Version=" leaves
                        // requestedVersion null, and nothing is loaded.
                        requestedVersion = Version.Parse(version.Substring("Version=".Length));
                    }

                    // Check if we have a custom redirect for this assembly
                    if (requestedVersion != null)
                    {
                        // Check if the requested version matches any redirect
                        if (AssemblyRedirects.TryGetValue(assemblyNameOnly, out var expectedVersion))
                        {
                            // Try to load the assembly from the current directory
                            var assemblyPath = Path.Combine(executableDirectory, assemblyNameOnly + ".dll");

                            if (File.Exists(assemblyPath))
                            {
                                // Reads only the assembly name from the file. It throws for a file
                                // that is not a valid assembly, so such a file never reaches
                                // LoadFrom and the request ends with null.
                                AssemblyName.GetAssemblyName(assemblyPath);
                                return Assembly.LoadFrom(assemblyPath); // Load the assembly
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every exit, including the return after a successful LoadFrom, so the
                // same name can be resolved again on a later request.
                ResolvingAssemblies.Remove(args.Name);
            }

            // If we reach here, let the default behavior handle it (which will likely throw the exception)
            return null;
        }

        // IDBType
        #region IDBType

        /// <summary>
        /// Returns the unique numeric DB-Typ (EDBType).
        /// </summary>
        public int DBTypeID { get { return 21; } }

        /// <summary>
        /// Returns the DBType name.
        /// </summary>
        public string Name { get { return "MongoDB"; } }

        /// <summary>
        /// Returns the description.
        /// </summary>
        public string Description { get { return "TF6420 Database Server Connector (\"MongoDB\")"; } }

        /// <summary>
        /// Returns whether connection encryption is supported.
        /// </summary>
        public bool CESupported { get { return false; } }

        /// <summary>
        /// Returns a dictonary containing class types and class names.
        /// </summary>
        public ClassDictionary ClassNames { get; private set; }

        /// <summary>
        /// Determins the connection interface type
        /// </summary>
        public DBType_Interface InterfaceType { get { return DBType_Interface.IDBConnector | DBType_Interface.IDBConnectorNoSQL | DBType_Interface.ITcDBSrvConnector; } }


        #region JsonWriterSetting

        /// <summary>
        /// Gets or sets the Mongo JSON writer output mode.
        /// This setting can only be changed in automation interface 
        /// within the constructor FB.
        /// </summary>
        public string JsonWriterSettings
        {
            // Returns the enum member name of the current mode, initially "RelaxedExtendedJson".
            get
            {
                return jsonWriterSettings.OutputMode.ToString();
            }

            // Accepts any JsonOutputMode member name, matched case-sensitively because TryParse is
            // called without ignoreCase. The new mode applies to every later JSON conversion in
            // ConvertToNeutralValue for this instance.
            set
            {
                JsonOutputMode jsonOutputMode;

                if (Enum.TryParse(value, out jsonOutputMode))
                {
                    jsonWriterSettings.OutputMode = jsonOutputMode;
                }
                else
                {
                    // An unknown name leaves the previous mode in place.
                    throw new ArgumentException("Invalid value for OutputMode: " + value);
                }
            }
        }
        #endregion

        /// <summary>
        /// Occurs when a query was executed or failed.
        /// </summary>
        public event EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;

        /// <summary>
        /// Returns the connection string builder.
        /// </summary>
        public IConnectionStringBuilder ConnectionStringBuilder { get { return connStrBuilder; } }

        /// <summary>
        /// Connects a PLC Client to the Database.
        /// </summary>
        /// <param name="connectionString">The connectionString</param>
        /// <param name="cmdTimeout">The timeout in second for command operations. 0 means no timeout. If the timeout is reached the connection will be stopped. </param>
        public void Connect(string connectionString, int cmdTimeout)
        {
            try
            {
                // Stored before anything can fail, so even a failed connect leaves the new value
                // in CommandTimeout. CreateDatabase and CreateCollection reconnect with it later.
                CommandTimeout = cmdTimeout;
                if (connectionString.EndsWith("?"))
                {
                    connectionString = connectionString.TrimEnd('?');
                }
                if (connectionString.EndsWith("&"))
                {
                    connectionString = connectionString.TrimEnd('&');
                }

                // Use the built-in parser that supports SRV protocol and all TLS/SSL settings
                // from the connection string (e.g. tls=true, tlsCertificateKeyFile, authSource,
                // authMechanism, replicaSet, etc.) without any manual reimplementation.
                var mongoClientSettings = MongoClientSettings.FromConnectionString(connectionString);

                // In X509 mode the settings are rebuilt from scratch. Only the host and port of
                // Server and the AllowInsecureTls flag survive from the parsed string; every other
                // parsed option returns to its default. TLS is forced on, with the certificate
                // file, its password and the user name taken from the settings.
                if (Settings.GetSetting<int>("Authentication_AuthenticationMode") == (int)AuthenticationModes.X509Authentication)
                {
                    // X509 certificate authentication: read certificate and credentials from DBSrv settings
                    // and override any corresponding values that came out of the connection string.
                    var host = mongoClientSettings.Server.Host;
                    var port = mongoClientSettings.Server.Port;

                    // A certificate that cannot be read throws a CryptographicException here,
                    // which none of the specific handlers below catch, so it is reported as
                    // InternalTcDbSrv.
                    X509Certificate2 cert = new X509Certificate2(
                        Settings.GetSetting<String>("Authentication_SslCert"),
                        Settings.GetSetting<String>("Authentication_SslCertPassword"));

                    mongoClientSettings = new MongoClientSettings
                    {
                        SslSettings = new SslSettings
                        {
                            ClientCertificates = new[] { cert }
                        },
                        UseTls = true,
                        Credential = MongoCredential.CreateMongoX509Credential(Settings.GetSetting<String>("Authentication_UserID")),
                        AllowInsecureTls = mongoClientSettings.AllowInsecureTls,
                        Server = new MongoServerAddress(host, port)
                    };
                }

                // Zero keeps the driver's default timeouts. Otherwise the value in seconds bounds
                // both connecting and server selection; for example 5 gives 5 s for each. No
                // per-operation timeout is set here.
                if (CommandTimeout != 0)
                {
                    mongoClientSettings.ConnectTimeout = TimeSpan.FromSeconds(CommandTimeout);
                    mongoClientSettings.ServerSelectionTimeout = TimeSpan.FromSeconds(CommandTimeout);
                }

                // The client is assigned before the ping, so if the ping fails the instance still
                // reports State Open until another Connect succeeds.
                _client = new MongoClient(mongoClientSettings);
                _mongoDatabase = _client.GetDatabase(Settings.GetSetting<String>("Connection_Database"));

                // Test connection
                _mongoDatabase.RunCommand<BsonDocument>("{ping:1}");
            }
            catch (MongoAuthenticationException authEx)
            {
                // Handlers run from specific to general. Each calls ThrowDBTypeException, which
                // always throws, so a handler never falls through to the code after the try.
                ThrowDBTypeException(E_MongodbErrorType.AuthenticationException, authEx);
            }
            catch (FormatException formatEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
            }
            catch (TimeoutException timeOutEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
            }
            catch (MongoException mEx)
            {
                ThrowDBTypeException(mEx);
            }
            catch (DBTypeException)
            {
                // A DBTypeException thrown inside the try passes through unchanged. Exceptions
                // thrown by ThrowDBTypeException inside a sibling handler are not caught here.
                throw;
            }
            catch (Exception ex)
            {
                // Any remaining failure, such as a certificate error, becomes InternalTcDbSrv with
                // the original exception kept inside.
                ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
            }
        }

        /// <summary>
        /// Disonnects a PLC Client from the Database.
        /// <para>The MongoDB driver pools its connections, so the client object is kept.</para>
        /// </summary>
        public void Disconnect()
        {
        }

        /// <summary>
        /// Open while a client object exists and Broken otherwise. No server round trip is made, so
        /// a server lost after Connect is not noticed here.
        /// </summary>
        public ConnectionState State
        {

            get
            {
                if (_client != null)
                    return ConnectionState.Open;
                else
                    return ConnectionState.Broken;
            }
        }

        /// <summary>
        /// Gets the command timeout.
        /// </summary>
        public int CommandTimeout { get; private set; }

        /// <summary>
        /// Returns the database table schema.
        /// </summary>
        /// <param name="tableName">The name of the database table.</param>
        public DataSchema GetTableSchema(string tableName)
        {
            // The schema always comes from the metadata collection. A collection without exactly
            // one metadata document makes GetTableSchemaByMetadata throw, and one of the handlers
            // below wraps that exception again instead of passing it on as it is.
            try
            {
                DataSchema outputSchema = GetTableSchemaByMetadata(tableName);

                // Returns the found metadata.
                // If no metadata is available, a null pointer is returned.
                if (outputSchema != null)
                {
                    return outputSchema;
                }
            }
            catch (FormatException formatEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
            }
            catch (TimeoutException timeOutEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
            }
            catch (MongoException mEx)
            {
                ThrowDBTypeException(mEx);
            }
            catch (Exception ex)
            {
                ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
            }

            // Reached only in theory. GetTableSchemaByMetadata never returns null and every
            // handler throws, but the compiler cannot see that ThrowDBTypeException never returns.
            return null;
        }

        /// <summary>
        /// Returns the database table or command schema.
        /// </summary>
        /// <param name="tableName">The name of the database table.</param>
        /// <param name="getTableSchemaMode">The TableSchemaMode settings.</param>
        public DataSchema GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode)
        {
            // There is no need for this interface here. 
            return GetTableSchema(tableName);
        }

        /// <summary>
        /// Throws NotSupportedException, not a DBTypeException. ExecuteQuery returns a schema
        /// together with its data instead.
        /// </summary>
        public DataSchema GetCommandSchema(string sqlCmd)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws NotSupportedException, like every stored procedure entry point of this connector.
        /// </summary>
        public DataSchema GetSPTableSchema(string procedureName, List<SQLStoredProcedureParameter> paraList)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Executes a database query.
        /// </summary>
        /// <param name="sqlCmd">The command.</param>
        /// <param name="paraList">The list of command parameters.</param>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList)
        {
            // Runs the command only for its effect; any schema, rows and count are dropped.
            DataSchema outSchema = null;
            List<object[]> outData = null;
            uint outRowCount = 0;

            ExecuteQuery(sqlCmd, paraList, false, out outSchema, out outData, out outRowCount);
        }

        /// <summary>
        /// Executes a database query.
        /// </summary>
        /// <param name="sqlCmd">The command.</param>
        /// <param name="paraList">The list of command parameters.</param>
        /// <param name="schema">Returns the command schema if available. Otherwise null.</param>
        /// <param name="data">Returns the command result if available. Otherwise null.</param>
        /// <param name="rowCount">Returns the count of resultset rows. </param>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // Passes schema, rows and count straight through to the caller.
            ExecuteQuery(sqlCmd, paraList, true, out schema, out data, out rowCount);
        }

        /// <summary>
        /// Executes a database query.
        /// </summary>
        /// <param name="sqlCmd">The command.</param>
        /// <param name="paraList">The list of stored procedure parameters.</param>
        /// <param name="withReturnData">Returns the resultset if true.</param>
        /// <param name="schema">Returns the command schema if available. Otherwise null.</param>
        /// <param name="data">Returns the command result if available. Otherwise null.</param>
        /// <param name="rowCount">Returns the count of resultset rows. </param>
        private void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, bool withReturnData, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // The outputs start as null, null and 0, so every early return below, such as for an
            // insert or an unknown command, leaves a defined result.
            schema = null;
            data = null;
            rowCount = 0;

            // Two plain words are handled without JSON parsing. "TABLE_NAME" lists the collections
            // registered in the metadata and "TABLE_NAME_ALL" every collection in the database.
            // Each returns one String column "tablename" of length 80. Any other text must be a
            // JSON command document.
            if (sqlCmd == "TABLE_NAME")
            {
                schema = new DataSchema();
                schema.Add(new DataSchemaItem("tablename", "String", 80, 0, false, null, ColumnType.Undefined));
                data = new List<object[]>();
                foreach (String name in GetCollectionsInMetadata())
                {
                    data.Add(new object[] { name });
                    rowCount++;
                }
            }
            else if (sqlCmd == "TABLE_NAME_ALL")
            {
                schema = new DataSchema();
                schema.Add(new DataSchemaItem("tablename", "String", 80, 0, false, null, ColumnType.Undefined));
                data = new List<object[]>();
                // Only the first batch of the listCollections cursor is read. GetValues keeps at
                // most 81 characters of each name (length 80 plus one), and an empty name would
                // become DBNull.
                var cursor = _mongoDatabase.ListCollections();
                cursor.MoveNext();
                foreach (BsonDocument collection in cursor.Current)
                {
                    object value = GetValues("String", 80, collection.GetElement("name").Value.AsString);
                    data.Add(new object[] { value });
                    rowCount++;
                }
            }
            else
            {
                try
                {
                    BsonDocument runCommandResponse = null;
                    BsonValue findCollectionNewTcDbSrv = null;
                    List<BsonDocument> cursorBatch = null;
                    BsonDocument sqlCommand;
                    // Text that is not a JSON document fails here. A FormatException from the
                    // parser is reported through the FormatException handler below.
                    sqlCommand = BsonDocument.Parse(sqlCmd);
                    try
                    {
                        // A "find" runs through the fluent API with ToList, which fetches every
                        // matching document rather than only the server's first batch. Any other
                        // command is sent unchanged to RunCommand.
                        if (sqlCommand.TryGetValue("find", out findCollectionNewTcDbSrv))
                        {
                            BsonValue filterNewTcDbSrv = null;
                            BsonValue sortNewTcDbSrv = null;
                            BsonValue projectionNewTcDbSrv = null;
                            BsonValue skipNewTcDbSrv = null;
                            BsonValue limitNewTcDbSrv = null;
                            if (!sqlCommand.TryGetValue("filter", out filterNewTcDbSrv))
                            {
                                // An absent filter, sort or projection is an empty document.
                                filterNewTcDbSrv = new BsonDocument();
                            }
                            if (!sqlCommand.TryGetValue("sort", out sortNewTcDbSrv))
                            {
                                sortNewTcDbSrv = new BsonDocument();
                            }
                            if (!sqlCommand.TryGetValue("projection", out projectionNewTcDbSrv))
                            {
                                projectionNewTcDbSrv = new BsonDocument();
                            }
                            // Skip and limit default to the string "0", which ToInt32 reads as 0.
                            // A limit of 0 fetches all matching documents.
                            if (!sqlCommand.TryGetValue("skip", out skipNewTcDbSrv))
                            {
                                skipNewTcDbSrv = BsonValue.Create("0");
                            }
                            if (!sqlCommand.TryGetValue("limit", out limitNewTcDbSrv))
                            {
                                limitNewTcDbSrv = BsonValue.Create("0");
                            }


                            // Filter, sort and projection are given as documents here. For example
                            // {find:"t", filter:{a:1}, limit:5} returns at most five documents
                            // whose a equals 1, with skip applied before limit.
                            cursorBatch = _mongoDatabase.GetCollection<BsonDocument>(findCollectionNewTcDbSrv.AsString).Find(filterNewTcDbSrv.ToBsonDocument()).Sort(sortNewTcDbSrv.ToBsonDocument()).Project(projectionNewTcDbSrv.ToBsonDocument())
                                .Skip(skipNewTcDbSrv.ToInt32()).Limit(limitNewTcDbSrv.ToInt32())
                                .ToList();
                        }
                        else
                        {
                            // The raw response is kept for the ok check and cursor extraction
                            // below.
                            runCommandResponse = _mongoDatabase.RunCommand<BsonDocument>(sqlCommand);
                        }
                    }
                    catch (Exception)
                    {
                        // A failing drop command is tolerated.
                        if (!sqlCommand.Contains("drop"))
                        {
                            throw;
                        }
                    }
                    // Only these five command names lead on to metadata cleanup or result rows.
                    // The first key that matches sets findCollectionNewTcDbSrv to its value, which
                    // for these commands is normally the collection name. Other commands, such as
                    // create or update, end here without raising the status event.
                    if (!(sqlCommand.TryGetValue("find", out findCollectionNewTcDbSrv) ||
                        sqlCommand.TryGetValue("aggregate", out findCollectionNewTcDbSrv) ||
                        sqlCommand.TryGetValue("insert", out findCollectionNewTcDbSrv) ||
                        sqlCommand.TryGetValue("delete", out findCollectionNewTcDbSrv) ||
                        sqlCommand.TryGetValue("drop", out findCollectionNewTcDbSrv)))
                    {
                        // Nothing left to do here (i.e. Write Data)
                        return;
                    }

                    // ToString of a BSON string gives the bare text, without quotes.
                    string findCollection = findCollectionNewTcDbSrv.ToString();
                    // A drop removes the collection's metadata entry even when the drop itself
                    // failed and was tolerated above. Contains checks only for a top-level key
                    // named drop.
                    if (sqlCommand.Contains("drop"))
                    {
                        // Remove collection from Metadata.
                        DeleteCollectionFromMetaData(findCollection);
                    }

                    // The response is null for a find and for a tolerated failed drop. A failed
                    // drop therefore ends with no rows but still raises the success status.
                    if (runCommandResponse != null)
                    {
                        // Check Ok Code
                        if (runCommandResponse.GetElement("ok").Value.AsDouble != 1.0)
                        {
                            // The code in the message is taken from the response's second element,
                            // read as a double and truncated to int.
                            ThrowDBTypeException(E_MongodbErrorType.RunCommandException, new Exception("RunCommand execution failed with ErrorCode: " + ((int)runCommandResponse.GetElement(1).Value.AsDouble).ToString()));
                        }

                        BsonElement cursor;
                        // Answers to insert, delete and drop carry no cursor and return here,
                        // before the status event.
                        if (!runCommandResponse.TryGetElement("cursor", out cursor))
                        {
                            // Done here. Perhaps output of Aggregate like $out
                            return;
                        }

                        // Only firstBatch is used. Documents the server would hand out through
                        // later getMore calls are not fetched by this path.
                        var firstBatch = cursor.Value.ToBsonDocument().GetElement("firstBatch").Value.AsBsonArray.ToList();

                        cursorBatch = new List<BsonDocument>();

                        foreach (var doc in firstBatch)
                        {
                            cursorBatch.Add(doc.ToBsonDocument());
                        }
                    }

                    // rowCount is the number of documents. Each row holds one converted value per
                    // element of its document, in document order rather than schema order, so
                    // fields the schema lacks still add cells.
                    if (cursorBatch != null)
                    {
                        rowCount = (uint)cursorBatch.Count;

                        // The schema comes from the metadata of the named collection, so a query
                        // on a collection without metadata fails here even though the server
                        // answered.
                        schema = GetTableSchema(findCollection);

                        data = new List<object[]>();

                        List<object> values = null;
                        foreach (BsonDocument cursorElements in cursorBatch)
                        {
                            BsonDocument asBsonDocument = cursorElements.AsBsonDocument;
                            values = new List<object>();


                            foreach (var element in asBsonDocument)
                            {
                                // Elements named in the schema are converted with the hex flag set
                                // for Byte[] columns, so stored hex text comes back as bytes.
                                // Unnamed elements are converted by their BSON type alone.
                                if (schema.Exists((DataSchemaItem s) => s.ColumnName == element.Name))
                                {
                                    // The schema TypeName values come from columnTypeDictionary,
                                    // which uses "Byte[]" with a capital B.
                                    values.Add(ConvertToNeutralValue(element.Value, schema.Find((DataSchemaItem s) => s.ColumnName == element.Name).TypeName == "Byte[]"));
                                }
                                else
                                {
                                    values.Add(ConvertToNeutralValue(element.Value));
                                }
                            }
                            data.Add(values.ToArray());
                        }
                    }

                    // Done
                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed MongoDB Query", sqlCmd);
                }
                catch (FormatException formatEx)
                {
                    // Each failure reports the command text through DBTypeExtensionStatus before
                    // the mapped exception is thrown.
                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", sqlCmd);
                    ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
                }
                catch (TimeoutException timeOutEx)
                {
                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", sqlCmd);
                    ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
                }
                catch (MongoException mEx)
                {
                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", sqlCmd);
                    ThrowDBTypeException(mEx);
                }
                catch (DBTypeException)
                {
                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", sqlCmd);
                    throw;
                }
                catch (Exception ex)
                {
                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", sqlCmd);
                    ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
                }
            }
        }

        /// <summary>
        /// Handles Event -> $DBTypeExtensionStatus
        /// </summary>
        private void OnDBTypeExtensionStatus(DBTypeExtensionStatusType status, string msg, string additionalInfo)
        {
            // Handlers run synchronously on the calling thread. An exception from a handler
            // propagates into the query method that raised the event.
            DBTypeExtensionStatus?.Invoke(this, new DBTypeExtensionStatusEventArgs(status, msg, additionalInfo));
        }


        /// <summary>
        /// ExecuteQuery_Notification raises both events with the sender objects supplied by its
        /// caller: data batches on this one, progress and completion on QueryStatusNotification.
        /// </summary>
        public event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;
        public event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;

        /// <summary>
        /// Executes a database query and forwards the values in portions within a specified time span.
        /// </summary>
        /// <param name="statusNotification">The sender object passed with state changes of the task.</param>
        /// <param name="dataNotification">The sender object passed with the query results.</param>
        /// <param name="sampleCount">Specifies the count of collected values at once.</param>
        /// <param name="cycleTime_ms">Defines the time distance of the forwarded values.</param>
        /// <param name="sqlCmd">The command.</param>
        public void ExecuteQuery_Notification(object statusNotification, object dataNotification, uint sampleCount, uint cycleTime_ms, string sqlCmd)
        {
            // Runs the find synchronously on the calling thread. It counts the matching documents,
            // reads them sampleCount at a time through DBBsonAnalyzer, and raises one data
            // notification per batch, each stamped with a start time spaced by cycleTime_ms per
            // value. Only "find" commands produce data; any other command sends just the final
            // done notification. sampleElement counts the documents requested so far and appears
            // in every status notification.
            uint sampleSum = 0;
            uint sampleElement = 0;
            try
            {
                sampleSum = 0;
                // A fresh source for each run, so a stop issued for an earlier run does not cancel
                // this one.
                NotificationCts = new CancellationTokenSource();
                BsonDocument command = BsonDocument.Parse(sqlCmd);
                BsonValue find; // expected by TcDBSrv
                IFindFluent<BsonDocument, BsonDocument> fluent = null;
                long totalDocuments;

                if (command.TryGetValue("find", out find))
                {
                    BsonValue filterNewTcDbSrv = null;
                    BsonValue sortNewTcDbSrv = null;
                    BsonValue projectionNewTcDbSrv = null;
                    BsonValue skipNewTcDbSrv = null;
                    BsonValue limitNewTcDbSrv = null;
                    if (!command.TryGetValue("filter", out filterNewTcDbSrv))
                    {
                        filterNewTcDbSrv = BsonValue.Create("{ }");
                    }
                    if (!command.TryGetValue("sort", out sortNewTcDbSrv))
                    {
                        sortNewTcDbSrv = BsonValue.Create("{ }");
                    }
                    if (!command.TryGetValue("projection", out projectionNewTcDbSrv))
                    {
                        projectionNewTcDbSrv = BsonValue.Create("{ }");
                    }
                    if (!command.TryGetValue("skip", out skipNewTcDbSrv))
                    {
                        skipNewTcDbSrv = BsonValue.Create("0");
                    }
                    if (!command.TryGetValue("limit", out limitNewTcDbSrv))
                    {
                        // Skip and limit defaults are the string "0", as in ExecuteQuery. Limit 0
                        // means no limit and is left out, since the count below refuses it.
                        // Filter, sort and projection must be given as strings.
                        limitNewTcDbSrv = BsonValue.Create("0");
                    }

                    // AsString requires filter, sort and projection to be JSON strings, for
                    // example {find:"t", filter:"{a:1}"}. A document value throws
                    // InvalidCastException, which is reported as InternalTcDbSrv.
                    fluent = _mongoDatabase.GetCollection<BsonDocument>(find.AsString).Find(filterNewTcDbSrv.AsString).Sort(sortNewTcDbSrv.AsString).Project(projectionNewTcDbSrv.AsString)
                        .Skip(skipNewTcDbSrv.ToInt32()).Limit(limitNewTcDbSrv.ToInt32() == 0 ? null : limitNewTcDbSrv.ToInt32());

                    // The count uses the skip and limit set on the fluent object, so
                    // totalDocuments is the number of documents the loop is meant to deliver.
                    totalDocuments = fluent.CountDocuments();

                    // ToFileTime gives 100 ns ticks in UTC. This is the stamp of the first value,
                    // and each batch moves it forward.
                    long notificationStartTicks = DateTime.Now.ToFileTime();
                    DataSchema schema = null;
                    DataSchema analyzedSchema = null;
                    List<object[]> values = null;
                    List<string> keys = null;
                    DBBsonAnalyzer bsonAnalyzer = null;

                    OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed MongoDB Query", sqlCmd);
                    // The first status notification reports 0 samples with done, cancel and error
                    // all false.
                    OnExecuteQueryStatusNotification(statusNotification, sampleElement, false, false, false);

                    bsonAnalyzer = new DBBsonAnalyzer();
                    // Example: 25 documents with sampleCount 10 are read at offsets 0, 10 and 20,
                    // after which sampleElement is 30 and the loop ends.
                    while (sampleElement < totalDocuments)
                    {
                        // Only schema and values are forwarded. analyzedSchema and keys are filled
                        // but go nowhere else.
                        bsonAnalyzer.ReadAndInterpretValues(fluent, (int)sampleElement, (int)sampleCount, false, null, out analyzedSchema, out schema, out values, out keys);

                        sampleElement += sampleCount;

                        // Task execution state
                        OnExecuteQueryStatusNotification(statusNotification, sampleElement, false, false, false);

                        // Data values
                        OnExecuteQueryNotification(dataNotification, notificationStartTicks, schema, values);

                        sampleSum++;
                        // The next batch starts where this one ends at one sample per cycle.
                        // Example: 10 values at 100 ms advance 10 × 100 × 10000 = 10,000,000
                        // ticks, which is 1 s.
                        notificationStartTicks += values.Count * (cycleTime_ms * 10000L);

                        // Check if state changed
                        if (NotificationCts.Token.IsCancellationRequested)
                        {
                            // Cancellation is checked only after a batch has been sent, so a batch
                            // being read when the stop arrives is still delivered.
                            break;
                        }
                    }
                }

                // The final notification has done set and reports whether the run was stopped. It
                // is also sent for a non-find command, with 0 samples.
                OnExecuteQueryStatusNotification(statusNotification, sampleElement, NotificationCts.Token.IsCancellationRequested, true, false);
            }
            catch (FormatException formatEx)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", sqlCmd);
                // On failure a final status with done and error set goes out before the mapped
                // exception is thrown.
                OnExecuteQueryStatusNotification(statusNotification, sampleElement, NotificationCts.Token.IsCancellationRequested, true, true);
                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
            }
            catch (TimeoutException timeOutEx)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", sqlCmd);
                OnExecuteQueryStatusNotification(statusNotification, sampleElement, NotificationCts.Token.IsCancellationRequested, true, true);
                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
            }
            catch (MongoException mEx)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", sqlCmd);
                OnExecuteQueryStatusNotification(statusNotification, sampleElement, NotificationCts.Token.IsCancellationRequested, true, true);
                ThrowDBTypeException(mEx);
            }
            catch (DBTypeException)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", sqlCmd);
                OnExecuteQueryStatusNotification(statusNotification, sampleElement, NotificationCts.Token.IsCancellationRequested, true, true);
                throw;
            }
            catch (Exception ex)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", sqlCmd);
                OnExecuteQueryStatusNotification(statusNotification, sampleElement, NotificationCts.Token.IsCancellationRequested, true, true);
                ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
            }
        }
        /// <summary>
        /// Only requests cancellation. The running loop notices it after its current batch.
        /// </summary>
        public void ExecuteQuery_NotificationStop()
        {
            if (NotificationCts != null)
                NotificationCts.Cancel();
        }

        /// <summary>
        /// startTicks is the FILETIME stamp of the first row in data; later rows are spaced by the
        /// cycle time.
        /// </summary>
        protected void OnExecuteQueryNotification(object notification, long startTicks, DataSchema schema, List<object[]> data)
        {
            QueryDataNotification?.Invoke(notification, new QueryDataNotificationEventArgs(startTicks, schema, data));
        }

        /// <summary>
        /// The event args receive !done ahead of cancel, so that flag is true for every progress
        /// report and false for the final one.
        /// </summary>
        protected void OnExecuteQueryStatusNotification(object notification, uint samples, bool cancel, bool done, bool error)
        {
            QueryStatusNotification?.Invoke(notification, new QueryStatusNotificationEventArgs(samples, !done, cancel, done, error));
        }


        /// <summary>
        /// Bulk insertion from a DataTable is not supported and throws NotSupportedException.
        /// </summary>
        public void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter)
        {
            throw new NotSupportedException();
        }

        // Missed Stored prodcedure interface in DBType.
        #region StoredProcedure

        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema outSchema = null;
            List<object[]> outData = null;
            uint outRowCount = 0;
            // These overloads only forward to the private ExecuteStoredProcedure below.
            ExecuteStoredProcedure(procedureName, paraList, false, true, out paraValueList, out outSchema, out outData, out outRowCount);
        }

        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteStoredProcedure(procedureName, paraList, true, true, out paraValueList, out schema, out data, out rowCount);
        }

        private void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool withReturnData, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // MongoDB has no stored procedures.
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Creates a database. MongoDB creates a database with its first collection, so the
        /// metadata collection is created in it unless it exists already.
        /// </summary>
        /// <param name="connectionString">The connection string of the server.</param>
        /// <param name="databaseName">The name of the database.</param>
        public void CreateDatabase(string connectionString, string databaseName)
        {
            // Connect runs first with the current CommandTimeout and points _mongoDatabase at the
            // Connection_Database setting. The new database is reached through a separate handle,
            // so later queries still use the configured database, not databaseName.
            try
            {
                Connect(connectionString, CommandTimeout);
                var database = _client.GetDatabase(databaseName);
                // Creating the metadata collection makes the database exist on the server. If the
                // collection is already there nothing is written, so the call can be repeated.
                if (!database.ListCollectionNames().ToList().Contains(TcDbSrvMetadataCollection))
                {
                    database.CreateCollection(TcDbSrvMetadataCollection);
                }
            }
            catch (FormatException formatEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
            }
            catch (TimeoutException timeOutEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
            }
            catch (MongoException mEx)
            {
                ThrowDBTypeException(mEx);
            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
            }
        }

        /// <summary>
        /// Creates a new table to the database.
        /// </summary>
        /// <param name="tableName">The name of the database table.</param>
        /// <param name="nameSpace">The schema of the database table.</param>
        /// <param name="paraList">The list of stored procedure parameters.</param>
        public void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            // The collection is created before its metadata is written. If creation fails, for
            // example because the name is taken (server code 48, mapped to
            // NamespaceExistException), no metadata is added. If the metadata insert fails, the
            // collection stays without a schema.
            try
            {
                _mongoDatabase.CreateCollection(tableName);

                var collectionCollectionSchema = _mongoDatabase.GetCollection<MongoDBCollectionSchema>(TcDbSrvMetadataCollection);
                MongoDBCollectionSchema doc = new MongoDBCollectionSchema();
                doc._id = new ObjectId();
                doc.columnInfos = new List<ColumnInfo>();


                // Each parameter becomes one column: its name, its TypeID cast to ColumnType, its
                // length and its Value. GetTableSchemaByMetadata later turns these back into a
                // DataSchema. An empty list gives a schema without columns, and a null list
                // throws, which is reported as InternalTcDbSrv.
                foreach (SQLCommandParameter para in paraList)
                {
                    doc.columnInfos.Add(new ColumnInfo(para.Name, (ColumnType)para.TypeID, (uint)para.ValueLength, para.Value));
                }

                doc.CollectionName = tableName;
                collectionCollectionSchema.InsertOne(doc);
            }
            catch (FormatException formatEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
            }
            catch (TimeoutException timeOutEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
            }
            catch (MongoException mEx)
            {
                ThrowDBTypeException(mEx);
            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Converts a bson object to a neutral object.
        /// </summary>
        /// <param name="value">The bson object.</param>
        private object ConvertToNeutralValue(BsonValue value, bool hexString = false)
        {
            // Maps a BSON value to the value handed to the PLC side. Numbers, booleans and strings
            // stay as they are, dates become local DateTime, an ObjectId becomes 12 bytes, and
            // structured or special values become JSON text in the mode of jsonWriterSettings.
            // Callers set hexString for columns typed Byte[].
            switch (value.BsonType)
            {
                case BsonType.Double:
                    return value.AsDouble;

                case BsonType.Decimal128:
                    return value.AsDecimal;

                case BsonType.ObjectId:
                    // Convert ObjectId hex representation to a 12-byte byte array
                    var hex = value.AsObjectId.ToString();
                    // Takes every even index of the 24-character hex text and parses the two
                    // digits there. For example, text starting "0a1b" gives bytes 0x0A, 0x1B and
                    // so on, 12 bytes in all.
                    return Enumerable.Range(0, hex.Length)
                        .Where((s) => { return s % 2 == 0; })
                        .Select((s) => { return Convert.ToByte(hex.Substring(s, 2), 16); })
                        .ToArray();

                case BsonType.Int64:
                    return value.AsInt64;

                case BsonType.DateTime:
                case BsonType.Timestamp:
                    return value.ToLocalTime();

                case BsonType.Int32:
                    return value.AsInt32;

                case BsonType.Boolean:
                    return value.AsBoolean;

                case BsonType.String:
                    if (hexString)
                    {
                        // Applied to stored hex text of binary columns. Writes store byte arrays
                        // through MongoDBHelper.ByteArrayToHexString.
                        return MongoDBHelper.TryHexStringToByteArrayWithValidation(value.AsString);
                    }
                    return value.AsString;

                case BsonType.Binary:
                case BsonType.Undefined:
                case BsonType.RegularExpression:
                case BsonType.JavaScript:
                case BsonType.Symbol:
                case BsonType.JavaScriptWithScope:
                    // None of these types is a document; the value itself is written as JSON.
                    return value.ToJson(jsonWriterSettings);

                case BsonType.Document:      // Nested sub-element
                    return value.AsBsonDocument.ToJson(jsonWriterSettings);

                case BsonType.Array:         // Nested sub-element
                    return value.AsBsonArray.ToJson(jsonWriterSettings);

                case BsonType.EndOfDocument: // Not supported
                default:
                    // Null, MinKey, MaxKey and EndOfDocument values all give null.
                    return null;
            }
        }

        /// <summary>
        /// Returns all collection names in the metadata collection.
        /// </summary>
        private List<String> GetCollectionsInMetadata()
        {
            // Returns the names in the order the server yields the metadata documents. Entries
            // without a name are skipped, and an empty metadata collection gives an empty list.
            List<String> output = new List<String>();
            var collectionCollectionSchema = _mongoDatabase.GetCollection<MongoDBCollectionSchema>(TcDbSrvMetadataCollection);
            // Check Metadata
            BsonDocument emptyFilter = new BsonDocument();

            var mdCollectionData = collectionCollectionSchema.Find(emptyFilter);
            // The count is a separate round trip made before the documents are read.
            if (mdCollectionData.CountDocuments() > 0)
            {
                // Find the required ColumnInfo
                foreach (var jsonColumInfo in mdCollectionData.ToList())
                {
                    if (!string.IsNullOrEmpty(jsonColumInfo.CollectionName))
                    {
                        output.Add(jsonColumInfo.CollectionName);
                    }
                }
            }

            return output;

        }

        /// <summary>
        /// Deletes collectionName from metadata collection.
        /// </summary>
        /// <param name="collectionName"></param>
        /// <returns>True if the delete was acknowledged.</returns>
        private bool DeleteCollectionFromMetaData(String collectionName)
        {
            // Deletes at most one entry with that CollectionName. A name without an entry is no
            // error, and the result still reports acknowledged.
            var metaDataCollection = _mongoDatabase.GetCollection<MongoDBCollectionSchema>(TcDbSrvMetadataCollection);
            var collectionNameFilter = Builders<MongoDBCollectionSchema>.Filter.Eq(entry => entry.CollectionName, collectionName);
            var deleteResult = metaDataCollection.DeleteOne(collectionNameFilter);
            return deleteResult.IsAcknowledged;
        }

        /// <summary>
        /// Gets DataSchema of MongoDB collection defined in sCollection.
        /// </summary>
        /// <param name="sCollection"></param>
        /// <returns></returns>
        private DataSchema GetTableSchemaByMetadata(string sCollectionName, bool WithLengthCorrection = false)
        {

            // Looks the collection up by its CollectionName field. Exactly one entry yields a
            // schema; none or several throw E_SCHEMA_NOT_AVAILABLE.
            var mdCollectionData = _mongoDatabase.GetCollection<MongoDBCollectionSchema>(TcDbSrvMetadataCollection).Find(
                new BsonDocument { { "CollectionName", sCollectionName } });

            // Check Metadata
            if (mdCollectionData.CountDocuments() == 1)
            {
                // Columns keep their stored order, and each gets an empty DependentSchemaItems
                // list.
                var mdColumnData = new DataSchema();

                // Find the required ColumnInfo
                foreach (var jsonColumInfo in mdCollectionData.First().columnInfos)
                {
                    var mdColumnDataItem = new DataSchemaItem();

                    mdColumnDataItem.ColumnName = jsonColumInfo.Name;
                    mdColumnDataItem.TcDBSrvColumnType = jsonColumInfo.eColumnType;

                    switch (jsonColumInfo.eColumnType)
                    {
                        case ColumnType.NText:
                            // NText columns take the configured maximum string length plus one;
                            // for example a setting of 255 gives 256, whatever length was stored.
                            mdColumnDataItem.Length = Settings.GetSetting<int>("Helper_MaxStringLength") + 1;
                            break;
                        case ColumnType.Image:
                            // Image columns take the configured maximum byte array length and
                            // ignore the stored length.
                            mdColumnDataItem.Length = Settings.GetSetting<int>("Helper_MaxByteArrayLength");
                            break;
                        default:
                            mdColumnDataItem.Length = (int)jsonColumInfo.Length;
                            break;
                    }

                    mdColumnDataItem.DependentSchemaItems = new DataSchema();
                    mdColumnDataItem.TypeName = columnTypeDictionary[(int)jsonColumInfo.eColumnType];
                    // With the correction flag, every "String" column gets its stored length plus
                    // one, replacing the NText rule above. For example, a stored 80 becomes 81.
                    if (WithLengthCorrection && mdColumnDataItem.TypeName.ToLower() == "string")
                    {
                        mdColumnDataItem.Length = (int)jsonColumInfo.Length + 1;
                    }
                    mdColumnData.Add(mdColumnDataItem);
                }
                return mdColumnData;
            }
            else
            {
                // No Metadata
                throw new DBTypeException(DBTypeException.ExceptionSource.Internal, (int)TcDBSrvConfig.E_DatabaseProcessFailure.E_SCHEMA_NOT_AVAILABLE, "", null);
            }
        }

        /// <summary>
        /// Converts bytearray to standard value type (string, int, bool,...)
        /// </summary>
        private object GetValues(String type, int stringByteSize, String sValue)
        {
            // Parses text into the type named by type. An empty string gives DBNull for "String"
            // but reaches the parser for every other type, where most parses throw
            // FormatException.
            object value = null;
            int iDataLength = 0;
            if ((sValue != String.Empty) || ((sValue == String.Empty) && (type != "String")))
            {
                switch (type)
                {
                    case "String":
                        if (sValue != String.Empty)
                        {
                            // Strings are cut to stringByteSize + 1 characters; for example, size
                            // 80 keeps at most 81.
                            iDataLength = stringByteSize + 1;
                            if (sValue.Length > iDataLength)
                            {
                                sValue = sValue.Substring(0, iDataLength);
                            }

                        }
                        value = sValue;
                        break;
                    case "DateTime":
                        // Expects the sortable "s" pattern yyyy-MM-ddTHH:mm:ss, with no fraction
                        // and no zone.
                        value = DateTime.ParseExact(sValue, "s", null);
                        break;
                    case "Boolean":
                        value = bool.Parse(sValue);
                        break;
                    case "SByte":
                        value = SByte.Parse(sValue);
                        break;
                    case "Int16":
                        value = Int16.Parse(sValue);
                        break;
                    case "Int32":
                        value = Int32.Parse(sValue);
                        break;
                    case "Int64":
                        value = Int64.Parse(sValue);
                        break;
                    case "Byte":
                        value = Byte.Parse(sValue);
                        break;
                    case "Decimal":
                        Decimal tmpNum = Decimal.Parse(sValue);
                        // A decimal with a fraction becomes Double and a whole one Int64. In a
                        // culture with '.' as separator, "2.5" gives 2.5 and "3" gives 3L. The
                        // parse uses the current culture.
                        if ((tmpNum % 1) != 0)
                        {
                            value = (Double)tmpNum;
                        }
                        else
                        {
                            value = (Int64)tmpNum;
                        }
                        break;
                    case "UInt16":
                        value = UInt16.Parse(sValue);
                        break;
                    case "UInt32":
                        value = UInt32.Parse(sValue);
                        break;
                    case "UInt64":
                        value = UInt64.Parse(sValue);
                        break;
                    case "Double":
                        // '.' is swapped for the current culture's decimal separator before a
                        // current-culture parse, so "1.5" reads as 1.5 in a culture that uses ','
                        // as well.
                        value = Double.Parse(sValue.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                        break;
                    case "Single":
                        value = Single.Parse(sValue.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                        break;
                    case "Byte[]":
                        // The result always has exactly stringByteSize bytes. Shorter decoded data
                        // is padded with zeros and longer data is cut; for example "0A0B0C" with
                        // size 2 gives {0x0A, 0x0B}.
                        value = new byte[stringByteSize];
                        byte[] bytearray = ConvertByteString(sValue);
                        if (bytearray.Length <= stringByteSize)
                        {
                            bytearray.CopyTo((byte[])value, 0);
                        }
                        else
                        {
                            Array.Copy(bytearray, 0, (byte[])value, 0, stringByteSize);
                        }
                        break;
                    default:
                        // Unknown type names give an empty byte array.
                        value = new byte[0];
                        break;
                }
            }
            else
            {
                value = System.DBNull.Value;
            }
            return value;
        }

        /// <summary>
        /// Converts a string to a bytearray.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private byte[] ConvertByteString(string value)
        {
            byte[] outputByteArray = null;
            try
            {
                // Spaces and '-' are removed first, so "0A 1B" and "0A-1B" both give {0x0A, 0x1B}.
                // With an odd number of digits the last one is dropped, because the length is
                // halved with integer division.
                char[] hexDigitsWithoutSpaces = value.Replace(" ", "").Replace("-", "").ToCharArray();
                outputByteArray = new byte[hexDigitsWithoutSpaces.Length / 2];
                int j = 0;
                for (int i = 0; i < outputByteArray.Length; i++)
                {
                    outputByteArray[i] = Convert.ToByte("" + hexDigitsWithoutSpaces[j] + hexDigitsWithoutSpaces[j + 1], 16);
                    j = j + 2;
                }
            }
            catch { };
            // On a pair that is not hex, the catch keeps the array as it is: the bytes decoded
            // before the pair, then zeros.
            return outputByteArray;
        }

        /// <summary>
        /// Returns the one and only MongoDB collection schema.
        /// The collection of first data may be empty that's why we spend the collection name as parameter.
        /// </summary>
        public void GetCollectionSchema(string collectionName, int startIndex, out DataSchema schema)
        {
            // schema stays null when startIndex is at or beyond the document count, for example
            // startIndex 5 in a collection of 5 documents.
            schema = null;
            var collection = _mongoDatabase.GetCollection<BsonDocument>(collectionName);
            IFindFluent<BsonDocument, BsonDocument> result = collection.Find(new BsonDocument { });
            uint count = (uint)result.CountDocuments();
            if (startIndex < count)
            {
                var bsonAnalyzer = new DBBsonAnalyzer();
                // DBBsonAnalyzer builds the schema from the unfiltered find, starting at
                // startIndex with a count argument of 1.
                schema = bsonAnalyzer.AnalyzeDataSchema(result, startIndex, 1);
            }
        }

        public void ExecuteQuery_NoSQL(byte[] byteStream, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // Decodes a binary request and runs it. A DocumentDB request carries a query type plus
            // JSON texts; a Binary request carries PLC symbol data to insert. Only Find and
            // Aggregation return output: a single RefCursor cell holding the driver's fluent
            // object. Every other operation leaves schema and data null and rowCount 0.
            schema = null;
            data = null;
            rowCount = 0;

            //Type: Perform query on a collection arguments: collection name, Query code
            string collectionName = string.Empty;
            string queryFind = String.Empty;
            string queryProject = String.Empty;
            string queryFilter = string.Empty;
            string querySort = String.Empty;
            string queryJson = String.Empty;
            BsonDocument sDocument = new BsonDocument { };
            FilterDefinition<BsonDocument> filter = FilterDefinition<BsonDocument>.Empty;
            ProjectionDefinition<BsonDocument, BsonDocument> projection = null;
            SortDefinition<BsonDocument> sort = null;


            // BinaryReader reads every integer little-endian. The first Int16 selects the kind of
            // request.
            var memoryStream = new MemoryStream(byteStream);
            BinaryReader binaryReader = new BinaryReader(memoryStream);
            try
            {
                NoSQLDBType documentType = (NoSQLDBType)binaryReader.ReadInt16();
                switch (documentType)
                {
                    case NoSQLDBType.DocumentDB:
                        {
                            // Query: Next data is DocumentDbQueryData
                            // As first parameter of DocumentDbQueryData messageType will be passed from FB client.
                            UInt16 messageType = binaryReader.ReadUInt16();
                            // The collection name is a fixed 256-byte field decoded with
                            // Encoding.Default and cut at the first NUL, so "Sensors" followed by
                            // zero bytes gives "Sensors".
                            collectionName = System.Text.Encoding.Default.GetString(binaryReader.ReadBytes(256));
                            if (collectionName.IndexOf('\0') >= 0)
                            {
                                collectionName = collectionName.Substring(0, collectionName.IndexOf('\0'));
                            }

                            // Five Int32 byte counts follow, in the order filter, sort,
                            // projection, document JSON, find. The texts then follow in that same
                            // order; each is read only when its count is positive and is cut at
                            // its first NUL.
                            int queryFilterSize = binaryReader.ReadInt32();
                            int querySortSize = binaryReader.ReadInt32();
                            int queryProjectSize = binaryReader.ReadInt32();
                            int queryJsonSize = binaryReader.ReadInt32();
                            int queryFindSize = binaryReader.ReadInt32();

                            if (queryFilterSize > 0)
                            {
                                queryFilter = System.Text.Encoding.Default.GetString(binaryReader.ReadBytes(queryFilterSize));
                                if (queryFilter.IndexOf('\0') >= 0)
                                {
                                    queryFilter = queryFilter.Substring(0, queryFilter.IndexOf('\0'));
                                }
                            }
                            if (querySortSize > 0)
                            {
                                querySort = System.Text.Encoding.Default.GetString(binaryReader.ReadBytes(querySortSize));
                                if (querySort.IndexOf('\0') >= 0)
                                {
                                    querySort = querySort.Substring(0, querySort.IndexOf('\0'));
                                }
                            }
                            if (queryProjectSize > 0)
                            {
                                queryProject = System.Text.Encoding.Default.GetString(binaryReader.ReadBytes(queryProjectSize));
                                if (queryProject.IndexOf('\0') >= 0)
                                {
                                    queryProject = queryProject.Substring(0, queryProject.IndexOf('\0'));
                                }
                            }
                            if (queryJsonSize > 0)
                            {
                                queryJson = System.Text.Encoding.Default.GetString(binaryReader.ReadBytes(queryJsonSize));
                                if (queryJson.IndexOf('\0') >= 0)
                                {
                                    queryJson = queryJson.Substring(0, queryJson.IndexOf('\0'));
                                };
                            }
                            if (queryFindSize > 0)
                            {
                                queryFind = System.Text.Encoding.Default.GetString(binaryReader.ReadBytes(queryFindSize));
                                if (queryFind.IndexOf('\0') >= 0)
                                {
                                    queryFind = queryFind.Substring(0, queryFind.IndexOf('\0'));
                                }
                            }

                            try
                            {
                                rowCount = 0;

                                // GetCollection only creates a handle. A missing collection is
                                // created by the server on the first insert into it.
                                var collection = _mongoDatabase.GetCollection<BsonDocument>(collectionName);
                                switch ((DocumentDbQueryType)messageType)
                                {
                                    case DocumentDbQueryType.InsertOne:
                                        {
                                            // queryJson holds the document. An empty text throws
                                            // E_DOCUMENT_DB_INVALID_ARGUMENT and unparsable text
                                            // E_DOCUMENT_DB_INVALID_PARSE, both from
                                            // CreateSingleDocument.
                                            sDocument = CreateSingleDocument(queryJson);
                                            collection.InsertOne(sDocument);
                                        }
                                        break;
                                    case DocumentDbQueryType.InsertMany:
                                        {
                                            // queryJson may be a JSON array of documents or a
                                            // single document.
                                            IEnumerable<BsonDocument> documents = CreateManyDocuments(queryJson);
                                            collection.InsertMany(documents);
                                        }
                                        break;
                                    case DocumentDbQueryType.UpdateOne:
                                        {
                                            // The update comes from queryJson and the filter from
                                            // queryFilter. The document is passed as an update
                                            // definition, so it must consist of update operators
                                            // such as $set.
                                            sDocument = CreateSingleDocument(queryJson);
                                            filter = CreateFilterDefinition(queryFilter);
                                            collection.UpdateOne(filter, sDocument);
                                        }
                                        break;
                                    case DocumentDbQueryType.UpdateMany:
                                        {
                                            sDocument = CreateSingleDocument(queryJson);
                                            filter = CreateFilterDefinition(queryFilter);
                                            collection.UpdateMany(filter, sDocument);
                                        }
                                        break;
                                    case DocumentDbQueryType.Find:
                                        {
                                            // Since FilterDefinition has no explicit conversion from BsonDocument string, we need to cast manually here.
                                            filter = CreateFilterDefinition(queryFilter);
                                            // A filter is required here: an empty filter text
                                            // throws E_DOCUMENT_DB_INVALID_ARGUMENT, so a
                                            // match-all query must send "{}". Sort and projection
                                            // are optional and applied only when given.
                                            IFindFluent<BsonDocument, BsonDocument> find = collection.Find(filter);
                                            if (!(string.IsNullOrEmpty(querySort)))
                                            {
                                                sort = CreateSortDefinition(querySort);
                                                find = find.Sort(sort);
                                            }
                                            if (!(string.IsNullOrEmpty(queryProject)))
                                            {
                                                projection = CreateProjectionDefinition(queryProject);
                                                find = find.Project(projection);
                                            }
                                            // rowCount comes from a separate count command. The
                                            // find itself does not run here; it runs later, when
                                            // the returned object is paged through.
                                            rowCount = (uint)find.CountDocuments();
                                            schema = new DataSchema();
                                            // The result is not row data but the live find object
                                            // in a single cell, marked RefCursor, so the
                                            // caller can page through it later.
                                            schema.Add(new DataSchemaItem(null, "FluentFind", 0, 0, false, null, ColumnType.RefCursor));
                                            data = new List<object[]>();
                                            data.Add(new object[] { find });
                                        }
                                        break;
                                    case DocumentDbQueryType.Aggregation:
                                        {
                                            // The pipeline stages are appended in sequence.
                                            IEnumerable<BsonDocument> documents = CreateManyDocuments(queryFilter);
                                            // Stage documents come from queryFilter, not
                                            // queryJson, either as one document or as a JSON
                                            // array. Empty documents are skipped.
                                            IAggregateFluent<BsonDocument> fluent = collection.Aggregate();
                                            foreach (BsonDocument bsonDocument in documents)
                                            {
                                                if (bsonDocument.ElementCount > 0)
                                                {
                                                    // The stage name is the first key of the document.
                                                    if (bsonDocument.Elements.First().Name.ToLowerInvariant() != "$out")
                                                    {
                                                        // $out stage is added separately below.
                                                        AggregatePipe(ref fluent, PipeType.unknown, bsonDocument);
                                                    }
                                                }
                                            }

                                            // The last element is used to indicate the type of command this document is used for. Mostly the $out stage to write generated 
                                            // data into a new collection.
                                            BsonElement lastElement = documents.Last().Elements.First();
                                            // The last document decides the output. With $out, the
                                            // pipeline runs now and writes into the named
                                            // collection, and rowCount is the size of the first
                                            // batch read back from it. An empty array, or an empty
                                            // last document, makes this line throw, which is
                                            // reported as InternalTcDbSrv.
                                            if (lastElement.Name == "$out")
                                            {
                                                var outCursor = fluent.Out((string)lastElement.Value);
                                                outCursor.MoveNext();
                                                rowCount = (uint)outCursor.Current.Count();
                                            }
                                            else
                                            {
                                                // Count the output --> can be controlled afterwards in a loop.
                                                var countCursor = fluent.Count().ToCursor();
                                                // Count adds a $count stage to a new fluent and runs
                                                // that. fluent itself keeps the plain pipeline,
                                                // which is what the result cell returns.
                                                countCursor.MoveNext();
                                                // An empty output gives no count document.
                                                rowCount = (uint)(countCursor.Current.FirstOrDefault()?.Count ?? 0);
                                            }


                                            schema = new DataSchema();
                                            schema.Add(new DataSchemaItem(null, "FluentAggregate", 0, 0, false, null, ColumnType.RefCursor));
                                            data = new List<object[]>();
                                            // Reading this fluent later runs its pipeline again,
                                            // without any $out stage.
                                            data.Add(new object[] { fluent });
                                        }
                                        break;
                                    case DocumentDbQueryType.DeleteOne:
                                        {
                                            // Since FilterDefinition has no explicit conversion from BsonDocument string, we need to cast manually here.
                                            filter = CreateFilterDefinition(queryFilter);
                                            // DeleteOne removes at most one match; DeleteMany
                                            // below removes all of them.
                                            collection.DeleteOne(filter);
                                        }
                                        break;
                                    case DocumentDbQueryType.DeleteMany:
                                        {
                                            // Since FilterDefinition has no explicit conversion from BsonDocument string, we need to cast manually here.
                                            filter = CreateFilterDefinition(queryFilter);
                                            collection.DeleteMany(filter);
                                        }
                                        break;

                                    // These two use the collection name only. No metadata entry is
                                    // written or removed here, unlike CreateTable and the drop
                                    // command in ExecuteQuery.
                                    case DocumentDbQueryType.CreateCollection:
                                        {
                                            _mongoDatabase.CreateCollection(collectionName);
                                        }
                                        break;
                                    case DocumentDbQueryType.DropCollection:
                                        {
                                            _mongoDatabase.DropCollection(collectionName);
                                        }
                                        break;
                                }
                                // This break leaves the outer switch; the breaks above only left
                                // the inner one.
                                break;
                            }
                            catch (FormatException formatEx)
                            {
                                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
                            }
                            catch (TimeoutException timeOutEx)
                            {
                                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
                            }
                            catch (MongoException mEx)
                            {
                                ThrowDBTypeException(mEx);
                            }
                            catch (DBTypeException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
                            }
                            // Needed only for the compiler, since every handler above throws.
                            break;
                        }

                    case NoSQLDBType.Binary:
                        {
                            // The request holds a 256-byte name, an Int32 length of the symbol
                            // block, the symbol block itself, and then the sample stream, which
                            // takes all remaining bytes.
                            collectionName = System.Text.Encoding.Default.GetString(binaryReader.ReadBytes(256));
                            if (collectionName.IndexOf('\0') >= 0)
                            {
                                collectionName = collectionName.Substring(0, collectionName.IndexOf('\0'));
                            }
                            int symbolsSize = binaryReader.ReadInt32();
                            IEnumerator<TcIoTSymbol> symbolEnumerator = new TcIoTStream_Symbols(binaryReader.ReadBytes(symbolsSize)).Symbols.GetEnumerator();
                            // The first symbol is taken as the root that describes each sample.
                            symbolEnumerator.MoveNext();
                            TcIoTSymbol rootSymbol = symbolEnumerator.Current;
                            TcIoTBinaryStream stream = new TcIoTBinaryStream(binaryReader.ReadBytes(byteStream.Length - (int)binaryReader.BaseStream.Position), false);
                            List<BsonDocument> docs = new List<BsonDocument>();
                            foreach (TcIoTStreamSample sample in stream.StreamSamples)
                            {
                                // With an ARRAY root, each array element of each sample becomes
                                // its own document; for example, 3 samples of an array of 10
                                // structures insert 30 documents. Otherwise each sample becomes
                                // one document.
                                if (rootSymbol.DataType.StartsWith("ARRAY", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    List<BsonDocument> subDocs = CreateDocuments(sample, rootSymbol.SubSymbols);
                                    docs.AddRange(subDocs);
                                }
                                else
                                {
                                    BsonDocument doc = CreateDocument(sample, rootSymbol.SubSymbols);
                                    docs.Add(doc);
                                }
                            }
                            try
                            {
                                var collection = _mongoDatabase.GetCollection<BsonDocument>(collectionName);
                                // All documents of the request go to the server in one InsertMany
                                // call.
                                collection.InsertMany(docs);
                            }
                            catch (FormatException formatEx)
                            {
                                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
                            }
                            catch (TimeoutException timeOutEx)
                            {
                                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
                            }
                            catch (MongoException mEx)
                            {
                                ThrowDBTypeException(mEx);
                            }
                            catch (DBTypeException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
                            }
                            break;
                        }

                    default:
                        // Any other first Int16 throws E_NOSQL_CON_ERROR.
                        throw new DBTypeException(DBTypeException.ExceptionSource.Internal, (int)TcDBSrvConfig.E_DatabaseProcessFailure.E_NOSQL_CON_ERROR, "", null);
                }
            }
            finally
            {
                // Disposing the reader also disposes the MemoryStream over byteStream.
                if (binaryReader != null)
                    binaryReader.Dispose();
            }
        }

        public void CreateCollection(string connectionString, string collectionName)
        {
            // Reconnects with the stored CommandTimeout, then creates the collection in the
            // configured database without writing metadata. Only the listed exception types are
            // mapped; any other type propagates as it is.
            try
            {
                Connect(connectionString, CommandTimeout);
                _mongoDatabase.CreateCollection(collectionName);

            }
            catch (FormatException formatEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
            }
            catch (TimeoutException timeOutEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
            }
            catch (MongoException mEx)
            {
                ThrowDBTypeException(mEx);
            }
            catch (DBTypeException)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds one document from a sample, with one element per sub-symbol, in symbol order.
        /// </summary>
        private BsonDocument CreateDocument(TcIoTStreamSample sample, TcIoTSymbolCollection subSymbols)
        {
            BsonDocument doc = new BsonDocument();
            foreach (TcIoTSymbol symbol in subSymbols)
            {
                BsonElement element = CreateDocument(sample, symbol);
                doc.Add(element);
            }
            return doc;
        }
        /// <summary>
        /// Element names come from a non-empty "ElementName" attribute when one exists, otherwise
        /// from the symbol's ShortName. For example, ShortName fTemp with ElementName temperature
        /// gives the key "temperature". Structures nest as sub-documents and ARRAY symbols become
        /// BSON arrays.
        /// </summary>
        private BsonElement CreateDocument(TcIoTStreamSample sample, TcIoTSymbol symbol)
        {
            BsonElement element;
            var strElementName = string.Empty;
            if (symbol.Attributes.Count != 0)
            {
                if (symbol.Attributes.Any(a => string.Compare(a.Name, "ElementName") == 0))
                {
                    var attr = symbol.Attributes.First(a => string.Compare(a.Name, "ElementName") == 0);
                    if (attr.Value != null)
                        strElementName = attr.Value;
                }
            }
            if (string.IsNullOrEmpty(strElementName))
                strElementName = symbol.ShortName;


            if (symbol.HasSubSymbols)
            {
                if (symbol.DataType.StartsWith("ARRAY", StringComparison.InvariantCultureIgnoreCase))
                {
                    element = new BsonElement(strElementName, CreateArrayDocument(sample, symbol.SubSymbols));
                }

                else
                {
                    element = new BsonElement(strElementName, CreateDocument(sample, symbol.SubSymbols));
                }

            }
            else
            {
                element = new BsonElement(strElementName, CreateValue(sample, symbol));
            }

            return element;
        }
        /// <summary>
        /// Every integer type, signed or unsigned, is read as Int64 and stored as a BSON Int64.
        /// REAL and LREAL become doubles. A data type that matches no case, such as WSTRING or
        /// TIME, yields null.
        /// </summary>
        private BsonValue CreateValue(TcIoTStreamSample sample, TcIoTSymbol symbol)
        {
            BsonValue valueBsonValue = null;
            // Upper-casing makes the type comparison case-insensitive, so "string(80)" also
            // becomes "STRING".
            var symbolDataType = symbol.DataType.ToUpperInvariant();
            // set VAR_STRING(9) to STRING and correct concatenated strings 
            if (symbolDataType.StartsWith("STRING"))
                symbolDataType = "STRING";
            switch (symbolDataType)
            {
                case "ULINT":
                case "LWORD":
                case "LINT":
                case "UDINT":
                case "DWORD":
                case "DINT":
                case "UINT":
                case "WORD":
                case "INT":
                case "USINT":
                case "BYTE":
                case "SINT":
                    valueBsonValue = BsonValue.Create(sample.GetValue<Int64>(symbol));
                    break;
          
                case "STRING":
                case "T_MAXSTRING":
                case "TC2_SYSTEM.T_MAXSTRING":
                    string strValue = sample.GetValue<string>(symbol);
                    // PLC strings are cut at the first NUL, so the padding after the text is not
                    // stored.
                    if (strValue.IndexOf('\0') >= 0)
                    {
                        strValue = strValue.Substring(0, strValue.IndexOf('\0'));
                    }
                    valueBsonValue = BsonValue.Create(strValue);
                    break;
                case "REAL":
                case "LREAL":
                    valueBsonValue = BsonValue.Create(sample.GetValue<double>(symbol));
                    break;
                case "BOOL":
                    valueBsonValue = BsonValue.Create(sample.GetValue<bool>(symbol));
                    break;
            }
            return valueBsonValue;
        }
        /// <summary>
        /// Elements become plain values or sub-documents in element order. The elements' own names
        /// are not used as keys.
        /// </summary>
        private BsonArray CreateArrayDocument(TcIoTStreamSample sample, TcIoTSymbolCollection subSymbols)
        {
            BsonArray bsonArray = new BsonArray();
            foreach (TcIoTSymbol symbol in subSymbols)
            {
                BsonValue bsonValue = null;
                if (symbol.HasSubSymbols)
                {
                    bsonValue = CreateDocument(sample, symbol.SubSymbols);
                }
                else
                {
                    bsonValue = CreateValue(sample, symbol);
                }
                bsonArray.Add(bsonValue);
            }
            return bsonArray;
        }

        /// <summary>
        /// Used for an ARRAY root. Each element's own sub-symbols become the fields of its
        /// document.
        /// </summary>
        private List<BsonDocument> CreateDocuments(TcIoTStreamSample sample, TcIoTSymbolCollection subSymbols)
        {
            // Each element of array = single document
            List<BsonDocument> bsonArray = new List<BsonDocument>();
            foreach (TcIoTSymbol symbol in subSymbols)
            {
                BsonDocument doc = CreateDocument(sample, symbol.SubSymbols);
                bsonArray.Add(doc);
            }
            return bsonArray;
        }

        /// <summary>
        /// Shared rule of this and the next three helpers: an empty or null text throws
        /// E_DOCUMENT_DB_INVALID_ARGUMENT and unparsable JSON throws E_DOCUMENT_DB_INVALID_PARSE.
        /// The parsed BsonDocument converts implicitly to the requested definition type.
        /// </summary>
        private FilterDefinition<BsonDocument> CreateFilterDefinition(string json)
        {
            if (!(string.IsNullOrEmpty(json)))
            {
                BsonDocument doc;
                if (BsonDocument.TryParse(json, out doc))
                {
                    return doc;
                }
                else
                {
                    throw new DBTypeException(DBTypeException.ExceptionSource.Internal, (int)TcDBSrvConfig.E_DatabaseProcessFailure.E_DOCUMENT_DB_INVALID_PARSE, "", null);
                }
            }
            else
            {
                throw new DBTypeException(DBTypeException.ExceptionSource.Internal, (int)TcDBSrvConfig.E_DatabaseProcessFailure.E_DOCUMENT_DB_INVALID_ARGUMENT, "", null);
            }
        }

        private ProjectionDefinition<BsonDocument, BsonDocument> CreateProjectionDefinition(string sProjection)
        {
            if (!(string.IsNullOrEmpty(sProjection)))
            {
                BsonDocument doc;
                if (BsonDocument.TryParse(sProjection, out doc))
                {
                    return doc;
                }
                else
                {
                    throw new DBTypeException(DBTypeException.ExceptionSource.Internal, (int)TcDBSrvConfig.E_DatabaseProcessFailure.E_DOCUMENT_DB_INVALID_PARSE, "", null);
                }
            }
            else
            {
                throw new DBTypeException(DBTypeException.ExceptionSource.Internal, (int)TcDBSrvConfig.E_DatabaseProcessFailure.E_DOCUMENT_DB_INVALID_ARGUMENT, "", null);
            }
        }

        private SortDefinition<BsonDocument> CreateSortDefinition(string sSort)
        {
            if (!(string.IsNullOrEmpty(sSort)))
            {
                BsonDocument doc;
                if (BsonDocument.TryParse(sSort, out doc))
                {
                    return doc;
                }
                else
                {
                    throw new DBTypeException(DBTypeException.ExceptionSource.Internal, (int)TcDBSrvConfig.E_DatabaseProcessFailure.E_DOCUMENT_DB_INVALID_PARSE, "", null);
                }
            }
            else
            {
                throw new DBTypeException(DBTypeException.ExceptionSource.Internal, (int)TcDBSrvConfig.E_DatabaseProcessFailure.E_DOCUMENT_DB_INVALID_ARGUMENT, "", null);
            }
        }
        /// <summary>
        /// The parsed document is returned unchanged, for use as an insert document or an update
        /// definition.
        /// </summary>
        private BsonDocument CreateSingleDocument(string json)
        {
            if (!(string.IsNullOrEmpty(json)))
            {
                BsonDocument doc;
                if (BsonDocument.TryParse(json, out doc))
                {
                    return doc;
                }
                else
                {
                    throw new DBTypeException(DBTypeException.ExceptionSource.Internal, (int)TcDBSrvConfig.E_DatabaseProcessFailure.E_DOCUMENT_DB_INVALID_PARSE, "", null);
                }
            }
            else
            {
                throw new DBTypeException(DBTypeException.ExceptionSource.Internal, (int)TcDBSrvConfig.E_DatabaseProcessFailure.E_DOCUMENT_DB_INVALID_ARGUMENT, "", null);
            }
        }

        /// <summary>
        /// Text that starts with '[' and ends with ']' is read as an array, one document per
        /// element; for example "[{a:1},{a:2}]" gives two. Any other text must be a single
        /// document. Surrounding whitespace is not trimmed, so " [{a:1}]" takes the single-document
        /// path.
        /// </summary>
        private IEnumerable<BsonDocument> CreateManyDocuments(string json)
        {
            if (!(string.IsNullOrEmpty(json)))
            {
                if (json.StartsWith("[") && json.EndsWith("]"))
                {
                    var tmpDocuments = new List<BsonDocument>();
                    foreach (var bsonValue in global::MongoDB.Bson.Serialization.BsonSerializer.Deserialize<BsonArray>(json))
                    {
                        tmpDocuments.Add(bsonValue.ToBsonDocument());
                    }
                    return tmpDocuments;
                }
                else
                {
                    BsonDocument sDocument;
                    if (BsonDocument.TryParse(json, out sDocument))
                    {
                        return new List<BsonDocument>() { sDocument };
                    }
                    else
                    {
                        throw new DBTypeException(DBTypeException.ExceptionSource.Internal, (int)TcDBSrvConfig.E_DatabaseProcessFailure.E_DOCUMENT_DB_INVALID_PARSE, "", null);
                    }
                }
            }
            else
            {
                throw new DBTypeException(DBTypeException.ExceptionSource.Internal, (int)TcDBSrvConfig.E_DatabaseProcessFailure.E_DOCUMENT_DB_INVALID_ARGUMENT, "", null);
            }
        }

        /// <summary>
        /// Appends one stage to the pipeline. fluent is passed by ref because each stage method
        /// returns a new fluent, which replaces the caller's variable.
        /// </summary>
        private void AggregatePipe(ref IAggregateFluent<BsonDocument> fluent, PipeType type, BsonDocument pipe)
        {
            switch (type)
            {
                case PipeType.match:
                    fluent = fluent.Match(pipe);
                    break;
                case PipeType.project:
                    fluent = fluent.Project(pipe);
                    break;
                case PipeType.group:
                    fluent = fluent.Group(pipe);
                    break;
                case PipeType.output:
                    // Kettenabschluss
                    var collectionName = (String)pipe.Elements.First().Value;
                    fluent.Out(collectionName);
                    break;
                case PipeType.unknown:
                default:
                    fluent = fluent.AppendStage<BsonDocument>(pipe);
                    break;
            }
        }

        /// <summary>
        /// Gets or sets the data object for accessing to specific interfaces it includes.
        /// </summary>
        public DBTypeSettings Settings
        {
            get
            {
                return _Settings;
            }
            // Assigning new settings also refreshes the connection string builder's entries from
            // them.
            set
            {
                _Settings = value;
                connStrBuilder.ResetEntries(_Settings);
            }
        }

        /// <summary>
        /// Implements Write APIs.
        /// </summary>
        public void FB_PLCDBWrite(string tableName, WriteMode writeMode, List<string> columnList, List<object> valueList, DataSchema schema)
        {
            // Update writes one Name, Timestamp and Value triple. Append and the other modes
            // insert one document built from the column and value lists, typed by the schema.
            try
            {
                // Update upserts by Name: every document with that name gets the new
                // Timestamp and Value, and one is created if none exists.
                if (writeMode == WriteMode.Update)          // Set single value
                {
                    // The value type is cached per instance, so the first table it was read from
                    // decides it for later calls as well.
                    StandardTableValueType valueType = GetValueType(tableName, false);

                    var collection = _mongoDatabase.GetCollection<BsonDocument>(tableName);
                    // Column names are matched case-sensitively. Name, Timestamp and Value must
                    // all be present, since a missing one gives index -1 and valueList[-1] throws.
                    int posNAME = columnList.FindIndex(delegate (String s)
                    { return String.Compare(s, "Name", false) == 0; }
                    );
                    int posTIME = columnList.FindIndex(delegate (String s)
                    { return String.Compare(s, "Timestamp", false) == 0; }
                    );
                    int posVALUE = columnList.FindIndex(delegate (String s)
                    { return String.Compare(s, "Value", false) == 0; }
                    );
                    // The Name value must be a string and the Timestamp value a DateTime; other
                    // types throw InvalidCastException.
                    var filterNAME = new BsonDocument("Name", (BsonValue)((String)valueList[posNAME]));
                    BsonDateTime valueTIME = (BsonDateTime)((DateTime)valueList[posTIME]);
                    object objVALUE = valueList[posVALUE];
                    String valueVALUEStr = objVALUE.ToString();
                    double valueVALUEDouble = 0.0;

                    // Alphanumeric values are stored as doubles parsed from their text; for
                    // example int 42 gives "42" and then 42.0.
                    if (valueType == StandardTableValueType.Alphanumeric)
                    {
                        if ((objVALUE.GetType().Name == "Double") || (objVALUE.GetType().Name == "Single"))
                        {
                            // Normalises the decimal separator to '.', which the invariant parse
                            // below reads.
                            valueVALUEStr = objVALUE.ToString().Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                        }
                        valueVALUEDouble = double.Parse(valueVALUEStr, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // ByteStream tables store the value as hex text, which requires the value
                        // to be a byte[].
                        valueVALUEStr = MongoDBHelper.ByteArrayToHexString((byte[])objVALUE);
                    }

                    BsonDocument update;
                    if (valueType == StandardTableValueType.Alphanumeric)
                    {
                        update = new BsonDocument
                        {
                            { "Timestamp", valueTIME },
                            { "Value", valueVALUEDouble }
                        };
                    }
                    else
                    {
                        update = new BsonDocument
                        {
                            { "Timestamp", valueTIME },
                            { "Value", valueVALUEStr }
                        };
                    }

                    // $set leaves every other field of the matching documents untouched.
                    var document = new BsonDocument("$set", update);
                    var updateOptions = new UpdateOptions { IsUpsert = true };
                    collection.UpdateMany(filterNAME, document, updateOptions);
                }
                else    // Insert entire list
                {
                    // In Append mode a missing ID column is added at the front with value 0L. This
                    // changes the caller's columnList and valueList.
                    if (writeMode == WriteMode.Append)
                    {
                        // Collection Lookup for Primary Key/ID
                        if (!columnList.Contains("ID"))
                        {
                            columnList.Insert(0, "ID");
                            valueList.Insert(0, 0L);
                        }
                    }

                    // A null schema is read from the metadata, which throws if the collection has
                    // none.
                    if (schema == null)
                    {
                        // Better a check if the table already exists to avoid additional collection.
                        schema = GetTableSchema(tableName);
                    }

                    BsonDocument doc = new BsonDocument();
                    // Columns without a schema entry are skipped silently. The casts require the
                    // exact CLR type: for example an int for a BigInt column throws
                    // InvalidCastException.
                    for (int j = 0; j < columnList.Count; j++)
                    {
                        // Each column is matched against the schema by exact name, and the first
                        // match decides its BSON type.
                        foreach (DataSchemaItem schemaItem in schema)
                        {
                            if (schemaItem.ColumnName == columnList[j])
                            {
                                BsonElement element = default(BsonElement);
                                switch (schemaItem.TcDBSrvColumnType)     // C++ enum: eTcAdsSymbolDataType + eTcDBSrvColumnType
                                {
                                    case ColumnType.BigInt:
                                        element = new BsonElement(columnList[j], (long)valueList[j]);
                                        break;

                                    case ColumnType.Integer:
                                    case ColumnType.SmallInt:
                                    case ColumnType.TinyInt:
                                        element = new BsonElement(columnList[j], (int)valueList[j]);
                                        break;

                                    case ColumnType.Bit:
                                        element = new BsonElement(columnList[j], (bool)valueList[j]);
                                        break;

                                    case ColumnType.Money:
                                    case ColumnType.Float:
                                    case ColumnType.Real:
                                        element = new BsonElement(columnList[j], (double)valueList[j]);
                                        break;

                                    case ColumnType.DateTime:
                                        element = new BsonElement(columnList[j], (DateTime)valueList[j]);
                                        break;

                                    case ColumnType.NText:
                                    case ColumnType.NChar:
                                    case ColumnType.NVarChar:
                                    case ColumnType.Text_WStr:
                                    case ColumnType.Char_WStr:
                                    case ColumnType.VarChar_WStr:
                                        element = new BsonElement(columnList[j], (string)valueList[j]);
                                        break;

                                    case ColumnType.Image:
                                    case ColumnType.Binary:
                                    case ColumnType.VarBinary:
                                        // Binary columns are stored as hex text. Reading turns it
                                        // back into bytes because their schema type name is
                                        // Byte[].
                                        element = new BsonElement(columnList[j], (MongoDBHelper.ByteArrayToHexString((byte[])valueList[j])));
                                        break;
                                }
                                doc.Add(element);
                                break;
                            }
                        }
                    }
                    // The single document is inserted through InsertMany with a one-element array.
                    _mongoDatabase.GetCollection<BsonDocument>(tableName).InsertMany(new BsonDocument[] { doc });
                }
            }
            catch (FormatException formatEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
            }
            catch (TimeoutException timeOutEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
            }
            catch (MongoException mEx)
            {
                ThrowDBTypeException(mEx);
            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
            }
        }

        /// <summary>
        /// Implements PLCDBRead API.
        /// </summary>
        public void FB_PLCDBRead(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            schema = null;
            data = null;
            rowCount = 0;

            try
            {
                var collection = _mongoDatabase.GetCollection<BsonDocument>(tableName);
                // Every requested column is projected with 1, and "_id:0" is appended. For
                // example, Name and Value give "{Name:1,Value:1,_id:0}".
                var columnArray = columnList.Select(str => str = str + ":1").ToList();
                if (!(columnArray.Contains("_id")))
                    columnArray.Add("_id:0");
                var columns = String.Join(",", columnArray);
                var jsonProjection = string.Format("{{{0}}}", columns);
                var orderAscDesc = 1; // ascending
                // Only the exact text "DESC" sorts descending; anything else, including "desc",
                // sorts ascending.
                if (orderType == "DESC")
                    orderAscDesc = -1; // descending
                // For example, orderBy Timestamp with DESC gives "{Timestamp: -1}".
                var jsonSort = string.Format("{{{0}: {1}}}", orderBy, orderAscDesc);
                var jsonFilter = "{}";

                if (filter != null)
                {
                    // CreateCondition joins the conditions with $or. A null or empty list keeps
                    // the match-all filter "{}".
                    if (filter.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        CreateCondition("", filter, sb);
                        jsonFilter = sb.ToString();
                    }
                }

                var result = collection.Find(jsonFilter).Project(jsonProjection);
                if (!String.IsNullOrEmpty(orderBy))
                {
                    result.Sort(jsonSort);
                }

                // rowCount is the server's count of matches. Rows are fetched only when it is
                // above zero; otherwise schema and data stay null.
                rowCount = (uint)result.CountDocuments();
                if (rowCount > 0)
                {
                    var documents = result.ToList();
                    // The collection needs a metadata entry, since the schema is read from it.
                    schema = GetTableSchema(tableName);

                    data = new List<object[]>();
                    foreach (var bsonDocument in documents)
                    {
                        List<object> values = new List<object>();
                        // Cells follow columnList order. A column missing from the schema or from
                        // a document is left out, so such a row is shorter than columnList.
                        foreach (String col in columnList)
                        {
                            // searching also for deposit of _id.
                            DataSchemaItem schemaCol = schema.Find((DataSchemaItem sc) => sc.ColumnName == col);
                            if ((schemaCol != null) && (bsonDocument.Elements.Any((BsonElement x) => x.Name == schemaCol.ColumnName)))
                            {
                                // The Byte[] test is case-insensitive here, while ExecuteQuery
                                // compares the exact text.
                                values.Add(ConvertToNeutralValue((bsonDocument.GetElement(schemaCol.ColumnName)).Value, schemaCol.TypeName.ToLower() == "byte[]"));
                            }
                        }
                        data.Add(values.ToArray());
                    }
                }
            }
            catch (FormatException formatEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
            }
            catch (TimeoutException timeOutEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
            }
            catch (MongoException mEx)
            {
                ThrowDBTypeException(mEx);
            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
            }
        }

        public void FB_PLCDBCreate_Table(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            CreateTable(tableName, nameSpace, paraList);
        }

        public void FB_PLCDBCreate_Database(string connectionString, string databaseName)
        {
            CreateDatabase(connectionString, databaseName);
        }

        public void FB_PLCDBCmd(string sExpression, PLCDBCmdParameterList paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // Fills {name} placeholders in sExpression with parameter values, then runs the
            // resulting JSON command the way ExecuteQuery does. It has no TABLE_NAME words and
            // does not tolerate a failed drop. rowCount is the number of rows built.
            schema = null;
            data = null;
            rowCount = 0;
            string tmpSQLCmdString = sExpression;
            try
            {
                // iterate through all PLCDBCmdParameterList
                foreach (PLCDBCmdParameterItem paraItem in paraList)
                {
                    bool withApo = false;
                    string tmpValue = string.Empty;
                    // Only parameters whose "{Name}" appears are substituted, each at every
                    // occurrence. For example, {find:"t", filter:{v:{n}}} with n = 5 becomes
                    // {find:"t", filter:{v:5}}.
                    if (tmpSQLCmdString.Contains($"{{{paraItem.ParameterName}}}"))
                    {
                        switch (paraItem.ParameterType)
                        {

                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.Boolean:
                                if ((bool)paraItem.ParameterValue == true)
                                    tmpValue = "true";
                                else
                                    tmpValue = "false";
                                break;
                          
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.SByte:
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int16:
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int32:
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int64:
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt16:
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt32:
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt64:
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.Byte:
                                tmpValue = paraItem.ParameterValue.ToString();
                                break;
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.DateTime:
                                // DateTime is inserted in the sortable "s" format without quotes,
                                // so the template must supply them.
                                tmpValue = ((System.DateTime)paraItem.ParameterValue).ToString("s");
                                break;
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.Float32:
                                // The culture's comma is replaced by '.', so 1,5 in a comma
                                // culture becomes 1.5.
                                tmpValue = ((float)paraItem.ParameterValue).ToString().Replace(",", ".");
                                break;
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.Double64:
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.Money:
                                tmpValue = ((double)paraItem.ParameterValue).ToString().Replace(",", ".");
                                break;
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.String:
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.WString:
                                // Strings are JSON-escaped, and quotes are added unless the
                                // template already quotes the placeholder. Both filter:{n:"{s}"}
                                // and filter:{n:{s}} give filter:{n:"ab"} for s = ab.
                                withApo = true;
                                tmpValue = (string)paraItem.ParameterValue;
                                break;
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.ByteArray:
                                // Decision TF6420DB_Binary conversion from byte[] to string => ByteArrayToStr
                                tmpValue = MongoDBHelper.ByteArrayToHexString((byte[])paraItem.ParameterValue);
                                break;
                            case PLCDBCmdParameterItem.PLCDBCmdParameterType.Struct:
                                // Struct values are inserted as the JSON written by the BSON
                                // library's ToJson extension.
                                tmpValue = paraItem.ParameterValue.ToJson();
                                break;
                        }
                        if (withApo == false)
                        {
                            tmpSQLCmdString = tmpSQLCmdString.Replace($"{{{paraItem.ParameterName}}}", tmpValue);
                        }
                        else
                        {
                            // Check if String already as double quote
                            if (tmpSQLCmdString.Contains($"\"{{{paraItem.ParameterName}}}\""))
                            {
                                tmpSQLCmdString = tmpSQLCmdString.Replace($"{{{paraItem.ParameterName}}}", EscapeJsonString(tmpValue));
                            }
                            else
                            {
                                tmpSQLCmdString = tmpSQLCmdString.Replace($"{{{paraItem.ParameterName}}}", "\"" + EscapeJsonString(tmpValue) + "\"");
                            }
                        }
                    } //if
                }//foreach

                BsonValue findCollectionNewTcDbSrv = null;
                List<BsonDocument> cursorBatch = null;
                BsonDocument sqlCommand;
                BsonDocument runCommandResponse = null;
                // Parsing happens only after all substitution, so a value that breaks the JSON
                // fails here and is reported as FormatException.
                sqlCommand = BsonDocument.Parse(tmpSQLCmdString);
                // A find is fetched in full through the fluent API with ToList; any other command
                // goes to RunCommand unchanged.
                if (sqlCommand.TryGetValue("find", out findCollectionNewTcDbSrv))
                {
                    // https://www.tutorialspoint.com/mongodb/mongodb_find_query.htm
                    // Optional: Filter, Sort, Projection, Skip, Limit
                    BsonValue filterNewTcDbSrv = null;
                    BsonValue sortNewTcDbSrv = null;
                    BsonValue projectionNewTcDbSrv = null;
                    BsonValue skipNewTcDbSrv = null;
                    BsonValue limitNewTcDbSrv = null;
                    if (!sqlCommand.TryGetValue("filter", out filterNewTcDbSrv))
                    {
                        filterNewTcDbSrv = new BsonDocument();
                    }
                    if (!sqlCommand.TryGetValue("sort", out sortNewTcDbSrv))
                    {
                        sortNewTcDbSrv = new BsonDocument();
                    }
                    if (!sqlCommand.TryGetValue("projection", out projectionNewTcDbSrv))
                    {
                        projectionNewTcDbSrv = new BsonDocument();
                    }
                    if (!sqlCommand.TryGetValue("skip", out skipNewTcDbSrv))
                    {
                        skipNewTcDbSrv = BsonValue.Create("0");
                    }
                    if (!sqlCommand.TryGetValue("limit", out limitNewTcDbSrv))
                    {
                        // Limit 0 means no limit in MongoDB.
                        limitNewTcDbSrv = BsonValue.Create("0");
                    }


                    cursorBatch = _mongoDatabase.GetCollection<BsonDocument>(findCollectionNewTcDbSrv.AsString).Find(filterNewTcDbSrv.ToBsonDocument()).Sort(sortNewTcDbSrv.ToBsonDocument()).Project(projectionNewTcDbSrv.ToBsonDocument())
                        .Skip(skipNewTcDbSrv.ToInt32()).Limit(limitNewTcDbSrv.ToInt32())
                        .ToList();
                }
                else
                {
                    runCommandResponse = _mongoDatabase.RunCommand<BsonDocument>(sqlCommand);
                }

                // Only these five commands lead on to metadata cleanup or rows. Others return
                // without raising the success status.
                if (!(sqlCommand.TryGetValue("find", out findCollectionNewTcDbSrv) ||
                        sqlCommand.TryGetValue("aggregate", out findCollectionNewTcDbSrv) ||
                        sqlCommand.TryGetValue("insert", out findCollectionNewTcDbSrv) ||
                        sqlCommand.TryGetValue("delete", out findCollectionNewTcDbSrv) ||
                        sqlCommand.TryGetValue("drop", out findCollectionNewTcDbSrv)))
                {
                    // Nothing left to do here (i.e. Write Data)
                    // No PLCDB Cursor available as response value!
                    return;
                }

                // ToString of a BSON string gives the bare collection name.
                string findCollection = findCollectionNewTcDbSrv.ToString();
                if (sqlCommand.Contains("drop"))
                {
                    // Remove collection from Metadata.
                    DeleteCollectionFromMetaData(findCollection);
                }

                if (runCommandResponse != null)
                {
                    // Check Ok Code
                    if (runCommandResponse.GetElement("ok").Value.AsDouble != 1.0)
                    {
                        ThrowDBTypeException(E_MongodbErrorType.RunCommandException, new Exception("RunCommand execution failed with ErrorCode: " + ((int)runCommandResponse.GetElement(1).Value.AsDouble).ToString()));
                    }

                    BsonElement cursor;

                    if (!runCommandResponse.TryGetElement("cursor", out cursor))
                    {
                        // Done here. Perhaps output of Aggregate like $out
                        return;
                    }

                    var firstBatch = cursor.Value.ToBsonDocument().GetElement("firstBatch").Value.AsBsonArray.ToList();
                    cursorBatch = new List<BsonDocument>();
                    foreach (var doc in firstBatch)
                    {
                        cursorBatch.Add(doc.ToBsonDocument());
                    }
                }

                if (cursorBatch != null)
                {
                    // The schema comes from the metadata of the named collection, so a collection
                    // without one fails here.
                    schema = GetTableSchema(findCollection);


                    data = new List<object[]>();

                    List<object> values = null;
                    foreach (BsonDocument cursorElements in cursorBatch)
                    {
                        BsonDocument asBsonDocument = cursorElements.AsBsonDocument;
                        values = new List<object>();


                        foreach (var element in asBsonDocument)
                        {
                            if (schema.Exists((DataSchemaItem s) => s.ColumnName == element.Name))
                            {
                                values.Add(ConvertToNeutralValue(element.Value, schema.Find((DataSchemaItem s) => s.ColumnName == element.Name).TypeName == "Byte[]"));
                            }
                            else
                            {
                                values.Add(ConvertToNeutralValue(element.Value));
                            }
                        }
                        data.Add(values.ToArray());
                    }
                    // Equals the number of documents, because each document gives one row.
                    rowCount = (uint)data.Count;
                }

                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed MongoDB Query", tmpSQLCmdString);
            }
            catch (FormatException formatEx)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", tmpSQLCmdString);
                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
            }
            catch (TimeoutException timeOutEx)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", tmpSQLCmdString);
                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
            }
            catch (MongoException mEx)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", tmpSQLCmdString);
                ThrowDBTypeException(mEx);
            }
            catch (DBTypeException)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", tmpSQLCmdString);
                throw;
            }
            catch (Exception ex)
            {
                OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed MongoDB Query", tmpSQLCmdString);
                ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
            }
        }

        #region SQLConnection Extensions
        /// <summary>
        /// Returns whether the client object exists.
        /// </summary>
        public bool ConnectionOpen { get { return State == ConnectionState.Open; } }

        public void FB_SQLConnection_Open(string connectionString, int CommandTimeout)
        {
            // The PLC-supplied timeout in seconds replaces CommandTimeout.
            Connect(connectionString, CommandTimeout);
        }

        public void FB_SQLConnection_Close()
        {
            // Disconnect does nothing, so the client stays and State stays Open.
            Disconnect();
        }

        public void FB_SQLCommand(string sqlCmd)
        {
            // Runs a JSON command or a TABLE_NAME word and discards any result.
            ExecuteQuery(sqlCmd, null);
        }

        public void FB_SQLCommand(string sqlCmd, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteQuery(sqlCmd, null, out schema, out data, out rowCount);
        }
        #endregion

        #region SQLStoredProcedure Extensions
        /// <summary>
        /// Not used by DBType-MongoDB.
        /// </summary>
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema outSchema = null;
            List<object[]> outData = null;
            uint outRowCount = 0;
            // Throws NotSupportedException through the private ExecuteStoredProcedure.
            ExecuteStoredProcedure(procedureName, paraList, false, dbNullAllowed, out paraValueList, out outSchema, out outData, out outRowCount);
        }

        /// <summary>
        /// Not used by DBType-MongoDB.
        /// </summary>
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteStoredProcedure(procedureName, paraList, true, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }

        #endregion

        #region DocumentDB Extensions

        /// <summary>
        /// Executes a document database query.
        /// </summary>
        /// <param name="byteStream">The command as byte steam.</param>
        public void FB_NoSQLExecuteQuery(byte[] byteStream)
        {
            DataSchema outSchema = null;
            List<object[]> outData = null;
            uint outRowCount = 0;
            // Any cursor returned by a Find or Aggregation is dropped, so only the side effects of
            // the request remain.
            ExecuteQuery_NoSQL(byteStream, out outSchema, out outData, out outRowCount);
        }

        /// <summary>
        /// Executes a document database.
        /// </summary>
        /// <param name="byteStream">The command as byte steam.</param>
        /// <param name="schema">Returns the command schema if available. Otherwise null.</param>
        /// <param name="data">Returns the command result if available. Otherwise null.</param>
        /// <param name="rowCount">Returns the count of resultset rows. </param>
        public void FB_NoSQLExecuteQuery(byte[] byteStream, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteQuery_NoSQL(byteStream, out schema, out data, out rowCount);
        }
        #endregion

        /// <summary>
        /// Creates a ringbuffer within a time window.
        /// </summary>
        /// <param name="tableName">The name of the collection.</param>
        /// <param name="timespan">The time window.</param>
        public void RingBuffer_Time(string tableName, TimeSpan timespan)
        {
            // Deletes every document whose Timestamp is at or before now minus timespan. For
            // example, with one hour at 10:00 it deletes all documents stamped 09:00 or earlier.
            // Documents without a Timestamp field are kept.
            try
            {
                // UTC added with Version 1.30.18.
                var collection = _mongoDatabase.GetCollection<BsonDocument>(tableName);
                BsonDocument deleteFilter;
                DateTime dtNow = DateTime.Now.Subtract(timespan);
                // UTC mode takes the cutoff from UtcNow; otherwise local time is used.
                if (Settings.GetSetting<int>("Helper_TimestampMode") == (int)TcDbHelperTimestampMode.UTCTimestamp)
                {
                    dtNow = DateTime.UtcNow.Subtract(timespan);
                }
                deleteFilter = new BsonDocument { { "Timestamp", new BsonDocument {{ "$lte", dtNow } }} };
                collection.DeleteMany(deleteFilter);
            }
            catch (FormatException formatEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
            }
            catch (TimeoutException timeOutEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
            }
            catch (MongoException mEx)
            {
                ThrowDBTypeException(mEx);
            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
            }
        }

        /// <summary>
        /// Creates a ringbuffer within a specified count of elements.
        /// </summary>
        /// <param name="tableName">The name of the collection.</param>
        /// <param name="ringBuffPara">The max. element count within the ring buffer.</param>
        public void RingBuffer_Count(string tableName, uint ringBuffPara)
        {
            // Keeps the ringBuffPara documents with the largest _id and deletes the rest. For
            // example, 105 documents with a limit of 100 delete the 5 smallest ids. Every _id must
            // be an ObjectId, because AsObjectId throws for any other type.
            try
            {
                // Since _id is an increasing primary key, we check for _id elements to be deleted
                BsonDocument deleteFilter;
                var collection = _mongoDatabase.GetCollection<BsonDocument>(tableName);
                var result =
                    collection.Find(FilterDefinition<BsonDocument>.Empty)
                        .Project("{_id:1}")
                        .Sort("{ _id: -1}")
                        .Skip((Int32)ringBuffPara)
                        .ToList()
                        .Select((BsonDocument y) =>
                        {
                            return y.GetElement("_id").Value.AsObjectId;
                        });
                // Nothing is deleted while the collection holds no more documents than
                // ringBuffPara. Otherwise all surplus ids are removed through one $in list.
                if (result.Any<ObjectId>())
                {
                    deleteFilter = new BsonDocument
                    {
                        {
                            "_id",
                            new BsonDocument
                            {
                                {
                                    "$in",
                                    new BsonArray(result)
                                }
                            }
                        }
                    };
                    collection.DeleteMany(deleteFilter);
                }
            }
            catch (FormatException formatEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
            }
            catch (TimeoutException timeOutEx)
            {
                ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
            }
            catch (MongoException mEx)
            {
                ThrowDBTypeException(mEx);
            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, ex);
            }
        }

        /// <summary>
        /// Leaves the schema unchanged.
        /// </summary>
        public void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
            // Not used by MongoDB
        }

        /// <summary>
        /// Gets the Data value type of the Metadatatable.
        /// </summary>
        /// <returns></returns>
        public StandardTableValueType GetValueType(string tableName, bool forceNew)
        {
            // nullable byte_array or bsonvalue cannot be mapped directly to a MongoDB collection. Value is not the primary key.
            if ((_ValueType == StandardTableValueType.NONE) || (forceNew))
            {
                // Reads the schema of tableName and picks ByteStream when its VALUE column,
                // matched case-insensitively, is typed Byte[], and Alphanumeric otherwise. A
                // schema without such a column leaves the cached value as it was, NONE on first
                // use.
                try
                {
                    var dataSchema = GetTableSchema(tableName);
                    foreach (DataSchemaItem attribute in dataSchema)
                    {
                        if (attribute.ColumnName.ToUpper() == "VALUE")
                        {
                            // Schema type names come from columnTypeDictionary ("Byte[]").
                            if (attribute.TypeName == "Byte[]")
                            {
                                _ValueType = StandardTableValueType.ByteStream;
                            }
                            else
                            {
                                _ValueType = StandardTableValueType.Alphanumeric;
                            }
                            break;
                        }
                    }
                }
                catch (FormatException formatEx)
                {
                    ThrowDBTypeException(E_MongodbErrorType.FormatException, formatEx);
                }
                catch (TimeoutException timeOutEx)
                {
                    ThrowDBTypeException(E_MongodbErrorType.TimeoutException, timeOutEx);
                }
                catch (MongoException mEx)
                {
                    ThrowDBTypeException(mEx);
                }
                catch (Exception exc)
                {
                    ThrowDBTypeException(E_MongodbErrorType.InternalTcDbSrv, exc);
                }
            }
            // The cached value is returned for any tableName until forceNew is passed.
            return _ValueType;
        }

        /// <summary>
        /// Builds a JSON filter in which several conditions are joined with $or, so any one match
        /// is enough. For example, a &gt; 5 and b = 1 give "{ $or : [{a : {$gt :5}}, {b : 1}]}",
        /// while a single condition gives "{a : {$gt :5}}".
        /// </summary>
        private void CreateCondition(string begin, List<SQLConditionParameter> conditions, StringBuilder sb)
        {
            if (!(String.IsNullOrEmpty(begin)))
            {
                sb.Append(begin);
            }
            var multiple = conditions.Count > 1;
            if (multiple)
            {
                sb.Append("{");
                sb.Append(" $or : ");
                sb.Append("[");
            }
            var first = true;
            foreach (SQLConditionParameter cond in conditions)
            {
                if (first == true)
                {
                    first = false;
                }
                else
                {
                    sb.Append(", ");
                }
                sb.Append($"{{{cond.Name} : ");
                String Value = "";

                switch (cond.TypeID)
                {
                    case (UInt16)ColumnType.BigInt:
                    case (UInt16)ColumnType.Integer:
                    case (UInt16)ColumnType.SmallInt:
                    case (UInt16)ColumnType.TinyInt:
                        // Integers go through Int64 in the invariant culture; for example, 42
                        // gives "42".
                        Value = Convert.ToInt64(cond.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                        break;
                    case (UInt16)ColumnType.Bit:
                        Value = Convert.ToBoolean(cond.Value, CultureInfo.InvariantCulture) ? "true" : "false";
                        break;
                    case (UInt16)ColumnType.Money:
                    case (UInt16)ColumnType.Float:
                    case (UInt16)ColumnType.Real:
                        // Either separator is accepted in the value text, so "1,5" gives "1.5".
                        // The "R" format keeps full precision.
                        Value = double.Parse(cond.Value.ToString().Replace(",", "."), CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
                        break;
                    case (UInt16)ColumnType.DateTime:
                    case (UInt16)ColumnType.NText:
                    case (UInt16)ColumnType.NChar:
                    case (UInt16)ColumnType.NVarChar:
                    case (UInt16)ColumnType.Text_WStr:
                    case (UInt16)ColumnType.Char_WStr:
                    case (UInt16)ColumnType.VarChar_WStr:
                        // Text and dates are compared as quoted strings, numbers and booleans as
                        // JSON numbers and booleans.
                        Value = "\"" + EscapeJsonString(cond.Value.ToString()) + "\"";
                        break;
                }
                // EQ writes the bare value. A type not listed above leaves Value empty, and an
                // operator not listed adds no value.
                switch (cond.Operator)
                {
                    case SQLConditionParameter.ConditionOperator.GT:
                        sb.Append($"{{$gt :{Value}}}");
                        break;
                    case SQLConditionParameter.ConditionOperator.LT:
                        sb.Append($"{{$lt :{Value}}}");
                        break;
                    case SQLConditionParameter.ConditionOperator.EQ:
                        sb.Append($"{Value}");
                        break;
                    case SQLConditionParameter.ConditionOperator.GE:
                        sb.Append($"{{$gte :{Value}}}");
                        break;
                    case SQLConditionParameter.ConditionOperator.LE:
                        sb.Append($"{{$lte :{Value}}}");
                        break;
                }
                sb.Append(@"}");
            }
            if (multiple)
            {
                sb.Append("]");
                sb.Append(@"}");
            }
        }

        /// <summary>
        /// Escapes a value for use inside a JSON string literal.
        /// </summary>
        private static string EscapeJsonString(string value)
        {
            // Lets the BSON library write the value as a JSON string literal, then strips the
            // surrounding quotes. For example, a"b becomes a\"b, and null gives an empty string.
            string quoted = new BsonString(value ?? string.Empty).ToJson();
            return quoted.Substring(1, quoted.Length - 2);
        }

        #endregion

        /// <summary>
        /// Free all used resources.
        /// </summary>
        public void Dispose()
        {
            // NotificationCts is null if no notification query has run. The builder is cast to
            // IDisposable before being disposed.
            NotificationCts?.Dispose();
            ((IDisposable)ConnectionStringBuilder)?.Dispose();
            Settings?.Dispose();
            ClassNames = null;
        }

        /// <summary>
        /// Returns the name of this instance object.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Name;
        }
    }
}
