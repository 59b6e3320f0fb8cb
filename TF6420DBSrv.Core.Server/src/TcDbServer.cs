/*
 * Answers ADS read and write requests that report server metadata and manage configuration. Each
 * handler builds an AdsReqResponse for the requested length and fills it with fixed-layout binary
 * data. On any exception a handler passes it to OnTcMsgEvent and sets AdsErrorCode.InternalError
 * rather than throwing, so the client always gets a response. Strings go into fixed-width fields
 * through CopyEncodedStringToBuffer in the ADS protocol encoding. The loaded extensions in
 * _dbTypeAssemblies drive the extension listing, the connection-string script and the connector
 * chosen by CreateAsyncDbConnector, while the supported-DB list lives in an XML file in the
 * directory that GetDbExtensionPath resolves.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Core.Server.Autolog;
using TF6420DBSrv.Core.Server.OldApi;
using TF6420DBSrv.Data;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Errors;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;

namespace TF6420DBSrv.Core.Server
{
    public partial class TcDbServer : AdsServer, IDisposable
    {
        private readonly ILogger _consoleLogger;

        private readonly TaskFactory<Task<AdsErrorCode>> _taskFactory;

        private readonly string ServerName;

        private AutologController _autologController;

        /// <summary>
        /// Supplies the settings that every connector built by CreateAsyncDbConnector receives, and
        /// performs the chunked upload and download of the configuration XML.
        /// </summary>
        private ConfigurationFile _configurationFile;

        private DBDataAdapter _DataAdapter;

        private DBConnectionList _DbConnectorList;
        private bool _dbExtensionsSearched;
        private ValueList<byte[]> _DBSchemaDataValueList;
        /// <summary>
        /// Loaded DB type extensions, looked up by DBTypeID when listing extensions, building a
        /// connection-string script or creating a connector; the first entry with a matching ID
        /// wins.
        /// </summary>
        private List<DBTypeAssembly> _dbTypeAssemblies;
        private ValueList<PLCDBCmdParameterValues> _DBWriteParaValueList;
        private ValueList<byte[]> _DBWriteValueList;
        private AdsState _LocalADSState;

        private TcDbSrvState _localTcDbSrvState;

        private int _LocalTcSystemServiceBuild;

        /// <summary>
        /// Source of the error log chunks returned by ErrorLogDownload and of the result bytes of
        /// ErrorLogClear.
        /// </summary>
        private ErrorLogger _TcDbSrvLogger;

        private TcDBSrvNotificationList _NotificationList;

        private ObservableTaskScheduler _observableTaskScheduler;

        private ValueList<StoredProcedureConfig> _SPConfigList;

        private TcDbSrvStats _statistic;

        private TcDbSrvLicence _TcDbSrvLicence;

        /// <summary>
        /// Handed only to connectors that wrap a synchronous extension (AsyncDBConnectorWrapper);
        /// fully asynchronous connectors are built without it.
        /// </summary>
        private SemaphoreSlim AsyncSemaphoreSlim;

        private uint notificationInvokeID;

        private object objLockAdsState;

        private object objLockTcDbSrvState;

        private Random rnd;

        private DBConnectionListTc2 _tc2DbConnectionHandleTable;

        private ADSDevConnectionListTc2 _tc2AdsDevConnectionHandleTable;

        private ReturnValueList<byte[]> _tc2RecordSelectValueList;

        private ReturnValueList<SPParameterValueList> _tc2StoredProceduresReturnValueList;

        private uint _tc2ErrorReturnCode;

        private ErrorStrc _tc2ErrorReturnStrc;

        private uint _tc2InvokeKey;

        private readonly object _tc2LockOpenConn;

        private readonly object _tc2LockCloseConn;

        private static Encoding s_adsEncoding
        {
            // Every string written by the helpers below goes through this encoding, so changing
            // AdsProtocolEncoding.Encoding changes the byte layout seen by the client.
            get { return AdsProtocolEncoding.Encoding; }
        }

        /// <summary>
        /// Convert a string into a byte array using the correct encoding for ADS
        /// </summary>
        /// <param name="str">The string to convert</param>
        /// <param name="buffer">The target buffer</param>
        private static void CopyEncodedStringToBuffer(string str, byte[] buffer)
        {
            // Null or empty input leaves the buffer untouched, so a freshly allocated buffer stays
            // all zeros.
            if (string.IsNullOrEmpty(str)) return;
            // One byte is held back so the last byte of the field is never written; with an
            // 80-byte buffer at most 79 encoded bytes are stored and byte 79 stays zero as a
            // terminator.
            var bufferCapacity = buffer.Length - 1;
            // Convert with flush set to true encodes as many characters as fit in bufferCapacity
            // and stops there, so an overlong string is cut off instead of raising an overflow.
            s_adsEncoding.GetEncoder().Convert(
                    str.ToCharArray(),
                    0,
                    str.Length,
                    buffer,
                    0,
                    bufferCapacity,
                    true,
                    out _,
                    out _,
                    out _);
        }

        /// <summary>
        /// Convert a string into a byte array using the correct encoding for ADS
        /// </summary>
        /// <param name="str">The string to convert</param>
        /// <param name="buffer">The target buffer</param>
        private static void CopyEncodedStringToBuffer(string str, Span<byte> buffer)
        {
            // Same contract as the array overload: an empty string writes nothing into the span.
            if (string.IsNullOrEmpty(str))
                return;

            // Reserves the last byte of the span in the same way, so a 20-byte field receives at
            // most 19 encoded bytes.
            int bufferCapacity = buffer.Length - 1;

            // Allocate a temporary buffer for encoding, then copy to the span
            byte[] tempBuffer = new byte[bufferCapacity];
            // Encodes into a temporary array because this Convert overload takes arrays; bytesUsed
            // records how much of it holds real data.
            s_adsEncoding.GetEncoder().Convert(
                str.ToCharArray(),
                0,
                str.Length,
                tempBuffer,
                0,
                bufferCapacity,
                true,
                out _,
                out int bytesUsed,
                out _);

            // Copy the encoded bytes to the target buffer
            tempBuffer.AsSpan(0, bytesUsed).CopyTo(buffer);
        }

        /// <summary>
        /// Retrieves the version of the device as a byte array containing major, minor, build, and revision numbers.
        /// </summary>
        /// <param name="rAddr">The address of the remote device.</param>
        /// <param name="invokeId">The invocation ID for the ADS request.</param>
        /// <param name="cancellationToken">A token to monitor for cancellation requests.</param>
        /// <returns>
        /// An <see cref="AdsReqResponse"/> containing the device version data as four 4-byte integers 
        /// (major, minor, build, revision) if successful; otherwise, an error code indicating the failure.
        /// </returns>
        private Task<AdsReqResponse> GetDeviceVersion(AmsAddress rAddr, uint invokeId, CancellationToken cancellationToken)
        {
            // The response is always 16 bytes, whatever length the client asked for.
            AdsReqResponse returnData = new AdsReqResponse(16);
            try
            {
                byte[] version = new byte[16];
                // Reports the version of the assembly that contains this server class, not that of
                // any extension.
                Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;

                BitConverter.GetBytes(assemblyVersion.Major).CopyTo(version, 0);
                BitConverter.GetBytes(assemblyVersion.Minor).CopyTo(version, 4);
                BitConverter.GetBytes(assemblyVersion.Build).CopyTo(version, 8);
                BitConverter.GetBytes(assemblyVersion.Revision).CopyTo(version, 12);
                returnData.SetReturnData(version);
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }

        /// <summary>
        /// Retrieves a global configuration item based on the specified index offset and returns the result as a byte array.
        /// </summary>
        /// <param name="target">The target AMS address.</param>
        /// <param name="invokeId">The invocation ID.</param>
        /// <param name="indexOffset">The index offset of the configuration item to retrieve.</param>
        /// <param name="cbLength">The length of the requested configuration item in bytes.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>An <see cref="AdsReqResponse"/> containing the configuration item as a byte array, or an error code.</returns>
        private Task<AdsReqResponse> GetGlobalConfig(AmsAddress target, uint invokeId, uint indexOffset, uint cbLength, CancellationToken cancellationToken)
        {
            // The response and the result array both have the length the client requested, so the
            // client decides how many bytes each setting occupies.
            AdsReqResponse returnData = new AdsReqResponse(cbLength);
            try
            {
                // An index offset that matches no case leaves this array all zeros, and that is
                // returned with no error code set here.
                byte[] result = new byte[cbLength];
                // The index offset selects the setting; Enum.ToObject converts it without checking
                // that the value is defined in E_GlobalConfigItem.
                switch ((E_GlobalConfigItem)Enum.ToObject(typeof(E_GlobalConfigItem), indexOffset))
                {
                    case E_GlobalConfigItem.DBNULLAllowed:
                        // If cbLength is smaller than the value's byte size, CopyTo throws and the
                        // catch below turns this into InternalError.
                        BitConverter.GetBytes(ConfigurationData.DBSrvSettings.DBNULLAllowed).CopyTo(result, 0);
                        break;
                    case E_GlobalConfigItem.DBConnectionTimeout:
                        BitConverter.GetBytes(ConfigurationData.DBSrvSettings.DBConnectionTimeout).CopyTo(result, 0);
                        break;
                    case E_GlobalConfigItem.DBCommandTimeout:
                        BitConverter.GetBytes(ConfigurationData.DBSrvSettings.DBCommandTimeout).CopyTo(result, 0);
                        break;
                    case E_GlobalConfigItem.MaxByteArrayLength:
                        BitConverter.GetBytes(ConfigurationData.DBSrvSettings.MaxByteArrayLength).CopyTo(result, 0);
                        break;
                    case E_GlobalConfigItem.MaxStringLength:
                        BitConverter.GetBytes(ConfigurationData.DBSrvSettings.MaxStringLength).CopyTo(result, 0);
                        break;
                    case E_GlobalConfigItem.WSTRINGSupportActive:
                        BitConverter.GetBytes(ConfigurationData.DBSrvSettings.WSTRINGSupportActive).CopyTo(result, 0);
                        break;
                    case E_GlobalConfigItem.AdsStringEncoding:
                        // Encoding is reported as a boolean, true only when the configured name is
                        // exactly "UTF-8"; any other text, including other casings, gives false.
                        BitConverter.GetBytes(ConfigurationData.DBSrvSettings.AdsStringEncoding == "UTF-8").CopyTo(result, 0);
                        break;
                }
                returnData.SetReturnData(result);
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }

        /// <summary>
        /// Retrieves a connection string script based on the specified DB Type.
        /// </summary>
        /// <param name="target">The target System Destination.</param>
        /// <param name="invokeId">The invoking ID.</param>
        /// <param name="indexOffset">The index offset requested dbTypeId.</param>
        /// <param name="cbLength">The requested length in bytes of the connection string script.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task containing the ADS request response, including the connection string and status.</returns>
        private Task<AdsReqResponse> GetConnectionStringScript(AmsAddress target, uint invokeId, uint indexOffset, uint cbLength, CancellationToken cancellationToken)
        {
            // The index offset carries the DBTypeID whose connection-string script is wanted.
            AdsReqResponse returnData = new AdsReqResponse(cbLength);
            try
            {
                // Picks the first loaded extension whose DBTypeID equals the offset; when none
                // matches, control drops through to the error log and InternalError below.
                DBTypeAssembly dbTypeExtension = _dbTypeAssemblies.FirstOrDefault(d => d.DBType.DBTypeID == indexOffset);
                if (dbTypeExtension != null)
                {
                    IConnectionStringBuilder connectionString = dbTypeExtension.CreateConnectionStringBuilder();
                    using (MemoryStream stream = new MemoryStream())
                    {
                        using (BinaryWriter writer = new BinaryWriter(stream))
                        {
                            // The script is serialized with BinaryWriter, so the bytes sent are
                            // the writer's encoding of the ToScript result, not raw text.
                            writer.Write(connectionString.ToScript());
                            // A script longer than the response buffer is not cut off; the request
                            // fails with DeviceInvalidSize and returns no data.
                            if (stream.Length <= returnData.ReturnData.Length)
                            {
                                returnData.SetReturnData(stream.ToArray());
                            }
                            else
                            {
                                returnData.ADSReturnCode = AdsErrorCode.DeviceInvalidSize;
                            }
                        }
                        // Returns from inside the using blocks so the not-found path below runs
                        // only when no extension matched.
                        return Task.FromResult(returnData);
                    }
                }
                _consoleLogger.LogError("DbTypeExtension was not found.");
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }

        /// <summary>
        /// Asynchronously retrieves information about available DB Type extensions and writes it to a byte stream.
        /// </summary>
        /// <param name="target">The target AMS address.</param>
        /// <param name="invokeId">The invocation ID.</param>
        /// <param name="indexOffset">The index offset.</param>
        /// <param name="cbLength">The length of the data to be written.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task containing the ADS request response.</returns>
        private Task<AdsReqResponse> GetDBTypeExtensions(AmsAddress target, uint invokeId, uint indexOffset, uint cbLength, CancellationToken cancellationToken)
        {
            // Returns one record per loaded extension in list order: the DBTypeID, then the name
            // and description written through WritePlcAnsiString with widths 81 and 256.
            AdsReqResponse returnData = new AdsReqResponse(cbLength);
            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    byte[] memoryByteArray;
                    using (BinaryWriter writer = new BinaryWriter(memoryStream))
                    {
                        foreach (var item in _dbTypeAssemblies)
                        {
                            {
                                // The ID is written through the BinaryWriter overload for its
                                // declared type, so its width follows that type.
                                writer.Write(item.DBType.DBTypeID);
                                writer.WritePlcAnsiString(item.DBType.Name, 81);
                                writer.WritePlcAnsiString(item.DBType.Description, 256);
                            }
                        }
                    }
                    // ToArray is called after the writer's using block has closed the stream,
                    // which MemoryStream allows; an empty extension list yields a zero-length
                    // array that always fits.
                    memoryByteArray = memoryStream.ToArray();
                    // The whole list is sent or nothing is: if the records exceed cbLength the
                    // request fails with DeviceInvalidSize instead of being cut off.
                    if (memoryByteArray.Length <= cbLength)
                    {
                        returnData.SetReturnData(memoryByteArray);
                    }
                    else
                    {
                        returnData.ADSReturnCode = AdsErrorCode.DeviceInvalidSize;
                    }
                }
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }

        /// <summary>
        /// Resolves the extension directory from the AppSettings entry DbExtensionPathTcOs, taken
        /// relative to the directory of the executing assembly.
        /// </summary>
        private string GetDbExtensionPath()
        {
            string path = appConfig.GetSection("AppSettings")["DbExtensionPathTcOs"];

            // Path.Combine keeps an absolute configured path as it is, and GetFullPath then
            // normalizes parts such as "..", so both relative and absolute settings work.
            string fullPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), path));
            if (Directory.Exists(fullPath))
            {
                return fullPath;
            }
            else
            {
                _consoleLogger.LogWarning(
                        TcDbSrvEventIds.DBExtensionPathInvalid,
                        "DBTypeExtension path not found: {Path}", fullPath);
                // An empty string stands for an unusable directory; both support-info handlers
                // check for it and skip their file access.
                return string.Empty;
            }
        }

        private Task<AdsReqResponse> GetDBTypeSupportInfos(AmsAddress target, uint invokeId, uint indexOffset, uint cbLength, CancellationToken cancellationToken)
        {
            // Reads SupportedDBTypes.xml from the extension directory and returns the byte stream
            // built from it.
            AdsReqResponse returnData = new AdsReqResponse(cbLength);
            try
            {
                string dbExtensionPath = GetDbExtensionPath();
                // When the directory is missing, no data and no error code are set here, and the
                // response goes back with the preset defaults.
                if (!string.IsNullOrEmpty(dbExtensionPath))
                {
                    SupportedDBsConfig supportedDBs = new SupportedDBsConfig();
                    supportedDBs.ReadConfig(Path.Combine(dbExtensionPath, "SupportedDBTypes.xml"));
                    byte[] returnBytes = supportedDBs.CreateByteStream();
                    // The stream is returned only when it fits in cbLength; otherwise the request
                    // fails with DeviceInvalidSize.
                    if (returnBytes.Length <= cbLength)
                    {
                        returnData.SetReturnData(returnBytes);
                    }
                    else
                    {
                        returnData.ADSReturnCode = AdsErrorCode.DeviceInvalidSize;
                    }
                }
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }

        /// <summary>
        /// Rebuilds SupportedDBTypes.xml from the written data, a sequence of records each holding
        /// an 81-byte name followed by a boolean.
        /// </summary>
        private Task<AdsReqResponse> SetDBTypeSupportInfos(AmsAddress target, uint invokeId, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            // A write request carries no return data, so the response is created with length zero.
            AdsReqResponse returnData = new AdsReqResponse(0);
            try
            {
                string dbExtensionPath = GetDbExtensionPath();
                if (!string.IsNullOrEmpty(dbExtensionPath))
                {
                    var supportedDBs = new SupportedDBsConfig();
                    var reader = new BinaryMemoryReader(writeData, AdsProtocolEncoding.Encoding);
                    // Reads records until the data runs out or a record with an empty name
                    // appears.
                    while (reader.Position < reader.Length)
                    {
                        string dbName = reader.ReadString(81);
                        // The boolean is read before the empty-name check, so the terminating
                        // record consumes its flag byte too.
                        bool supported = reader.ReadBoolean();
                        if (string.IsNullOrEmpty(dbName))
                        {
                            // An empty name ends the list, so any records after it are ignored.
                            break;
                        }
                        supportedDBs.AddConfig(dbName, supported);
                    }
                    _consoleLogger.LogTrace($"Writing {supportedDBs.AllDBs.Count()} DBExtensionTypes to {Path.Combine(dbExtensionPath, "SupportedDBTypes.xml")}...");
                    // The file is written from the records received in this request alone, so the
                    // client must send the full list each time.
                    supportedDBs.WriteConfig(Path.Combine(dbExtensionPath, "SupportedDBTypes.xml"));
                }
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }

        /// <summary>
        /// Instance shortcut that supplies this server's extensions, configuration file and
        /// semaphore to the static factory.
        /// </summary>
        private AsyncDBConnector CreateAsyncDbConnector(IDatabase database)
        {
            return CreateAsyncDbConnector(database, _dbTypeAssemblies, _configurationFile, AsyncSemaphoreSlim);
        }

        /// <summary>
        /// Also builds the connectors of the autolog entries, which hold the same extensions,
        /// configuration and semaphore as the server.
        /// </summary>
        internal static AsyncDBConnector CreateAsyncDbConnector(IDatabase database, List<DBTypeAssembly> dbTypeAssemblies, ConfigurationFile configurationFile, SemaphoreSlim asyncSemaphoreSlim)
        {
            AsyncDBConnector asyncDbConnector = null;
            // Starts from the database's own type ID; only ODBC databases are remapped below.
            int dbTypeID = (int)database.DBType;

            // ODBC databases are served by separate extensions per subtype; for example an ODBC
            // database with subtype MySQL is looked up under ODBC_MySQL instead of Database_Odbc.
            if (database.DBType == E_DatabaseType.Database_Odbc)
            {
                switch (database.OdbcSubType)
                {
                    case E_OdbcSubType.MySQL:
                        dbTypeID = (int)E_DatabaseType.ODBC_MySQL;
                        break;
                    case E_OdbcSubType.Oracle:
                        dbTypeID = (int)E_DatabaseType.ODBC_Oracle;
                        break;
                    case E_OdbcSubType.Postgre:
                        dbTypeID = (int)E_DatabaseType.ODBC_PostgreSQL;
                        break;
                    case E_OdbcSubType.DB2:
                        dbTypeID = (int)E_DatabaseType.ODBC_DB2;
                        break;
                    case E_OdbcSubType.Firebird:
                        dbTypeID = (int)E_DatabaseType.ODBC_Firebird;
                        break;
                    // Any other subtype keeps the generic Database_Odbc ID, so it needs an
                    // extension registered under that ID.
                    default:
                        break;
                }
            }
            DBTypeAssembly dbTypeAssembly = dbTypeAssemblies.FirstOrDefault(d => d.DBType.DBTypeID == dbTypeID);
            // No extension for the resolved ID raises a TcDBSrvException carrying the
            // unsupported-DB-type error converted to an HRESULT.
            if (dbTypeAssembly == null)
            {
                throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.ERR_UNSUPPORTED_DB_TYPE));
            }
            // The async interface is checked first, so an extension that declares both flags
            // always gets the native async connector.
            if (dbTypeAssembly.DBType.InterfaceType.HasFlag(DBType_Interface.ITcDBSrvConnectorAsync))
            {
                asyncDbConnector = new AsyncDBConnector(database, dbTypeAssembly.CreateAsyncTcDBSrvConnector(), configurationFile.Config.DBSrvSettings.MaxStringLength, configurationFile.Config.DBSrvSettings.MaxByteArrayLength, configurationFile.Config.DBSrvSettings.DBCommandTimeout, configurationFile.Config.DBSrvSettings.DBConnectionTimeout, configurationFile.Config.DBSrvSettings.DBNULLAllowed, configurationFile.Config.DBSrvSettings.WSTRINGSupportActive, configurationFile.ApplicationSettings.JsonWriterSettings, configurationFile.Config.DBSrvSettings.TimestampMode);
            }
            else if (dbTypeAssembly.DBType.InterfaceType.HasFlag(DBType_Interface.ITcDBSrvConnector))
            {
                // A synchronous-only extension is wrapped so it can be called asynchronously, and
                // only this wrapper receives the shared semaphore.
                asyncDbConnector = new AsyncDBConnectorWrapper(database, dbTypeAssembly.CreateTcDBSrvConnector(), configurationFile.Config.DBSrvSettings.MaxStringLength, configurationFile.Config.DBSrvSettings.MaxByteArrayLength, configurationFile.Config.DBSrvSettings.DBCommandTimeout, configurationFile.Config.DBSrvSettings.DBConnectionTimeout, configurationFile.Config.DBSrvSettings.DBNULLAllowed, configurationFile.Config.DBSrvSettings.WSTRINGSupportActive, configurationFile.ApplicationSettings.JsonWriterSettings, asyncSemaphoreSlim, configurationFile.Config.DBSrvSettings.TimestampMode);
            }
            // Reached when the extension declares neither connector interface; the exception
            // carries an error built from the number 3.
            if (asyncDbConnector == null)
            {
                throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT(3));
            }
            return asyncDbConnector;
        }

        /// <summary>
        /// Uploads the DB configuration as XML unless the server is in autolog mode.
        /// </summary>
        /// <param name="cbInfo">The callback information containing ADS request details.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the ADS request response.</returns>
        private Task<AdsReqResponse> XmlConfigActivate(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
        {
            // The uploaded chunk's offset and data come from the request, and the reply holds
            // whatever UploadConfigXML returns, sized by the requested read length.
            AdsReqResponse returnData = new AdsReqResponse(cbInfo.ADSInfo.readLength);
            try
            {
                // While the server is in autolog mode the upload is refused and the reply holds
                // the four bytes of the integer 2 instead.
                if (LocalTcDbSrvState != TcDbSrvState.AutologMode)
                {
                    returnData.SetReturnData(_configurationFile.UploadConfigXML(cbInfo.ADSInfo.iOffset, cbInfo.Data));
                }
                else
                {
                    returnData.SetReturnData(BitConverter.GetBytes(2));
                }
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }

        /// <summary>
        /// Downloads the DB configuration XML, reads the specified sizes, and returns the file.
        /// </summary>
        /// <param name="cbInfo">The callback info containing ADS read information, including iOffset and readLength.</param>
        /// <param name="cancellationToken">Token to monitor for cancellation requests.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the ADS request response.</returns>
        private Task<AdsReqResponse> XmlConfigDownload(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
        {
            AdsReqResponse returnData = new AdsReqResponse(cbInfo.ADSInfo.readLength);
            try
            {
                // Returns the slice of the configuration XML at the requested offset and length,
                // so a client reads a large file in repeated calls.
                returnData.SetReturnData(_configurationFile.DownloadConfigXML(cbInfo.ADSInfo.iOffset, cbInfo.ADSInfo.readLength));
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }

        /// <summary>
        /// Retrieves names and versions of the executing assembly and its referenced assemblies.
        /// </summary>
        /// <param name="cbInfo">The information about the read/write callback, including the requested read length.</param>
        /// <param name="cancellationToken">Token to monitor for cancellation requests.</param>
        /// <returns>
        /// A task that represents the asynchronous operation. The task result contains the ADS request response,
        /// including assembly names and versions as a byte array.
        /// </returns>
        private Task<AdsReqResponse> GetExecutingAssemblyInfos(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
        {
            // Reply layout: a 32-bit assembly count at offset 0, then 100-byte records, each an
            // 80-byte name and a 20-byte version string.
            AdsReqResponse returnData = new AdsReqResponse(cbInfo.ADSInfo.readLength);
            // The reply is a buffer of exactly the requested length; a length below 4 makes the
            // count write fail and the catch returns InternalError.
            byte[] top = new byte[returnData.ReturnData.Length];
            try
            {
                AssemblyName exeAssembly = Assembly.GetExecutingAssembly().GetName();
                int assemblyCount = 0;
                int topOffset = 4;
                // Records that do not fit are skipped, but the offset still moves on by 100; with
                // a 250-byte read, the records at offsets 4 and 104 fit, and the one at 204 would
                // end at 304, so it and every later one are left out.
                if (top.Length >= (topOffset + 100))
                {
                    byte[] dllNames = new byte[80];
                    CopyEncodedStringToBuffer(exeAssembly.Name, dllNames);
                    dllNames.CopyTo(top, topOffset);
                    topOffset += 80;
                    byte[] dllVersions = new byte[20];
                    CopyEncodedStringToBuffer(exeAssembly.Version.ToString(4), dllVersions);
                    dllVersions.CopyTo(top, topOffset);
                    topOffset += 20;
                }
                else
                {
                    topOffset += 100;
                }
                // The executing assembly is counted whether or not its record fit.
                assemblyCount++;
                List<AssemblyName> assemblyNames = new List<AssemblyName>();
                assemblyNames.AddRange(Assembly.GetExecutingAssembly().GetReferencedAssemblies());
                // Referenced assemblies follow in the order GetReferencedAssemblies returns them,
                // one record each.
                foreach (AssemblyName assemblyName in assemblyNames)
                {
                    if (top.Length >= (topOffset + 100))
                    {
                        byte[] dllNames = new byte[80];
                        CopyEncodedStringToBuffer(assemblyName.Name, dllNames);
                        dllNames.CopyTo(top, topOffset);
                        topOffset += 80;
                        byte[] dllVersions = new byte[20];
                        CopyEncodedStringToBuffer(assemblyName.Version.ToString(4), dllVersions);
                        dllVersions.CopyTo(top, topOffset);
                        topOffset += 20;
                    }
                    else
                    {
                        topOffset += 100;
                    }
                    // The count includes records that were skipped for space, so it can be larger
                    // than the number of records present; a client can compare it with its buffer
                    // size to see that the reply was cut short.
                    assemblyCount++;
                }
                // The count is written last, once the loop has finished counting.
                BitConverter.GetBytes(assemblyCount).CopyTo(top, 0);
                returnData.SetReturnData(top);
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }

        /// <summary>
        /// Asynchronously retrieves the names and versions of Configurator assemblies.
        /// </summary>
        /// <param name="cbInfo">Information about the read/write callback, including the requested read length.</param>
        /// <param name="cancellationToken">Token to monitor for cancellation requests.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the ADS request response with assembly information.</returns>
        private Task<AdsReqResponse> GetConfiguratorAssemblyInfos(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
        {
            // Uses the status response type so the client also receives a completion status next
            // to the data.
            AdsStatusReqResponse returnData = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
            byte[] top = new byte[returnData.ReturnData.Length];
            // Holds the record count that becomes the first four bytes of the reply; it stays 0
            // when neither expected directory exists.
            int topOffset = 0;
            string twintAssemblyPath = string.Empty;
            try
            {
                try
                {
                    // The directory of the executing assembly comes from its location, with URI
                    // escapes such as %20 decoded.
                    var uri = new UriBuilder(Assembly.GetExecutingAssembly().Location);
                    twintAssemblyPath = Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
                }
                catch { }

                // Any exception while finding the directory is swallowed above and leaves the path
                // empty, which leads to a count of -1 instead of an error code.
                if (twintAssemblyPath != null && !string.IsNullOrEmpty(twintAssemblyPath) && twintAssemblyPath != "ERROR")
                {
                    if (Directory.Exists(twintAssemblyPath + @"Win32\Configurator") ||
                        Directory.Exists(twintAssemblyPath + @"Win32\VSIX"))
                    {
                        // Records start after the 4-byte count and use the same 80-byte name plus
                        // 20-byte version layout as the executing-assembly listing.
                        int lastValueOffset = 4;
                        List<KeyValuePair<string, string>> assemblyDict = null;

                        foreach (KeyValuePair<string, string> asmVersion in assemblyDict)
                        {
                            if (top.Length >= lastValueOffset + 100)
                            {
                                byte[] dllNames = new byte[80];
                                CopyEncodedStringToBuffer(asmVersion.Key, dllNames);
                                dllNames.CopyTo(top, lastValueOffset);
                                lastValueOffset += 80;
                                byte[] dllVersions = new byte[20];
                                CopyEncodedStringToBuffer(asmVersion.Value, dllVersions);
                                dllVersions.CopyTo(top, lastValueOffset);
                                lastValueOffset += 20;
                            }
                            else
                            {
                                lastValueOffset += 100;
                            }
                            topOffset++;
                        }
                    }
                }
                else
                {
                    // -1 is the count reported when no assembly directory could be found.
                    topOffset = -1;
                }

                BitConverter.GetBytes(topOffset).CopyTo(top, 0);
                returnData.SetReturnData(top);
                // The Done_WithData status is set only on success. The catch path sets the error
                // state instead.
                returnData.Status = AdsStatusReqResponse.E_Status.Done_WithData;
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.SetErrorState(ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult((AdsReqResponse)returnData);
        }

        private Task<AdsReqResponse> ErrorLogDownload(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
        {
            // Returns the slice of the error log at the requested offset and length, so the log is
            // read in chunks.
            AdsReqResponse returnData = new AdsReqResponse(cbInfo.ADSInfo.readLength);
            try
            {
                returnData.SetReturnData(_TcDbSrvLogger.DownloadLog(cbInfo.ADSInfo.iOffset, cbInfo.ADSInfo.readLength));
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }
        private Task<AdsReqResponse> ErrorLogClear(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
        {
            AdsReqResponse returnData = new AdsReqResponse(cbInfo.ADSInfo.readLength);
            try
            {
                // The reply holds what Clear returns for the size of the response buffer.
                returnData.SetReturnData(_TcDbSrvLogger.Clear((uint)returnData.ReturnData.Length));
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }
        private Task<AdsReqResponse> GetOdbcDriverInfos(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
        {

            // Reply layout: a 32-bit count at offset 0, then one 80-byte name field per ODBC
            // driver.
            AdsReqResponse returnData = new AdsReqResponse(cbInfo.ADSInfo.readLength);
            byte[] result = new byte[cbInfo.ADSInfo.readLength];
            try
            {
                uint returnCount = 0;
                int index = 4;
                foreach (string driverName in GetOdbcDriver())
                {
                    // Names that do not fit in the requested length are skipped while the count
                    // still includes them, so the count can exceed the number of names present.
                    if (result.Length >= (index + 80))
                    {
                        byte[] dllNames = new byte[80];
                        CopyEncodedStringToBuffer(driverName, dllNames);
                        dllNames.CopyTo(result, index);
                        index += 80;
                    }
                    returnCount++;
                }
                BitConverter.GetBytes(returnCount).CopyTo(result, 0);
                returnData.SetReturnData(result);
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }
        private Task<AdsReqResponse> GetOleDBProviderInfos(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
        {
            AdsReqResponse returnData = new AdsReqResponse(cbInfo.ADSInfo.readLength);
            // Same layout as the ODBC listing: a 32-bit count, then 80-byte provider name fields.
            byte[] result = new byte[cbInfo.ADSInfo.readLength];
            try
            {
                uint returnCount = 0;
                int index = 4;
                foreach (string providerName in GetOleDBProvider())
                {
                    // Null provider names are neither written nor counted, so they leave no gap in
                    // the list.
                    if (!(providerName is null))
                    {
                        // A name that does not fit is skipped but still counted, so the client can
                        // tell from the count that its buffer was too small.
                        if (result.Length >= (index + 80))
                        {
                            byte[] dllNames = new byte[80];
                            CopyEncodedStringToBuffer(providerName, dllNames);
                            dllNames.CopyTo(result, index);
                            index += 80;
                        }
                        returnCount++;
                    }

                }
                BitConverter.GetBytes(returnCount).CopyTo(result, 0);
                returnData.SetReturnData(result);
            }
            catch (Exception ex)
            {
                OnTcMsgEvent(this, ex);
                returnData.ADSReturnCode = AdsErrorCode.InternalError;
            }
            return Task.FromResult(returnData);
        }
    }
}
