using System;
using System.Data;
using Errors = TF6420DBSrv.Errors;
using CFG = TF6420DBSrv.Configuration.BaseObjects;
using TCINT = TF6420DBSrv.DBTypeDefinition;
using DBFUNC = TF6420DBSrv.DBFunctions;
using TF6420DBSrv.Data;

namespace TF6420DBSrv.DatabaseTypes
{
    /// <summary>
    /// Adapts the server's database connector to the function set used by the ADS interface. It
    /// forwards calls, adjusts schemas for the PLC and turns DBTypeException into TcDBSrvException.
    /// </summary>
    public class DBConnector : DBFunctionsNoSQL, IDisposable
    {
        #region DBConnector

        private readonly CFG.IDatabase _DB;
        /// <summary>
        /// Cached result of GetValueType; stays NONE until a table schema has been read.
        /// </summary>
        private CFG.E_ValueType _valueType = CFG.E_ValueType.NONE;

        public DBConnector(CFG.IDatabase db, TCINT.IDBType dbType, TCINT.ITcDBSrvConnector tcDBSrvConnector, CFG.IServerSettings tcDBSrvSettings)
        {
            this._DB = db;
            this._DBType = dbType;
            this._TcDBSrvConnector = tcDBSrvConnector;
            this.TcDBSrvSettings = tcDBSrvSettings;

            // The connector builds its connection string from the configured database, with the
            // "Helper" entries appended after the rebuild (as the asynchronous connector does).
            this._TcDBSrvConnector.Settings = CFG.Database.ConvertDatabaseToDBTypeSettings(db);
            TCINT.SettingCategory settingHelper = this._TcDBSrvConnector.Settings.CreateCategory("Helper");
            this._TcDBSrvConnector.Settings.AddSetting("Helper_MaxStringLength", tcDBSrvSettings.MaxStringLength, settingHelper);
            this._TcDBSrvConnector.Settings.AddSetting("Helper_MaxByteArrayLength", tcDBSrvSettings.MaxByteArrayLength, settingHelper);
            this._TcDBSrvConnector.Settings.AddSetting("Helper_TimestampMode", (int)tcDBSrvSettings.TimestampMode, settingHelper);

            // Extension status events are only forwarded for types with the SQL interface, because
            // _DBConnector is null otherwise.
            if (_DBConnector != null)
            {
                _DBConnector.DBTypeExtensionStatus += _DBConnector_DBTypeExtensionStatus;
            }
        }

        #endregion

        #region TcDBSrvConnector

        private TCINT.IDBType _DBType { get; set; }       

        private TCINT.ITcDBSrvConnector _TcDBSrvConnector { get; set; }

        /// <summary>
        /// Evaluated on every access. It is the same object as _TcDBSrvConnector when the database
        /// type declares the SQL interface, and null otherwise. Methods that test it for null do
        /// nothing for types without that interface.
        /// </summary>
        private TCINT.IDBConnector _DBConnector
        { get => _DBType.InterfaceType.HasFlag(TCINT.DBType_Interface.IDBConnector) == true ? this._TcDBSrvConnector as TCINT.IDBConnector : null; }

        /// <summary>
        /// Same pattern for the NoSQL interface: the NoSQL methods do nothing when the type lacks
        /// that flag.
        /// </summary>
        private TCINT.IDBConnectorNoSQL _DBConnectorNoSQL
        { get => _DBType.InterfaceType.HasFlag(TCINT.DBType_Interface.IDBConnectorNoSQL) == true ? this._TcDBSrvConnector as TCINT.IDBConnectorNoSQL : null; }

        #endregion

        #region public functions

        /// <summary>
        /// Read out the configuration data
        /// </summary>
        /// <returns>Returns an IDatabase object which contains all configuration values of a database connection</returns>
        public override CFG.IDatabase DB
        {
            get { return this._DB; }
        }

        /// <summary>
        /// Read out the current coonection state to a database
        /// </summary>   
        /// <returns>Returns the actual connection status of the database connection </returns>
        public override ConnectionState State
        {
            // SQL types report the driver's own state. Other types only know whether the
            // connection is open, so anything else is reported as Broken rather than Closed.
            get
            {
                if (_DBConnector != null)
                {
                    return _DBConnector.State;
                }
                else if (_TcDBSrvConnector.ConnectionOpen == true)
                {
                    return ConnectionState.Open;
                }
                else
                {
                    return ConnectionState.Broken;
                }
            }
        }

        /// <summary>
        /// Create the database specific connection string
        /// </summary> 
        public override string CreateConnectionString()
        {
            // Reads the builder through _DBConnector, so it needs a database type with the SQL
            // interface.
            return this._DBConnector.ConnectionStringBuilder.Build(true);
        }

        /// <summary>
        /// Open the db connection
        /// </summary>
        public override void ConnOpen()
        {
            // Resets the error structure so that a later failure reports only this call's error.
            this.ClearErrorStrc();

            try
            {
                // The command timeout comes from the server settings, not from the database
                // configuration.
                _TcDBSrvConnector.FB_SQLConnection_Open(this.CreateConnectionString(),
                                                 TcDBSrvSettings.DBCommandTimeout);
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }

        }

        /// <summary>
        /// Close the db connection
        /// </summary>
        public override void ConnClose()
        {
            // Any exception while closing is discarded, so closing never throws to the caller.
            try
            {
                _TcDBSrvConnector.FB_SQLConnection_Close();
            }
            catch
            {
                ;
            }
        }

        /// <summary>
        /// Executes an SQL query
        /// </summary>
        /// <param name="sqlCmd">sql command as string</param>
        /// <param name="withReturnData">true: the query result is returned
        ///                              false: no result is returned    </param>
        /// <param name="Output">Query result</param>
        /// <param name="rowCount">Number of affected rows</param>
        public override void SQL(string sqlCmd, bool withReturnData, ref DBDataInfo Output, out uint rowCount)
        {
            this.ClearErrorStrc();
            // rowCount starts at 0 so it holds a defined value when ThrowTcDBSrvException returns
            // without throwing.
            rowCount = 0;

            try
            {
                if (withReturnData == true)
                {

                    TCINT.DataSchema dataSchema = null;
                    System.Collections.Generic.List<object[]> data;

                    _TcDBSrvConnector.FB_SQLCommand(sqlCmd, out dataSchema, out data, out rowCount);

                    // Sizes are adjusted before the WSTRING pass and before DBDataInfo is built,
                    // so the data info sees the final lengths.
                    this.SchemaSizeCheck(dataSchema);
                    this.WSTRINGCheck(dataSchema, true);

                    Output = new DBDataInfo(dataSchema);


                    // A result without rows still yields a DBDataInfo that carries the schema.
                    if (data != null)
                    {
                        Output.Data.AddRange(data);
                    }
                }
                else
                {
                    // Without return data, Output and rowCount are left as they were.
                    _TcDBSrvConnector.FB_SQLCommand(sqlCmd);
                }

            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }
        }

