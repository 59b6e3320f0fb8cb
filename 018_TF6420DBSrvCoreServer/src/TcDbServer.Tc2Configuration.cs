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
        private byte[] Tc2AddODBCDatabase(byte[] data)
        {
            uint result = 0;
            uint num = 0U;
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
                short typ = BitConverter.ToInt16(data, 2564);
                short num2 = BitConverter.ToInt16(data, 2566);
                num = 1U;
                while (this.ConfigurationData.DatabaseList.ContainsKey(num))
                {
                    num += 1U;
                }
                Database database = new Database
                {
                    ID = num,
                    DBType = (E_DatabaseType)Enum.ToObject(typeof(E_DatabaseType), typ),
                    DBValueType = (E_ValueType)Enum.ToObject(typeof(E_ValueType), num2),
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
                    TF6420ConfigData converted = new TF6420ConfigData();
                    converted.DatabaseList.Add(num, database);
                    converted.Convert(ConfigurationFile.ConfigurationFileType.FileType1_0, this._configurationFile.ConfigFileType);
                    database = (Database)converted.DatabaseList[num];
                    database.TableName = tableName;
                    database.DBValueType = (E_ValueType)Enum.ToObject(typeof(E_ValueType), num2);
                }
                this._configurationFile.AddDatabaseConfig(database);
                this._configurationFile.ReadConfigXML();
            }
            catch (Exception ex)
            {
                this.OnTcMsgEvent(this, ex);
                result = 1U;
            }
            byte[] array = new byte[8];
            BitConverter.GetBytes(num).CopyTo(array, 0);
            BitConverter.GetBytes(result).CopyTo(array, 4);
            return array;
        }

        private byte[] Tc2AddAdsDevice(byte[] data)
        {
            uint result = 0U;
            int num = 0;
            try
            {
                string netID = TcDbServer.s_adsEncoding.GetString(data, 0, 24);
                netID = netID.Substring(0, netID.IndexOf('\0'));
                string s = PlcOpenTimeConverter.MillisecondsToTimeSpan(BitConverter.ToUInt32(data, 24)).TotalMilliseconds.ToString();
                string s2 = BitConverter.ToUInt16(data, 28).ToString();
                uint num2 = 1U;
                while (this.ConfigurationData.AdsDeviceList.ContainsKey(num2))
                {
                    num2 += 1U;
                }
                num = (int)num2;
                ADSDevice adsdevice = new ADSDevice();
                adsdevice.ID = num2;
                adsdevice.NetID = netID;
                adsdevice.Timeout = int.Parse(s);
                adsdevice.DevicePort = uint.Parse(s2);
                ADSDevice device = adsdevice;
                this._configurationFile.AddADSDeviceConfig(device);
                this._configurationFile.ReadConfigXML();
            }
            catch (TcDBSrvException ex)
            {
                this.OnTcMsgEvent(this, ex);
                result = (uint)Tc2ErrorCode.ErrorCodeGenerator(Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError, (ushort)ex.BaseError.ErrCode);
            }
            catch (Exception ex2)
            {
                this.OnTcMsgEvent(this, ex2);
                result = 1U;
            }
            byte[] array = new byte[8];
            BitConverter.GetBytes(num).CopyTo(array, 0);
            BitConverter.GetBytes(result).CopyTo(array, 4);
            return array;
        }

        private void Tc2SetByteAlignment(uint nOffset)
        {
            try
            {
                uint num = nOffset >> 16;
                this._DataAdapter.ByteAlignment = (byte)num;
            }
            catch
            {
            }
        }

        private bool Tc2GetDBXMLConfig(uint nByteAlign, ref byte[] buffer)
        {
            bool flag = false;
            try
            {
                Database database = null;
                List<ST_RecordInfo> recordList = new List<ST_RecordInfo>();
                int num = 0;
                int i = 0;
                while (this.ConfigurationData.DatabaseList.Count > num)
                {
                    if (this.ConfigurationData.DatabaseList.ContainsKey((uint)i))
                    {
                        List<ST_ValueInfo> list = new List<ST_ValueInfo>();
                        database = (Database)this.ConfigurationData.DatabaseList[(uint)i];
                        byte[] array = new byte[81];
                        if (database.DatabaseName != null)
                        {
                            AdsProtocolEncoding.CopyEncodedStringToBuffer(database.DatabaseName, array, 0, array.Length - 1);
                        }
                        list.Add(new ST_ValueInfo(array, E_RecordValueType.e_StringValue));
                        byte[] array2 = new byte[81];
                        if (database.TableName != null)
                        {
                            AdsProtocolEncoding.CopyEncodedStringToBuffer(database.TableName, array2, 0, array2.Length - 1);
                        }
                        list.Add(new ST_ValueInfo(array2, E_RecordValueType.e_StringValue));
                        list.Add(new ST_ValueInfo(BitConverter.GetBytes(database.ID), E_RecordValueType.e_StandardDatatype));
                        list.Add(new ST_ValueInfo(BitConverter.GetBytes((short)database.DBType), E_RecordValueType.e_StandardDatatype));
                        recordList.Add(new ST_RecordInfo(list));
                        num++;
                    }
                    i++;
                }
                this._DataAdapter.ByteAlignment = (byte)nByteAlign;
                this._DataAdapter.ReadValues(recordList, ref buffer);
            }
            catch (Exception ex)
            {
                flag = true;
                this.OnTcMsgEvent(this, ex);
            }
            return flag;
        }

        private bool Tc2GetDBXMLConfigEX(ref byte[] buffer)
        {
            bool flag = false;
            try
            {
                Database database = null;
                List<ST_RecordInfo> recordList = new List<ST_RecordInfo>();
                int num = 0;
                int i = 0;
                while (this.ConfigurationData.DatabaseList.Count > num)
                {
                    if (this.ConfigurationData.DatabaseList.ContainsKey((uint)i))
                    {
                        List<ST_ValueInfo> list = new List<ST_ValueInfo>();
                        database = (Database)this.ConfigurationData.DatabaseList[(uint)i];
                        byte[] array = new byte[81];
                        if (database.DatabaseName != null)
                        {
                            AdsProtocolEncoding.CopyEncodedStringToBuffer(database.DatabaseName, array, 0, array.Length - 1);
                        }
                        list.Add(new ST_ValueInfo(array, E_RecordValueType.e_StringValue));
                        byte[] array2 = new byte[81];
                        if (database.Scheme != null)
                        {
                            AdsProtocolEncoding.CopyEncodedStringToBuffer(database.Scheme, array2, 0, array2.Length - 1);
                        }
                        list.Add(new ST_ValueInfo(array2, E_RecordValueType.e_StringValue));
                        byte[] array3 = new byte[81];
                        if (database.TableName != null)
                        {
                            AdsProtocolEncoding.CopyEncodedStringToBuffer(database.TableName, array3, 0, array3.Length - 1);
                        }
                        list.Add(new ST_ValueInfo(array3, E_RecordValueType.e_StringValue));
                        list.Add(new ST_ValueInfo(BitConverter.GetBytes(database.ID), E_RecordValueType.e_StandardDatatype));
                        list.Add(new ST_ValueInfo(BitConverter.GetBytes((short)database.DBType), E_RecordValueType.e_StandardDatatype));
                        recordList.Add(new ST_RecordInfo(list));
                        num++;
                    }
                    i++;
                }
                this._DataAdapter.ByteAlignment = 1;
                this._DataAdapter.ReadValues(recordList, ref buffer);
            }
            catch (Exception ex)
            {
                flag = true;
                this.OnTcMsgEvent(this, ex);
            }
            return flag;
        }

        private bool Tc2GetADSDevXMLConfig(uint nByteAlign, ref byte[] buffer)
        {
            bool flag = false;
            try
            {
                List<ST_RecordInfo> recordList = new List<ST_RecordInfo>();
                int num = 0;
                int i = 0;
                while (this.ConfigurationData.AdsDeviceList.Count > num)
                {
                    if (this.ConfigurationData.AdsDeviceList.ContainsKey((uint)i))
                    {
                        List<ST_ValueInfo> list = new List<ST_ValueInfo>();
                        ADSDevice dev = (ADSDevice)this.ConfigurationData.AdsDeviceList[(uint)i];
                        byte[] array = new byte[24];
                        AdsProtocolEncoding.CopyEncodedStringToBuffer(dev.DeviceNetID.ToString(), array, 0, array.Length - 1);
                        list.Add(new ST_ValueInfo(array, E_RecordValueType.e_StringValue));
                        list.Add(new ST_ValueInfo(BitConverter.GetBytes(dev.Timeout), E_RecordValueType.e_StandardDatatype));
                        list.Add(new ST_ValueInfo(BitConverter.GetBytes(dev.ID), E_RecordValueType.e_StandardDatatype));
                        list.Add(new ST_ValueInfo(BitConverter.GetBytes((ushort)dev.DevicePort), E_RecordValueType.e_StandardDatatype));
                        recordList.Add(new ST_RecordInfo(list));
                        num++;
                    }
                    i++;
                }
                this._DataAdapter.ByteAlignment = (byte)nByteAlign;
                this._DataAdapter.ReadValues(recordList, ref buffer);
            }
            catch (Exception ex)
            {
                flag = true;
                this.OnTcMsgEvent(this, ex);
            }
            return flag;
        }

        private static SemaphoreSlim threadSemaphore = new SemaphoreSlim(1, 1);
    }
}
