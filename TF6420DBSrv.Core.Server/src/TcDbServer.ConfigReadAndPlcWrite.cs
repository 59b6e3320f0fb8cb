/*
 * Serves ADS requests that read or delete the server's database and auto-log configuration and
 * that write a single PLC value into a database table. The configuration handlers build an
 * AdsReqResponse sized to the requested read length and take their parameters from the request
 * data. They gather fixed-layout records from ConfigurationData and serialize them through
 * DataAdapter.ReadValues, using the request's index offset as byte alignment. Writing a value
 * takes two requests in order: PLCDBWriteAddValueList stores the raw value bytes in
 * DBWriteValueList and returns an index, and PLCDbWriteAsync then takes that index, fetches and
 * frees the bytes, and writes them through an async database connector. Failures are reported
 * through OnTcMsgEvent and turned into an error code or error state rather than thrown to the ADS
 * layer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Loader;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using TwinCAT.Ads.Server;
using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;

using TF6420DBSrv.ADSCommunication.Core;

using TF6420DBSrv.Data;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;

using TF6420DBSrv.Errors;

using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.DBTypeDefinition;

using Microsoft.Extensions.Logging;
using TwinCAT.TypeSystem;

namespace TF6420DBSrv.Core.Server
{
   public partial class TcDbServer : AdsServer, IDisposable
   {
      #region ConfigServerFunctions

      /// <summary>
      /// The object type comes from the first Int16 of the request data, but the database key comes
      /// from the ADS index offset. Only databases are acted on; an AutoLogGroup request or an
      /// unknown key succeeds without changing anything.
      /// </summary>
      private Task<AdsReqResponse> XmlConfigDelete(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
      {
         AdsReqResponse response = new AdsReqResponse(cbInfo.ADSInfo.readLength);
         try
         {
            BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data);
            // Enum.ToObject does not validate the value, so an undefined type code matches no case
            // and the request returns without error.
            E_DBSrvObjType ObjType = (E_DBSrvObjType)Enum.ToObject(typeof(E_DBSrvObjType), reader.ReadInt16());
            switch (ObjType)
            {
              case E_DBSrvObjType.Database:
                  if (ConfigurationData.DatabaseList.ContainsKey(cbInfo.ADSInfo.iOffset))
                  {
                     // Permanent databases are deleted through the configuration file so the
                     // removal persists, while temporary ones exist only in the in-memory list.
                     if (ConfigurationData.DatabaseList[cbInfo.ADSInfo.iOffset].Temporary == false)
                     {
                        //There are no temporary tables in database. The deleted table is 
                        //stored permanent or will be created through the ADS data server API.
                        _configurationFile.DeleteDatabase(cbInfo.ADSInfo.iOffset);
                     }
                     else
                     {
                        ConfigurationData.DatabaseList.Remove(cbInfo.ADSInfo.iOffset);
                     }
                  }
                  break;
              case E_DBSrvObjType.AutoLogGroup:
                  break;
            }
         }
         catch (System.Exception e)
         {
            // Any exception, including a short request buffer, is reported and answered with
            // InternalError instead of propagating.
            OnTcMsgEvent(this, e);
            response.ADSReturnCode = AdsErrorCode.InternalError;
         }
         return Task.FromResult(response);
      } /* XmlConfigDelete */

      /// <summary>
      /// Returns every configured database or auto-log group as a sequence of records whose fields
      /// have fixed byte widths, so the order and sizes of the Add calls define the layout the
      /// client reads. The object type is the first two bytes of the request, and the ADS index
      /// offset carries the byte alignment for serialization.
      /// </summary>
      private Task<AdsReqResponse> XmlConfigRead(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
      {
         AdsReqResponse response = new AdsReqResponse(cbInfo.ADSInfo.readLength);

         try
         {
            //Create read buffer
            byte[] returnData = new byte[cbInfo.ADSInfo.readLength];
            //Update byte alignment
            uint ByteAlignment = cbInfo.ADSInfo.iOffset;
            //read parameters
            E_DBSrvObjType ObjType = (E_DBSrvObjType)Enum.ToObject(typeof(E_DBSrvObjType), BitConverter.ToInt16(cbInfo.Data.Span.Slice(0, 2).ToArray(), 0));

            List<ST_RecordInfo> m_Records = new List<ST_RecordInfo>();
            List<ST_ValueInfo> m_Record_Values = null;
            
            // Dictionary keys are probed upward from 1 until as many entries as the dictionary
            // holds have been found. For example, with keys {1, 3} and Count 2, key 1 is found (1
            // record), key 2 is skipped, key 3 is found (2 records), and the loop stops.
            uint dictionaryIndex = 1;
            int recordCount = 0;
            byte[] bufferName;
            byte[] bufferServer;
            byte[] bufferADSDeviceAmsNetID;
            byte[] bufferDBTableName;
            string sParameterValue;

            switch (ObjType)
            {
              case E_DBSrvObjType.Database:
                  Database m_DataBase = null;
                  while (ConfigurationData.DatabaseList.Count > recordCount)
                  {
                     if (ConfigurationData.DatabaseList.ContainsKey(dictionaryIndex))
                     {
                        m_Record_Values = new List<ST_ValueInfo>();

                        m_DataBase = (Database)ConfigurationData.DatabaseList[dictionaryIndex];

                        // String fields use fixed buffers: 256 bytes for the name and 81 bytes for
                        // server and database. A longer string has to fit whatever
                        // CopyEncodedStringToBuffer does with that buffer size.
                        bufferName = new byte[256];
                        CopyEncodedStringToBuffer(m_DataBase.Name, bufferName);
                        m_Record_Values.Add(new ST_ValueInfo(bufferName, E_RecordValueType.e_StringValue));
                        m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes(m_DataBase.ID), E_RecordValueType.e_StandardDatatype)); // PLCLib definition -> Integer 
                        // The enum is cast to Int16 so the database type always occupies two bytes
                        // in the record.
                        m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes((Int16)m_DataBase.DBType), E_RecordValueType.e_StandardDatatype));
                        bufferServer = new Byte[81];
                        CopyEncodedStringToBuffer(m_DataBase.ServerName, bufferServer);
                        m_Record_Values.Add(new ST_ValueInfo(bufferServer, E_RecordValueType.e_StringValue));
                        byte[] bufferDB = new Byte[81];
                        string sDatabase = String.Empty;
                        // For OLE DB the database name is not a property but a connection-string
                        // parameter. The first parameter whose name upper-cases to DATABASE
                        // (invariant culture, so case-insensitive) is used, and a missing or empty
                        // value leaves the field empty.
                        if (m_DataBase.DBType == E_DatabaseType.Database_OleDB)
                        {
                           ConnStringParameter m_DatabaseParameter = null;
                           foreach (ConnStringParameter tmpPara in m_DataBase.ParameterList)
                           {
                              if (tmpPara.ParameterName.ToUpper(CultureInfo.InvariantCulture) == "DATABASE")
                              {
                                 m_DatabaseParameter = tmpPara;
                                 break;
                              }
                           }
                           if (m_DatabaseParameter != null)
                           {
                              if ((sParameterValue = m_DatabaseParameter.ParameterValue) != String.Empty)
                                 sDatabase = sParameterValue;
                           }
                        }
                        else
                        {
                           // All other database types take the name from DatabaseName, and an
                           // empty name stays empty.
                           if ((sParameterValue = m_DataBase.DatabaseName) != String.Empty)
                              sDatabase = sParameterValue;
                        }
                        CopyEncodedStringToBuffer(sDatabase, bufferDB);
                        m_Record_Values.Add(new ST_ValueInfo(bufferDB, E_RecordValueType.e_StringValue));

                        // BitConverter.GetBytes on a bool yields a single byte, which matches the
                        // one-byte value type.
                        m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes(m_DataBase.Temporary), E_RecordValueType.e_OneByteValue));

                        m_Records.Add(new ST_RecordInfo(m_Record_Values));
                        recordCount++;
                     }
                     dictionaryIndex++;
                  }
                  break;

              // Each group record combines data from several lookups: the table name via
              // DBTableID, device data via ADSDevID and a symbol count via SymbolListID. A missing
              // key in any of them throws, and the whole request then fails with InternalError
              // rather than skipping the group.
              case E_DBSrvObjType.AutoLogGroup:
                  IAutoLogGroup m_AutoLogConfigGroup = null;
                  while (ConfigurationData.AutoLogGroupList.Count > recordCount)
                  {
                     if (ConfigurationData.AutoLogGroupList.ContainsKey(dictionaryIndex))
                     {
                        m_Record_Values = new List<ST_ValueInfo>();

                        m_AutoLogConfigGroup = ConfigurationData.AutoLogGroupList[dictionaryIndex];

                        bufferName = new byte[256];
                        CopyEncodedStringToBuffer(m_AutoLogConfigGroup.Name, bufferName);

                        m_Record_Values.Add(new ST_ValueInfo(bufferName, E_RecordValueType.e_StringValue));
                        m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes(m_AutoLogConfigGroup.ID), E_RecordValueType.e_StandardDatatype)); //PLCLib definition -> Integer
                        m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes(m_AutoLogConfigGroup.DBID), E_RecordValueType.e_StandardDatatype));

                        bufferDBTableName = new byte[256];
                        CopyEncodedStringToBuffer(ConfigurationData.TableList[m_AutoLogConfigGroup.DBTableID].TableName, bufferDBTableName);

                        m_Record_Values.Add(new ST_ValueInfo(bufferDBTableName, E_RecordValueType.e_StringValue));
                        // The AMS Net ID is sent as text in a 24-byte buffer.
                        bufferADSDeviceAmsNetID = new Byte[24];
                        IADSDevice m_ADSDevice = ConfigurationData.AdsDeviceList[m_AutoLogConfigGroup.ADSDevID];
                        CopyEncodedStringToBuffer(m_ADSDevice.DeviceNetID.ToString(), bufferADSDeviceAmsNetID);
                        m_Record_Values.Add(new ST_ValueInfo(bufferADSDeviceAmsNetID, E_RecordValueType.e_StringValue));
                        // Port, connection type and timeout are cast to ushort, short and uint so
                        // they have 2, 2 and 4 bytes on the wire.
                        m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes((ushort)m_ADSDevice.DevicePort), E_RecordValueType.e_StandardDatatype));
                        m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes((short)m_ADSDevice.ConnectionType), E_RecordValueType.e_StandardDatatype));
                        m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes((uint)m_ADSDevice.Timeout), E_RecordValueType.e_StandardDatatype));
                        m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes((short)m_AutoLogConfigGroup.WriteMode), E_RecordValueType.e_StandardDatatype));

                        m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes(m_AutoLogConfigGroup.CycleTime), E_RecordValueType.e_StandardDatatype));
                        // Only the number of symbols is sent here; the symbols themselves are read
                        // per group through XmlConfigReadSymbolList.
                        m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes((uint)ConfigurationData.SymbolsList[m_AutoLogConfigGroup.SymbolListID].Count), E_RecordValueType.e_StandardDatatype));

                        m_Records.Add(new ST_RecordInfo(m_Record_Values));
                        recordCount++;
                     }
                     dictionaryIndex++;
                  }
                  break;
            }

            // Return data is set only when at least one record was built, so an empty
            // configuration or an unknown type sends no serialized records.
            if (m_Records.Count > 0)
            {
               // The alignment is narrowed to a byte, so an offset of 8 stays 8, but 256 would
               // become 0. It is assigned on the shared DataAdapter right before ReadValues uses
               // it.
               DataAdapter.ByteAlignment = (byte)ByteAlignment;
               DataAdapter.ReadValues(m_Records, ref returnData);
               response.SetReturnData(returnData);
            }
         }
         catch (System.Exception e)
         {
            OnTcMsgEvent(this, e);
            response.ADSReturnCode = AdsErrorCode.InternalError;
         }
         return Task.FromResult(response);
      } /* XmlConfigRead */

      /// <summary>
      /// The first four bytes of the request are an auto-log group key. Each symbol in that group's
      /// symbol list becomes one record of three 81-byte strings: name, allocation name and data
      /// type. An unknown key yields no records and no error.
      /// </summary>
      private Task<AdsReqResponse> XmlConfigReadSymbolList(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
      {
         AdsReqResponse response = new AdsReqResponse(cbInfo.ADSInfo.readLength);
         try
         {
            //Create read buffer
            byte[] returnData = new byte[cbInfo.ADSInfo.readLength];
            //Update byte alignment
            uint ByteAlignment = cbInfo.ADSInfo.iOffset;
            //read parameters
            uint SymbolGroupIndex = BitConverter.ToUInt32(cbInfo.Data.Span.Slice(0, 4).ToArray(), 0);

            List<ST_RecordInfo> m_Records = new List<ST_RecordInfo>();
            List<ST_ValueInfo> m_Record_Values = null;

            // Only the group key is checked; the group's SymbolListID is looked up directly, and a
            // missing entry throws and becomes InternalError.
            if (ConfigurationData.AutoLogGroupList.ContainsKey(SymbolGroupIndex))
            {
               IAutoLogGroup m_ConfigGroup = ConfigurationData.AutoLogGroupList[SymbolGroupIndex];
               foreach (Symbol tmpSymbol in ConfigurationData.SymbolsList[m_ConfigGroup.SymbolListID])
               {
                  m_Record_Values = new List<ST_ValueInfo>();

                  byte[] bufferSymbolName = new byte[81];
                  CopyEncodedStringToBuffer(tmpSymbol.Name, bufferSymbolName);
                  m_Record_Values.Add(new ST_ValueInfo(bufferSymbolName, E_RecordValueType.e_StringValue));

                  byte[] bufferSymbolAllocName = new byte[81];
                  CopyEncodedStringToBuffer(tmpSymbol.AllocationName, bufferSymbolAllocName);
                  m_Record_Values.Add(new ST_ValueInfo(bufferSymbolAllocName, E_RecordValueType.e_StringValue));

                  byte[] bufferSymbolDataType = new byte[81];
                  CopyEncodedStringToBuffer(tmpSymbol.DataType, bufferSymbolDataType);
                  m_Record_Values.Add(new ST_ValueInfo(bufferSymbolDataType, E_RecordValueType.e_StringValue));

                  m_Records.Add(new ST_RecordInfo(m_Record_Values));
               }
            }

            if (m_Records.Count > 0)
            {
               DataAdapter.ByteAlignment = (byte)ByteAlignment;
               DataAdapter.ReadValues(m_Records, ref returnData);
               response.SetReturnData(returnData);
            }
         }
         catch (System.Exception e)
         {
            OnTcMsgEvent(this, e);
            response.ADSReturnCode = AdsErrorCode.InternalError;
         }
         return Task.FromResult(response);
      } /* XmlConfigReadSymbolList */

      /// <summary>
      /// This is a variant of the database branch of XmlConfigRead for a query editor. It adds the
      /// ODBC subtype, scheme and user ID, and it takes the database name from DatabaseName for
      /// every database type, including OLE DB. Any object type other than Database returns no
      /// records.
      /// </summary>
      private Task<AdsReqResponse> XmlDBConfigRead_ByQueryEditor(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
      {
         AdsReqResponse response = new AdsReqResponse(cbInfo.ADSInfo.readLength);

         try
         {
            //Create read buffer
            byte[] returnData = new byte[cbInfo.ADSInfo.readLength];
            //Update byte alignment
            uint ByteAlignment = cbInfo.ADSInfo.iOffset;
            //read parameters
            E_DBSrvObjType ObjType = (E_DBSrvObjType)Enum.ToObject(typeof(E_DBSrvObjType), BitConverter.ToInt16(cbInfo.Data.Span.Slice(0, 2).ToArray(), 0));

            List<ST_RecordInfo> m_Records = new List<ST_RecordInfo>();
            List<ST_ValueInfo> m_Record_Values = null;

            uint dictionaryIndex = 1;
            int recordCount = 0;

            if (ObjType == E_DBSrvObjType.Database)
            {
               Database m_DataBase = null;
               // The same upward key probe from 1 as in XmlConfigRead, stopping once Count records
               // have been collected.
               while (ConfigurationData.DatabaseList.Count > recordCount)
               {
                  if (ConfigurationData.DatabaseList.ContainsKey(dictionaryIndex))
                  {
                     m_Record_Values = new List<ST_ValueInfo>();

                     m_DataBase = (Database)ConfigurationData.DatabaseList[dictionaryIndex];

                     byte[] bufferName = new byte[256];
                     CopyEncodedStringToBuffer(m_DataBase.Name, bufferName);
                     m_Record_Values.Add(new ST_ValueInfo(bufferName, E_RecordValueType.e_StringValue));
                     m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes(m_DataBase.ID), E_RecordValueType.e_StandardDatatype)); // PLCLib definition -> Integer 
                     m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes((Int16)m_DataBase.DBType), E_RecordValueType.e_StandardDatatype));
                     // The ODBC subtype follows the database type as another two-byte field, which
                     // shifts every later field compared with the XmlConfigRead layout.
                     m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes((Int16)m_DataBase.OdbcSubType), E_RecordValueType.e_StandardDatatype));

                     byte[] bufferServer = new Byte[81];
                     CopyEncodedStringToBuffer(m_DataBase.ServerName, bufferServer);
                     m_Record_Values.Add(new ST_ValueInfo(bufferServer, E_RecordValueType.e_StringValue));
                     
                     byte[] bufferDB = new Byte[81];
                     byte[] bufferUserName = new Byte[81];
                     string sDatabase = string.Empty;
                     string sUserName = string.Empty;

                     // Empty database and user names are kept as empty strings before being copied
                     // into their 81-byte buffers.
                     if (m_DataBase.DatabaseName != string.Empty)
                        sDatabase = m_DataBase.DatabaseName;
                     if (m_DataBase.UserID != string.Empty)
                        sUserName = m_DataBase.UserID;

                     CopyEncodedStringToBuffer(sDatabase, bufferDB);
                     m_Record_Values.Add(new ST_ValueInfo(bufferDB, E_RecordValueType.e_StringValue));

                     // The 256-byte scheme goes between the database name and the user name. The
                     // buffers are added in wire order, not in the order they were allocated.
                     byte[] bufferScheme = new byte[256];
                     CopyEncodedStringToBuffer(m_DataBase.Scheme, bufferScheme);
                     m_Record_Values.Add(new ST_ValueInfo(bufferScheme, E_RecordValueType.e_StringValue));
                     CopyEncodedStringToBuffer(sUserName, bufferUserName);
                     m_Record_Values.Add(new ST_ValueInfo(bufferUserName, E_RecordValueType.e_StringValue));

                     m_Record_Values.Add(new ST_ValueInfo(BitConverter.GetBytes(m_DataBase.Temporary), E_RecordValueType.e_OneByteValue));

                     m_Records.Add(new ST_RecordInfo(m_Record_Values));
                     recordCount++;
                  }
                  dictionaryIndex++;
               }
            }

            if (m_Records.Count > 0)
            {
               DataAdapter.ByteAlignment = (byte)ByteAlignment;
               DataAdapter.ReadValues(m_Records, ref returnData);
               response.SetReturnData(returnData);
            }
         }
         catch (System.Exception e)
         {
            OnTcMsgEvent(this, e);
            response.ADSReturnCode = AdsErrorCode.InternalError;
         }
         return Task.FromResult(response);
      } /* XmlDBConfigRead_ByQueryEditor */

      #endregion

      /// <summary>
      /// First half of a PLC write: the whole request payload is stored as the value in
      /// DBWriteValueList, and the new index is returned as four bytes. The caller must request
      /// exactly four bytes, otherwise the stored entry is removed again and the request fails. The
      /// returned index is later passed to PLCDbWriteAsync, which consumes it.
      /// </summary>
      public Task<AdsReqResponse> PLCDBWriteAddValueList(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
      {
         AdsReqResponse response = new AdsReqResponse(cbInfo.ADSInfo.readLength);
         uint valueListIndex = 0;
         try
         {
            // Create read buffer
            byte[] returnData = new byte[cbInfo.ADSInfo.readLength];

            BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);

            byte[] dataValueBuffer = cbInfo.Data.ToArray();
            // The value is stored before the length check, so a failed check must undo the insert
            // in the catch block.
            valueListIndex = DBWriteValueList.Add(dataValueBuffer);
            // no other parameters expected max 4Bytes data
            if (cbInfo.ADSInfo.readLength == 4)
            {
               // The index fills the first four bytes of the four-byte return buffer.
               BitConverter.GetBytes(valueListIndex).CopyTo(returnData, 0);
            }
            else
            {
               // A wrong read length is raised as internal error 10 so the shared catch block
               // handles the cleanup.
               throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT(10));
            }
            response.SetReturnData(returnData);
         }
         catch (Exception e)
         {
            OnTcMsgEvent(this, e);
            try
            {
               // An index of 0 is taken to mean that nothing was stored, because the failure
               // happened before or inside Add.
               if (valueListIndex != 0)
               {
                  DBWriteValueList.Remove(valueListIndex);
               }
            }
            catch
            {
               // A failure during cleanup is only logged, so it cannot hide the original error
               // already reported above.
               _consoleLogger.LogError(Thread.CurrentThread.Name + " Delete DataValue Exception"); //Error during removing list entry (can be ignored)
            }
         }
         return Task.FromResult(response);
      } // PLCDBWriteAddValueList


      /// <summary>
      /// Second half of a PLC write: it parses a fixed-layout header and maps the write-mode code.
      /// It then takes and frees the staged value bytes, opens a connector for the selected
      /// database and converts the bytes to a typed value when the table stores alphanumeric data.
      /// Finally it writes the row, applies ring-buffer handling and closes the connection in all
      /// cases. The result is reported as a status response instead of return data.
      /// </summary>
      private async Task<AdsReqResponse> PLCDbWriteAsync(ReadWriteCallbackInfo cbInfo, CancellationToken cancellationToken)
      {
         AdsStatusReqResponse adsReqResponse = new AdsStatusReqResponse();

         AsyncDBConnector asyncDbConnector = null;
         using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
         try
         {
            // Create a BinaryMemoryReader around cbInfo.Data for reading binary vars
            BinaryMemoryReader reader = new BinaryMemoryReader(cbInfo.Data, s_adsEncoding);
            // distract parameters from write buffer (tDBWrite_Header)
            // uint      : Index value of data base.buffInfo.buffData     
            // uint      : Index value in Internal Dictionary.
            // uint      : Optional parameter. Available length: DINT or REAL.
            // UINT      : ADS port of the PLC that holds the symbol.
            // int       : write mode (i.e. =DBWrite or =RingBuffer or =DBWriteXX)
            // STRING    : PLC-Symbol 
            // STRING    : Symbol in Database
            // STRING    : Table

            uint dataBaseIndex = reader.ReadUInt32();
            // The header fields must be read in this exact order and width; ReadString(256)
            // consumes fixed 256-byte string fields, so one wrong width shifts every field after
            // it.
            uint valueListIndex = reader.ReadUInt32();
            uint ringBuffPara = reader.ReadUInt32();
            ushort nADSPort = reader.ReadUInt16();
            // The write mode is read as an Int16 and widened to int for the switch.
            int writeModeSelect = reader.ReadInt16();
            string SymbolName = reader.ReadString(256);
            string DBSymbolName = reader.ReadString(256);
            string tableName = reader.ReadString(256);

            // These defaults apply to any unlisted code, so for example code 5 writes in APPEND
            // mode with the ring-buffer unit left at Seconds.
            E_WriteMode writeMode = E_WriteMode.APPEND;
            RingBuffParaUnit ringBuffParaUnit = RingBuffParaUnit.Seconds;

            switch (writeModeSelect)
            {
               case 0:
                  writeMode = E_WriteMode.UPDATE;
                  break;
               case 1:
                  writeMode = E_WriteMode.APPEND;
                  break;
               // Codes 2, 10, 11, 12 and 13 all select a time-based ring buffer measured in
               // seconds. Only code 3 selects a row-count ring buffer, and ringBuffPara is read in
               // the unit chosen here.
               case 2:
               case 10:
                  writeMode = E_WriteMode.RINGBUFFER_TIME;
                  ringBuffParaUnit = RingBuffParaUnit.Seconds;
                  break;
               case 3:
                  writeMode = E_WriteMode.RINGBUFFER_COUNT;
                  ringBuffParaUnit = RingBuffParaUnit.Rows;
                  break;
               case 11:
                  writeMode = E_WriteMode.RINGBUFFER_TIME;
                  ringBuffParaUnit = RingBuffParaUnit.Seconds;
                  break;
               case 12:
                  writeMode = E_WriteMode.RINGBUFFER_TIME;
                  ringBuffParaUnit = RingBuffParaUnit.Seconds;
                  break;
               case 13:
                  writeMode = E_WriteMode.RINGBUFFER_TIME;
                  ringBuffParaUnit = RingBuffParaUnit.Seconds;
                  break;
            }
            //Read performed via index to value list. This frees value list index
            byte[] DBSymbol_Value = DBWriteValueList.GetValue(valueListIndex);
            // The entry is removed right after it is read, so it is freed even if the database
            // write fails later. A retry needs a new PLCDBWriteAddValueList call.
            DBWriteValueList.Remove(valueListIndex);

            // An unknown database index throws here, before any connection is opened, and ends as
            // an error state.
            IDatabase WriteDatabase = ConfigurationData.DatabaseList[dataBaseIndex];
            asyncDbConnector = CreateAsyncDbConnector(WriteDatabase);
            
            if (asyncDbConnector != null)
            {
               // The handler stays subscribed only for this request and is detached in the finally
               // block.
               asyncDbConnector.DBTypeExtensionStatus += AsyncDbConnector_DBTypeExtensionStatus;

               // The connection must be open before the value type is queried and before any
               // write.
               await asyncDbConnector.ConnOpenAsync(cts.Token).ConfigureAwait(false);
               object objValue = null;
               
               //Check if there's already a valueType configured that we can take
               //Especially for folowing MSSQL datatypes we'd need to read the current type
               // DbType.Decimal
               // DbType.Currency 
               // DbType.VarNumeric 
               // DbType.Double 
               // DbType.Single 
               // DbType.Int64 
               // DbType.UInt64 
               // DbType.Int32 
               // DbType.Int16 
               // DbType.UInt32 
               // DbType.UInt16 
               // DbType.Boolean 
               E_ValueType valueType = WriteDatabase.DBValueType != E_ValueType.NONE ? WriteDatabase.DBValueType : await asyncDbConnector.GetValueTypeAsync(tableName, false, cts.Token).ConfigureAwait(false);

               // A value type configured on the database takes priority; only NONE makes the
               // connector query the table. For alphanumeric storage the raw bytes are decoded
               // according to the PLC symbol's type; all other value types receive the bytes
               // unchanged.
               if (valueType == E_ValueType.Alphanumeric)
               {
                  using AdsClient adsClient = new (AdsClientSettings.Default);
                  // The symbol is resolved on the requesting device, using its AMS Net ID from the
                  // request and the port from the header.
                  adsClient.Connect(cbInfo.ADSInfo.addr.NetId, nADSPort);
                  ResultValue<IAdsSymbol> symbol = await adsClient.ReadSymbolAsync(SymbolName, cts.Token).ConfigureAwait(false);
                  // ThrowOnError turns a failed symbol lookup into an exception, which is handled
                  // by the outer catch like any other failure.
                  symbol.ThrowOnError();
                  if (symbol.Succeeded)
                  {
                     switch (symbol.Value.DataTypeId)
                     {
                        case AdsDataTypeId.ADST_INT8:
                           // Single-byte types use only the first staged byte; wider types read
                           // from offset 0 for their full width.
                           objValue = (sbyte)DBSymbol_Value[0];
                           break;
                        case AdsDataTypeId.ADST_UINT8:
                           objValue = DBSymbol_Value[0];
                           break;
                        case AdsDataTypeId.ADST_BIT:
                           // Any non-zero first byte counts as true, so 0x01 is written as 1 and
                           // 0x00 as 0.
                           objValue = BitConverter.ToBoolean(DBSymbol_Value, 0) ? 1 : 0; //Due to VBA problems are booleans written as 0/1 integer but can automatically be parsed to boolean during writing again
                           break;
                        case AdsDataTypeId.ADST_INT16:
                           objValue = BitConverter.ToInt16(DBSymbol_Value, 0);
                           break;
                        case AdsDataTypeId.ADST_UINT16:
                           objValue = BitConverter.ToUInt16(DBSymbol_Value, 0);
                           break;
                        case AdsDataTypeId.ADST_INT32:
                           objValue = BitConverter.ToInt32(DBSymbol_Value, 0);
                           break;
                        case AdsDataTypeId.ADST_UINT32:
                           objValue = BitConverter.ToUInt32(DBSymbol_Value, 0);
                           break;
                        case AdsDataTypeId.ADST_INT64:
                           objValue = BitConverter.ToInt64(DBSymbol_Value, 0);
                           break;
                        case AdsDataTypeId.ADST_UINT64:
                           objValue = BitConverter.ToUInt64(DBSymbol_Value, 0);
                           break;
                        case AdsDataTypeId.ADST_REAL32:
                           // A REAL32 is widened to double before it is written.
                           objValue = Convert.ToDouble(BitConverter.ToSingle(DBSymbol_Value, 0));
                           break;
                        case AdsDataTypeId.ADST_REAL64:
                           objValue = BitConverter.ToDouble(DBSymbol_Value, 0);
                           break;
                        // Strings, 80-bit reals, complex types and any other type are rejected
                        // with internal error 12.
                        case AdsDataTypeId.ADST_VOID:
                        case AdsDataTypeId.ADST_STRING:
                        case AdsDataTypeId.ADST_WSTRING:
                        case AdsDataTypeId.ADST_REAL80:
                        case AdsDataTypeId.ADST_BIGTYPE:
                        default:
                           throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT(12)); // Plc symbol data type not supported
                     }
                  }
               }
               else
               {
                  // For non-alphanumeric storage the byte array itself is passed as the value.
                  objValue = DBSymbol_Value;
               }
               // The connector's timestamp mode decides between UTC and local time for the row
               // timestamp.
               DateTime timeStamp = asyncDbConnector.TimestampMode == AutogeneratedTimestampMode.LocalSystemFileTimeUtc ? DateTime.UtcNow : DateTime.Now;

               // The write comes first, and ring-buffer handling is called afterwards for every
               // write mode. The connector receives the mode, the parameter and the unit to decide
               // what to trim.
               await asyncDbConnector.PLCDBWriteAsync(tableName, writeMode, timeStamp, DBSymbolName, objValue, cts.Token).ConfigureAwait(false);
               await asyncDbConnector.RingBufferAsync(tableName, writeMode, ringBuffPara, ringBuffParaUnit, cts.Token).ConfigureAwait(false);
            }
            else
            {
               // A null connector for the selected database is reported as internal error 26.
               throw new TcDBSrvException(ErrorConverter.InternalError_TO_HRESULT(26)); // DB_ADO_ConnectionNotExisting
            }
            // Done is set only after every step above has completed without an exception.
            adsReqResponse.Status = AdsStatusReqResponse.E_Status.Done;
         }
         catch (Exception e)
         {
            OnTcMsgEvent(this, e);
            // The exception is stored in the response so the client gets an error status instead
            // of a faulted task.
            adsReqResponse.SetErrorState(e);
         }
         finally
         {
            // A connector exists only if CreateAsyncDbConnector returned one, so nothing is closed
            // after early failures. An exception thrown during the close escapes the method,
            // because this finally block is outside the catch.
            if (asyncDbConnector != null)
            {
               asyncDbConnector.DBTypeExtensionStatus -= AsyncDbConnector_DBTypeExtensionStatus;
               await asyncDbConnector.ConnCloseAsync(cts.Token).ConfigureAwait(false);
            }
         }
         
         // The status response is returned as its AdsReqResponse base type.
         return adsReqResponse;
      } // PLCDbWriteAsync
   }
}