        /// <summary>
        /// Executes stored procedures
        /// </summary>
        /// <param name="procedurename">name of stored procedure</param>
        /// <param name="parameterList">file making StoredProcedurePara structure</param>
        /// <param name="withReturnData">StoredProcedure returns output data</param>
        /// <param name="rowCount">Number of affected rows</param>
        /// <param name="ReturnParaValueList">Returned Parameter values</param>
        /// <param name="Output">StoredProcedure most likely return a value but it's also posible that no value is returned</param>
        public override void SQL_STORED_PROCEDURES(string procedurename,
                                         System.Collections.Generic.List<DBFUNC.ST_StoredProcedureParameter> parameterList,
                                         bool withReturnData,
                                         out uint rowCount,
                                         out System.Collections.Generic.List<ST_ValueInfo> ReturnParaValueList,
                                         ref DBDataInfo Output)
        {
            this.ClearErrorStrc();
            ReturnParaValueList = new System.Collections.Generic.List<ST_ValueInfo>();
            rowCount = 0;

            try
            {
                System.Collections.Generic.List<TCINT.SQLStoredProcedureParameter> spParaList = new System.Collections.Generic.List<TCINT.SQLStoredProcedureParameter>();

                for (int i = 0; i < parameterList.Count; i++)
                {
                    TCINT.SQLStoredProcedureParameter spPara = new TCINT.SQLStoredProcedureParameter(parameterList[i].sParameterName,
                                                                                                     (int)parameterList[i].eParameterDataType,
                                                                                                     (int)parameterList[i].nParameterValueSize);
                    // Parameter types not matched here keep the direction set by the constructor.
                    switch (parameterList[i].eParameterType)
                    {
                        case DBFUNC.E_SPParameterType.Input:
                            spPara.Type = TCINT.SQLStoredProcedureParameter.ParameterType.Input;
                            break;
                        case DBFUNC.E_SPParameterType.Output:
                            spPara.Type = TCINT.SQLStoredProcedureParameter.ParameterType.Output;
                            break;
                        case DBFUNC.E_SPParameterType.InputOutput:
                            spPara.Type = TCINT.SQLStoredProcedureParameter.ParameterType.InputOutput;
                            break;
                        case DBFUNC.E_SPParameterType.ReturnValue:
                            spPara.Type = TCINT.SQLStoredProcedureParameter.ParameterType.ReturnValue;
                            break;
                        case DBFUNC.E_SPParameterType.OracleCursor:
                            spPara.Type = TCINT.SQLStoredProcedureParameter.ParameterType.OracleCursor;
                            break;
                    }

                    spPara.objParameterValue = parameterList[i].objParameterValue;
                    spPara.nArrayCount = parameterList[i].nArrayCount;

                    spParaList.Add(spPara);
                }

                System.Collections.Generic.List<TCINT.ParameterValueInfo> valueInfo = null;

                if (withReturnData == true)
                {
                    TCINT.DataSchema dataSchema = null;
                    System.Collections.Generic.List<object[]> data;

                    this._TcDBSrvConnector.FB_SQLStoredProcedure(procedurename, spParaList, TcDBSrvSettings.DBNULLAllowed, out valueInfo, out dataSchema, out data, out rowCount);

                    this.SchemaSizeCheck(dataSchema);
                    this.WSTRINGCheck(dataSchema, true);

                    Output = new DBDataInfo(dataSchema);
                    Output.Data.AddRange(data);
                }
                else
                {
                    this._TcDBSrvConnector.FB_SQLStoredProcedure(procedurename, spParaList, TcDBSrvSettings.DBNULLAllowed, out valueInfo);
                }

                // Output parameter values are collected whether or not a result set was requested.
                if (valueInfo != null)
                {
                    foreach (TCINT.ParameterValueInfo valueItem in valueInfo)
                    {
                        ReturnParaValueList.Add(new ST_ValueInfo(valueItem));
                    }
                }
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }

        }

        /// <summary>
        /// Read out the schema of a query object. This function will be only called by the ADS interface generator
        /// </summary>
        /// <param name="sCmd">sql command string</param>
        /// <param name="onlyTableName">true: only the table schema is returned</param>
        /// <param name="OutputOffset">Offset in the output stream</param>
        /// <param name="Output">QueryObject schema as byte stream</param>
        public override void SQL_TableSchema(string sCmd, bool onlyTableName, int OutputOffset, ref byte[] Output)
        {
            this.ClearErrorStrc();
            System.Collections.Generic.List<DBFUNC.ST_SchemaValue> SchemaValue;
            // true reads the schema of a named table. false treats sCmd as a query and applies the
            // size check.
            if (onlyTableName == true)
            {
                SchemaValue = this.GetTableSchema(sCmd);
            }
            else
            {
                SchemaValue = this.GetTableSchema(sCmd, true);
            }

            // There is no catch here of its own, because the GetTableSchema overloads translate
            // DBTypeException themselves.
            int Offset = OutputOffset;
            for (int i = 0; i < SchemaValue.Count; i++)
            {
                DBFUNC.ST_SchemaValue item = SchemaValue[i];
                // Output must have room for all schema bytes from OutputOffset on; otherwise
                // CopyTo throws ArgumentException.
                item.GetSQLSchemaBytes().CopyTo(Output, Offset);
                Offset += item.SQLSchemaSize();
            }
        }

        /// <summary>
        /// Read out the schema of a stored procedure object. This function will be only called by the ADS interface generator
        /// </summary>
        /// <param name="procedurename">name of stored procedure</param>
        /// <param name="parameterList">file making StoredProcedurePara structure</param>
        /// <param name="outputOffset">Offset in the output stream</param>
        /// <param name="output">Schema as byte stream</param>
        public override void SQL_TableSchemaSP(string procedurename,
                                     System.Collections.Generic.List<DBFUNC.ST_StoredProcedureParameter> parameterList,
                                     int outputOffset,
                                     ref byte[] output)
        {
            this.ClearErrorStrc();
            try
            {
                // Without the SQL interface this method does nothing and output stays unchanged.
                if (this._DBConnector != null)
                {

                    System.Collections.Generic.List<DBFUNC.ST_SchemaValue> SchemaValue;
                    System.Collections.Generic.List<TCINT.SQLStoredProcedureParameter> spParaList = new System.Collections.Generic.List<TCINT.SQLStoredProcedureParameter>();

                    for (int i = 0; i < parameterList.Count; i++)
                    {
                        TCINT.SQLStoredProcedureParameter spPara = new TCINT.SQLStoredProcedureParameter(parameterList[i].sParameterName,
                                                                                                         (int)parameterList[i].eParameterDataType,
                                                                                                         (int)parameterList[i].nParameterValueSize);

                        switch (parameterList[i].eParameterType)
                        {
                            case DBFUNC.E_SPParameterType.Input:
                                spPara.Type = TCINT.SQLStoredProcedureParameter.ParameterType.Input;
                                break;
                            case DBFUNC.E_SPParameterType.Output:
                                spPara.Type = TCINT.SQLStoredProcedureParameter.ParameterType.Output;
                                break;
                            case DBFUNC.E_SPParameterType.InputOutput:
                                spPara.Type = TCINT.SQLStoredProcedureParameter.ParameterType.InputOutput;
                                break;
                            case DBFUNC.E_SPParameterType.ReturnValue:
                                spPara.Type = TCINT.SQLStoredProcedureParameter.ParameterType.ReturnValue;
                                break;
                            case DBFUNC.E_SPParameterType.OracleCursor:
                                spPara.Type = TCINT.SQLStoredProcedureParameter.ParameterType.OracleCursor;
                                break;
                        }

                        spPara.objParameterValue = parameterList[i].objParameterValue;
                        spPara.nArrayCount = parameterList[i].nArrayCount;

                        spParaList.Add(spPara);
                    }

                    TCINT.DataSchema dataSchema = this._DBConnector.GetSPTableSchema(procedurename, spParaList);                    

                    this.SchemaSizeCheck(dataSchema);
                    this.WSTRINGCheck(dataSchema, true);

                    SchemaValue = this.ConvertSchema(dataSchema);

                    int Offset = outputOffset;
                    for (int i = 0; i < SchemaValue.Count; i++)
                    {
                        DBFUNC.ST_SchemaValue item = SchemaValue[i];
                        item.GetSQLSchemaBytes().CopyTo(output, Offset);
                        Offset += item.SQLSchemaSize();
                    }
                }
            }
            catch (TCINT.DBTypeException ex)
            {

                this.ThrowTcDBSrvException(ex);
            }
        }

