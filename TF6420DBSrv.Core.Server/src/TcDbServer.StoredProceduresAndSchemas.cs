/*
 * Handles the ADS requests for stored procedures, table and procedure schemas, and reading or
 * releasing result data that the shared DataAdapter buffers between requests.
 * SqlStoredProceduresAsync turns the request bytes into one value array per input parameter, runs
 * the configured procedure on a connector from DBConnList, and stores the output values under the
 * task id. SQLSPGetValuesAsync fetches those values later by that id. The two schema methods
 * create their own connector, open it, stream the schema into the response and close it in a
 * finally block. ReadDataAsync returns pages of a stored data set and can release it, and
 * ClearData releases a data set or validation info by handle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using TwinCAT;
using TwinCAT.TypeSystem;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;

using TF6420DBSrv.ADSCommunication.Core;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.DatabaseTypes;
using static TF6420DBSrv.DBFunctions;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Errors;
using TF6420DBSrv.Data;

namespace TF6420DBSrv.Core.Server
{
    /// <summary>
    /// Main Server Class the TcDBServer Class give access to the structures in the configuration file and services in the ads server object.
    /// This class is used to start the tc database server and stop the server.
    /// This implemntation containes also a mechanism that make execution thread safe
    /// </summary>
    public partial class TcDbServer: AdsServer, IDisposable
    {
        /// <summary>
        /// Executes stored procedures with parameters to execute require.
        /// The ads execution state is async to allow to execute more requests at the same time.
        /// 
        /// The execution of more requests requires datatypes that are not thread save.
        /// Therefore static member have to be preventet to avoid that they are not overriden during execution.
        /// Synchronization is necessary for none-async database drivers. In this case the drivers are running in an own task.
        /// There also the use of static nmember variable should be avoided.
        /// 
        /// </summary>
        /// <param name="CbInfo"></param>
        /// <returns>return value -> cmdId: the internal DB request Id, nNoOfRows: number of changes rows</returns>
        async Task<AdsReqResponse> SqlStoredProceduresAsync(ReadWriteCallbackInfo CbInfo, int byteAlign, bool withData, CancellationToken cancellationToken)
        {
            // A status response is used so that a failure, Done or Done_WithData can be reported
            // to the caller. Its size comes from the read length requested over ADS.
            var adsReqResponse = new AdsStatusReqResponse(CbInfo.ADSInfo.readLength);


            // The linked source ties the procedure call to the caller's cancellation token.
            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                AsyncDBConnector connection = null;

                try
                {
                    // The ADS index offset selects the configured stored procedure entry. Both its
                    // parameter list and its DB connection handle are looked up with this same
                    // key.
                    UInt32 index = CbInfo.ADSInfo.iOffset;
                    var data = CbInfo.Data;

                    // Entries of this list are changed below and written back with paraList[i] =
                    // spPara. The same list is then passed to the connector.
                    var paraList = SPConfigList.GetValue(index).SPParameterList;

                    // The tuple has the same shape as the connector's result, so the awaited value
                    // can be assigned to it directly.
                    var results = (DBDataInfo: default(DBDataInfo), nNoOfRows: 0u, resultList: default(List<ST_ValueInfo>));

                    // If array of structure is used paramerter has to be parsed from data because variable number of rows
                    if (paraList.Count > 0)
                    {

                        // Builds the layout of one row in the PLC data, with one schema item per
                        // parameter that is not a cursor, in parameter order.
                        // ParseAlignedArrayData uses this layout to split the byte stream into
                        // rows.
                        var dataSchemaList = new DataSchema();
                        foreach (var SPParameterItem in paraList)
                        {
                            // Oracle cursor parameters carry no data in the request, so they get
                            // no schema column. The col counter below skips them the same way,
                            // which keeps the two aligned.
                            if (SPParameterItem.eParameterType == E_SPParameterType.OracleCursor)
                                continue;

                            // A data type not handled in the switch still adds this default item,
                            // so the column indexes of later parameters do not shift.
                            var dataSchemaItem = new DataSchemaItem();
                            switch (SPParameterItem.eParameterDataType)
                            {
                                case E_ColumnType.BigInt:
                                    dataSchemaItem.TypeName = "Int64";
                                    dataSchemaItem.Length = 8;
                                    break;
                                case E_ColumnType.Integer:
                                    dataSchemaItem.TypeName = "Int32";
                                    dataSchemaItem.Length = 4;
                                    break;
                                case E_ColumnType.SmallInt:
                                    dataSchemaItem.TypeName = "Int16";
                                    dataSchemaItem.Length = 2;
                                    break;
                                case E_ColumnType.TinyInt:
                                    // TinyInt is given the type name "SByte?". The second switch
                                    // below maps that name to a byte array.
                                    dataSchemaItem.TypeName = "SByte?";
                                    dataSchemaItem.Length = 1;
                                    break;
                                case E_ColumnType.Bit:
                                    dataSchemaItem.TypeName = "Boolean";
                                    dataSchemaItem.Length = 1;
                                    break;
                                case E_ColumnType.Float:
                                case E_ColumnType.Money:
                                    dataSchemaItem.TypeName = "Double";
                                    dataSchemaItem.Length = 8;
                                    break;
                                case E_ColumnType.Real:
                                    dataSchemaItem.TypeName = "Single";
                                    dataSchemaItem.Length = 4;
                                    break;
                                case E_ColumnType.DateTime:
                                    dataSchemaItem.TypeName = "DateTime";
                                    // A DateTime parameter takes 4 bytes in the row layout, not
                                    // the 8 bytes used for BigInt or Float.
                                    dataSchemaItem.Length = 4;
                                    break;
                                case E_ColumnType.NVarChar:
                                case E_ColumnType.NText:
                                case E_ColumnType.NChar:

                                // Image falls through to the String mapping. Its width comes from
                                // the configured value size, as for the N-types above it.
                                case E_ColumnType.Image:
                                    dataSchemaItem.TypeName = "String";
                                    dataSchemaItem.Length = (int)SPParameterItem.nParameterValueSize;
                                    break;
                                case E_ColumnType.Binary:
                                case E_ColumnType.VarBinary:
                                    dataSchemaItem.TypeName = "Byte[]";
                                    dataSchemaItem.Length = (int)SPParameterItem.nParameterValueSize;
                                    break;

                                // The WSTRING column types get the "WString" type name, with the
                                // configured size as their width.
                                case E_ColumnType.VarChar_WStr:

                                case E_ColumnType.Text_WStr:
                                case E_ColumnType.Char_WStr:
                                    dataSchemaItem.TypeName = "WString";
                                    dataSchemaItem.Length = (int)SPParameterItem.nParameterValueSize;
                                    break;
                                // A Struct parameter is passed on as raw bytes of its configured
                                // size.
                                case E_ColumnType.Struct:
                                    dataSchemaItem.TypeName = "Byte[]";
                                    dataSchemaItem.Length = (int)SPParameterItem.nParameterValueSize;
                                    break;
                            }

                            dataSchemaList.Add(dataSchemaItem);
                        }

                        int nNoOfStructures = 0;
                        List<List<object>> objectList = null;
                        // Splits the request bytes into rows using the schema and byteAlign. The
                        // result is objectList[row][column], the row count and the number of
                        // structures. For example, data holding 3 rows of an Int32 and a String
                        // parameter gives NoOfRows = 3, with each inner list holding two objects.
                        int NoOfRows = ParseAlignedArrayData(CbInfo.Data.ToArray(), dataSchemaList, byteAlign, out nNoOfStructures, out objectList);

                        // Zero parsed rows while structures were found is treated as data whose
                        // length does not fit whole rows, and the request fails with a wrong array
                        // length error.
                        if (NoOfRows == 0 && paraList.Count > 0 && nNoOfStructures > 0)
                            throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)E_InternalTcDBSrvErrors.InternalWrongArrayLengthOfData));

                        // write array into array based object
                        int col = 0;
                        // col is the schema column of the current parameter. It only advances for
                        // parameters that are not cursors. For example, parameters [Input Integer,
                        // OracleCursor, Input NVarChar] read columns 0 and 1, and the cursor reads
                        // none.
                        for (int i = 0; i < paraList.Count; i++)
                        {
                            var spPara = paraList[i];
                            // Every parameter receives the row count, including output and cursor
                            // parameters.
                            spPara.nArrayCount = NoOfRows;
                            // Only Input and InputOutput parameters get value arrays. The values
                            // of other parameters are left as configured.
                            if (paraList[i].eParameterType == E_SPParameterType.Input ||
                                paraList[i].eParameterType == E_SPParameterType.InputOutput)
                            {
                                switch (paraList[i].eParameterDataType)
                                {
                                    case E_ColumnType.BigInt:
                                        spPara.objParameterValue = new long[NoOfRows];
                                        for (int j = 0; j < NoOfRows; j++)
                                            ((long[])spPara.objParameterValue)[j] = (long)objectList[j][col];
                                        break;
                                    case E_ColumnType.Integer:
                                        spPara.objParameterValue = new int[NoOfRows];
                                        for (int j = 0; j < NoOfRows; j++)
                                            ((int[])spPara.objParameterValue)[j] = (int)objectList[j][col];
                                        break;

                                    case E_ColumnType.SmallInt:
                                        spPara.objParameterValue = new short[NoOfRows];
                                        for (int j = 0; j < NoOfRows; j++)
                                            ((short[])spPara.objParameterValue)[j] = (short)objectList[j][col];
                                        break;
                                    case E_ColumnType.TinyInt:
                                        // With zero rows, a TinyInt parameter keeps its previous
                                        // value, while the other types get empty arrays.
                                        if (objectList.Count > 0)
                                        {
                                            // As the schema is built above, a TinyInt column is
                                            // named "SByte?", so the byte[] branch is the one
                                            // taken.
                                            var st = dataSchemaList[col].TypeName;
                                            switch (st)
                                            {
                                                case "SByte?":
                                                case "Byte":
                                                    spPara.objParameterValue = new byte[NoOfRows];
                                                    for (int j = 0; j < NoOfRows; j++)
                                                        ((byte[])spPara.objParameterValue)[j] = (byte)objectList[j][col];
                                                    break;
                                                case "SByte":
                                                    spPara.objParameterValue = new sbyte[NoOfRows];
                                                    for (int j = 0; j < NoOfRows; j++)
                                                        ((sbyte[])spPara.objParameterValue)[j] = (sbyte)objectList[j][col];
                                                    break;
                                            }
                                        }
                                        break;
                                    case E_ColumnType.Bit:
                                        spPara.objParameterValue = new bool[NoOfRows];
                                        for (int j = 0; j < NoOfRows; j++)
                                            ((bool[])spPara.objParameterValue)[j] = (bool)objectList[j][col];
                                        break;
                                    case E_ColumnType.Float:
                                    case E_ColumnType.Money:
                                        spPara.objParameterValue = new double[NoOfRows];
                                        for (int j = 0; j < NoOfRows; j++)
                                            ((double[])spPara.objParameterValue)[j] = (double)objectList[j][col];
                                        break;
                                    case E_ColumnType.Real:
                                        spPara.objParameterValue = new float[NoOfRows];
                                        for (int j = 0; j < NoOfRows; j++)
                                            ((float[])spPara.objParameterValue)[j] = (float)objectList[j][col];
                                        break;
                                    case E_ColumnType.DateTime:
                                        spPara.objParameterValue = new DateTime[NoOfRows];
                                        for (int j = 0; j < NoOfRows; j++)
                                            ((DateTime[])spPara.objParameterValue)[j] = (DateTime)objectList[j][col];
                                        break;
                                    case E_ColumnType.NVarChar:
                                    case E_ColumnType.NText:
                                    case E_ColumnType.NChar:
                                    case E_ColumnType.Text_WStr:
                                    case E_ColumnType.Char_WStr:
                                    case E_ColumnType.VarChar_WStr:
                                        spPara.objParameterValue = new string[NoOfRows];
                                        for (int j = 0; j < NoOfRows; j++)
                                            ((string[])spPara.objParameterValue)[j] = (string)objectList[j][col];
                                        break;
                                    case E_ColumnType.Binary:
                                    case E_ColumnType.VarBinary:
                                        // Binary parameters become a jagged array with one byte
                                        // array per row.
                                        spPara.objParameterValue = new byte[NoOfRows][];
                                        for (int j = 0; j < NoOfRows; j++)
                                            ((byte[][])spPara.objParameterValue)[j] = (byte[])objectList[j][col];
                                        break;
                                    // Types such as Image and Struct fall here and keep their
                                    // existing value, although they still used a schema column.
                                    default:
                                        break;
                                }
                            }
                            // The changed entry is written back into the list that is passed to
                            // the connector.
                            paraList[i] = spPara;
                            if (spPara.eParameterType != E_SPParameterType.OracleCursor)
                                col++;
                        }                     
                    }
                    // if no variable array data are transffered simple add procedure

                    bool addSPValue = false;
                    // Any parameter that is not a pure Input, such as output, InputOutput or
                    // cursor parameters, means the procedure's returned values must be kept for a
                    // later fetch.
                    foreach (var para in paraList)
                        if (para.eParameterType != E_SPParameterType.Input)
                        {
                            addSPValue = true;
                            break;
                        }
                    results = (null, 0, null);

                    // The connector comes from the shared connection list through the procedure's
                    // configured handle. It is not created, opened or closed here, unlike in the
                    // schema methods.
                    connection = DBConnList.GetAsyncDbConnector(SPConfigList.GetValue(index).DBConnHandle);
                    if (connection != null)
                    {
                        // The current server settings are copied onto the connector before every
                        // call, so each execution uses the configured limits, timeouts and NULL
                        // and WSTRING handling.
                        connection.MaxStringLength = _configurationFile.Config.DBSrvSettings.MaxStringLength;
                        connection.MaxByteArrayLength = _configurationFile.Config.DBSrvSettings.MaxByteArrayLength;
                        connection.DBCommandTimeout = _configurationFile.Config.DBSrvSettings.DBCommandTimeout;
                        connection.DbConnectionTimeout = _configurationFile.Config.DBSrvSettings.DBConnectionTimeout;
                        connection.DBNullAllowed = _configurationFile.Config.DBSrvSettings.DBNULLAllowed;
                        connection.WSTRINGSupportActive = _configurationFile.Config.DBSrvSettings.WSTRINGSupportActive;

                        // withData is passed through to the connector together with the prepared
                        // parameter list.
                        var sptask = connection.SQL_STORED_PROCEDURESAsync(SPConfigList.GetValue(index).ProcedureName, paraList, withData, cts.Token);



                        results = await sptask.ConfigureAwait(false);
                        if (addSPValue)
                        {
                            // The task id is the key for the stored output values. It is returned
                            // as ThreadKey so the client can pass it to SQLSPGetValuesAsync.
                            // Reading sptask.Result does not block here because the task has
                            // already been awaited.
                            DataAdapter.AddSPValues((uint)sptask.Id, new ST_RecordInfo(sptask.Result.returnValue));
                            adsReqResponse.ThreadKey = (uint)sptask.Id;
                        }
                    }
                    else
                        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)E_InternalTcDBSrvErrors.InternalDBConnectionIdNotKnown));

                    // Result data is buffered only when there is data info and at least one row.
                    if (results.DBDataInfo != null && results.nNoOfRows > 0)
                    {
                        // The rows are stored in the DataAdapter, and the ByteStream of the
                        // returned T_HSQLData is sent back to the client. ReadDataAsync later
                        // reads and releases that stored data.
                        T_HSQLData ret = DataAdapter.AddValues(results.DBDataInfo);

                        adsReqResponse.SetReturnData(ret.ByteStream);

                        adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done_WithData;
                    }
                    else // no data found: always sync excecution
                    {
                        // Without result rows the request is finished at once, with no data to
                        // read later.
                        adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
                    }
                }
                catch (Exception ex)
                {
                    // Every exception is reported through OnTcMsgEvent and turned into the
                    // response's error state, so the method returns a response instead of
                    // throwing.
                    OnTcMsgEvent(this, ex);
                    adsReqResponse.SetErrorState(ex);
                }
            }
            return adsReqResponse;
        }

        /// <summary>
        /// Get a single Row of data
        /// </summary>
        /// <param name="cbInfo"></param>
        /// <returns></returns>
        public Task<AdsReqResponse> SQLSPGetValuesAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
        {
            // A plain response is used here, so errors can only be signalled through the ADS
            // return code.
            var adsReqResponse = new AdsReqResponse(cbInfo.ADSInfo.readLength);

            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {

                // The buffer has the requested read length and is handed to GetSPValues by ref.
                byte[] byteStream = new byte[cbInfo.ADSInfo.readLength];
                try
                {
                    // The request layout is: bytes 0 to 3 hold the thread key that
                    // SqlStoredProceduresAsync returned, and byte 4 holds the byte alignment. A
                    // request shorter than 5 bytes makes Slice throw, and the response then
                    // carries InternalError.
                    uint threadKey = MemoryMarshal.Read<uint>(cbInfo.Data.Span.Slice(0, 4));
                    byte ByteAlignment = MemoryMarshal.Read<byte>(cbInfo.Data.Span.Slice(4, 1));
                    // The alignment is set on the shared DataAdapter right before GetSPValues,
                    // which lays out the values with it.
                    DataAdapter.ByteAlignment = ByteAlignment;

                    DataAdapter.GetSPValues(threadKey, ref byteStream);
                    adsReqResponse.SetReturnData(byteStream);
                }
                catch (Exception ex)
                {
                    OnTcMsgEvent(this, ex);
                    // On failure only the generic InternalError code is returned, with no status
                    // detail.
                    adsReqResponse.ADSReturnCode = AdsErrorCode.InternalError;
                }
            }
            // The work here is synchronous, so its result is wrapped in a completed task.
            return Task.FromResult(adsReqResponse);
        }



        /// <summary>
        /// Get the schema of a table in the database
        /// </summary>
        /// <param name="cbInfo"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<AdsReqResponse> SQLGetTableSchemaAsync(ReadWriteCallbackInfo cbInfo, CancellationToken token)
        {
            AdsReqResponse adsReqResponse;
            // Only the Sync_FullTableSchema offset gets a status-capable response, which lets the
            // exception itself be recorded as well as the ADS error code.
            if (cbInfo.ADSInfo.iOffset == (uint)E_ResultedWithStatus.Sync_FullTableSchema)
                adsReqResponse = new AdsStatusReqResponse(cbInfo.ADSInfo.readLength);
            else
                adsReqResponse = new AdsReqResponse(cbInfo.ADSInfo.readLength);


            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                AsyncDBConnector connection = null;
                // The stream starts with the capacity of the response buffer. The connector writes
                // the schema into it.
                using (MemoryStream responseStream = new MemoryStream(adsReqResponse.ReturnData.Length))
                {
                    try
                    {
                        // The request layout is: bytes 0 to 3 hold the database index, byte 4
                        // holds the onlyTableName flag, and bytes from 5 up to writeLength hold
                        // the command string. ToUInt32 reads only the first 4 bytes.
                        UInt32 index = BitConverter.ToUInt32(cbInfo.Data.Span);
                        bool onlyTableName = BitConverter.ToBoolean(cbInfo.Data.Span.Slice(4, 1));

                        var m = new PrimitiveTypeMarshaler(s_adsEncoding);

                        string sCmd = string.Empty;
                        // The string spans everything after the 5 header bytes. For example,
                        // writeLength 40 leaves 35 bytes for sCmd.
                        m.Unmarshal<string>(cbInfo.Data.Span.Slice(5, (int)cbInfo.ADSInfo.writeLength - 5), out sCmd);

                        // The index selects the configured database. An index that is not present
                        // throws and ends in an error response.
                        var database = ConfigurationData.DatabaseList[index];
                        // A new connector is created for each request and opened and closed within
                        // it, separate from the shared connections that stored procedures use.
                        connection = CreateAsyncDbConnector(database);

                        if (connection != null)
                        {
                            // The handler is attached only while this connector is in use and is
                            // removed again in the finally block.
                            connection.DBTypeExtensionStatus += AsyncDbConnector_DBTypeExtensionStatus;
                            await connection.ConnOpenAsync(cts.Token).ConfigureAwait(false);
                            await connection.SQL_TableSchemaAsync(sCmd, onlyTableName, responseStream, cts.Token).ConfigureAwait(false);

                            //set return data 
                            adsReqResponse.SetReturnData(responseStream.ToArray());
                        }
                        else
                            throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)E_InternalTcDBSrvErrors.InternalDBConnectionIdNotKnown));
                    }
                    catch (Exception ex)
                    {
                        OnTcMsgEvent(this, ex);

                        // Only the status variant can carry the exception. Both variants get
                        // InternalError below.
                        if (adsReqResponse is AdsStatusReqResponse)
                            ((AdsStatusReqResponse)adsReqResponse).SetErrorState(ex);

                        adsReqResponse.ADSReturnCode = AdsErrorCode.InternalError;
                    }
                    finally
                    {
                        // The connection is closed after success and after failure alike, but only
                        // if a connector was created.
                        if (connection != null)
                        {
                            await connection.ConnCloseAsync(cts.Token).ConfigureAwait(false);
                            connection.DBTypeExtensionStatus -= AsyncDbConnector_DBTypeExtensionStatus;
                        }

                    }
                }
            }


            return adsReqResponse;

        }

        /// <summary>
        /// Get the schema of stored procedures
        /// </summary>
        /// <param name="cbInfo"></param>
        /// <returns></returns>
        public async Task<AdsReqResponse> SQLGetTableSchemaSPAsync(ReadWriteCallbackInfo cbInfo, CancellationToken token)
        {


            AdsReqResponse adsReqResponse = new AdsReqResponse(cbInfo.ADSInfo.readLength);

            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                AsyncDBConnector connection = null;
                using (MemoryStream responseStream = new MemoryStream((int)cbInfo.ADSInfo.readLength))
                {
                    // The parameters are rebuilt from the request, not taken from the stored
                    // procedure configuration.
                    List<ST_StoredProcedureParameter> ParameterList = new List<ST_StoredProcedureParameter>();

                    try
                    {

                        UInt32 index = 0;
                        string procedureName = string.Empty;
                        // The reader walks the request bytes in order, and strings are decoded
                        // with the ADS encoding.
                        BinaryMemoryReader br = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);

                        // The request starts with the database index, followed by a procedure name
                        // read with length 256.
                        index = br.ReadUInt32();
                        procedureName = br.ReadString(256);

                        // The remaining bytes are repeated parameter records. Each has a parameter
                        // type (Int16), a data type (Int16), a value size (UInt32), a name read
                        // with length 51 and one skipped byte.
                        while (!br.isEndOfMemory)
                        {
                            ST_StoredProcedureParameter spPara = new ST_StoredProcedureParameter();
                            // Enum.ToObject does not reject numbers that have no named member, so
                            // unknown codes pass through as they are.
                            spPara.eParameterType = (E_SPParameterType)Enum.ToObject(typeof(E_SPParameterType), br.ReadInt16());
                            short paraType = br.ReadInt16();
                            spPara.eParameterDataType = (E_ColumnType)Enum.ToObject(typeof(E_ColumnType), paraType);
                            spPara.nParameterValueSize = br.ReadUInt32();
                            spPara.sParameterName = br.ReadString(51);
                            br.Skip(1);

                            // Only Input and InputOutput parameters get a typed placeholder value,
                            // so the connector knows each value's type when it describes the
                            // procedure.
                            if (spPara.eParameterType == E_SPParameterType.Input || spPara.eParameterType == E_SPParameterType.InputOutput)
                                switch (spPara.eParameterDataType)
                                {
                                    case E_ColumnType.BigInt:
                                        spPara.objParameterValue = (long)0;
                                        break;
                                    case E_ColumnType.Integer:
                                        spPara.objParameterValue = (int)0;
                                        break;
                                    case E_ColumnType.SmallInt:
                                        spPara.objParameterValue = (short)0;
                                        break;
                                    case E_ColumnType.TinyInt:
                                        // A TinyInt placeholder is an sbyte here, while
                                        // SqlStoredProceduresAsync passes TinyInt values as byte
                                        // arrays.
                                        spPara.objParameterValue = (sbyte)0;
                                        break;
                                    case E_ColumnType.Bit:
                                        // A Bit placeholder is a byte here, where the execution
                                        // path uses bool.
                                        spPara.objParameterValue = (byte)0;
                                        break;
                                    case E_ColumnType.Float:
                                    case E_ColumnType.Money:
                                        spPara.objParameterValue = (double)0;
                                        break;
                                    case E_ColumnType.Real:
                                        spPara.objParameterValue = (float)0;
                                        break;
                                    case E_ColumnType.DateTime:
                                        // DateTime placeholders use the current time rather than a
                                        // fixed value.
                                        spPara.objParameterValue = DateTime.Now;
                                        break;
                                    case E_ColumnType.NVarChar:
                                    case E_ColumnType.NText:
                                    case E_ColumnType.NChar:
                                    case E_ColumnType.VarChar_WStr:
                                    case E_ColumnType.Text_WStr:
                                    case E_ColumnType.Char_WStr:
                                        spPara.objParameterValue = string.Empty;
                                        break;
                                    case E_ColumnType.Binary:
                                    case E_ColumnType.VarBinary:
                                        // The array size is capped at MaxByteArrayLength. For
                                        // example, a size of 100 with a limit of 64 gives a
                                        // 64-byte array, and a size of 20 gives 20 bytes.
                                        spPara.objParameterValue = new byte[spPara.nParameterValueSize <= ConfigurationData.DBSrvSettings.MaxByteArrayLength
                                            ? spPara.nParameterValueSize
                                            : ConfigurationData.DBSrvSettings.MaxByteArrayLength];
                                        break;
                                    default:
                                        break;
                                }
                            ParameterList.Add(spPara);
                        }
                        // An index that is not present throws here, before any connector is
                        // created, so the finally block has nothing to close.
                        var database = ConfigurationData.DatabaseList[index];
                        connection = CreateAsyncDbConnector(database);

                        if (connection != null)
                        {
                            connection.DBTypeExtensionStatus += AsyncDbConnector_DBTypeExtensionStatus;
                            await connection.ConnOpenAsync(cts.Token).ConfigureAwait(false);
                            await connection.SQL_TableSchemaSPAsync(procedureName, ParameterList, responseStream, cts.Token).ConfigureAwait(false);

                            //set return data 
                            adsReqResponse.SetReturnData(responseStream.ToArray());
                        }
                        else
                            throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)E_InternalTcDBSrvErrors.InternalDBConnectionIdNotKnown));

                    }
                    catch (Exception ex)
                    {
                        OnTcMsgEvent(this, ex);
                        adsReqResponse.ADSReturnCode = AdsErrorCode.InternalError;
                    }
                    finally
                    {
                        if (connection != null)
                        {
                            await connection.ConnCloseAsync(cts.Token).ConfigureAwait(false);
                            connection.DBTypeExtensionStatus -= AsyncDbConnector_DBTypeExtensionStatus;
                        }

                    }
                    // The response is returned after the finally block has closed the connection,
                    // whatever the outcome.
                    return adsReqResponse;
                }
            }
        }

        private async Task<AdsReqResponse> ReadDataAsync(ReadWriteCallbackInfo cbInfo, CancellationToken token)
        {
            // The response buffer uses the read length requested by the client.
            AdsReqResponse adsReqResponse = new AdsReqResponse(cbInfo.ADSInfo.readLength);

            using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                byte[] byteStream = new byte[cbInfo.ADSInfo.readLength];
                // The handle and the release flag are declared outside the try block so the
                // release step after it can still see them when the read fails.
                UInt32 h_DataSet = 0;
                bool dataRelease = false;
                try
                {
                    // A request shorter than ReadDataLength is rejected with a data package length
                    // error.
                    if (cbInfo.ADSInfo.writeLength >= (uint)E_RequestDataLength.ReadDataLength)
                    {

                        // The request layout is: bytes 0 to 3 hold the data set handle, 4 to 7 the
                        // start index, 8 to 11 the record count, byte 12 the alignment and byte 13
                        // the release flag.
                        h_DataSet = BitConverter.ToUInt32(cbInfo.Data.Span.Slice(0, 4));
                        UInt32 nIndex = BitConverter.ToUInt32(cbInfo.Data.Span.Slice(4, 4));
                        UInt32 nRecords = BitConverter.ToUInt32(cbInfo.Data.Span.Slice(8, 4));
                        byte bytealign = cbInfo.Data.Span.Slice(12, 1).ToArray()[0];

                        dataRelease = BitConverter.ToBoolean(cbInfo.Data.Span.Slice(13, 1));

                        // The alignment is set on the shared DataAdapter before ReadValuesAsync
                        // lays out the records.
                        DataAdapter.ByteAlignment = bytealign;

                        // Reads nRecords records from position nIndex of the stored set, limited
                        // to the read length, and applies the configured string length, byte array
                        // length and NULL settings.
                        byteStream = await DataAdapter.ReadValuesAsync(h_DataSet, nIndex, nRecords, cbInfo.ADSInfo.readLength, ConfigurationData.DBSrvSettings.MaxStringLength, ConfigurationData.DBSrvSettings.MaxByteArrayLength, ConfigurationData.DBSrvSettings.DBNULLAllowed).ConfigureAwait(false);

                        adsReqResponse.SetReturnData(byteStream);
                    }
                    else
                        throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT((ushort)E_InternalTcDBSrvErrors.InternalDataPackageLengthIsToSmall));
                }
                catch (Exception ex)
                {
                    OnTcMsgEvent(this, ex);
                    adsReqResponse.ADSReturnCode = AdsErrorCode.InternalError;
                }

                // The set is released after the read, even if the read failed, but only once the
                // release flag was parsed. Errors while releasing are ignored so they do not
                // change the read's response.
                try
                {
                    if (dataRelease)
                        DataAdapter.DeleteValues(h_DataSet);
                }
                catch
                { }
            }
            return adsReqResponse;
        }

        /// <summary>
        /// Releases data kept in the DataAdapter by handle. The kind of data released is chosen by
        /// the request's index offset.
        /// </summary>
        private Task<AdsReqResponse> ClearData(ReadWriteCallbackInfo cbInfo, CancellationToken token)
        {
            AdsReqResponse adsReqResponse = new AdsReqResponse(cbInfo.ADSInfo.readLength);
            try
            {
                // A request shorter than 4 bytes does nothing and still returns a response without
                // an error code.
                if (cbInfo.ADSInfo.writeLength >= sizeof(UInt32))
                {
                    UInt32 h_DataSet = BitConverter.ToUInt32(cbInfo.Data.Span.Slice(0, 4));
                    // DataProvisioning deletes a stored data set, and DataValidation deletes
                    // validation info. Any other offset deletes nothing.
                    if (cbInfo.ADSInfo.iOffset == (uint)E_RequestGroup.DataProvisioning)
                        DataAdapter.DeleteValues(h_DataSet);
                    else if (cbInfo.ADSInfo.iOffset == (uint)E_RequestGroup.DataValidation)
                        DataAdapter.DeleteValidationInfo(h_DataSet);
                }
            }
            catch (Exception ex)
            {
                // Failures are only reported, and the response's return code is left unchanged.
                OnTcMsgEvent(this, ex);
            }
            return Task.FromResult(adsReqResponse);
        }
    }
}
