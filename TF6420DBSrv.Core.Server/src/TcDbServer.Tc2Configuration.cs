/*
 * Handles legacy requests that add a database or an ADS device to the configuration from
 * fixed-layout request bytes, and that write the configured databases and ADS devices back into a
 * caller's buffer. Each add method reads its fields, picks the lowest free ID from 1 upward, hands
 * the new entry to _configurationFile and then re-reads the configuration XML. It replies with 8
 * bytes: the ID, then a result code. The read methods probe list keys from 0 upward, pack one
 * record per entry and let _DataAdapter lay the records out using its ByteAlignment, which
 * Tc2SetByteAlignment also sets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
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
using TwinCAT.PlcOpen;

namespace TF6420DBSrv.Core.Server
{
    public partial class TcDbServer : AdsServer, IDisposable
    {
        /// <summary>
        /// Request layout: eleven 256-byte zero-terminated strings at offsets 0 to 2304, then a
        /// uint port at 2560 and two shorts (database type, value type) at 2564 and 2566, so at
        /// least 2568 bytes are needed. A field with no '\0' in its 256 bytes makes IndexOf return
        /// -1, Substring throws, and the reply carries result 1.
        /// </summary>
        private byte[] Tc2AddODBCDatabase(byte[] data)
        {
            uint result = 0;
            // Stays 0 in the reply if parsing fails before an ID is chosen. If a later step
            // throws, the reply holds the chosen ID together with result 1.
            uint databaseId = 0U;
            try
            {
                string driver = TcDbServer.s_adsEncoding.GetString(data, 0, 256);
                driver = driver.Substring(0, driver.IndexOf('\0'));
                string serverName = TcDbServer.s_adsEncoding.GetString(data, 256, 256);
                serverName = serverName.Substring(0, serverName.IndexOf('\0'));
                string databaseName = TcDbServer.s_adsEncoding.GetString(data, 512, 256);
                databaseName = databaseName.Substring(0, databaseName.IndexOf('\0'));
                string protokoll = TcDbServer.s_adsEncoding.GetString(data, 768, 256);
                protokoll = protokoll.Substring(0, protokoll.IndexOf('\0'));
                string scheme = TcDbServer.s_adsEncoding.GetString(data, 1024, 256);
                scheme = scheme.Substring(0, scheme.IndexOf('\0'));
                string sequence = TcDbServer.s_adsEncoding.GetString(data, 1280, 256);
                sequence = sequence.Substring(0, sequence.IndexOf('\0'));
                string firebird_clientDLLPath = TcDbServer.s_adsEncoding.GetString(data, 1536, 256);
                firebird_clientDLLPath = firebird_clientDLLPath.Substring(0, firebird_clientDLLPath.IndexOf('\0'));
                string tableName = TcDbServer.s_adsEncoding.GetString(data, 1792, 256);
                tableName = tableName.Substring(0, tableName.IndexOf('\0'));
                string userID = TcDbServer.s_adsEncoding.GetString(data, 2048, 256);
                userID = userID.Substring(0, userID.IndexOf('\0'));
                string password = TcDbServer.s_adsEncoding.GetString(data, 2304, 256);
                password = password.Substring(0, password.IndexOf('\0'));
                uint port = BitConverter.ToUInt32(data, 2560);
                short dbType = BitConverter.ToInt16(data, 2564);
                short valueType = BitConverter.ToInt16(data, 2566);
                databaseId = 1U;
                // Picks the lowest unused ID: with keys {1, 2, 4} the loop stops at 3.
                while (this.ConfigurationData.DatabaseList.ContainsKey(databaseId))
                {
                    databaseId += 1U;
                }
                // Enum.ToObject does not check range, so a type number with no named member still
                // yields a Database object.
                Database database = new Database
                {
                    ID = databaseId,
                    DBType = (E_DatabaseType)Enum.ToObject(typeof(E_DatabaseType), dbType),
                    DBValueType = (E_ValueType)Enum.ToObject(typeof(E_ValueType), valueType),
                    Driver = driver,
                    ServerName = serverName,
                    DatabaseName = databaseName,
                    Protocol = protokoll,
                    Port = port,
                    Scheme = scheme,
                    Sequence = sequence,
                    FireBird_ClientDLLPath = firebird_clientDLLPath,
                    TableName = tableName,
                    UserID = userID,
                    Password = password
                };
                // The request carries the typed fields of the 1.0 file; an ODBC flavour is stored
                // in the form of the configuration file (raw ODBC parameters in 2.x).
                if (database.DBType != E_DatabaseType.Database_Odbc)
                {
                    // Non-ODBC entries go through a temporary config holding only this entry and
                    // are converted from the 1.0 layout to the current file's type. The converted
                    // object replaces the original.
                    TF6420ConfigData converted = new TF6420ConfigData();
                    converted.DatabaseList.Add(databaseId, database);
                    converted.Convert(ConfigurationFile.ConfigurationFileType.FileType1_0, this._configurationFile.ConfigFileType);
                    database = (Database)converted.DatabaseList[databaseId];
                    // Table name and value type are set again from the request after conversion,
                    // so the stored values are the request's whatever Convert does to them.
                    database.TableName = tableName;
                    database.DBValueType = (E_ValueType)Enum.ToObject(typeof(E_ValueType), valueType);
                }
                this._configurationFile.AddDatabaseConfig(database);
                this._configurationFile.ReadConfigXML();
            }
            catch (Exception ex)
            {
                // Any failure, including short input or a bad field, is reported through
                // OnTcMsgEvent and turned into the generic result 1.
                this.OnTcMsgEvent(this, ex);
                result = 1U;
            }
            // Bytes 0 to 3 hold the ID and bytes 4 to 7 the result, both in the machine's byte
            // order.
            byte[] array = new byte[8];
            BitConverter.GetBytes(databaseId).CopyTo(array, 0);
            BitConverter.GetBytes(result).CopyTo(array, 4);
            return array;
        }

        /// <summary>
        /// Request layout: a 24-byte zero-terminated NetID at 0, a uint timeout in milliseconds at
        /// 24 and a ushort port at 28, so 30 bytes in all.
        /// </summary>
        private byte[] Tc2AddAdsDevice(byte[] data)
        {
            uint result = 0U;
            int reportedId = 0;
            try
            {
                string netID = TcDbServer.s_adsEncoding.GetString(data, 0, 24);
                netID = netID.Substring(0, netID.IndexOf('\0'));
                // The timeout goes through a TimeSpan and its text form before int.Parse, so a
                // millisecond count above int.MaxValue throws and yields result 1.
                string timeoutText = PlcOpenTimeConverter.MillisecondsToTimeSpan(BitConverter.ToUInt32(data, 24)).TotalMilliseconds.ToString();
                string portText = BitConverter.ToUInt16(data, 28).ToString();
                uint deviceId = 1U;
                while (this.ConfigurationData.AdsDeviceList.ContainsKey(deviceId))
                {
                    deviceId += 1U;
                }
                // Set only once the ID is known, so a parse failure before this line reports ID 0.
                reportedId = (int)deviceId;
                ADSDevice adsdevice = new ADSDevice();
                adsdevice.ID = deviceId;
                adsdevice.NetID = netID;
                adsdevice.Timeout = int.Parse(timeoutText);
                adsdevice.DevicePort = uint.Parse(portText);
                this._configurationFile.AddADSDeviceConfig(adsdevice);
                this._configurationFile.ReadConfigXML();
            }
            catch (TcDBSrvException ex)
            {
                this.OnTcMsgEvent(this, ex);
                // Server errors keep their own code, cut to its low 16 bits by the ushort cast,
                // inside an internal-error code. This catch must stay ahead of the general one, or
                // every error would become 1.
                result = Tc2ErrorCode.ErrorCodeGenerator(Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError, (ushort)ex.BaseError.ErrCode);
            }
            catch (Exception ex2)
            {
                this.OnTcMsgEvent(this, ex2);
                result = 1U;
            }
            byte[] array = new byte[8];
            BitConverter.GetBytes(reportedId).CopyTo(array, 0);
            BitConverter.GetBytes(result).CopyTo(array, 4);
            return array;
        }

        /// <summary>
        /// The alignment is taken from bits 16 to 23 of the offset: 0x00080000 gives 8. It lasts
        /// only until the next read method sets ByteAlignment again.
        /// </summary>
        private void Tc2SetByteAlignment(uint nOffset)
        {
            try
            {
                this._DataAdapter.ByteAlignment = (byte)(nOffset >> 16);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true on failure, not on success. Each record is the database name, the table
        /// name, the ID and the type as a short.
        /// </summary>
        private bool Tc2GetDBXMLConfig(uint nByteAlign, ref byte[] buffer)
        {
            bool failed = false;
            try
            {
                Database database = null;
                List<ST_RecordInfo> recordList = new List<ST_RecordInfo>();
                int recordCount = 0;
                int i = 0;
                // Keys need not be contiguous, so keys are probed from 0 until as many entries as
                // the list holds have been found. With keys {1, 3}, i runs 0, 1, 2, 3 and stops
                // after 3.
                while (this.ConfigurationData.DatabaseList.Count > recordCount)
                {
                    if (this.ConfigurationData.DatabaseList.ContainsKey((uint)i))
                    {
                        List<ST_ValueInfo> values = new List<ST_ValueInfo>();
                        database = (Database)this.ConfigurationData.DatabaseList[(uint)i];
                        // The 81-byte field takes at most 80 encoded bytes, so the last byte stays
                        // zero as a terminator. A null name leaves the whole field zero.
                        byte[] databaseNameBuffer = new byte[81];
                        if (database.DatabaseName != null)
                        {
                            AdsProtocolEncoding.CopyEncodedStringToBuffer(database.DatabaseName, databaseNameBuffer, 0, databaseNameBuffer.Length - 1);
                        }
                        values.Add(new ST_ValueInfo(databaseNameBuffer, E_RecordValueType.e_StringValue));
                        byte[] tableNameBuffer = new byte[81];
                        if (database.TableName != null)
                        {
                            AdsProtocolEncoding.CopyEncodedStringToBuffer(database.TableName, tableNameBuffer, 0, tableNameBuffer.Length - 1);
                        }
                        values.Add(new ST_ValueInfo(tableNameBuffer, E_RecordValueType.e_StringValue));
                        values.Add(new ST_ValueInfo(BitConverter.GetBytes(database.ID), E_RecordValueType.e_StandardDatatype));
                        values.Add(new ST_ValueInfo(BitConverter.GetBytes((short)database.DBType), E_RecordValueType.e_StandardDatatype));
                        recordList.Add(new ST_RecordInfo(values));
                        recordCount++;
                    }
                    i++;
                }
                // Only the low 8 bits of nByteAlign are used.
                this._DataAdapter.ByteAlignment = (byte)nByteAlign;
                this._DataAdapter.ReadValues(recordList, ref buffer);
            }
            catch (Exception ex)
            {
                failed = true;
                this.OnTcMsgEvent(this, ex);
            }
            return failed;
        }

        /// <summary>
        /// Same walk and result convention as Tc2GetDBXMLConfig. Each record also has the scheme
        /// between the database name and the table name.
        /// </summary>
        private bool Tc2GetDBXMLConfigEX(ref byte[] buffer)
        {
            bool failed = false;
            try
            {
                Database database = null;
                List<ST_RecordInfo> recordList = new List<ST_RecordInfo>();
                int recordCount = 0;
                int i = 0;
                while (this.ConfigurationData.DatabaseList.Count > recordCount)
                {
                    if (this.ConfigurationData.DatabaseList.ContainsKey((uint)i))
                    {
                        List<ST_ValueInfo> values = new List<ST_ValueInfo>();
                        database = (Database)this.ConfigurationData.DatabaseList[(uint)i];
                        byte[] databaseNameBuffer = new byte[81];
                        if (database.DatabaseName != null)
                        {
                            AdsProtocolEncoding.CopyEncodedStringToBuffer(database.DatabaseName, databaseNameBuffer, 0, databaseNameBuffer.Length - 1);
                        }
                        values.Add(new ST_ValueInfo(databaseNameBuffer, E_RecordValueType.e_StringValue));
                        byte[] schemeBuffer = new byte[81];
                        if (database.Scheme != null)
                        {
                            AdsProtocolEncoding.CopyEncodedStringToBuffer(database.Scheme, schemeBuffer, 0, schemeBuffer.Length - 1);
                        }
                        values.Add(new ST_ValueInfo(schemeBuffer, E_RecordValueType.e_StringValue));
                        byte[] tableNameBuffer = new byte[81];
                        if (database.TableName != null)
                        {
                            AdsProtocolEncoding.CopyEncodedStringToBuffer(database.TableName, tableNameBuffer, 0, tableNameBuffer.Length - 1);
                        }
                        values.Add(new ST_ValueInfo(tableNameBuffer, E_RecordValueType.e_StringValue));
                        values.Add(new ST_ValueInfo(BitConverter.GetBytes(database.ID), E_RecordValueType.e_StandardDatatype));
                        values.Add(new ST_ValueInfo(BitConverter.GetBytes((short)database.DBType), E_RecordValueType.e_StandardDatatype));
                        recordList.Add(new ST_RecordInfo(values));
                        recordCount++;
                    }
                    i++;
                }
                // Layout is always packed with alignment 1, whatever Tc2SetByteAlignment set
                // before.
                this._DataAdapter.ByteAlignment = 1;
                this._DataAdapter.ReadValues(recordList, ref buffer);
            }
            catch (Exception ex)
            {
                failed = true;
                this.OnTcMsgEvent(this, ex);
            }
            return failed;
        }

        /// <summary>
        /// Returns true on failure. Each record is the NetID text, the timeout, the ID and the
        /// port. Unlike the database records, the ID here comes after the timeout.
        /// </summary>
        private bool Tc2GetADSDevXMLConfig(uint nByteAlign, ref byte[] buffer)
        {
            bool failed = false;
            try
            {
                List<ST_RecordInfo> recordList = new List<ST_RecordInfo>();
                int recordCount = 0;
                int i = 0;
                // Same key probing as the database list: search from 0 until every entry has been
                // found.
                while (this.ConfigurationData.AdsDeviceList.Count > recordCount)
                {
                    if (this.ConfigurationData.AdsDeviceList.ContainsKey((uint)i))
                    {
                        List<ST_ValueInfo> values = new List<ST_ValueInfo>();
                        ADSDevice dev = (ADSDevice)this.ConfigurationData.AdsDeviceList[(uint)i];
                        // The 24-byte field holds at most 23 encoded characters plus a zero
                        // terminator.
                        byte[] netIdBuffer = new byte[24];
                        AdsProtocolEncoding.CopyEncodedStringToBuffer(dev.DeviceNetID.ToString(), netIdBuffer, 0, netIdBuffer.Length - 1);
                        values.Add(new ST_ValueInfo(netIdBuffer, E_RecordValueType.e_StringValue));
                        values.Add(new ST_ValueInfo(BitConverter.GetBytes(dev.Timeout), E_RecordValueType.e_StandardDatatype));
                        values.Add(new ST_ValueInfo(BitConverter.GetBytes(dev.ID), E_RecordValueType.e_StandardDatatype));
                        // The port is narrowed to ushort, so only its low 16 bits are written.
                        values.Add(new ST_ValueInfo(BitConverter.GetBytes((ushort)dev.DevicePort), E_RecordValueType.e_StandardDatatype));
                        recordList.Add(new ST_RecordInfo(values));
                        recordCount++;
                    }
                    i++;
                }
                this._DataAdapter.ByteAlignment = (byte)nByteAlign;
                this._DataAdapter.ReadValues(recordList, ref buffer);
            }
            catch (Exception ex)
            {
                failed = true;
                this.OnTcMsgEvent(this, ex);
            }
            return failed;
        }

        /// <summary>
        /// Created with one free slot and a maximum of one, so only one caller can hold it at a
        /// time.
        /// </summary>
        private static SemaphoreSlim threadSemaphore = new SemaphoreSlim(1, 1);
    }
}