        /// <summary>
        /// Executes an SQL query notification. The DB is able to response a query multiple times depending on the configured SendCycleTime 
        /// </summary>
        /// <param name="statusNotification">Reference to the status notification</param>
        /// <param name="dataNotification">Reference to the data notification</param>
        /// <param name="sampleCount">The amount of sample that will be send from the server</param>
        /// <param name="cycleTime_ms">The time which is wait between the next response</param>
        /// <param name="sCmd">sql command as string</param>
        public override void SQLNotification(object statusNotification,
                                         object dataNotification,
                                         uint sampleCount,
                                         uint cycleTime_ms,
                                         string sCmd)
        {
            if (this._DBConnector != null)
            {
                try
                {
                    // Handlers are attached only for the duration of this call and removed in
                    // finally. Repeated calls therefore never stack duplicate handlers, and
                    // forwarding stops once the call returns or throws.
                    this._DBConnector.QueryDataNotification += _Connector_QueryDataNotification;
                    this._DBConnector.QueryStatusNotification += _Connector_QueryStatusNotification;

                    this._DBConnector.ExecuteQuery_Notification(statusNotification,
                                                          dataNotification,
                                                          sampleCount,
                                                          cycleTime_ms,
                                                          sCmd);
                }
                catch (TCINT.DBTypeException ex)
                {
                    // This path does not go through ThrowTcDBSrvException. The PLC first receives
                    // a final status with 0 samples, flagged as done and as an error. Then every
                    // error source is reported as an ADS Win32 HRESULT.
                    this.errStrc.ErrCode = ex.ErrorCode;
                    this.errStrc.SQLState = ex.SQLState;

                    this.OnSQLStatusNotification(statusNotification, 0, false, true, true);


                    throw new Errors.TcDBSrvException(Errors.TcDBSrvException.E_ErrorType.ADSError,
                                                          Errors.ErrorConverter.DBError_TO_HRESULT(this._DB.DBType, this.errStrc),
                                                          this.errStrc,
                                                          ex.Message,
                                                          ex.StackTrace);
                }
                finally
                {
                    this._DBConnector.QueryDataNotification -= _Connector_QueryDataNotification;
                    this._DBConnector.QueryStatusNotification -= _Connector_QueryStatusNotification;
                }
            }
        }

        /// <summary>
        /// Stops an SQL query notification
        /// </summary>
        public override void SQLNotificationStop()
        {
            if (this._DBConnector != null)
            {
                this._DBConnector.ExecuteQuery_NotificationStop();
            }
        }


        /// <summary>
        /// Sends a no SQL command to the database
        /// </summary>
        /// <param name="byteStream">no SQL command as byte stream</param>
        /// <param name="Output">Database response in a serialized data info structure</param>
        /// <param name="rowCount">Number of affected rows</param>
        public override void NoSQL_Cmd(byte[] byteStream, ref DBDataInfo Output, out uint rowCount)
        {
            this.ClearErrorStrc();
            rowCount = 0;

            try
            {
                TCINT.DataSchema dataSchema = null;
                System.Collections.Generic.List<object[]> data = null;

                this._TcDBSrvConnector.FB_NoSQLExecuteQuery(byteStream, out dataSchema, out data, out rowCount);

                if (data != null && dataSchema != null)
                {
                    // treat mongo bson result
                    if (dataSchema.Count == 1)
                    {
                        if (dataSchema[0].TypeName == "FluentFind" ||
                            dataSchema[0].TypeName == "FluentAggregate")
                        {
                            // A single-column result typed FluentFind or FluentAggregate carries
                            // BSON documents, so it is wrapped without a column schema.
                            Output = new DBDataInfo((System.Collections.Generic.List<DBFUNC.ST_SchemaValue>)null, DBFUNC.E_DataInfoType.MongoBson);
                        }
                    }

                    // create "normal" query
                    if (Output == null)
                    {
                        // Output is a ref parameter. A non-null object passed in by the caller is
                        // kept and the rows are appended to it. When data or schema is null,
                        // nothing is changed.
                        Output = new DBDataInfo(dataSchema);
                    }

                    Output.Data.AddRange(data);
                }
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }
        }

        /// <summary>
        /// Returns the schema of a collection in the db as byte stream
        /// </summary>
        /// <param name="collectionName">Name of the collection</param>
        /// <param name="startIndex">Defines where the returning schema should start defining the indices.
        ///                          Used for recursive calls</param>
        /// <param name="Output">Output as byte stream</param>
        public override void NoSQL_CollectionSchema(string collectionName, int startIndex, out byte[] Output)
        {
            this.ClearErrorStrc();
            Output = null;

            try
            {
                TCINT.DataSchema schema = null;

                if (this._DBConnectorNoSQL != null)
                {
                    this._DBConnectorNoSQL.GetCollectionSchema(collectionName, startIndex, out schema);

                    // Output stays null when the type has no NoSQL interface or no schema comes
                    // back.
                    if (schema != null)
                    {

                        System.Collections.Generic.List<byte> output = new System.Collections.Generic.List<byte>();

                        foreach (TCINT.DataSchemaItem item in schema)
                        {

                            DBFUNC.ST_SchemaValue schemaItem = new DBFUNC.ST_SchemaValue(item);
                            // Item bytes are concatenated in schema order with nothing between
                            // them.
                            output.AddRange(schemaItem.GetNoSQLSchemaBytes());
                        }

                        Output = output.ToArray();


                    }
                }
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }
        }

        /// <summary>
        /// Creates a new collection in the db 
        /// </summary>
        /// <param name="collectionName">name of the new collection</param>
        public override void NoSQL_CreateCollection(string collectionName)
        {
            this.ClearErrorStrc();

            try
            {
                if (this._DBConnectorNoSQL != null)
                {
                    this._DBConnectorNoSQL.CreateCollection(this.CreateConnectionString(), collectionName);
                }
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }
        }

