/*
 * Handles the legacy PLC commands: select, insert, delete, stored-procedure calls with and without
 * result records, table-schema queries and adding a database. Each handler decodes fixed-offset
 * fields from the request bytes, gets a DBFunctions connection through GetOrCreateDbConnection,
 * opens it if needed and runs the statement. It then calls ReleaseDbConnection and only afterwards
 * reads db.errStrc to fill a reply buffer with SQLState, driver error code and a status code. A
 * database error recorded in errStrc replaces any status set by an exception handler. The handlers
 * share _DataAdapter for packing records, and the stored-procedure handlers also share the
 * key-indexed lists _tc2StoredProceduresReturnValueList and _tc2RecordSelectValueList.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Generic;

using TwinCAT.Ads;
using TwinCAT.Ads.Server;
using TwinCAT.PlcOpen;

using TF6420DBSrv.Data;
using TF6420DBSrv.Errors;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Core.Server.OldApi;

namespace TF6420DBSrv.Core.Server
{
    public partial class TcDbServer : AdsServer, IDisposable
    {
        #region methods
        #region PlcCommands
        /// <summary>
        /// TC3 request to do a select. 
        /// </summary>
        /// <param name="configuratorRequest">Request from configurator</param>
        /// <param name="data">  0   4       8       12      16     ...
        /// dbID ColCount SQLline SQLerror PC-returns</param>
        /// <param name="cbWriteLength"></param>
        /// <param name="cbReadLength"></param>
        /// <param name="objOutput">recors and SQL Info</param>
        private bool Tc2SelectValueArray(bool configuratorRequest, byte[] data, uint cbWriteLength, uint cbReadLength, ref object[] objOutput)
        {
            // Set only by the TcDBSrvException handler and returned to the caller. A generic
            // exception is reported too, but it leaves this false.
            bool onTcMsgTriggered = false;
            // Row count reported by db.SQL. It is copied into the reply only when the final status
            // is 0.
            uint nRecGet = 0;
            // Status code for the PLC: 0 is success, 1 is a generic failure, and other values come
            // from Tc2ErrorCode.ErrorCodeGenerator.
            uint tc2ErrorCode = 0;
            DBFunctions db = null;
            byte[] returnValues = null;
            // Reply area sized by the caller's read length. The writes below use offsets 0
            // (SQLState), 8 (driver error code), 12 (status) and 20 (4-byte row count), so
            // cbReadLength must be at least 24 or the CopyTo calls throw outside the try block.
            byte[] errorInfoBytes = new byte[cbReadLength];
            // Filled by GetOrCreateDbConnection and handed back to ReleaseDbConnection, so a
            // connection created only for this request can be handled differently from an existing
            // one.
            bool pe_bNewCreatedConnection = false;

            // Declared outside the try so that ReleaseDbConnection still gets the ID when parsing
            // fails part way through.
            uint dbID = 0;
            try
            {
                // Request header, 4 bytes per field: database ID at 0, maximum result size at 4,
                // first record index at 8, record count at 12. The SQL text follows at 16.
                dbID = BitConverter.ToUInt32(data, 0);
                // Caps the size of the record buffer returned to the caller and is handed to
                // ReadValuesOLD as its limit.
                uint maxResultSize = BitConverter.ToUInt32(data, 4);
                uint startIndex = BitConverter.ToUInt32(data, 8);
                uint recordCount = BitConverter.ToUInt32(data, 12);
                // The SQL text takes the rest of the written data, cbWriteLength minus the 16-byte
                // header.
                string sSQL = s_adsEncoding.GetString(data, 16, (int)(cbWriteLength - 16));
                // Cuts the text at the first NUL. If the buffer holds no NUL, IndexOf returns -1
                // and Substring throws, which the generic handler turns into status 1.
                sSQL = sSQL.Substring(0, sSQL.IndexOf('\0'));

                // If any earlier step throws, this allocation never happens and objOutput[0] is
                // returned as null.
                returnValues = new byte[maxResultSize];

                // get or create database connection
                db = GetOrCreateDbConnection(dbID, out pe_bNewCreatedConnection);

                //<SQL> open connection if it's not open
                if (db.State != ConnectionState.Open)
                {
                    // Opens the connection only when it is not already open, so a reused pooled
                    // connection is not opened twice.
                    db.ConnOpen();
                }

                // define output-array
                DBDataInfo stSQLValueInfo = null;

                // select sql_line in database
                db.SQL(sSQL, true, ref stSQLValueInfo, out nRecGet);

                // have we record result!?
                if (nRecGet > 0)
                {
                    // set alignment for the record
                    if (configuratorRequest)
                    {
                        // Requests from the configurator get records packed with 1-byte alignment.
                        // The finally block below puts the alignment back to 8, so a failing read
                        // cannot leave packed alignment in place for later requests that share
                        // _DataAdapter.
                        _DataAdapter.ByteAlignment = 1;
                    }
                    // values are directly returned to the caller
                    try
                    {
                        // Takes recordCount records starting at startIndex, with strings limited
                        // to MaxStringLength and byte arrays to MaxByteArrayLength minus one. It
                        // serialises them into returnValues without going past maxResultSize.
                        _DataAdapter.ReadValuesOLD(
                            stSQLValueInfo.GetRecordInfoList(
                                startIndex,
                                recordCount,
                                ConfigurationData.DBSrvSettings.MaxStringLength,
                                ConfigurationData.DBSrvSettings.MaxByteArrayLength - 1,
                                ConfigurationData.DBSrvSettings.DBNULLAllowed
                                ),
                            maxResultSize,
                            ref returnValues);
                    }
                    finally
                    {
                        // back to standard alignment
                        _DataAdapter.ByteAlignment = 8;
                    }
                }
            }
            catch (TcDBSrvException TCDBSrvexception)
            {
                // Marks that a server exception was reported, so the caller can tell from the
                // return value.
                onTcMsgTriggered = true;
                OnTcMsgEvent(this, TCDBSrvexception);
                // Builds the status from the internal-error type and the exception's base error
                // code, cut down to 16 bits.
                tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError,
                    (ushort)TCDBSrvexception.BaseError.ErrCode);
            }
            catch (Exception e)
            {
                // Any other exception is reported as well, but the PLC only sees the generic
                // status 1.
                OnTcMsgEvent(this, e);

                // Generic failure status, used for exceptions that are not TcDBSrvException.
                tc2ErrorCode = 0x00000001;
            }

            // Called on every path, including when db is still null because getting the connection
            // failed. The error fields are read only after this call.
            ReleaseDbConnection(db, dbID, pe_bNewCreatedConnection);

            if (db != null)
            {
                // A non-zero driver error overrides any status set in the catch blocks. The status
                // is then derived from the database type.
                if (db.errStrc.ErrCode != 0)
                {
                    tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(db.DB.DBType);
                }


                // SQLState goes in as ASCII at offset 0 and the driver error code at offset 8.
                // These are filled even when the status is 0.
                Encoding.ASCII.GetBytes(db.errStrc.SQLState).CopyTo(errorInfoBytes, 0);
                BitConverter.GetBytes(db.errStrc.ErrCode).CopyTo(errorInfoBytes, 8);
            }
            // The status word at offset 12 is written on every path, including the failure paths.
            BitConverter.GetBytes(tc2ErrorCode).CopyTo(errorInfoBytes, 12);
            if (tc2ErrorCode == 0)
            {
                // The row count goes in only on success. On failure offset 20 stays zero.
                BitConverter.GetBytes(nRecGet).CopyTo(errorInfoBytes, 20); //nRecsAffect
            }

            // The caller must pass an array with at least two slots: slot 0 gets the record bytes
            // and slot 1 the error information.
            objOutput[0] = returnValues;
            objOutput[1] = errorInfoBytes;

            // The true/false result only says whether a TcDBSrvException event was raised. The PLC
            // status travels in errorInfoBytes.
            return onTcMsgTriggered;
        }

        /// <summary>
        /// TC3 request to insert a row. 
        /// </summary>
        /// <param name="data"> 0      4
        /// SQLline SQLerror</param>
        /// <param name="dbID"></param>
        private byte[] Tc2InsertValues(byte[] data, int dbID)
        {
            // Fixed 16-byte reply: SQLState at 0, driver error code at 8, status at 12. There is
            // no row-count field.
            byte[] errorInfoBytes = new byte[16];
            // Stays 0 unless a catch block or a driver error sets it.
            uint tc2ErrorCode = 0;
            DBFunctions db = null;
            bool pe_bNewCreatedConnection = false;

            try
            {
                // The whole request buffer is the NUL-terminated SQL text. The database ID comes
                // in as a separate argument.
                string sSQL = s_adsEncoding.GetString(data, 0, data.Length);
                sSQL = sSQL.Substring(0, sSQL.IndexOf('\0'));

                // database
                db = GetOrCreateDbConnection((uint)dbID, out pe_bNewCreatedConnection);

                //<SQL> Open connection if it's not open
                if (db.State != ConnectionState.Open)
                {
                    // Opens the connection only when needed, as in the select handler.
                    db.ConnOpen();
                }

                DBDataInfo stSQLValueInfo = null;
                uint nRecAffect = 0;
                // Runs the statement with false as the second argument, unlike the select handler
                // which passes true. The affected-row count is not sent back.
                db.SQL(sSQL, false, ref stSQLValueInfo, out nRecAffect);

                // Any result information is cleared straight away because an insert returns no
                // records to the caller.
                if (stSQLValueInfo != null)
                {
                    stSQLValueInfo.Clear();
                }
            }
            catch (TcDBSrvException TCDBSrvexception)
            {
                // Server exceptions are reported and mapped to an internal-error status built from
                // their base error code.
                OnTcMsgEvent(this, TCDBSrvexception);
                tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError,
                    (ushort)TCDBSrvexception.BaseError.ErrCode);
            }
            catch (Exception e)
            {
                OnTcMsgEvent(this, e);
                // Status 1 for any other failure, including a buffer with no NUL terminator.
                tc2ErrorCode = 0x00000001;
            }

            // Called on every path, including when db is still null.
            ReleaseDbConnection(db, (uint)dbID, pe_bNewCreatedConnection);

            if (db != null)
            {
                if (db.errStrc.ErrCode != 0)
                {
                    // A driver error replaces whatever status a catch block set.
                    tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(db.DB.DBType);
                }

                // The error fields are filled only when a connection object was obtained.
                // Otherwise the reply carries just the status at offset 12.
                Encoding.ASCII.GetBytes(db.errStrc.SQLState).CopyTo(errorInfoBytes, 0);
                BitConverter.GetBytes(db.errStrc.ErrCode).CopyTo(errorInfoBytes, 8);
            }

            // The status is written last, so it reflects a driver-error override.
            BitConverter.GetBytes(tc2ErrorCode).CopyTo(errorInfoBytes, 12);

            return errorInfoBytes;
        }

        /// <summary>
        /// TC3 request to delete a row. 
        /// </summary>
        /// <param name="data"> 0      4
        /// SQLline SQLerror</param>
        /// <param name="dbID"></param>
        private byte[] Tc2DeleteValues(byte[] data, int dbID)
        {
            // Same 16-byte reply layout as the insert handler.
            byte[] errorInfoBytes = new byte[16];
            uint tc2ErrorCode = 0;
            DBFunctions db = null;
            bool pe_bNewCreatedConnection = false;

            try
            {
                // Allow only delete SQL-Statements
                string sSQL = s_adsEncoding.GetString(data, 0, data.Length);
                // As elsewhere, a buffer without a NUL makes Substring throw, and the generic
                // handler reports status 1.
                sSQL = sSQL.Substring(0, sSQL.IndexOf('\0'));
                // Accepts the statement only if its upper-cased text contains DELETE, DROP or
                // TRUNCATE somewhere. For example, "update t set a=1" contains none of these, so
                // it is rejected.
                if (!(sSQL.ToUpper().Contains("DELETE") || sSQL.ToUpper().Contains("DROP") ||
                    sSQL.ToUpper().Contains("TRUNCATE")))
                {
                    // A rejected statement gets status 1 without any connection being requested.
                    // db stays null, so only the status field of the reply is filled.
                    tc2ErrorCode = 0x00000001;
                }
                else
                {
                    // database
                    db = GetOrCreateDbConnection((uint)dbID, out pe_bNewCreatedConnection);

                    //<SQL> Open connection if it's not open
                    if (db.State != ConnectionState.Open)
                    {
                        // Opens the connection only when needed, for accepted statements only.
                        db.ConnOpen();
                    }

                    DBDataInfo stSQLValueInfo = null;
                    uint nRecAffect = 0;
                    // Executed in the same way as an insert. The affected-row count is discarded.
                    db.SQL(sSQL, false, ref stSQLValueInfo, out nRecAffect);

                    if (stSQLValueInfo != null)
                    {
                        // Clears any result information, since no records are returned.
                        stSQLValueInfo.Clear();
                    }
                }
            }
            catch (TcDBSrvException TCDBSrvexception)
            {
                // Server exceptions are reported and mapped to an internal-error status.
                OnTcMsgEvent(this, TCDBSrvexception);
                tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError,
                    (ushort)TCDBSrvexception.BaseError.ErrCode);
            }
            catch (Exception e)
            {
                OnTcMsgEvent(this, e);
                // Status 1 for any other failure.
                tc2ErrorCode = 0x00000001;
            }

            // When the statement was rejected, db is null and ReleaseDbConnection gets null with
            // the parsed ID.
            ReleaseDbConnection(db, (uint)dbID, pe_bNewCreatedConnection);

            if (db != null)
            {
                if (db.errStrc.ErrCode != 0)
                {
                    // A driver error replaces the status set by a catch block.
                    tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(db.DB.DBType);
                }

                // SQLState at offset 0 and driver error code at offset 8, only when a connection
                // exists.
                Encoding.ASCII.GetBytes(db.errStrc.SQLState).CopyTo(errorInfoBytes, 0);
                BitConverter.GetBytes(db.errStrc.ErrCode).CopyTo(errorInfoBytes, 8);
            }

            // Status at offset 12.
            BitConverter.GetBytes(tc2ErrorCode).CopyTo(errorInfoBytes, 12);

            return errorInfoBytes;
        }

        /// <summary>
        /// TC3 request to start a StoredProcedure. 
        /// </summary>
        /// <param name="data">
        /// 0       4              8		              264           ...
        /// dbID sPParameters SP_Name SP_Parameter_1 SP_Parameter_2 ...</param>
        /// <param name="key"></param>
        /// <param name="sender"></param>
        private byte[] Tc2StoredProcedures(byte[] data, uint key, AmsAddress sender)
        {
            // 24-byte reply: status at 0, call key at 4 (left 0 when no output values were
            // stored), SQLState at 8, driver error code at 16.
            byte[] errorInfoBytes = new byte[24];

            // Collects the output-parameter values. It stays null if the call fails before it is
            // created.
            SPParameterValueList pl_SPParameterList = null;     //Output parameters
            uint tc2ErrorCode = 0;
            DBFunctions db = null;					    // database
            bool pe_bNewCreatedConnection = false;

            uint dbID = 0;
            try
            {
                // Read other DB-Settings
                dbID = BitConverter.ToUInt32(data, 0);
                // Header: database ID at 0, parameter count at 4, a 256-byte NUL-terminated
                // procedure name at 8. Parameter entries start at 264.
                uint tc2SPParameterCount = BitConverter.ToUInt32(data, 4);
                string sStoredProcedureName = s_adsEncoding.GetString(data, 8, 256);

                //Get the SP_Name
                sStoredProcedureName = sStoredProcedureName.Substring(0, sStoredProcedureName.IndexOf('\0'));

                // database
                db = GetOrCreateDbConnection(dbID, out pe_bNewCreatedConnection);

                // Get the Parameters
                int dataStartIndex = 264;
                // Only named parameters end up here, so this list can be shorter than the count in
                // the header.
                List<DBFunctions.ST_StoredProcedureParameter> stSPParameterList = new List<DBFunctions.ST_StoredProcedureParameter>();
                // Picks the value-slot size from the average number of bytes per parameter after
                // the header. Each entry is slot + 60 + 4 + 2 + 2 bytes: two entries with 256-byte
                // slots give 648 / 2 = 324, which is not above 340, so 256 is used. With 2000-byte
                // slots each entry is 2068 bytes, so 2000 is used. A count of 0 skips the
                // division.
                byte[] arrPara = tc2SPParameterCount > 0 && ((data.Length - 264) / tc2SPParameterCount) > 340 ? new byte[2000] : new byte[256];

                // Parameter entries are read one after another. dataStartIndex moves forward by
                // the full entry size each time.
                for (int para = 0; para < tc2SPParameterCount; para++)
                {
                    DBFunctions.ST_StoredProcedureParameter stPara = new DBFunctions.ST_StoredProcedureParameter
                    {
                        nArrayCount = 1
                    };
                    // The value slot comes first in each entry and is copied out whole. Its
                    // interpretation depends on the data type read afterwards.
                    Array.Copy(data, dataStartIndex, arrPara, 0, arrPara.Length);
                    dataStartIndex += arrPara.Length;
                    // 60-byte NUL-terminated parameter name right after the value slot.
                    stPara.sParameterName = s_adsEncoding.GetString(data, dataStartIndex, 60);
                    stPara.sParameterName = stPara.sParameterName.Substring(0, stPara.sParameterName.IndexOf('\0'));
                    dataStartIndex += 60;
                    // Declared value size. GetParaValue uses it only for binary types.
                    stPara.nParameterValueSize = BitConverter.ToUInt32(data, dataStartIndex);
                    dataStartIndex += 4;
                    // 16-bit column data type, converted to E_ColumnType without any range check.
                    stPara.eParameterDataType = (E_ColumnType)Enum.ToObject(typeof(E_ColumnType), BitConverter.ToInt16(data, dataStartIndex));
                    dataStartIndex += 2;
                    // 16-bit parameter direction, converted to E_SPParameterType.
                    stPara.eParameterType = (DBFunctions.E_SPParameterType)Enum.ToObject(typeof(DBFunctions.E_SPParameterType), BitConverter.ToInt16(data, dataStartIndex));
                    dataStartIndex += 2;
                    // Return-value parameters carry no input value, so their slot is not decoded.
                    if (stPara.eParameterType != DBFunctions.E_SPParameterType.ReturnValue)
                    {
                        // Turns the slot bytes into a one-element typed array according to the
                        // column type.
                        stPara.objParameterValue = GetParaValue(arrPara, (short)stPara.eParameterDataType, stPara.nParameterValueSize);
                    }

                    // Entries with an empty name are skipped, but their bytes have already been
                    // consumed, so the entries after them stay aligned.
                    if (stPara.sParameterName != "")
                    {
                        stSPParameterList.Add(stPara);
                    }
                }

                // Start the stored procedure

                // Open connection if it's not open
                if (db.State != ConnectionState.Open)
                {
                    // Opens the connection only when needed, after the parameters are parsed.
                    db.ConnOpen();
                }

                // Call the stored procedure with synchron option
                uint nRecDummy = 0;
                DBDataInfo stSQLValueInfo = null;
                // Receives one value per parameter from the procedure call.
                List<ST_ValueInfo> stSQLValueInfoReturnValueList = new List<ST_ValueInfo>();

                // Create the SP record value struct to're writed back to the caller
                pl_SPParameterList = new SPParameterValueList(sStoredProcedureName, db.DB.ServerName, db.DB.DatabaseName);

                // Call the SP
                db.SQL_STORED_PROCEDURES(sStoredProcedureName, stSPParameterList, false, out nRecDummy, out stSQLValueInfoReturnValueList, ref stSQLValueInfo);

                // Index i refers to the same parameter in both lists, so the returned list must
                // not be longer than stSPParameterList.
                for (int i = 0; i < stSQLValueInfoReturnValueList.Count; i++)
                {
                    // Input parameters are not sent back. Only output-type values are kept for the
                    // PLC to fetch later.
                    if (stSPParameterList[i].eParameterType != DBFunctions.E_SPParameterType.Input)
                    {
                        SPParameterValue svValue = new SPParameterValue(stSPParameterList[i].sParameterName, stSQLValueInfoReturnValueList[i].Value);
                        pl_SPParameterList.Add(svValue);
                    }
                }

                if (stSQLValueInfo != null)
                {
                    // Any result set is cleared because this variant returns no records.
                    stSQLValueInfo.Clear();
                }

            }
            catch (TcDBSrvException TCDBSrvexception)
            {
                // Server exceptions are reported and mapped to an internal-error status.
                OnTcMsgEvent(this, TCDBSrvexception);
                tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError,
                    (ushort)TCDBSrvexception.BaseError.ErrCode);
            }
            catch (Exception e)
            {
                OnTcMsgEvent(this, e);
                // Status 1 for other failures, for example an unknown enum value or a missing NUL
                // terminator.
                tc2ErrorCode = 0x00000001;
            }

            // The connection is released before the error fields are read.
            ReleaseDbConnection(db, dbID, pe_bNewCreatedConnection);

            // check for errors
            if (db != null)
            {
                if (db.errStrc.ErrCode != 0)
                {
                    // A driver error replaces the status set by a catch block, and that also stops
                    // the key from being registered below.
                    tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(db.DB.DBType);
                }

                // In this layout SQLState goes at offset 8 and the driver error code at offset 16.
                Encoding.ASCII.GetBytes(db.errStrc.SQLState).CopyTo(errorInfoBytes, 8);
                BitConverter.GetBytes(db.errStrc.ErrCode).CopyTo(errorInfoBytes, 16);
            }

            // The status goes at offset 0 in the stored-procedure layouts.
            BitConverter.GetBytes(tc2ErrorCode).CopyTo(errorInfoBytes, 0);
            // The output values are stored under the caller's key only on success with at least
            // one output value. Otherwise offset 4 stays 0 and the PLC has nothing to fetch.
            if (tc2ErrorCode == 0 && pl_SPParameterList != null && pl_SPParameterList.Count > 0) // return key
            {
                // Records the sender's NetId and port with the stored values, so they are kept
                // together with the address of the caller that made the request.
                pl_SPParameterList.TargetNetID = sender.NetId.ToString();
                pl_SPParameterList.TargetPort = sender.Port;

                // Stores the output values under the caller's key for a later request to pick up.
                _tc2StoredProceduresReturnValueList.Add(key, pl_SPParameterList);
                BitConverter.GetBytes(key).CopyTo(errorInfoBytes, 4);
            }

            return errorInfoBytes;
        }

        /// <summary>
        /// TC3 request to start a StoredProcedure with a record return. 
        /// </summary>
        /// <param name="data">
        /// 0       4              8		              264           ...
        /// dbID sPParameters SP_Name SP_Parameter_1 SP_Parameter_2 ...</param>
        /// <param name="key">Call key</param>
        /// <param name="sender">Ams sender</param>
        private byte[] Tc2StoredProceduresRecordReturn(byte[] data, uint key, AmsAddress sender)
        {
            // 28-byte reply: status at 0, record count at 4, key at 8, SQLState at 12, driver
            // error code at 20.
            byte[] errorInfoBytes = new byte[28];

            SPParameterValueList pl_SPParameterList = null;     //Output parameters
            byte[] returnValue = null;
            uint tc2ErrorCode = 0;
            DBFunctions db = null;					    // database
            uint nRecGet = 0;
            bool pe_bNewCreatedConnection = false;

            uint dbID = 0;
            try
            {
                // Read other DB-Settings
                dbID = BitConverter.ToUInt32(data, 0);
                // Header: database ID 0, parameter count 4, record index 8, record size 12,
                // procedure name (256 bytes) at 16. Parameter entries start at 272.
                uint tc2SPParameterCount = BitConverter.ToUInt32(data, 4);
                uint recordIndex = BitConverter.ToUInt32(data, 8);
                uint recordSize = BitConverter.ToUInt32(data, 12);
                // The record buffer is allocated as soon as the header is read, so on success it
                // is non-null and gets stored under the key.
                returnValue = new byte[recordSize];
                string sStoredProcedureName = s_adsEncoding.GetString(data, 16, 256);

                //Get the SP_Name
                sStoredProcedureName = sStoredProcedureName.Substring(0, sStoredProcedureName.IndexOf('\0'));

                // database
                db = GetOrCreateDbConnection(dbID, out pe_bNewCreatedConnection);

                // Get the Parameters
                int dataStartIndex = 272;
                List<DBFunctions.ST_StoredProcedureParameter> stSPParameterList = new List<DBFunctions.ST_StoredProcedureParameter>();
                // Chooses between 2000- and 256-byte value slots with the same expression as in
                // Tc2StoredProcedures.
                byte[] arrPara = tc2SPParameterCount > 0 && ((data.Length - 264) / tc2SPParameterCount) > 340 ? new byte[2000] : new byte[256];
                // Each entry has the same layout as in Tc2StoredProcedures: value slot, 60-byte
                // name, 4-byte size, 2-byte data type, 2-byte direction.
                for (int iPara = 0; iPara < tc2SPParameterCount; iPara++)
                {
                    DBFunctions.ST_StoredProcedureParameter stPara = new DBFunctions.ST_StoredProcedureParameter();
                    stPara.nArrayCount = 1;
                    Array.Copy(data, dataStartIndex, arrPara, 0, arrPara.Length);
                    dataStartIndex += arrPara.Length;
                    stPara.sParameterName = s_adsEncoding.GetString(data, dataStartIndex, 60);
                    stPara.sParameterName = stPara.sParameterName.Substring(0, stPara.sParameterName.IndexOf('\0'));
                    dataStartIndex += 60;
                    stPara.nParameterValueSize = BitConverter.ToUInt32(data, dataStartIndex);
                    dataStartIndex += 4;
                    stPara.eParameterDataType = (E_ColumnType)Enum.ToObject(typeof(E_ColumnType), BitConverter.ToInt16(data, dataStartIndex));
                    dataStartIndex += 2;
                    stPara.eParameterType = (DBFunctions.E_SPParameterType)Enum.ToObject(typeof(DBFunctions.E_SPParameterType), BitConverter.ToInt16(data, dataStartIndex));
                    dataStartIndex += 2;
                    // Return-value parameters are left without an input value.
                    if (stPara.eParameterType != DBFunctions.E_SPParameterType.ReturnValue)
                    {
                        stPara.objParameterValue = GetParaValue(arrPara, (short)stPara.eParameterDataType, stPara.nParameterValueSize);
                    }

                    // Unnamed entries are dropped after their bytes have been consumed.
                    if (stPara.sParameterName != "")
                    {
                        stSPParameterList.Add(stPara);
                    }
                }

                // Start the stored procedure

                // Open connection if it's not open
                if (db.State != ConnectionState.Open)
                {
                    // Opens the connection only when needed.
                    db.ConnOpen();
                }

                // Call the stored procedure with synchron option
                DBDataInfo stSQLValueInfo = null;
                // Filled by the call with one value per passed parameter, in the same order.
                List<ST_ValueInfo> stSQLValueInfoReturnValueList = new List<ST_ValueInfo>();

                // Create the SP record value struct to're writed back to the caller
                pl_SPParameterList = new SPParameterValueList(sStoredProcedureName, db.DB.ServerName, db.DB.DatabaseName);
                // Call the SP
                db.SQL_STORED_PROCEDURES(sStoredProcedureName, stSPParameterList, true, out nRecGet, out stSQLValueInfoReturnValueList, ref stSQLValueInfo);

                for (int i = 0; i < stSQLValueInfoReturnValueList.Count; i++)
                {
                    // Keeps only non-Input parameters, pairing names and values by index.
                    if (stSPParameterList[i].eParameterType != DBFunctions.E_SPParameterType.Input)
                    {
                        SPParameterValue svValue = new SPParameterValue(stSPParameterList[i].sParameterName, stSQLValueInfoReturnValueList[i].Value);
                        pl_SPParameterList.Add(svValue);
                    }
                }

                // Read the return values
                if (stSQLValueInfo != null)
                {
                    // Serialises exactly one record, the one at recordIndex, into returnValue,
                    // limited to recordSize bytes.
                    _DataAdapter.ReadValuesOLD(
                     stSQLValueInfo.GetRecordInfoList(
                         recordIndex,
                         1,
                         ConfigurationData.DBSrvSettings.MaxStringLength,
                         ConfigurationData.DBSrvSettings.MaxByteArrayLength - 1,
                         ConfigurationData.DBSrvSettings.DBNULLAllowed
                         ),
                     recordSize,
                     ref returnValue);

                }

                // Clear the Data
                if (stSQLValueInfo != null)
                {
                    // Result data is cleared once it has been copied into returnValue.
                    stSQLValueInfo.Clear();
                }
                if (stSQLValueInfoReturnValueList != null)
                {
                    // The returned value list is cleared after its values have been moved into
                    // pl_SPParameterList.
                    stSQLValueInfoReturnValueList.Clear();
                }
            }
            catch (TcDBSrvException TCDBSrvexception)
            {
                // Server exceptions are reported and mapped to an internal-error status.
                OnTcMsgEvent(this, TCDBSrvexception);
                tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError,
                    (ushort)TCDBSrvexception.BaseError.ErrCode);
            }
            catch (Exception e)
            {
                OnTcMsgEvent(this, e);
                // Status 1 for other failures.
                tc2ErrorCode = 0x00000001;
            }

            // The connection is released before errStrc is read.
            ReleaseDbConnection(db, dbID, pe_bNewCreatedConnection);

            // check for errors
            if (db != null)
            {
                if (db.errStrc.ErrCode != 0)
                {
                    // A driver error overrides the status and stops both lists from being filled
                    // below.
                    tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(db.DB.DBType);
                }

                // The record count from the procedure goes at offset 4 whenever a connection
                // exists, even on failure.
                BitConverter.GetBytes(nRecGet).CopyTo(errorInfoBytes, 4);
                Encoding.ASCII.GetBytes(db.errStrc.SQLState).CopyTo(errorInfoBytes, 12);
                BitConverter.GetBytes(db.errStrc.ErrCode).CopyTo(errorInfoBytes, 20);
            }

            // Status at offset 0.
            BitConverter.GetBytes(tc2ErrorCode).CopyTo(errorInfoBytes, 0);
            if (tc2ErrorCode == 0)
            {

                // Output-parameter values are stored only when the procedure produced at least
                // one.
                if (pl_SPParameterList != null && pl_SPParameterList.Count > 0) // return key
                {
                    pl_SPParameterList.TargetNetID = sender.NetId.ToString();
                    pl_SPParameterList.TargetPort = sender.Port;

                    // Registers the output values under the call key.
                    _tc2StoredProceduresReturnValueList.Add(key, pl_SPParameterList);
                }

                if (returnValue != null) // records
                {
                    // Registers the record bytes under the same key.
                    _tc2RecordSelectValueList.Add(key, returnValue);
                }


                // The key is written on every success, even when only the record was stored.
                BitConverter.GetBytes(key).CopyTo(errorInfoBytes, 8);
            }

            return errorInfoBytes;
        }

        /// <summary>
        /// TC3 request to start a StoredProcedure with a multi record return. 
        /// </summary>
        /// <param name="data">
        /// 0       4              8		              264           ...
        /// dbID sPParameters SP_Name SP_Parameter_1 SP_Parameter_2 ...</param>
        /// <param name="key">Call key</param>
        /// <param name="sender">Ams sender</param>
        private byte[] Tc2StoredProceduresMultiRecordReturn(byte[] data, uint key, AmsAddress sender)
        {
            // Same 28-byte reply layout as the single-record variant: status 0, record count 4,
            // key 8, SQLState 12, error code 20.
            byte[] errorInfoBytes = new byte[28];

            SPParameterValueList pl_SPParameterList = null;     //Output parameters
            byte[] returnValue = null;
            uint tc2ErrorCode = 0;
            DBFunctions db = null;					    // database
            uint nRecGet = 0;
            bool pe_bNewCreatedConnection = false;

            uint dbID = 0;
            try
            {
                // Read other DB-Settings
                dbID = BitConverter.ToUInt32(data, 0);
                // Header: database ID 0, parameter count 4, start index 8, record count 12, total
                // buffer size 16, procedure name at 20. Parameter entries start at 276.
                uint tc2SPParameterCount = BitConverter.ToUInt32(data, 4);
                uint startIndex = BitConverter.ToUInt32(data, 8);
                uint recordCount = BitConverter.ToUInt32(data, 12);
                uint totalSize = BitConverter.ToUInt32(data, 16);
                // Sized by the caller. ReadValuesOLD writes at most this many bytes.
                returnValue = new byte[totalSize];
                string sStoredProcedureName = s_adsEncoding.GetString(data, 20, 256);

                //Get the SP_Name
                sStoredProcedureName = sStoredProcedureName.Substring(0, sStoredProcedureName.IndexOf('\0'));

                // database
                db = GetOrCreateDbConnection(dbID, out pe_bNewCreatedConnection);

                // Get the Parameters
                int dataStartIndex = 276;
                List<DBFunctions.ST_StoredProcedureParameter> stSPParameterList = new List<DBFunctions.ST_StoredProcedureParameter>();
                // Same slot-size choice as the other stored-procedure handlers.
                byte[] arrPara = tc2SPParameterCount > 0 && ((data.Length - 264) / tc2SPParameterCount) > 340 ? new byte[2000] : new byte[256];
                // Entries are parsed exactly as in the single-record variant, starting at 276.
                for (int iPara = 0; iPara < tc2SPParameterCount; iPara++)
                {
                    DBFunctions.ST_StoredProcedureParameter stPara = new DBFunctions.ST_StoredProcedureParameter();
                    stPara.nArrayCount = 1;
                    Array.Copy(data, dataStartIndex, arrPara, 0, arrPara.Length);
                    dataStartIndex += arrPara.Length;
                    stPara.sParameterName = s_adsEncoding.GetString(data, dataStartIndex, 60);
                    stPara.sParameterName = stPara.sParameterName.Substring(0, stPara.sParameterName.IndexOf('\0'));
                    dataStartIndex += 60;
                    stPara.nParameterValueSize = BitConverter.ToUInt32(data, dataStartIndex);
                    dataStartIndex += 4;
                    stPara.eParameterDataType = (E_ColumnType)Enum.ToObject(typeof(E_ColumnType), BitConverter.ToInt16(data, dataStartIndex));
                    dataStartIndex += 2;
                    stPara.eParameterType = (DBFunctions.E_SPParameterType)Enum.ToObject(typeof(DBFunctions.E_SPParameterType), BitConverter.ToInt16(data, dataStartIndex));
                    dataStartIndex += 2;
                    if (stPara.eParameterType != DBFunctions.E_SPParameterType.ReturnValue)
                    {
                        // Decodes the slot into a typed value unless the parameter is a return
                        // value.
                        stPara.objParameterValue = GetParaValue(arrPara, (short)stPara.eParameterDataType, stPara.nParameterValueSize);
                    }

                    if (stPara.sParameterName != "")
                    {
                        // Entries with an empty name are skipped.
                        stSPParameterList.Add(stPara);
                    }
                }

                // Start the stored procedure

                // Open connection if it's not open
                if (db.State != ConnectionState.Open)
                {
                    // Opens the connection only when needed.
                    db.ConnOpen();
                }

                // Call the stored procedure with synchron option
                DBDataInfo stSQLValueInfo = null;
                // Receives the per-parameter values from the call.
                List<ST_ValueInfo> stSQLValueInfoReturnValueList = new List<ST_ValueInfo>();

                // Create the SP record value struct to're writed back to the caller
                pl_SPParameterList = new SPParameterValueList(sStoredProcedureName, db.DB.ServerName, db.DB.DatabaseName);
                // Call the SP
                db.SQL_STORED_PROCEDURES(sStoredProcedureName, stSPParameterList, true, out nRecGet, out stSQLValueInfoReturnValueList, ref stSQLValueInfo);

                for (int i = 0; i < stSQLValueInfoReturnValueList.Count; i++)
                {
                    // Collects the non-Input parameter values by matching index.
                    if (stSPParameterList[i].eParameterType != DBFunctions.E_SPParameterType.Input)
                    {
                        SPParameterValue svValue = new SPParameterValue(stSPParameterList[i].sParameterName, stSQLValueInfoReturnValueList[i].Value);
                        pl_SPParameterList.Add(svValue);
                    }
                }

                // Read the return values
                if (stSQLValueInfo != null)
                {
                    // Serialises recordCount records starting at startIndex, within totalSize
                    // bytes.
                    _DataAdapter.ReadValuesOLD(
                     stSQLValueInfo.GetRecordInfoList(
                         startIndex,
                         recordCount,
                         ConfigurationData.DBSrvSettings.MaxStringLength,
                         ConfigurationData.DBSrvSettings.MaxByteArrayLength - 1,
                         ConfigurationData.DBSrvSettings.DBNULLAllowed
                         ),
                     totalSize,
                     ref returnValue);

                }

                // Clear the Data
                if (stSQLValueInfo != null)
                {
                    // The result set is released once the records have been copied.
                    stSQLValueInfo.Clear();
                }
                if (stSQLValueInfoReturnValueList != null)
                {
                    // The value list is cleared after its contents have been moved into
                    // pl_SPParameterList.
                    stSQLValueInfoReturnValueList.Clear();
                }
            }
            catch (TcDBSrvException TcDBSrvexception)
            {
                // Server exceptions are reported and mapped to an internal-error status.
                OnTcMsgEvent(this, TcDBSrvexception);
                tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError,
                    (ushort)TcDBSrvexception.BaseError.ErrCode);
            }
            catch (Exception e)
            {
                OnTcMsgEvent(this, e);
                // Status 1 for other failures.
                tc2ErrorCode = 0x00000001;
            }
            // The connection is released before the error fields are read.
            ReleaseDbConnection(db, dbID, pe_bNewCreatedConnection);

            // check for errors
            if (db != null)
            {
                if (db.errStrc.ErrCode != 0)
                {
                    // A driver error overrides the status and prevents the key from being
                    // registered.
                    tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(db.DB.DBType);
                }

                // The row count reported by the procedure call goes at offset 4.
                BitConverter.GetBytes(nRecGet).CopyTo(errorInfoBytes, 4);
                Encoding.ASCII.GetBytes(db.errStrc.SQLState).CopyTo(errorInfoBytes, 12);
                BitConverter.GetBytes(db.errStrc.ErrCode).CopyTo(errorInfoBytes, 20);
            }

            // Status at offset 0.
            BitConverter.GetBytes(tc2ErrorCode).CopyTo(errorInfoBytes, 0);
            if (tc2ErrorCode == 0)
            {

                if (pl_SPParameterList != null && pl_SPParameterList.Count > 0) // return key
                {
                    pl_SPParameterList.TargetNetID = sender.NetId.ToString();
                    pl_SPParameterList.TargetPort = sender.Port;

                    // Output values are stored under the key only when at least one exists.
                    _tc2StoredProceduresReturnValueList.Add(key, pl_SPParameterList);
                }

                if (returnValue != null) // records
                {
                    // The multi-record buffer is stored under the same key.
                    _tc2RecordSelectValueList.Add(key, returnValue);
                }

                // The key is written on every success.
                BitConverter.GetBytes(key).CopyTo(errorInfoBytes, 8);
            }

            return errorInfoBytes;
        }

        /// <summary>
        /// Decodes the first bytes of a parameter value slot into a one-element array whose element
        /// type follows the column type. Types not listed in the switch return null.
        /// </summary>
        internal Object GetParaValue(byte[] data, short eParameterDataType, uint nParameterSize)
        {
            Object oParaValue = null;

            switch (eParameterDataType)
            {
                case (int)E_ColumnType.BigInt:
                    // BigInt reads 8 bytes, Integer 4, SmallInt 2, each from offset 0 of the slot.
                    oParaValue = new long[] { BitConverter.ToInt64(data, 0) };
                    break;

                case (int)E_ColumnType.Integer:
                    oParaValue = new int[] { BitConverter.ToInt32(data, 0) };
                    break;

                case (int)E_ColumnType.SmallInt:
                    oParaValue = new short[] { BitConverter.ToInt16(data, 0) };
                    break;

                case (int)E_ColumnType.TinyInt:
                    // A TinyInt byte is taken as signed, so 0xFF becomes -1.
                    oParaValue = new sbyte[] { (sbyte)data[0] };
                    break;

                case (int)E_ColumnType.Bit:
                    // Bit is passed on as a raw single byte rather than a bool.
                    oParaValue = new byte[] { data[0] };
                    break;

                case (int)E_ColumnType.Float:
                // Money is read as an 8-byte double, the same as Float.
                case (int)E_ColumnType.Money:
                    oParaValue = new double[] { BitConverter.ToDouble(data, 0) };
                    break;

                case (int)E_ColumnType.Real:
                    oParaValue = new float[] { BitConverter.ToSingle(data, 0) };
                    break;

                case (int)E_ColumnType.DateTime:
                    // The 4-byte unsigned PLC date value is converted to a DateTime by
                    // PlcOpenDateConverterBase.
                    oParaValue = new DateTime[] { PlcOpenDateConverterBase.ToDateTime(BitConverter.ToUInt32(data, 0)) };
                    break;

                case (int)E_ColumnType.NText:
                case (int)E_ColumnType.NChar:
                case (int)E_ColumnType.NVarChar:
                case (int)E_ColumnType.VarChar_WStr:
                case (int)E_ColumnType.Text_WStr:
                    // The whole slot is decoded and cut at the first NUL. A slot without a NUL
                    // makes Substring throw.
                    string s = s_adsEncoding.GetString(data, 0, data.Length);
                    oParaValue = new string[] { s.Substring(0, s.IndexOf('\0')) };
                    break;

                case (int)E_ColumnType.Binary:
                case (int)E_ColumnType.VarBinary:
                case (int)E_ColumnType.Image:
                    // Binary values must fit inside the slot. For example, a declared size of 300
                    // with a 256-byte slot throws ArgumentOutOfRangeException.
                    if (nParameterSize > data.Length)
                    {
                        throw new ArgumentOutOfRangeException(nameof(nParameterSize));
                    }
                    byte[] val = new byte[nParameterSize];
                    Array.Copy(data, 0, val, 0, val.Length);
                    // Binary values are wrapped as a one-element array of byte arrays, matching
                    // the one-element pattern of the other types.
                    oParaValue = new byte[][] { val };
                    break;
            }

            return oParaValue;
        }

        /// <summary>
        /// Writes the schema of one table into the caller's buffer and puts the error header in its
        /// first 16 bytes.
        /// </summary>
        private void Tc2GetTableSchema(byte[] data, uint cbReadLength, ref byte[] returnValues)
        {
            DBFunctions db = null;
            uint tc2ErrorCode = 0;
            bool pe_bNewCreatedConnection = false;

            uint dbID = 0;
            try
            {
                // Request: database ID at 0 and a 256-byte NUL-terminated table name at 4.
                dbID = BitConverter.ToUInt32(data, 0);
                string sTableName = s_adsEncoding.GetString(data, 4, 256);
                sTableName = sTableName.Substring(0, sTableName.IndexOf('\0'));

                // database
                db = GetOrCreateDbConnection(dbID, out pe_bNewCreatedConnection);

                //<SQL> open connection if it's not open
                if (db.State != ConnectionState.Open)
                {
                    // Opens the connection only when needed.
                    db.ConnOpen();
                }

                // The value 16 equals the size of the error area written below at offsets 0 to 15.
                db.SQL_TableSchema(sTableName, true, 16, ref returnValues);
            }
            catch (TcDBSrvException TCDBSrvexception)
            {
                OnTcMsgEvent(this, TCDBSrvexception);
                // Server exceptions are reported and mapped to an internal-error status.
                tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError,
                    (ushort)TCDBSrvexception.BaseError.ErrCode);
            }
            catch (Exception e)
            {
                OnTcMsgEvent(this, e);
                // Status 1 for other failures.
                tc2ErrorCode = 0x00000001;
            }

            // The connection is released before the error fields are read.
            ReleaseDbConnection(db, dbID, pe_bNewCreatedConnection);

            if (db != null)
            {
                if (db.errStrc.ErrCode != 0)
                {
                    // A driver error overrides the status.
                    tc2ErrorCode = Tc2ErrorCode.ErrorCodeGenerator(db.DB.DBType);
                }

                // These writes come after SQL_TableSchema and overwrite bytes 0 to 15 of
                // returnValues: SQLState at 0, error code at 8.
                Encoding.ASCII.GetBytes(db.errStrc.SQLState).CopyTo(returnValues, 0);
                BitConverter.GetBytes(db.errStrc.ErrCode).CopyTo(returnValues, 8);
            }

            // Status at offset 12 is written even on failure, so returnValues must hold at least
            // 16 bytes.
            BitConverter.GetBytes(tc2ErrorCode).CopyTo(returnValues, 12);
        }

        /// <summary>
        /// TC3 request to add a database
        /// </summary>
        private byte[] Tc2AddDatabase(byte[] data)
        {
            // Status stays 0 unless any exception is caught. There is no separate path for
            // TcDBSrvException here.
            uint tc2ErrorCode = 0;
            uint nDatabaseID = 0;

            try
            {
                // Read the String values
                string tmpServerName = s_adsEncoding.GetString(data, 0, 256);
                // Seven 256-byte NUL-terminated fields in order: server, provider, database,
                // table, system DB, user ID and password, at offsets 0 to 1536.
                tmpServerName = tmpServerName.Substring(0, tmpServerName.IndexOf('\0'));
                string tmpProvider = s_adsEncoding.GetString(data, 256, 256);
                tmpProvider = tmpProvider.Substring(0, tmpProvider.IndexOf('\0'));
                string tmpDatabase = s_adsEncoding.GetString(data, 512, 256);
                tmpDatabase = tmpDatabase.Substring(0, tmpDatabase.IndexOf('\0'));
                string tmpTable = s_adsEncoding.GetString(data, 768, 256);
                tmpTable = tmpTable.Substring(0, tmpTable.IndexOf('\0'));
                string tmpSystemDB = s_adsEncoding.GetString(data, 1024, 256);
                tmpSystemDB = tmpSystemDB.Substring(0, tmpSystemDB.IndexOf('\0'));
                string tmpUserID = s_adsEncoding.GetString(data, 1280, 256);
                tmpUserID = tmpUserID.Substring(0, tmpUserID.IndexOf('\0'));
                string tmpPassword = s_adsEncoding.GetString(data, 1536, 256);
                tmpPassword = tmpPassword.Substring(0, tmpPassword.IndexOf('\0'));

                // Read the others values
                short tmpDBType = BitConverter.ToInt16(data, 1792);
                // Database type at 1792 and value type at 1794, both 16-bit. The request therefore
                // needs at least 1796 bytes.
                short tmpValueType = BitConverter.ToInt16(data, 1794);

                // Get a free DBID
                nDatabaseID = 1;
                // Picks the smallest free ID from 1 upwards. For example, with IDs 1, 2 and 4 in
                // use, the loop stops at 3.
                while (ConfigurationData.DatabaseList.ContainsKey(nDatabaseID))
                {
                    nDatabaseID++;
                }

                Database database = new Database
                {
                    //Add a database to the List
                    ID = nDatabaseID,
                    DBType = (E_DatabaseType)Enum.ToObject(typeof(E_DatabaseType), tmpDBType),
                    DBValueType = (E_ValueType)Enum.ToObject(typeof(E_ValueType), tmpValueType),
                    ServerName = tmpServerName,
                    Provider = tmpProvider,
                    DatabaseName = tmpDatabase,
                    TableName = tmpTable,
                    SystemDB = tmpSystemDB,
                    UserID = tmpUserID,
                    Password = tmpPassword
                };

                // Add a database to the db(s) list
                _configurationFile.AddDatabaseConfig(database);

                // Reread the Config File
                _configurationFile.ReadConfigXML();
            }
            catch (Exception e)
            {
                // Any failure gives status 1. If it happens after the ID search, nDatabaseID still
                // holds the chosen ID.
                OnTcMsgEvent(this, e);
                tc2ErrorCode = 0x00000001;
            }

            // return array:

            byte[] errorInfoBytes = new byte[8];
            // 8-byte reply: database ID at 0 (0 if parsing failed before the search) and status at
            // 4.
            BitConverter.GetBytes(nDatabaseID).CopyTo(errorInfoBytes, 0);
            BitConverter.GetBytes(tc2ErrorCode).CopyTo(errorInfoBytes, 4);

            return errorInfoBytes;
        }
        #endregion
        #endregion
    }
}
