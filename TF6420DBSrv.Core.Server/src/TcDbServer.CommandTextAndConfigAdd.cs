/*
 * Handles three ADS read-write requests of the database server and also lists installed database
 * drivers from the registry. CreateSqlCommand parses a command description, picks the command
 * builder of the database type given by the ADS offset, and returns the generated statement text.
 * For INSERT it turns the columns into typed parameters through CreateCmdParameterList.
 * XmlConfigAdd parses a connection description, assigns the lowest free ID, and stores the entry
 * in ConfigurationData.DatabaseList or the configuration file; the ID is sent back.
 * XmlConfigAddPara then replaces the connection string parameters of the entry with a given ID, so
 * that entry must already exist. GetOdbcDriver and GetOleDBProvider read the Windows registry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TF6420DBSrv.ADSCommunication.Core;
using static TF6420DBSrv.ADSCommunication.TF6420_SQL;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Data;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Errors;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;
using IDatabase = TF6420DBSrv.Configuration.BaseObjects.IDatabase;

namespace TF6420DBSrv.Core.Server
{
    public partial class TcDbServer : AdsServer, IDisposable
    {
        /// <summary>
        /// Builds the text of a SELECT, INSERT, DELETE or DROP statement and returns it as a
        /// one-column result. The request is read in a fixed order: command type, four flags, table
        /// length, column count, and the schema and table names (width 256 each). Then come the
        /// optional FROM table name, the column names (width 51 each) and, when flagged, one type
        /// (width 11) and one WHERE entry (width 256) per column.
        /// </summary>
        private Task<AdsReqResponse> CreateSqlCommand(ReadWriteCallbackInfo cbInfo,
            CancellationToken cancellationToken)
        {
            var ret = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
            // retdata has the size of the response's return data, which is the read length
            // requested by the caller.
            var retdata = new byte[ret.ReturnData.Length];
            try
            {
                E_SQLCmdType cmdType = 0;
                string fromTableName = string.Empty;
                List<string> wherestatementNames = new List<string>();
                List<string> columns = new List<string>();
                List<string> columnTypes = new List<string>();

                // Fields are consumed strictly in sequence, so a field added to the request layout
                // must be read at the same position here.
                var reader = new BinaryMemoryReader(cbInfo.Data);
                // Enum.ToObject does not validate, so an unknown command number passes through,
                // matches no case below, and leaves cmd null.
                cmdType = (E_SQLCmdType) Enum.ToObject(typeof(E_SQLCmdType), reader.ReadInt32());

                bool lineBreaks = reader.ReadBoolean();
                bool tabStops = reader.ReadBoolean();

                bool columnTypesExists = reader.ReadBoolean();
                bool isWherestatement = reader.ReadBoolean();

                int tableLength = reader.ReadInt32();
                int columnCount = reader.ReadInt32();

                string schemaName = reader.ReadString(256);
                string tableName = reader.ReadString(256);

                // A zero or negative length reads nothing and leaves fromTableName empty; the
                // value is handed to the SELECT and DELETE_ROWS builders.
                if (tableLength > 0)
                    fromTableName = reader.ReadString(tableLength);

                // Each column name is read with width 51; with columnCount 3 this block covers 3 ×
                // 51 = 153 bytes.
                for (int i = 0; i < columnCount; i++)
                    columns.Add(reader.ReadString(51));

                // Types and WHERE entries are per-column blocks of the same count as the names.
                // When a flag is off, its block is absent from the request and the list stays
                // empty, so CreateCmdParameterList falls back column by column.
                if (columnTypesExists)
                {
                    for (int i = 0; i < columnCount; i++)
                        columnTypes.Add(reader.ReadString(11));
                }

                // For INSERT these entries are passed on as the parameter values, not as
                // conditions.
                if (isWherestatement)
                {
                    for (int i = 0; i < columnCount; i++)
                        wherestatementNames.Add(reader.ReadString(256));
                }


                // cmd stays null unless a SQL builder and one of the four handled command types
                // meet.
                ICommand cmd = null;

                // The ADS index offset carries the DBTypeID; the first loaded type assembly with
                // that ID supplies the builder.
                var dBTypeAssembly =
                    _dbTypeAssemblies.FirstOrDefault(d => d.DBType.DBTypeID == (int) cbInfo.ADSInfo.iOffset);

                // No matching assembly raises an unsupported-type error, which the catch turns
                // into the error state of the response.
                if (dBTypeAssembly == null)
                    throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)ErrorConstants.ERR_UNSUPPORTED_DB_TYPE));

                var cmdBuilder = dBTypeAssembly.CreateCommandBuilder();
                cmdBuilder.LineBreaks = lineBreaks;
                cmdBuilder.TabStops = tabStops;

                switch (cmdBuilder.BuilderType)
                {
                    case CommandType.SQL:
                    {
                        ISQLCommandBuilder SQLcmdBuilder = cmdBuilder as ISQLCommandBuilder;
                        // Only these four command types produce text; any other value leaves cmd
                        // null, and the request is answered with Done.
                        switch (cmdType)
                        {
                            case E_SQLCmdType.SELECT:
                                cmd = SQLcmdBuilder.CreateCommand_SELECT(schemaName, tableName,
                                    columns.ToArray(),
                                    fromTableName);
                                break;

                            case E_SQLCmdType.INSERT:
                                // INSERT is the only command that needs typed parameters; the
                                // types and entries become parameters in column order.
                                var paraList = CreateCmdParameterList(SQLcmdBuilder, columnCount, columns,
                                    columnTypes, wherestatementNames);

                                cmd = SQLcmdBuilder.CreateCommand_INSERT(schemaName, tableName, paraList.ToArray());

                                break;

                            case E_SQLCmdType.DELETE_ROWS:
                                // Deleting rows and dropping a table use no column list; only the
                                // schema, the table and, for DELETE_ROWS, the FROM text are
                                // passed.
                                cmd = SQLcmdBuilder.CreateCommand_DELETE(schemaName, tableName, fromTableName);
                                break;

                            case E_SQLCmdType.DELETE_TABLE:
                                cmd = SQLcmdBuilder.CreateCommand_DROP_Table(schemaName, tableName);
                                break;
                        }

                        break;
                    }
                    // Builders that do not produce SQL leave the command null, which is answered
                    // with Done and no data.
                    case CommandType.Json:
                        break;
                }


                // Only a produced command is serialized; the status tells the caller whether data
                // follows.
                if (cmd != null)
                {
                    var dtschema = new DataSchema();
                    // The field length is the encoded byte count plus one for a terminating zero;
                    // a command that encodes to 20 bytes gives 21.
                    var stringlength = s_adsEncoding.GetByteCount(cmd.CommandString) + 1;

                    // A single NVarChar column named cmd describes the result, and one row holds
                    // the command text.
                    dtschema.Add(new DataSchemaItem("cmd", "String", stringlength, 0, false, null, ColumnType.NVarChar));

                    var info = new DBDataInfo(dtschema);
                    info.Data.Add(new object[] {cmd.CommandString});

                    // DataAdapter.AddValues serializes the row according to the schema, and the
                    // bytes are copied to the start of the response.
                    DataAdapter.AddValues(info).ByteStream.CopyTo(retdata, 0);
                    // The bytes from offset 8 are then overwritten with the column length, so the
                    // caller learns the width of the string field. This write must come after the
                    // copy above, or the copy would overwrite it.
                    BitConverter.GetBytes(dtschema[0].Length).CopyTo(retdata, 8);
                    ret.SetReturnData(retdata);
                    ret.Status = AdsStatusReqResponse.E_Status.Done_WithData;
                }
                else
                {
                    // Done without data tells the caller that no command text was produced, for
                    // example for an unknown command type.
                    ret.Status = AdsStatusReqResponse.E_Status.Done;
                }
            }
            catch (Exception e)
            {
                // Errors go to the message event first and are then mapped into the response
                // status instead of escaping to the ADS layer.
                OnTcMsgEvent(this, e);
                ret.SetErrorState(e);
            }

            return Task.FromResult<AdsReqResponse>(ret);
        }


        /// <summary>
        /// Returns the names of ODBC drivers whose registry value reads Installed. The list is
        /// empty on a non-Windows system or when the key is missing.
        /// </summary>
        private List<string> GetOdbcDriver()
        {
            List<string> ret = new List<string>();
            if (OperatingSystem.IsWindows())
            {
                Microsoft.Win32.RegistryKey localmachine = null;
                // On a 64-bit system the WOW6432Node path is opened, so the 32-bit driver list is
                // read; on a 32-bit system the native path is read.
                if (Environment.Is64BitOperatingSystem)
                {
                    localmachine =
                        Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                            @"SOFTWARE\WOW6432Node\ODBC\ODBCINST.INI\ODBC Drivers");
                }
                else
                {
                    localmachine =
                        Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                            @"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers");
                }


                if (localmachine != null)
                {
                    try
                    {
                        var driverNames = localmachine.GetValueNames();
                        foreach (var driverName in driverNames)
                        {
                            // Only values exactly equal to Installed count. A value that is not a
                            // string throws an invalid cast, which the empty catch swallows, so
                            // drivers listed after it are not returned.
                            if (((string) localmachine.GetValue(driverName)) == @"Installed")
                                ret.Add(driverName);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Collects the default value of every CLSID key that has an OLE DB Provider subkey, and
        /// returns an empty list outside Windows. No exception is caught here, so a registry access
        /// error reaches the caller.
        /// </summary>
        private List<string> GetOleDBProvider()
        {
            List<string> ret = new List<string>();
            if (OperatingSystem.IsWindows())
            {
                Microsoft.Win32.RegistryKey CLSID = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("CLSID", false);
                string[] CLSIDSubKeyNames = CLSID.GetSubKeyNames();
                foreach (string skeyname in CLSIDSubKeyNames)
                {
                    Microsoft.Win32.RegistryKey key = CLSID.OpenSubKey(skeyname, false);


                    // Only the presence of the subkey is checked; its contents are not read.
                    if (key.OpenSubKey("OLE DB Provider", false) != null)
                    {
                        // The empty value name selects the key's default value; keys without one
                        // are skipped.
                        string progID = (string) key.GetValue("");
                        if (progID != null) ret.Add(progID);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Maps each PLC type name to a command parameter type. Names not listed leave the type
        /// null; a column without a type is taken as STRING. For string and byte-array types the length is taken from the matching value when
        /// one exists; the parameter name doubles as its source column.
        /// </summary>
        private List<ICommandParameter> CreateCmdParameterList(ICommandBuilder cmdBuilder, int columnCount,
            List<string> columnNames, List<string> columnTypes, List<string> columnValues)
        {
            List<ICommandParameter> retList = new List<ICommandParameter>();

            // One parameter is produced per column, in column order. columnNames must hold at
            // least columnCount entries, which CreateSqlCommand meets by reading exactly that many
            // names.
            for (int i = 0; i < columnCount; i++)
            {
                ICommandParameterType type = null;

                // Type names are matched case-sensitively, so dint or Bool hits no case and the
                // type stays null. Example: types DINT and STRING with values "5" and "abc" give
                // an Int32 parameter and a String parameter of length 3.
                switch (columnTypes.Count > i ? columnTypes[i] : "STRING")
                {
                    case "BOOL":
                        type = cmdBuilder.CreateCmdParameterType(ParameterType.Boolean);
                        break;
                    case "LINT":
                        type = cmdBuilder.CreateCmdParameterType(ParameterType.Int64);
                        break;
                    case "DINT":
                        type = cmdBuilder.CreateCmdParameterType(ParameterType.Int32);
                        break;
                    case "INT":
                        type = cmdBuilder.CreateCmdParameterType(ParameterType.Int16);
                        break;
                    case "SINT":
                        type = cmdBuilder.CreateCmdParameterType(ParameterType.SByte);
                        break;
                    case "ULINT":
                    case "LWORD":
                        type = cmdBuilder.CreateCmdParameterType(ParameterType.UInt64);
                        break;
                    case "DWORD":
                    case "UDINT":
                        type = cmdBuilder.CreateCmdParameterType(ParameterType.UInt32);
                        break;
                    case "UINT":
                    case "WORD":
                        type = cmdBuilder.CreateCmdParameterType(ParameterType.UInt16);
                        break;
                    case "BYTE":
                        type = cmdBuilder.CreateCmdParameterType(ParameterType.Byte);
                        break;
                    case "LREAL":
                        type = cmdBuilder.CreateCmdParameterType(ParameterType.Double64);
                        break;
                    case "REAL":
                        type = cmdBuilder.CreateCmdParameterType(ParameterType.Single32);
                        break;
                    case "DateTime":
                        type = cmdBuilder.CreateCmdParameterType(ParameterType.DateTime);
                        break;
                    case "STRING":
                        // The length is the character count of the value, so "abc" gives 3 and an
                        // empty value gives 0; without a value, the overload without a length is
                        // used.
                        if (columnValues.Count > i)
                        {
                            type = cmdBuilder.CreateCmdParameterType(ParameterType.String,
                                (columnValues[i]).Length);
                        }
                        else
                        {
                            type = cmdBuilder.CreateCmdParameterType(ParameterType.String);
                        }

                        break;
                    // WSTRING maps to the same String parameter type as STRING, with the length
                    // taken the same way.
                    case "WSTRING":
                        if (columnValues.Count > i)
                        {
                            type = cmdBuilder.CreateCmdParameterType(ParameterType.String,
                                (columnValues[i]).Length);
                        }
                        else
                        {
                            type = cmdBuilder.CreateCmdParameterType(ParameterType.String);
                        }

                        break;
                    // For BYTE[] the length is the character count of the received text, taken as
                    // it is.
                    case "BYTE[]":
                        if (columnValues.Count > i)
                        {
                            type = cmdBuilder.CreateCmdParameterType(ParameterType.ByteArray,
                                (columnValues[i]).Length);
                        }
                        else
                        {
                            type = cmdBuilder.CreateCmdParameterType(ParameterType.ByteArray);
                        }

                        break;
                }

                // The value is passed on as the received string whatever the column type; a
                // missing entry gives null.
                object value = null;
                if (columnValues.Count > i)
                    value = columnValues[i];

                ICommandParameter cmdPara = cmdBuilder.CreateCmdParameter(
                    columnNames[i], columnNames[i],
                    type, value);

                retList.Add(cmdPara);
            }

            return retList;
        }

        /// <summary>
        /// Registers a database connection described by the request and returns its new ID. The ADS
        /// offset selects the mode: 0 persists under a generated name, 1 keeps the entry in memory
        /// under a generated name, 2 persists under a name sent first in the request, and 3 keeps
        /// it in memory under that name. Values above 3 behave like 2.
        /// </summary>
        private Task<AdsReqResponse> XmlConfigAdd(ReadWriteCallbackInfo cbInfo,
            CancellationToken cancellationToken)
        {
            // retdata has the requested read length; the ID is copied into its first four bytes.
            var ret = new AdsReqResponse(cbInfo.ADSInfo.readLength);
            var offset = cbInfo.ADSInfo.iOffset;
            var retdata = new byte[cbInfo.ADSInfo.readLength];
            try
            {
                uint id = 1;
                var BaseDBName = string.Empty;

                BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data);

                // The name field exists only in the named modes, so it comes before the object
                // type; with offset 0 or 1 the object type starts the data.
                if (offset > 1)
                {
                    BaseDBName = reader.ReadString(255);
                }


                // The object type decides whether a database follows; the ADS device case reads
                // nothing more.
                E_DBSrvObjType objType = (E_DBSrvObjType) Enum.ToObject(typeof(E_DBSrvObjType),
                    reader.ReadInt16());
                // Any object type other than Database or ADSDevice matches no case and still
                // returns the initial ID 1.
                switch (objType)
                {
                    case E_DBSrvObjType.Database:

                        // Each database type reads its own fixed sequence. Fields a type does not
                        // read keep the empty or zero defaults below, and an unlisted type creates
                        // an entry with only those defaults.
                        E_DatabaseType databaseType =
                            (E_DatabaseType) Enum.ToObject(typeof(E_DatabaseType), reader.ReadInt16());

                        E_OdbcSubType odbcSubType = 0;

                        bool authentication = false;

                        string database = string.Empty;
                        string srvname = string.Empty;
                        string usrid = string.Empty;
                        string pwd = string.Empty;
                        string driver = string.Empty;
                        string provider = string.Empty;
                        uint port = 0;
                        string protocol = string.Empty;
                        string schema = string.Empty;
                        string sequence = string.Empty;
                        string systemDB = string.Empty;
                        string ClientDLL = string.Empty;
                        string asciiSep = string.Empty;

                        E_AuthenticationMechanism authMechanism = E_AuthenticationMechanism.None;
                        string sslCA = string.Empty;
                        bool encrypt = false;
                        bool trustCert = false;
                        string sslCertFilePath = string.Empty;
                        string sslCertPassword = string.Empty;
                        string connectionStringType = string.Empty;
                        string token = string.Empty;

                        E_ValueType ValueType = E_ValueType.ByteStream;

                        E_DriverType driverType = E_DriverType.Unknown;

                        bool legacyascii = false;

                        var connStrParameters = new List<ConnStringParameter>();


                        switch (databaseType)
                        {
                            case E_DatabaseType.MS_Compact_Server:
                                srvname = reader.ReadString(256);
                                pwd = reader.ReadString(256);
                                authentication = reader.ReadBoolean();
                                break;
                            case E_DatabaseType.MS_Server:
                                srvname = reader.ReadString(256);
                                provider = reader.ReadString(256);
                                database = reader.ReadString(256);
                                usrid = reader.ReadString(256);
                                pwd = reader.ReadString(256);
                                authentication = reader.ReadBoolean();

                                string integratedSecurity = "";

                                // The extension block holds an Integrated Security string (width
                                // 81) and two 16-bit enums, and it is read only when at least 87
                                // bytes remain. Shorter requests keep driver type Unknown and
                                // mechanism None.
                                if ((reader.Length - reader.Position) >= 87)
                                {
                                    integratedSecurity = reader.ReadString(81);
                                    driverType = (E_DriverType) Enum.ToObject(typeof(E_DriverType),
                                        reader.ReadInt16());
                                    authMechanism =
                                        (E_AuthenticationMechanism) Enum.ToObject(
                                            typeof(E_AuthenticationMechanism),
                                            reader.ReadInt16());

                                    // Either the received flag or any mechanism other than None
                                    // turns authentication on.
                                    authentication |= (authMechanism != E_AuthenticationMechanism.None);
                                }

                                // The encryption flags follow only for user and password login;
                                // otherwise a non-empty Integrated Security value becomes a
                                // connection string parameter.
                                if (authMechanism == E_AuthenticationMechanism.UserNamePassword)
                                {
                                    encrypt = reader.ReadBoolean();
                                    trustCert = reader.ReadBoolean();
                                }
                                else if (!String.IsNullOrEmpty(integratedSecurity))
                                {
                                    connStrParameters.Add(new ConnStringParameter("Integrated Security",
                                        integratedSecurity));
                                }
                                break;
                            case E_DatabaseType.NET_MySQL:
                            // MySQL and PostgreSQL share one layout, with the port read between
                            // the database name and the user.
                            case E_DatabaseType.NpgSql_Postgres:
                                srvname = reader.ReadString(256);
                                database = reader.ReadString(256);
                                port = reader.ReadUInt32();
                                usrid = reader.ReadString(256);
                                pwd = reader.ReadString(256);
                                authentication = reader.ReadBoolean();
                                break;
                            case E_DatabaseType.OCI_Oracle:
                                srvname = reader.ReadString(256);
                                database = reader.ReadString(256);
                                port = reader.ReadUInt32();
                                usrid = reader.ReadString(256);
                                pwd = reader.ReadString(256);
                                sslCertFilePath = reader.ReadString(256);
                                sslCertPassword = reader.ReadString(256);
                                authMechanism =
                                    (E_AuthenticationMechanism) Enum.ToObject(typeof(E_AuthenticationMechanism),
                                        reader.ReadInt16());
                                // For OCI Oracle, authentication comes only from the mechanism; no
                                // separate flag is sent.
                                authentication = (authMechanism != E_AuthenticationMechanism.None);
                                break;
                            case E_DatabaseType.XML:
                                srvname = reader.ReadString(256);
                                schema = reader.ReadString(256);
                                database = reader.ReadString(256);
                                break;
                            case E_DatabaseType.ASCII:
                                srvname = reader.ReadString(256);

                                // ASCII fields after the server name are optional, so each
                                // block is read only when enough bytes remain; a short request
                                // keeps the defaults.
                                if ((reader.Length - reader.Position) >= 256)
                                {
                                    asciiSep = reader.ReadString(256);
                                    if ((reader.Length - reader.Position) >= 4)
                                    {
                                        // Four bytes cover the legacy flag, a second boolean and
                                        // the 16-bit value type; the second boolean is read only
                                        // to move past it.
                                        legacyascii = reader.ReadBoolean();
                                        reader.ReadBoolean();
                                        ValueType = (E_ValueType) Enum.ToObject(typeof(E_ValueType),
                                            reader.ReadInt16());
                                    }
                                }

                                break;
                            case E_DatabaseType.SQLite:
                                srvname = reader.ReadString(256);
                                pwd = reader.ReadString(256);
                                authentication = reader.ReadBoolean();
                                break;
                            case E_DatabaseType.Database_Odbc:
                                odbcSubType = (E_OdbcSubType) Enum.ToObject(typeof(E_OdbcSubType),
                                    reader.ReadInt16());

                                // The count is 16-bit, and each parameter is a name and a value
                                // read with width 256.
                                ushort paramNmbr = reader.ReadUInt16();
                                // The loop stops after paramNmbr entries or at the end of the
                                // data, whichever comes first.
                                while (connStrParameters.Count < paramNmbr && reader.Position < reader.Length)
                                {
                                    ConnStringParameter p = new ConnStringParameter(
                                        reader.ReadString(256),
                                        reader.ReadString(256));

                                    // Names PWD or PASSWORD in any letter case are marked as
                                    // password parameters; IDs run 1, 2, 3 in arrival order.
                                    if (p.ParameterName.ToUpper(CultureInfo.InvariantCulture) == "PWD" ||
                                        p.ParameterName.ToUpper(CultureInfo.InvariantCulture) == "PASSWORD")
                                    {
                                        p.ParameterType = ConnStringParameter.ConnStringParameterType.password;
                                    }

                                    p.ID = connStrParameters.Count + 1;
                                    connStrParameters.Add(p);
                                }

                                break;
                            case E_DatabaseType.MS_Access:
                            case E_DatabaseType.MS_Excel:
                                srvname = reader.ReadString(256);
                                provider = reader.ReadString(256);
                                break;
                            case E_DatabaseType.ODP_Oracle:
                                // Unlike the other types, ODP Oracle sends the port first, before
                                // the server name.
                                port = reader.ReadUInt32();
                                srvname = reader.ReadString(256);
                                database = reader.ReadString(256);
                                protocol = reader.ReadString(256);
                                schema = reader.ReadString(256);
                                usrid = reader.ReadString(256);
                                pwd = reader.ReadString(256);
                                authentication = reader.ReadBoolean();
                                // With authentication on, the user and the password are also added
                                // as connection string parameters with IDs 1 and 2, besides UserID
                                // and Password on the entry.
                                if (authentication)
                                {
                                    var parameter = new ConnStringParameter(1, "User Id", usrid,
                                        ConnStringParameter.ConnStringParameterType.standard);
                                    connStrParameters.Add(parameter);

                                    parameter = new ConnStringParameter(2, "Password", pwd,
                                        ConnStringParameter.ConnStringParameterType.password);
                                    connStrParameters.Add(parameter);
                                }

                                break;
                            case E_DatabaseType.MongoDb:
                                srvname = reader.ReadString(256);
                                database = reader.ReadString(256);
                                usrid = reader.ReadString(256);
                                pwd = reader.ReadString(256);
                                sslCA = reader.ReadString(256);
                                sslCertFilePath = reader.ReadString(256);
                                sslCertPassword = reader.ReadString(256);
                                authMechanism =
                                    (E_AuthenticationMechanism) Enum.ToObject(typeof(E_AuthenticationMechanism),
                                        reader.ReadInt16());
                                authentication = (authMechanism != E_AuthenticationMechanism.None);
                                // The connection string format is optional; a request with no
                                // bytes left selects the standard format.
                                if (reader.Position != reader.Length)
                                {
                                    connectionStringType = reader.ReadString(256);
                                }
                                else
                                {
                                    connectionStringType = "Standard Connection String Format";
                                }

                                break;
                            case E_DatabaseType.InfluxDb:
                                srvname = reader.ReadString(256);
                                database = reader.ReadString(256);
                                port = reader.ReadUInt32();
                                usrid = reader.ReadString(256);
                                pwd = reader.ReadString(256);
                                sslCertFilePath = reader.ReadString(256);
                                sslCertPassword = reader.ReadString(256);
                                authMechanism =
                                    (E_AuthenticationMechanism) Enum.ToObject(typeof(E_AuthenticationMechanism),
                                        reader.ReadInt16());
                                authentication = (authMechanism != E_AuthenticationMechanism.None);
                                break;

                            case E_DatabaseType.InfluxDb2:
                                srvname = reader.ReadString(256);
                                // For InfluxDb2 the second field is stored as the scheme, and a
                                // token is read after user and password.
                                schema = reader.ReadString(256);
                                database = reader.ReadString(256);
                                usrid = reader.ReadString(256);
                                pwd = reader.ReadString(256);
                                token = reader.ReadString(256);
                                authMechanism =
                                    (E_AuthenticationMechanism) Enum.ToObject(typeof(E_AuthenticationMechanism),
                                        reader.ReadInt16());
                                authentication = (authMechanism != E_AuthenticationMechanism.None);
                                break;
                        }

                        // The parsed values are copied into a new entry; all types share this one
                        // assignment block.
                        var newdb = new Database();
                        newdb.DBType = databaseType;
                        newdb.ServerName = srvname;
                        newdb.DatabaseName = database;
                        newdb.Authentication = authentication;

                        // Credentials are stored only when authentication is on, so a user and
                        // password sent with authentication off are dropped.
                        if (authentication)
                        {
                            newdb.UserID = usrid;
                            newdb.Password = pwd;
                        }

                        newdb.Driver = driver;
                        newdb.Provider = provider;
                        newdb.Port = port;
                        newdb.Protocol = protocol;
                        newdb.Scheme = schema;
                        newdb.Sequence = sequence;
                        newdb.SystemDB = systemDB;
                        newdb.FireBird_ClientDLLPath = ClientDLL;
                        newdb.ASCIISeparator = asciiSep;
                        newdb.AuthenticationMechanism = authMechanism;
                        newdb.Encrypt = encrypt;
                        newdb.TrustServerCertificate = trustCert;
                        newdb.SslCa = sslCA;
                        newdb.SslCertFilePath = sslCertFilePath;
                        newdb.SslCertPassword = sslCertPassword;
                        newdb.Token = token;
                        newdb.DriverType = driverType;
                        newdb.OdbcSubType = odbcSubType;

                        foreach (var p in connStrParameters)
                        {
                            newdb.ParameterList.Add(p);
                        }

                        newdb.ConnectionStringType = connectionStringType;

                        // The value type is applied only together with the legacy ASCII format;
                        // otherwise the received value is not set on the entry.
                        if (legacyascii)
                        {
                            newdb.OLDASCIIFormat = legacyascii;
                            newdb.DBValueType = ValueType;
                        }

                        // Probes upward from 1 for the first ID not in DatabaseList; with IDs 1, 2
                        // and 4 in use, the new entry gets 3.
                        while (ConfigurationData.DatabaseList.ContainsKey(id))
                        {
                            id += 1;
                        }

                        newdb.ID = id;


                        if (offset > 1)
                        {
                            newdb.Name = BaseDBName;
                        }
                        else
                        {
                            // Generated names use the ID, for example DB 3, formatted with the
                            // current culture.
                            newdb.Name = "DB " + id.ToString(CultureInfo.CurrentCulture);
                        }

                        newdb.Temporary = ((offset == 1) || (offset == 3));

                        bool found = false;

                        // Temporary entries are never written to the configuration file.
                        if (!newdb.Temporary)
                            found = _configurationFile.AddDatabaseConfig(newdb);

                        // The entry is added to DatabaseList here when it is temporary or when
                        // AddDatabaseConfig returned false; on true this method does not add it.
                        if (found == false)
                            ConfigurationData.DatabaseList.Add(newdb.ID, newdb);

                        break;
                    case E_DBSrvObjType.ADSDevice:
                        break;
                }

                // The assigned ID is returned in the first four bytes; for an ADS device object it
                // stays 1.
                BitConverter.GetBytes(id).CopyTo(retdata, 0);
                ret.SetReturnData(retdata);
            }
            catch (Exception e)
            {
                OnTcMsgEvent(this, e);
                // On failure no data is set and the ADS return code reports InternalError. A read
                // length below four bytes also ends here, because the ID cannot be copied.
                ret.ADSReturnCode = AdsErrorCode.InternalError;
            }

            return Task.FromResult<AdsReqResponse>(ret);
        }

        /// <summary>
        /// Replaces the connection string parameters of the database whose ID is the ADS offset.
        /// The reply carries a status in its first four bytes: 1 for an unknown ID, 2 on an
        /// exception, 3 when the configuration file accepted the rewritten entry, and 0 otherwise.
        /// </summary>
        private Task<AdsReqResponse> XmlConfigAddPara(ReadWriteCallbackInfo cbInfo,
            CancellationToken cancellationToken)
        {
            var ret = new AdsReqResponse(cbInfo.ADSInfo.readLength);
            var retdata = new byte[cbInfo.ADSInfo.readLength];

            uint offset = cbInfo.ADSInfo.iOffset;
            uint erg = 0;
            try
            {
                if (ConfigurationData.DatabaseList.ContainsKey(offset))
                {
                    var reader = new BinaryMemoryReader(cbInfo.Data);

                    // Layout: a 32-bit count and four skipped bytes, then per parameter a 32-bit
                    // type, four skipped bytes, and a name and a value read with width 256 each.
                    uint paramCount = reader.ReadUInt32();
                    reader.Skip(4);

                    // A count of zero leaves the existing parameters untouched instead of clearing
                    // them, and the status stays 0.
                    if (paramCount > 0)
                    {
                        var db = ConfigurationData.DatabaseList[offset];
                        db.ParameterList.Clear();

                        for (int i = 0; i < paramCount; i++)
                        {
                            var paraType =
                                (ConnStringParameter.ConnStringParameterType) Enum.ToObject(
                                    typeof(ConnStringParameter.ConnStringParameterType),
                                    reader.ReadUInt32());


                            reader.Skip(4);


                            string paraName = reader.ReadString(256);
                            string paraValue = reader.ReadString(256);

                            // Names are compared case-sensitively; for a repeated name only the
                            // first entry is kept.
                            if (!db.ParameterList.Any(p => p.ParameterName == paraName))
                                db.ParameterList.Add(new ConnStringParameter(paraName, paraValue, paraType));
                        }

                        ConfigurationData.DatabaseList[offset] = db;
                        // Temporary entries change only in memory and report status 0.
                        if (!db.Temporary)
                        {
                            // The file entry is deleted and written again so that it carries the
                            // new parameter list.
                            _configurationFile.DeleteDatabase(db.ID);

                            if (_configurationFile.AddDatabaseConfig((Database) db))
                            {
                                erg = 3;
                            }
                            else
                            {
                                // DeleteDatabase also dropped it from the list; it is added
                                // back as XmlConfigAdd does.
                                ConfigurationData.DatabaseList.Add(db.ID, db);
                            }
                        }
                    }
                }
                else
                {
                    erg = 1;
                }
            }
            catch (Exception e)
            {
                OnTcMsgEvent(this, e);
                erg = 2;
            }
            finally
            {
                // The status is written in finally, so the exception path and the unknown-ID path
                // return it as well.
                BitConverter.GetBytes(erg).CopyTo(retdata, 0);
                ret.SetReturnData(retdata);
            }

            return Task.FromResult<AdsReqResponse>(ret);
        }
    }
}