        /// <summary>
        /// Write a value of a PLC variable [only used from diagnostic library]
        /// </summary>
        /// <param name="tableName">Seleted table name</param>
        /// <param name="writeMode">Seleted write mode</param>
        /// <param name="timestamp">The timestamp of the written data item</param>
        /// <param name="name">The name of the variable</param>
        /// <param name="value">The value to write</param>
        public override void PLCDBWrite(string tableName, CFG.E_WriteMode writeMode, DateTime timestamp, string name, object value)
        {
            this.ClearErrorStrc();

            try
            {

                // Modes not matched below stay Append.
                TCINT.WriteMode eWriteMode = TCINT.WriteMode.Append;

                switch (writeMode)
                {
                    case CFG.E_WriteMode.UPDATE:
                        eWriteMode = TCINT.WriteMode.Update;
                        break;
                    case CFG.E_WriteMode.RINGBUFFER_COUNT:
                        eWriteMode = TCINT.WriteMode.CountBasedRingbuffer;
                        break;
                    case CFG.E_WriteMode.RINGBUFFER_TIME:
                        eWriteMode = TCINT.WriteMode.TimeBasedRingbuffer;
                        break;
                    case CFG.E_WriteMode.APPEND:
                        eWriteMode = TCINT.WriteMode.Append;
                        break;
                }

                System.Collections.Generic.List<string> columnList = new System.Collections.Generic.List<string>();
                // Column names and values are matched by position, so both lists must keep the
                // order Timestamp, Name, Value.
                columnList.Add("Timestamp");
                columnList.Add("Name");
                columnList.Add("Value");

                System.Collections.Generic.List<Object> valuList = new System.Collections.Generic.List<object>();
                valuList.Add(timestamp);
                valuList.Add(name);
                valuList.Add(value);


                _TcDBSrvConnector.FB_PLCDBWrite(tableName,
                                         eWriteMode,
                                         columnList,
                                         valuList,
                                         schema: null);      // assume column names identical to Timestamp, Name, Value
              

            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }
        }
        
        /// <summary>
        /// Write a value of a PLC variable (struct value) [only used from ADS interface]
        /// </summary>
        /// <param name="sTableName">Seleted table name</param>
        /// <param name="columnList">List of column names which are stored in the table</param>
        /// <param name="valueList">List of values to store in table</param>
        public override void PLCDBWriteStrc(string sTableName, System.Collections.Generic.List<string> columnList, System.Collections.Generic.List<object> valueList)
        {
            this.PLCDBWriteStrc(sTableName, columnList, valueList, schema: null);
        }


        /// <summary>
        /// Write a value of a PLC variable (struct value) [used from Matlab interface and ADS interface]
        /// </summary>
        /// <param name="tableName">Seleted table name</param>
        /// <param name="columnList">List of column names which are stored in the table</param>
        /// <param name="valueList">List of values to store in table</param>
        /// <param name="schema">[Optional] This schema will be used instead of reading the scheme from the DB</param>
        public override void PLCDBWriteStrc(string tableName,
                                   System.Collections.Generic.List<string> columnList,
                                   System.Collections.Generic.List<object> valueList,
                                   System.Collections.Generic.List<DBFUNC.ST_SchemaValue> schema)
        {
            this.ClearErrorStrc();

            try
            {

                TCINT.DataSchema dataSchema = null;

                // When no schema is given, null is passed on and the connector reads the schema
                // from the database.
                if (schema != null)
                {
                    dataSchema = ConvertSchema(schema);
                }

                // Struct writes always use Append; the update and ring buffer modes are never
                // applied here.
                this._TcDBSrvConnector.FB_PLCDBWrite(tableName, TCINT.WriteMode.Append, columnList, valueList, dataSchema);

            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }
        }

        /// <summary>
        /// Read out the latest value [value type] of a variable [only used from ADS interface]
        /// </summary>
        /// <param name="tableName">Seleted table name</param>
        /// <param name="dbSymbolName">Symbol name of the variable which has to be read out</param>
        /// <param name="orderBy">Column to sort by (0: ID, 1: Timestamp, 2: Name, 3: Value)</param>
        /// <param name="orderType">Sort direction (1: descending, otherwise ascending)</param>
        /// <param name="Output">Read out data</param>
        /// <param name="rowCount">Number of affected rows</param>
        public override void PLCDBRead(string tableName,
                              string dbSymbolName,
                              short orderBy,
                              short orderType,
                              ref DBDataInfo Output,
                              out uint rowCount)
        {
            this.ClearErrorStrc();
            rowCount = 0;

            try
            {

                TCINT.DataSchema dataSchema = null;
                System.Collections.Generic.List<object[]> data;

                // An orderBy of 0, or any value outside 1 to 3, sorts by ID.
                string sOrderBy = "ID";
                switch (orderBy)
                {
                    case 1:
                        sOrderBy = "Timestamp";
                        break;
                    case 2:
                        sOrderBy = "Name";
                        break;
                    case 3:
                        sOrderBy = "Value";
                        break;
                }

                string sOrderType = "ASC";
                // Only 1 sorts descending; 0, 2 or negative values all sort ascending.
                if (orderType == 1)
                {
                    sOrderType = "DESC";
                }

                System.Collections.Generic.List<string> columnList = new System.Collections.Generic.List<string>();
                columnList.Add("ID");
                columnList.Add("Timestamp");
                columnList.Add("Name");
                columnList.Add("Value");

                // Restricts the read to rows whose Name equals dbSymbolName.
                System.Collections.Generic.List<TCINT.SQLConditionParameter> conditionList = new System.Collections.Generic.List<TCINT.SQLConditionParameter>()
                {
                    new TCINT.SQLConditionParameter("Name", 9, dbSymbolName, TCINT.SQLConditionParameter.ConditionOperator.EQ)
                };

                _TcDBSrvConnector.FB_PLCDBRead(tableName,
                                        columnList,
                                        sOrderBy,
                                        sOrderType,
                                        conditionList,
                                        out dataSchema,
                                        out data,
                                        out rowCount);

                this.SchemaSizeCheck(dataSchema);
                this.WSTRINGCheck(dataSchema, true);

                Output = new DBDataInfo(dataSchema);
                Output.Data.AddRange(data);
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }

        }

        /// <summary>
        /// Read out the lates value [struct type] of a variable [only used from ADS interface]
        /// </summary>
        /// <param name="tableName">Seleted table name</param>
        /// <param name="columnList">List of column names which are read out</param>
        /// <param name="orderBy">Column to sort by</param>
        /// <param name="orderType">Sort direction (1: descending, otherwise ascending)</param>
        /// <param name="Output">Read out data</param>
        /// <param name="rowCount">Number of affected rows</param>
        public override void PLCDBReadStrc(string tableName,
                                  System.Collections.Generic.List<string> columnList,
                                  string orderBy,
                                  short orderType,
                                  ref DBDataInfo Output,
                                  out uint rowCount)
        {
            this.ClearErrorStrc();
            rowCount = 0;

            try
            {

                TCINT.DataSchema dataSchema = null;

                System.Collections.Generic.List<object[]> data;

                string sOrderType = "ASC";
                if (orderType == 1)
                {
                    sOrderType = "DESC";
                }

                // No condition is passed, so all rows of the table are read; orderBy is used
                // exactly as given.
                _TcDBSrvConnector.FB_PLCDBRead(tableName,
                                        columnList,
                                        orderBy,
                                        sOrderType,
                                        null,
                                        out dataSchema,
                                        out data,
                                        out rowCount);

                this.SchemaSizeCheck(dataSchema);
                this.WSTRINGCheck(dataSchema, true);

                Output = new DBDataInfo(dataSchema);
                Output.Data.AddRange(data);
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }

        }

        /// <summary>
        /// Performs a database cmd (it makes it possible to add specific shortcuts)
        /// </summary>
        /// <param name="sExpression">The base sql expression </param>
        /// <param name="parameter">Parameter values fo the sql command</param>
        /// <param name="Output">Command execution result</param>
        /// <param name="rowCount">Number of affected rows</param>
        public override void PLCDBCmdExecute(string sExpression, PLCDBCmdParameterValues parameter, ref DBDataInfo Output, out uint rowCount)
        {
            rowCount = 0;

            try
            {

                TCINT.PLCDBCmdParameterList parameterList = new TCINT.PLCDBCmdParameterList();

                string sDBCmd = sExpression;
                TCINT.DataSchema dataSchema = null;

                System.Collections.Generic.List<object[]> data;

                // The parameter list is sorted against the expression before it is copied, so the
                // connector receives the parameters in that sorted order.
                parameter.SortParameterList(sExpression);
                parameterList.XMLTAGName = parameter.XMLTAGName;

                foreach (PLCDBCmdParameterValues.PLCDBCmdParameter item in parameter.ParameterList)
                {
                    TCINT.PLCDBCmdParameterItem currentPara = null;

                    switch (item.ParameterType)
                    {
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Boolean:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.Boolean);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Byte:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.Byte);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.SByte:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.SByte);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Int16:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.Int16);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Int32:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.Int32);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Int64:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.Int64);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.UInt16:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt16);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.UInt32:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt32);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.UInt64:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt64);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.DateTime:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.DateTime);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Float32:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.Float32);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Double64:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.Double64);
                            break;        
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.String:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.String);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.ByteArray:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.ByteArray);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Struct:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.Struct);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.XMLTAGName:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.XMLTAGName);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.WString:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.WString);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.Money:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.Money);
                            break;
                        case PLCDBCmdParameterValues.E_PLCDBCmdParameterType.NULL:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.NULL);
                            break;
                        // Unknown parameter types are sent as NULL parameters rather than
                        // rejected.
                        default:
                            currentPara = new TCINT.PLCDBCmdParameterItem(item.ParameterName, item.ParameterSize, TCINT.PLCDBCmdParameterItem.PLCDBCmdParameterType.NULL);
                            break;
                    }

                    currentPara.ParameterValue = item.ParameterValue;
                    parameterList.Add(currentPara);
                }

                _TcDBSrvConnector.FB_PLCDBCmd(sDBCmd, parameterList, out dataSchema, out data, out rowCount);

                // Commands without a result set leave Output as the caller passed it.
                if (dataSchema != null)
                {
                    this.SchemaSizeCheck(dataSchema);
                    this.WSTRINGCheck(dataSchema, true);

                    Output = new DBDataInfo(dataSchema);
                    Output.Data.AddRange(data);
                }
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }
        }

        public override void PLCDBCmdBulkInsert(string sExpression, PLCDBCmdParameterValues parameter, System.Collections.Generic.List<System.Collections.Generic.List<object>> values, int timeout)
        {
            if (this._DBConnector != null)
            {
                try
                {
                    using (DataTable dt = new DataTable())
                    {
                        foreach (PLCDBCmdParameterValues.PLCDBCmdParameter item in parameter.ParameterList)
                        {
                            // Columns are created in ParameterList order and row values are
                            // matched by position, so every inner list must follow that order. A
                            // row with more values than columns makes Rows.Add throw.
                            dt.Columns.Add(item.ParameterName);
                        }

                        System.Collections.Generic.List<object> currentValue = new System.Collections.Generic.List<object>();

                        for (int i = 0; i < values.Count; i++)
                        {
                            currentValue.Clear();

                            for (int j = 0; j < values[i].Count; j++)
                            {
                                currentValue.Add(values[i][j]);
                            }

                            // The caller's lists are emptied while they are copied, so by the time
                            // the bulk insert runs, values is already empty whatever the outcome.
                            values[i].Clear();
                            dt.Rows.Add(currentValue.ToArray());
                        }

                        currentValue.Clear();
                        values.Clear();

                        // The table name is everything after the first 16 characters of the
                        // expression. A shorter expression throws ArgumentOutOfRangeException,
                        // which is not caught here.
                        string sTableName = sExpression.Substring(16);
                        // The bulk connection string is assembled here from the configured server,
                        // database, user and password, not through ConnectionStringBuilder.
                        string sConnection = string.Format("Data Source = {0}; Initial Catalog = {1}; User Id='{2}'; Password='{3}';", this._DB.ServerName, this._DB.DatabaseName, this._DB.UserID, this._DB.Password);

                        this._DBConnector.ExecuteQuery_Bulk(sConnection, 
                                                          sTableName,
                                                          dt,
                                                          timeout,
                                                          500,
                                                          100);
                    }
                }
                catch (TCINT.DBTypeException ex)
                {
                    this.ThrowTcDBSrvException(ex);
                }
            }
        }

        /// <summary>
        /// Create a new table in the database 
        /// </summary>
        /// <param name="sTableName">Name of the table</param>
        /// <param name="columnList">Table columns</param>
        public override void PLCDBTableCreate(string sTableName, System.Collections.Generic.List<DBFUNC.ST_ColumnInfo> columnList)
        {
            this.ClearErrorStrc();

            try
            {
                System.Collections.Generic.List<TCINT.SQLCommandParameter> parameterList = new System.Collections.Generic.List<TCINT.SQLCommandParameter>() ;

                foreach (DBFUNC.ST_ColumnInfo item in columnList)
                {
                    // Column types not listed below, such as Image or Struct, add
                    // no parameter, so those columns are left out of the created table.
                    switch (item.eColumnType)
                    {
                        case CFG.E_ColumnType.BigInt:
                        case CFG.E_ColumnType.Bit:
                        case CFG.E_ColumnType.DateTime:
                        case CFG.E_ColumnType.Float:
                        case CFG.E_ColumnType.Integer:
                        case CFG.E_ColumnType.Money:
                        case CFG.E_ColumnType.NChar:
                        case CFG.E_ColumnType.NText:
                        case CFG.E_ColumnType.Real:
                        case CFG.E_ColumnType.TinyInt:
                        case CFG.E_ColumnType.SmallInt:
                            // Fixed-size types pass Value unchanged; the cast requires Value to
                            // hold a string or null.
                            parameterList.Add(new TCINT.SQLCommandParameter(item.Name, (int)item.eColumnType, (string)item.Value ));
                            break;
                        case CFG.E_ColumnType.Char_WStr:
                        case CFG.E_ColumnType.VarChar_WStr:
                        case CFG.E_ColumnType.NVarChar:
                        case CFG.E_ColumnType.Text_WStr:
                            //add size if defined
                            if (item.Length > 0)
                            {
                                // The length suffix is stripped from the type text and the length
                                // is passed as a separate argument. With Length 50, a value of
                                // "T(50)" becomes "T".
                                parameterList.Add( new TCINT.SQLCommandParameter(item.Name, 
                                                                                  (int)item.eColumnType, 
                                                                                  ((string)item.Value).Replace(string.Format("({0})", item.Length), ""),
                                                                                  (int)item.Length) );
                            }
                            else
                            {
                                // With no length, any "(0)" is stripped from the type text and
                                // MaxStringLength is used as the size.
                                parameterList.Add( new TCINT.SQLCommandParameter(item.Name, 
                                                                                 (int)item.eColumnType, 
                                                                                 ((string)item.Value).Replace(string.Format("({0})", item.Length), ""),
                                                                                 TcDBSrvSettings.MaxStringLength) );
                            }
                            break;
                        case CFG.E_ColumnType.Binary:
                        case CFG.E_ColumnType.VarBinary:
                            //add size if defined
                            if (item.Length > 0)
                            {
                                parameterList.Add( new TCINT.SQLCommandParameter(item.Name,
                                                                          (int)item.eColumnType,
                                                                          ((string)item.Value).Replace(string.Format("({0})", item.Length), ""),
                                                                          (int)item.Length) );
                            }
                            else
                            {
                                // Binary columns without a length fall back to MaxByteArrayLength.
                                parameterList.Add( new TCINT.SQLCommandParameter(item.Name,
                                                                                  (int)item.eColumnType,
                                                                                  ((string)item.Value).Replace(string.Format("({0})", item.Length), ""),
                                                                                  TcDBSrvSettings.MaxByteArrayLength) );
                            }
                            break;
                    }
                }

                this._TcDBSrvConnector.FB_PLCDBCreate_Table(sTableName, this._DB.Scheme, parameterList);
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }
        }

        /// <summary>
        /// Creates or updates the ring buffer configuration. If writeMode does not correspond with the current table write mode then a new table mode configuration will be added. 
        /// </summary>
        /// <param name="tableName"> name of the table</param>
        /// <param name="writeMode">the write mode which sould be configured</param>
        /// <param name="ringBuffPara">the ring buffer configuration depending on the write mode</param>
        /// <param name="ringBuffUnit">the unit of the ring buffer depending on the write mode (only write mode 2)</param>
        public override void RingBuffer(string tableName, CFG.E_WriteMode writeMode, uint ringBuffPara, CFG.RingBuffParaUnit ringBuffUnit)
        {
            try
            {
                // ring buffer only works of the write mode explicitly defines the text or table mode
                switch (writeMode)
                {
                    // ringBuffPara is converted using the unit; 3 with hours gives a three-hour
                    // window.
                    case CFG.E_WriteMode.RINGBUFFER_TIME:

                        TimeSpan ringBuff_TimeSpan;

                        switch (ringBuffUnit)
                        {
                            case CFG.RingBuffParaUnit.Days:
                                // The uint is cast to int unchecked, so values above int.MaxValue
                                // turn negative.
                                ringBuff_TimeSpan = new TimeSpan((int)ringBuffPara, 0, 0, 0);

                                break;
                            case CFG.RingBuffParaUnit.Hours:
                                ringBuff_TimeSpan = new TimeSpan(0, (int)ringBuffPara, 0, 0);

                                break;
                            case CFG.RingBuffParaUnit.Minutes:
                                ringBuff_TimeSpan = new TimeSpan(0, 0, (int)ringBuffPara, 0);

                                break;
                            case CFG.RingBuffParaUnit.Seconds:
                            // Seconds and any unknown unit both count ringBuffPara as seconds.
                            default:
                                ringBuff_TimeSpan = new TimeSpan(0, 0, 0, (int)ringBuffPara);

                                break;
                        }

                        this._TcDBSrvConnector.RingBuffer_Time(tableName, ringBuff_TimeSpan);

                        break;
                    case CFG.E_WriteMode.RINGBUFFER_COUNT:

                        this._TcDBSrvConnector.RingBuffer_Count(tableName, ringBuffPara);

                        break;
                }
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }
        }

        /// <summary>
        /// Reads the value type from the database table (value or struct). The value is stored within the instanz and will be reused for the next database calls. Use forceNewGet to read it new[
        /// </summary>
        /// <param name="tableName">Name of the table</param>
        /// <param name="forceNew">Enforces a new read of the table schema</param>
        /// <returns>The value type</returns>
        public override CFG.E_ValueType GetValueType(string tableName, bool forceNew)
        {
            // The cache is per instance, not per table. After the first successful read, a
            // different tableName returns the same result unless forceNew is set.
            if (_valueType == CFG.E_ValueType.NONE || forceNew == true)
            {
                try
                {
                    System.Collections.Generic.List<DBFUNC.ST_SchemaValue> dataSchema = this.GetTableSchema(tableName, TCINT.GetTableSchemaMode.Standard);

                    if (dataSchema == null)
                    {
                        // Without a schema the cached value is returned unchanged, which is
                        // NONE on a first call.
                        return _valueType;
                    }

                    foreach (DBFUNC.ST_SchemaValue item in dataSchema)
                    {
                        // Only the first column named VALUE, in any letter case, decides. A table
                        // without such a column leaves the cache as it was.
                        if (item.sColumnName.ToUpper() == "VALUE")
                        {
                            // A Byte[] value column marks the table as holding struct values; any
                            // other type means single values.
                            if (item.sType == "Byte[]")
                            {
                                this._valueType = CFG.E_ValueType.ByteStream;
                               
                            }
                            else
                            {
                                this._valueType = CFG.E_ValueType.Alphanumeric;
                                
                            }

                            break;
                        }
                    }
                }
                catch (TCINT.DBTypeException ex)
                {
                    this.ThrowTcDBSrvException(ex);
                }
            }

            return _valueType;
        }

        /// <summary>
        /// Read out the schema of a table object. This function will be only called by the ADS interface generator
        /// </summary>
        /// <param name="tableName">table name</param>
        /// <returns>The table schema as List of ST_SchemaValue</returns>
        public override System.Collections.Generic.List<DBFUNC.ST_SchemaValue> GetTableSchema(string tableName)
        {
            try
            {
                if (this._DBConnector != null)
                {
                    TCINT.DataSchema dataSchema = this._DBConnector.GetTableSchema(tableName);

                    if (dataSchema != null)
                    {
                        this.SchemaSizeCheck(dataSchema);
                        this.WSTRINGCheck(dataSchema, true);

                        return ConvertSchema(dataSchema);
                    }
                }
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }

            // Null is returned when there is no SQL interface, no schema, or a DB_Error did not
            // throw.
            return null;
        }

        /// <summary>
        /// Read out the schema of a table object. This function will be only called by the ADS interface generator
        /// </summary>
        /// <param name="tableName">table name</param>
        /// <param name="getTableSchemaMode">The way the table schema is read out</param>
        /// <returns>The table schema as List of ST_SchemaValue</returns>
        public override System.Collections.Generic.List<DBFUNC.ST_SchemaValue> GetTableSchema(string tableName, TCINT.GetTableSchemaMode getTableSchemaMode)
        {
            try
            {
                if (this._DBConnector != null)
                {
                    TCINT.DataSchema dataSchema = this._DBConnector.GetTableSchema(tableName, getTableSchemaMode);

                    if (dataSchema != null)
                    {
                        this.SchemaSizeCheck(dataSchema);
                        this.WSTRINGCheck(dataSchema, true);

                        return ConvertSchema(dataSchema);
                    }
                }
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }

            return null;
        }

        /// <summary>
        /// Extracts the schema of a query
        /// </summary>
        /// <param name="sCmd">SQL command</param>
        /// <param name="withSizeCheck">
        /// true: the expexted response length will be cheked. If the value is outside the expected range then it will be catched
        /// false: length check is ignored </param>
        /// <returns>The query schema as List of ST_SchemaValue</returns>
        public override System.Collections.Generic.List<DBFUNC.ST_SchemaValue> GetTableSchema(string sCmd, bool withSizeCheck)
        {
            try
            {
                TCINT.DataSchema dataSchema = this._DBConnector.GetCommandSchema(sCmd);
                if (withSizeCheck == true)
                {
                    this.SchemaSizeCheck(dataSchema);
                }

                this.WSTRINGCheck(dataSchema, withSizeCheck);
                return ConvertSchema(dataSchema);
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }

            return null;
        }

        /// <summary>
        /// Create new database
        /// </summary>
        public override void CreateDatabase()
        {
            try
            {
                // The database entry is removed before building, so the connection string does not
                // name the database that is about to be created.
                this._DBConnector.ConnectionStringBuilder.RemoveEntry("Connection_Database") ;
                string sDBConnection = this._DBConnector.ConnectionStringBuilder.Build(true);

                this._TcDBSrvConnector.FB_PLCDBCreate_Database(sDBConnection, this._DB.DatabaseName);
            }
            catch (TCINT.DBTypeException ex)
            {
                this.ThrowTcDBSrvException(ex);
            }
        }

        /// <summary>
        /// Check if the expected value length has to be extended because the db doesn't response the value in the correct size
        /// </summary>
        /// <param name="schema">Query schema</param>
        private void SchemaSizeCheck(TCINT.DataSchema schema)
        {
            // Items are changed in place, so a schema must pass through this check exactly once; a
            // second pass would add the extra bytes again.
            if (schema != null)
            {
                foreach (TCINT.DataSchemaItem item in schema)
                {
                    if (item.TypeName == "String")
                    {
                        if (item.Length > TcDBSrvSettings.MaxStringLength || item.Length < 0)
                        {
                            item.Length = TcDBSrvSettings.MaxStringLength;
                        }
                        else
                        {
                            // Adds one byte to strings that fit. With a MaxStringLength of 255, a
                            // length of 80 becomes 81, while 300 or -1 becomes 255.
                            item.Length += 1;
                        }
                    }
                    else if (item.TypeName == "WString")
                    {
                        // Uses >= rather than >, so a WString exactly at MaxStringLength stays at
                        // the limit instead of growing by two.
                        if (item.Length >= TcDBSrvSettings.MaxStringLength || item.Length < 0)
                        {
                            item.Length = TcDBSrvSettings.MaxStringLength;
                        }
                        else
                        {
                            // Adds two bytes to WStrings that fit, so 100 becomes 102.
                            item.Length += 2;
                        }
                    }
                    else if (item.TypeName == "Byte[]" || item.Length < 0)
                    {

                        // Byte[] items are only capped, never enlarged: with a limit of 1000, a
                        // length of 1500 becomes 1000. Other items with a negative length also
                        // reach this branch and keep their length, because they are not above the
                        // limit.
                        if (item.Length > TcDBSrvSettings.MaxByteArrayLength)
                        {
                            item.Length = TcDBSrvSettings.MaxByteArrayLength;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when WSTRING support is enabled in the settings, with MaxStringLength passed
        /// as the bound.
        /// </summary>
        private void WSTRINGCheck(TCINT.DataSchema schema, bool withSizeCheck)
        {
            if (TcDBSrvSettings.WSTRINGSupportActive == true)
            {
                _TcDBSrvConnector.WStringSupport(schema, withSizeCheck, TcDBSrvSettings.MaxStringLength);
            }
        }

        /// <summary>
        /// Converts the db schema catched from the tcdbsrv server to the shadow schema
        /// </summary>
        /// <param name="schema">db schema</param>
        /// <returns>The shadow schema</returns>
        protected internal System.Collections.Generic.List<DBFUNC.ST_SchemaValue> ConvertSchema(TCINT.DataSchema schema)
        {
            System.Collections.Generic.List<DBFUNC.ST_SchemaValue> outputList = new System.Collections.Generic.List<DBFUNC.ST_SchemaValue>();
            // A null schema makes the foreach throw NullReferenceException.
            foreach (TCINT.DataSchemaItem item in schema)
            {
                outputList.Add(new DBFUNC.ST_SchemaValue(item));
            }

            return outputList;
        }

        /// <summary>
        /// Converts a shadow schema to a db schema. Used to transfer the Plc variable schema to the tcdbsrv server while
        /// the server expects the DB schema
        /// </summary>
        /// <param name="schema">Shadow schema </param>
        /// <returns>The db schema</returns>
        public static TCINT.DataSchema ConvertSchema(System.Collections.Generic.List<DBFUNC.ST_SchemaValue> schema)
        {
            // A null shadow schema yields null, which PLCDBWriteStrc passes on as "no schema
            // given".
            if (schema == null)
            {
                return null;
            }

            TCINT.DataSchema outputSchema = new TCINT.DataSchema();

            foreach (DBFUNC.ST_SchemaValue shadowItem in schema)
            {

                TCINT.DataSchemaItem item = new TCINT.DataSchemaItem();
                item.IsReadOnly = shadowItem.bReadOnly;

                if (shadowItem.DependentSchemaValues != null && shadowItem.DependentSchemaValues.Count > 0)
                {
                    // Dependent values are converted recursively, so nested structures keep their
                    // hierarchy.
                    item.DependentSchemaItems = ConvertSchema(shadowItem.DependentSchemaValues);
                }

                // eDBColumnType holds either a configuration column type or a driver-specific type
                // object. Configuration types are mapped here with DriverType cleared. Anything
                // else, including null, is passed on as DriverType.
                if (shadowItem.eDBColumnType is CFG.E_ColumnType)
                {
                    switch ((CFG.E_ColumnType)shadowItem.eDBColumnType)
                    {
                        case CFG.E_ColumnType.BigInt:
                            item.TcDBSrvColumnType = TCINT.ColumnType.BigInt;
                            break;
                        case CFG.E_ColumnType.Bit:
                            item.TcDBSrvColumnType = TCINT.ColumnType.Bit;
                            break;
                        case CFG.E_ColumnType.Char_WStr:
                            item.TcDBSrvColumnType = TCINT.ColumnType.Char_WStr;
                            break;
                        case CFG.E_ColumnType.Integer:
                            item.TcDBSrvColumnType = TCINT.ColumnType.Integer;
                            break;
                        case CFG.E_ColumnType.Float:
                            item.TcDBSrvColumnType = TCINT.ColumnType.Float;
                            break;
                        case CFG.E_ColumnType.Money:
                            item.TcDBSrvColumnType = TCINT.ColumnType.Money;
                            break;
                        case CFG.E_ColumnType.NChar:
                            item.TcDBSrvColumnType = TCINT.ColumnType.NChar;
                            break;
                        case CFG.E_ColumnType.NText:
                            item.TcDBSrvColumnType = TCINT.ColumnType.NText;
                            break;
                        case CFG.E_ColumnType.NVarChar:
                            item.TcDBSrvColumnType = TCINT.ColumnType.NVarChar;
                            break;
                        case CFG.E_ColumnType.Real:
                            item.TcDBSrvColumnType = TCINT.ColumnType.Real;
                            break;
                        case CFG.E_ColumnType.Text_WStr:
                            item.TcDBSrvColumnType = TCINT.ColumnType.Text_WStr;
                            break;
                        case CFG.E_ColumnType.VarChar_WStr:
                            item.TcDBSrvColumnType = TCINT.ColumnType.VarChar_WStr;
                            break;
                        case CFG.E_ColumnType.DateTime:
                            item.TcDBSrvColumnType = TCINT.ColumnType.DateTime;
                            break;
                        case CFG.E_ColumnType.TinyInt:
                            item.TcDBSrvColumnType = TCINT.ColumnType.TinyInt;
                            break;
                        case CFG.E_ColumnType.SmallInt:
                            item.TcDBSrvColumnType = TCINT.ColumnType.SmallInt;
                            break;
                        case CFG.E_ColumnType.VarBinary:
                            item.TcDBSrvColumnType = TCINT.ColumnType.VarBinary;
                            break;
                        case CFG.E_ColumnType.Binary:
                            item.TcDBSrvColumnType = TCINT.ColumnType.Binary;
                            break;
                        default:
                            // Configuration types without a counterpart fall back to Undefined,
                            // while DriverType itself stays null.
                            item.TcDBSrvColumnType = TCINT.ColumnType.Undefined;
                            break;
                    }

                    item.DriverType = null;
                }
                else
                {
                    item.TcDBSrvColumnType = TCINT.ColumnType.Undefined;

                    item.DriverType = shadowItem.eDBColumnType;
                }
                
                item.Decimalplaces = shadowItem.nDecimalplaces;
                item.Length = shadowItem.nLength;
                item.ColumnName = shadowItem.sColumnName;
                item.TypeName = shadowItem.sType;

                outputSchema.Add(item);
            }

            return outputSchema;
        }


        private void _Connector_QueryStatusNotification(object sender, TCINT.QueryStatusNotificationEventArgs e)
        {
            this.OnSQLStatusNotification(sender, e.Samples, e.Cancel, e.Done, e.Error);
        }

        private void _Connector_QueryDataNotification(object sender, TCINT.QueryDataNotificationEventArgs e)
        {
            DBDataInfo dataInfo = new DBDataInfo(e.Schema);
            // e.Data must be a List<object[]>; any other type makes this cast throw.
            dataInfo.Data.AddRange((System.Collections.Generic.List<object[]>)e.Data);

            this.OnSQLNotification(sender, e.StartTicks, dataInfo);
        }

        private void _DBConnector_DBTypeExtensionStatus(object sender, TCINT.DBTypeExtensionStatusEventArgs e)
        {
            this.OnDBTypeExtensionStatus(sender, e);
        }

        /// <summary>
        /// Copies the error code and SQL state into errStrc, then picks an HRESULT family by error
        /// source and throws. Any unlisted source falls through without throwing, so
        /// the calling method leaves its catch block and returns normally with its out values as
        /// they stood.
        /// </summary>
        private void ThrowTcDBSrvException(TCINT.DBTypeException ex)
        {
            this.errStrc.ErrCode = ex.ErrorCode;
            this.errStrc.SQLState = ex.SQLState;

            switch (ex.ErrorSource)
            {
                case TCINT.DBTypeException.ExceptionSource.Internal:
                    // Only the low 16 bits of ErrorCode go into the HRESULT, so an error code of
                    // 0x12345 is reported as 0x2345 under eTcDBSrv_Internal.
                    throw new Errors.TcDBSrvException(Errors.TcDBSrvException.E_ErrorType.InternalError,
                                                          new Errors.HRESULT(Errors.HRESULT.E_Facility.eTcDBSrv_Internal, true, (ushort)ex.ErrorCode),
                                                          this.errStrc,
                                                          ex.Message,
                                                          ex.StackTrace);
                case TCINT.DBTypeException.ExceptionSource.DB:
                    // ADO errors are translated per database type from the code and SQL state in
                    // errStrc, so errStrc must be filled before this point.
                    throw new Errors.TcDBSrvException(Errors.TcDBSrvException.E_ErrorType.ADSError,
                                                          Errors.ErrorConverter.DBError_TO_HRESULT(this._DB.DBType, this.errStrc),
                                                          this.errStrc,
                                                          ex.Message,
                                                          ex.StackTrace);
                case TCINT.DBTypeException.ExceptionSource.NoSQLDB:
                    throw new Errors.TcDBSrvException(Errors.TcDBSrvException.E_ErrorType.NoSqlDBError,
                                                          new Errors.HRESULT(Errors.HRESULT.E_Facility.eTcDbSrv_NoSqlDB, true, (ushort)ex.ErrorCode),
                                                          this.errStrc,
                                                          ex.Message,
                                                          ex.StackTrace);
                default:
                    break;
            }

          
        }

        #endregion

        #region IDisposable Support

        private bool disposed; // to detect redundant calls

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Every exception is swallowed, so Dispose and the finalizer never throw.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (this.disposed == false)
                {
                    if (disposing == true)
                    {

                        // _DBConnector refers to the same object as _TcDBSrvConnector, so both
                        // Dispose calls reach one instance, the second after the event handler is
                        // removed.
                        _TcDBSrvConnector.Dispose();
                        _DBConnector.DBTypeExtensionStatus -= _DBConnector_DBTypeExtensionStatus;
                        _DBConnector.Dispose();

                    }

                    this.disposed = true;
                }
            }
            catch
            {
                ;
            }
        }

        ~DBConnector()
        {
            // Called with disposing false, so only the flag is set and the connectors are not
            // touched.
            Dispose(false);
        }
        #endregion
    }
}
