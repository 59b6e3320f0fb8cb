/*
 * Serves the TwinCAT 2 compatibility requests of the database server. Each method decodes a
 * fixed-layout request buffer and performs one action: opening or closing ADS device connections,
 * reading queued stored-procedure or record-select values, moving the XML configuration, starting
 * or stopping autolog mode, or writing, reading, selecting and creating databases and tables. It
 * then answers with a byte buffer or a status code. The database methods share one sequence:
 * GetOrCreateDbConnection gives a connection for a handle, and the work runs in a try block whose
 * exceptions become Tc2 error codes. ReleaseDbConnection runs after those handlers, and the
 * connection's errStrc then supplies the SQL state and native error and can override the status.
 * Reloading or uploading XML clears both connection tables, and autolog mode blocks configuration
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;
using System.Xml.XPath;
using System.Xml.Schema;

using TF6420DBSrv.Configuration;
using TF6420DBSrv.Configuration.BaseObjects;
using TF6420DBSrv.Data;
using TF6420DBSrv.Errors;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.ADSCommunication;
using TF6420DBSrv.Core.Server.Autolog;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using static System.Formats.Asn1.AsnWriter;
using static System.Net.Mime.MediaTypeNames;
using Microsoft.Extensions.Configuration.Json;

namespace TF6420DBSrv.Core.Server
{
	public partial class TcDbServer : AdsServer, IDisposable
	{
		#region TwinCAT 2 compatibility functions

		/// <summary>
		/// Builds an AdsDeviceTc2 for a configured device id and registers it in the handle table.
		/// The first four bytes of the reply hold 0 on success, 1 when the id is not configured or
		/// registration throws, or the ADS or server error code from creating the client. If a
		/// connection for the id already exists, nothing is opened and the all-zero buffer reports
		/// success. readLength must be at least 4, or the status copy throws.
		/// </summary>
		private byte[] Tc2OpenADSDevConnection(uint adsDevId, int readLength)
		{
			var retBuf = new byte[readLength];

			if (!this._tc2AdsDevConnectionHandleTable.ConnectionExist(adsDevId))       //Prüfen ob ADS-Device Verbindung schon besteht
			{
				uint ret = 0;
				bool error = false;
				OldApi.AdsDeviceTc2? adsDevice = null;
				try
				{
					if (this.ConfigurationData.AdsDeviceList.ContainsKey(adsDevId))
					{
						var device = (ADSDevice)this.ConfigurationData.AdsDeviceList[adsDevId];
						// CreateTcClient can throw AdsErrorException or TcDBSrvException; the
						// catches below turn either one into the returned status instead of
						// letting it escape.
						adsDevice = new OldApi.AdsDeviceTc2(device.CreateTcClient(), device);
					}
					else
					{
						error = true;
						ret = 1;
					}
				}
				catch (AdsErrorException ex)
				{
					error = true;
					ret = (uint)ex.ErrorCode;
				}
				catch (TcDBSrvException dBSrvEx)
				{
					error = true;
					ret = dBSrvEx.ErrorCode.Code;
				}

				// Registration is attempted only when the wrapper was built without error; a
				// failure here is reported through OnTcMsgEvent and returned as status 1.
				if (!error && adsDevice != null)
				{
					try
					{
						this._tc2AdsDevConnectionHandleTable.AddConnection(adsDevice);        //Neuen ADS-Device Handle anlegen
					}
					catch (Exception ex)
					{
						this.OnTcMsgEvent(this, ex);
						ret = 1;
					}
				}
				BitConverter.GetBytes(ret).CopyTo(retBuf, 0);
			}

			return retBuf;
		}

		/// <summary>
		/// Closing an id with no registered connection does nothing, and exceptions from
		/// DeleteConnection are swallowed, so the caller never sees a close failure.
		/// </summary>
		private void Tc2CloseADSDevConnection(uint adsDevId)
		{
			if (this._tc2AdsDevConnectionHandleTable.ConnectionExist(adsDevId))
			{
				try
				{
					this._tc2AdsDevConnectionHandleTable.DeleteConnection(adsDevId);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Stored-procedure return values are queued per key and consumed oldest first. Each call
		/// copies entry 0 into a zeroed buffer of readLength and removes it, and the key is dropped
		/// once its list is empty. For example, three queued values need three reads; a fourth read
		/// finds no key and returns zeros with NoError, as an unknown key does.
		/// </summary>
		private byte[] Tc2ReadStoredProcedureReturnValues(uint key, int readLength, out AdsErrorCode readError)
		{
			var readBuffer = new byte[readLength];
			readError = AdsErrorCode.NoError;

			if (_tc2StoredProceduresReturnValueList.ContainsKey(key))
			{
				try
				{
					var spValues = _tc2StoredProceduresReturnValueList.GetValue(key);
					if (spValues.Count > 0)
					{
						if (spValues[0].ParameterValue.Length <= readBuffer.Length)
						{
							spValues[0].ParameterValue.CopyTo(readBuffer, 0);
						}
						else
						{
							// A longer value is cut to the buffer size and still removed. For
							// example, a 12-byte value read with readLength 8 yields only its
							// first 8 bytes.
							Array.Copy(spValues[0].ParameterValue, readBuffer, readBuffer.Length);
							_consoleLogger.LogWarning("TC2 API: SP return value size mismatch. Expected>={expected}, Got={got}", spValues[0].ParameterValue.Length, readBuffer.Length);
						}

						spValues.RemoveAt(0);
					}

					if (spValues.Count == 0)
					{
						_tc2StoredProceduresReturnValueList.Remove(key);
					}
				}
				catch
				{
					// Any failure while copying or removing is reported to the ADS caller as
					// DeviceInvalidData.
					readError = AdsErrorCode.DeviceInvalidData;
				}
			}

			return readBuffer;
		}

		/// <summary>
		/// Hands out the record-select value for a key once. It is copied into a zeroed buffer of
		/// readLength, truncated if longer, and removed, so a repeated read returns zeros. An
		/// unknown key also gives zeros, and exceptions are swallowed without any status.
		/// </summary>
		private byte[] Tc2ReadRecordSelectValues(uint key, int readLength)
		{
			var readBuffer = new byte[readLength];

			if (_tc2RecordSelectValueList.ContainsKey(key))
			{
				try
				{
					var keyValue = _tc2RecordSelectValueList.GetValue(key);
					if (keyValue.Length <= readBuffer.Length)
					{
						keyValue.CopyTo(readBuffer, 0);
					}
					else
					{
						Array.Copy(keyValue, readBuffer, readBuffer.Length);
						_consoleLogger.LogWarning("TC2 API: Record select value size mismatch from ADS device");
					}

					_tc2RecordSelectValueList.Remove(key);
				}
				catch
				{
				}
			}

			return readBuffer;
		}


		/// <summary>
		/// Reloads the configuration XML. In autolog mode the request is refused with
		/// DeviceInvalidState and nothing is touched. Otherwise both connection tables are cleared
		/// first, ignoring failures, so handles opened under the old configuration are gone before
		/// it is replaced. A failed read yields DeviceInvalidData and byte 0 set to 1, which
		/// requires readLength of at least 1.
		/// </summary>
		private byte[] Tc2ReloadXml(int readLength, out AdsErrorCode adsErrorCode)
		{
			var readBuffer = new byte[readLength];
			adsErrorCode = AdsErrorCode.NoError;

			if (LocalTcDbSrvState == TcDbSrvState.AutologMode)
			{
				adsErrorCode = AdsErrorCode.DeviceInvalidState;
				return readBuffer;
			}

			try
			{
				this._tc2AdsDevConnectionHandleTable.Clear();
			}
			catch
			{
			}
			try
			{
				this._tc2DbConnectionHandleTable.Clear();
			}
			catch
			{
			}

			if (!this._configurationFile.ReadConfigXML())
			{
				adsErrorCode = AdsErrorCode.DeviceInvalidData;
				readBuffer[0] = 1;
			}

			return readBuffer;
		}

		/// <summary>
		/// Passes one chunk of uploaded configuration XML to UploadConfigXML and returns its reply.
		/// In autolog mode the upload is skipped and a 4-byte status of 2 is returned. A chunk at
		/// offset 1 first clears both connection tables.
		/// </summary>
		private byte[] Tc2WriteXml(uint offset, byte[] writeData, int readLength)
		{
			if (LocalTcDbSrvState == TcDbSrvState.AutologMode)
			{
				return BitConverter.GetBytes(2u);
			}

			if (offset == 1)
			{
				this._tc2AdsDevConnectionHandleTable.Clear();
				this._tc2DbConnectionHandleTable.Clear();
			}

			return this._configurationFile.UploadConfigXML(offset, writeData);
		}

		/// <summary>
		/// Returns readLength bytes of the configuration XML from offset, delegated entirely to
		/// DownloadConfigXML; unlike the upload, it runs in any server state.
		/// </summary>
		private byte[] Tc2ReadXml(uint offset, uint readLength)
		{
			return this._configurationFile.DownloadConfigXML(offset, readLength);
		}

		/// <summary>
		/// Starts autolog mode, but only from Idle; in any other state it replies with four zero
		/// bytes and DeviceBusy. The TC2 error code and structure are reset first. InitAsync must
		/// succeed before StartAsync runs, and only then does the state become AutologMode. The
		/// reply is _tc2ErrorReturnCode with NoError, also when there is no controller or
		/// initialisation returns false, in which case the state stays Idle.
		/// </summary>
		private async Task<(byte[], AdsErrorCode)> Tc2StartAsync(CancellationToken cancel)
		{
			if (this.LocalTcDbSrvState == TcDbSrvState.Idle)
			{
				_tc2ErrorReturnCode = 0;
				_tc2ErrorReturnStrc.ErrCode = 0;
				_tc2ErrorReturnStrc.SQLState = "";

				bool result = this._autologController != null;

				if (result)
				{
					result = await _autologController!.InitAsync(false, cancel).ConfigureAwait(false);
				}

				if (result)
				{
					await _autologController!.StartAsync(cancel).ConfigureAwait(false);

					this.LocalTcDbSrvState = TcDbSrvState.AutologMode;
				}

				return (BitConverter.GetBytes(this._tc2ErrorReturnCode), 0);
			}
			else
			{
				return (new byte[4], AdsErrorCode.DeviceBusy);
			}
		}

		/// <summary>
		/// Leaves autolog mode and returns to Idle; in other states the call does nothing. If
		/// StopAsync throws, the exception propagates before the state change, so the server stays
		/// in AutologMode.
		/// </summary>
		private async Task Tc2StopAsync(CancellationToken cancel)
		{
			if (this.LocalTcDbSrvState == TcDbSrvState.AutologMode)
			{
				if (this._autologController != null)
				{
					await _autologController.StopAsync(cancel).ConfigureAwait(false);
				}

				this.LocalTcDbSrvState = TcDbSrvState.Idle;
			}
		}

		/// <summary>
		/// Reads one PLC symbol and writes its value to the database. Request: 256-byte
		/// null-terminated strings at 0, 256 and 512 (symbol name, symbol type, database symbol
		/// name). UInt32 values follow at 768 (database handle), 772 (ADS device id), 776 (index
		/// group), 780 (index offset), 784 (size), 788 (ring buffer count) and 792 (ring buffer
		/// time in ms), then an Int16 write mode at 796. Reply of 16 bytes: SQL state at 0, native
		/// error at 8, Tc2 status at 12.
		/// </summary>
		private byte[] Tc2WriteDB(byte[] data)
		{
			var retBuf = new byte[16];
			uint ret = 0;
			DBFunctions? con = null;
			bool newConnection = false;
			uint dbHandle = 0;


			try
			{
				var symbolName = s_adsEncoding.GetString(data, 0, 256);
				// Each string field needs a terminator within its 256 bytes; without one IndexOf
				// returns -1, Substring throws, and the request ends with status 1.
				symbolName = symbolName.Substring(0, symbolName.IndexOf('\0'));
				var symbolType = s_adsEncoding.GetString(data, 256, 256);
				symbolType = symbolType.Substring(0, symbolType.IndexOf('\0'));
				var dbSymbolName = s_adsEncoding.GetString(data, 512, 256);
				dbSymbolName = dbSymbolName.Substring(0, dbSymbolName.IndexOf('\0'));
				dbHandle = BitConverter.ToUInt32(data, 768);
				var adsHandle = BitConverter.ToUInt32(data, 772);
				var symIndexgroup = BitConverter.ToUInt32(data, 776);
				var symIndexoffs = BitConverter.ToUInt32(data, 780);
				var symSizeInByte = BitConverter.ToUInt32(data, 784);
				var ringBufferCount = BitConverter.ToUInt32(data, 788);
				var ringBufferTime = TwinCAT.PlcOpen.PlcOpenTimeConverter.MillisecondsToTimeSpan(BitConverter.ToUInt32(data, 792));
				var writeMode = (E_WriteMode)Enum.ToObject(typeof(E_WriteMode), BitConverter.ToInt16(data, 796));

				var adsDevice = (ADSDevice)ConfigurationData.AdsDeviceList[adsHandle];

				con = GetOrCreateDbConnection(dbHandle, out newConnection);

				// A connection the PLC opened earlier is reused; otherwise a temporary client is
				// created for this call only and disposed in the finally block.
				bool adsHandleFound = this._tc2AdsDevConnectionHandleTable.ConnectionExist(adsHandle);

				AdsClient? adsClient = null;
				if (adsHandleFound)
				{
					adsClient = this._tc2AdsDevConnectionHandleTable.GetConnection(adsHandle).AdsClient;

				}
				else
				{
					adsClient = adsDevice.CreateTcClient();
				}


				try
				{
					// For devices addressed by symbol name, the index group, offset, size and type
					// from the request are replaced by what the symbol lookup reports.
					if (adsDevice.ConnectionType == E_ConnectionType.bySymbolName)
					{
						var symbolData = adsClient.ReadSymbol(symbolName);   //Datenpunkt-Daten vom PLC holen
						symSizeInByte = (uint)symbolData.Size;      //Größe des Datenpunktes muss über die ADS-Abfrage ermittelt werden (zuverlässiger Wert)
						symIndexgroup = symbolData.IndexGroup;      //Indexgruppe & -Offset kann im BC verringert sein
						symIndexoffs = symbolData.IndexOffset;      //  daher müssen die Werte über die ADS-Abfrage ermittelt werden
						symbolType = symbolData.TypeName;
					}

					var readValue = new byte[symSizeInByte];
					bool readFailed = false;
					try
					{
						adsClient!.Read(symIndexgroup, symIndexoffs, readValue);
					}
					catch (AdsErrorException exc)
					{
						// A failed ADS read skips the database write, and its code is packed as an
						// ADS-type Tc2 error. The finally block and connection release still run.
						ret = OldApi.Tc2ErrorCode.ErrorCodeGenerator(OldApi.Tc2ErrorCode.ErrorTypes.E_ErrorTypes_ADSError, (ushort)exc.ErrorCode);
						readFailed = true;
					}

					if (!readFailed)
					{
						// A device on port 800 is passed as BC, which makes GetSymValue swap the
						// 16-bit words of REAL values.
						var value = this.GetSymValue(symbolType, con.DB.DBValueType, adsDevice.DevicePort == 800, readValue);

						//Datenbank geöffnet?
						if (con.State != ConnectionState.Open)
						{
							con.ConnOpen();
						}

						//Wenn der Schreibmodus bei 'Wert schreiben' noch unbestimmt ist
						if (writeMode == E_WriteMode.UPDATE)
						{
							//wenn der Datenpunkt schon einmal geschrieben wurde, dann UPDATE
							DBDataInfo recSet = null!;
							uint dbSize = 0;

							con.PLCDBRead(con.DB.TableName, dbSymbolName, 0, 0, ref recSet, out dbSize);
							// A size of 0 means the symbol has no stored row yet, so the UPDATE
							// request is written as APPEND instead.
							if (dbSize == 0) writeMode = E_WriteMode.APPEND;

							recSet.Clear();
						}

						con.PLCDBWrite(
							con.DB.TableName,
							writeMode,
							DateTime.Now,
							dbSymbolName,
							value
							);

						// The ring buffer limit is taken as seconds for time mode and as rows for
						// count mode. The cast truncates, so 1500 ms gives 1 second. RingBuffer
						// runs after every write; modes other than the two ring-buffer ones pass 0
						// with unit Rows.
						uint ringBufVal = 0;
						switch (writeMode)
						{
							case E_WriteMode.RINGBUFFER_TIME:
								ringBufVal = (uint)ringBufferTime.TotalSeconds;   // RingBuffer counts the time in seconds
								break;
							case E_WriteMode.RINGBUFFER_COUNT:
								ringBufVal = ringBufferCount;
								break;
						}
						con.RingBuffer(con.DB.TableName, writeMode, ringBufVal, writeMode == E_WriteMode.RINGBUFFER_TIME ? RingBuffParaUnit.Seconds : RingBuffParaUnit.Rows);
					}
				}
				finally
				{
					// A registered connection is given back to the table rather than disposed,
					// because the table still holds it; only the temporary client is disposed.
					if (adsHandleFound)
					{
						_tc2AdsDevConnectionHandleTable.FreeConnection(adsDevice.ID);
					}
					else
					{
						adsClient?.Dispose();
					}
				}
			}
			catch (TcDBSrvException dbEx)
			{
				this.OnTcMsgEvent(this, dbEx);
				ret = OldApi.Tc2ErrorCode.ErrorCodeGenerator(OldApi.Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError, (ushort)dbEx.BaseError.ErrCode);
			}
			catch (Exception ex)
			{
				this.OnTcMsgEvent(this, ex);
				ret = 1;
			}


			// Release runs after the exception handlers, so it happens on failure as well. con is
			// still null here when the failure came before a connection was obtained.
			ReleaseDbConnection(con, dbHandle, newConnection);

			if (con != null)
			{
				// A nonzero database error overrides any status set above with a code derived from
				// the database type.
				if (con.errStrc.ErrCode != 0)
				{
					ret = OldApi.Tc2ErrorCode.ErrorCodeGenerator(con.DB.DBType);
				}

				if (!string.IsNullOrEmpty(con.errStrc.SQLState))
				{
					Encoding.ASCII.GetBytes(con.errStrc.SQLState).CopyTo(retBuf, 0);
				}

				BitConverter.GetBytes(con.errStrc.ErrCode).CopyTo(retBuf, 8);
			}

			BitConverter.GetBytes(ret).CopyTo(retBuf, 12);

			return retBuf;
		}

		/// <summary>
		/// Converts raw PLC bytes into the object stored in the database. For alphanumeric value
		/// types the PLC type name selects the decoding: BOOL becomes 1 or 0, REAL is widened to
		/// double, and integer types map to their .NET counterparts. Unknown type names give 0.
		/// Other value types get the raw bytes. Any conversion error, such as a buffer shorter than
		/// the type, is reported and also gives 0.
		/// </summary>
		internal object GetSymValue(string symboltype, E_ValueType ValueType, bool isBC, byte[] readBuffer)
		{
			object ret = null!;
			try
			{
				if (ValueType == E_ValueType.Alphanumeric)
				{
					switch (symboltype)
					{
						case "BOOL":
							ret = BitConverter.ToBoolean(readBuffer, 0) == true ? 1 : 0;
							break;
						case "LREAL":
							ret = BitConverter.ToDouble(readBuffer, 0);
							break;
						case "REAL":
							if (isBC)
							{
								// The two 16-bit words are swapped before decoding. For example,
								// bytes 80 3F 00 00 become 00 00 80 3F, which decodes as 1.0.
								ret = Convert.ToDouble(BitConverter.ToSingle(new byte[] { readBuffer[2], readBuffer[3], readBuffer[0], readBuffer[1] }, 0));
							}
							else
							{
								ret = Convert.ToDouble(BitConverter.ToSingle(readBuffer, 0));
							}
							break;
						case "INT16":
						case "INT":
							ret = BitConverter.ToInt16(readBuffer, 0);
							break;
						case "DINT":
							ret = BitConverter.ToInt32(readBuffer, 0);
							break;
						case "BYTE":
						case "USINT":
							ret = readBuffer[0];
							break;
						case "UDINT":
						case "DWORD":
							ret = BitConverter.ToUInt32(readBuffer, 0);
							break;
						case "UINT":
						case "WORD":
						case "UINT16":
							ret = BitConverter.ToUInt16(readBuffer, 0);
							break;
						case "SINT":
							ret = (sbyte)readBuffer[0];
							break;
						default:
							ret = 0;
							break;
					}
				}
				else
				{
					// In binary mode only a BC REAL is rebuilt with swapped words; every other
					// case returns the same array that was passed in.
					if (symboltype == "REAL" & isBC)
					{
						ret = new byte[] { readBuffer[2], readBuffer[3], readBuffer[0], readBuffer[1] };
					}
					else
					{
						ret = readBuffer;
					}
				}
			}
			catch (Exception ex)
			{
				ret = 0;
				this.OnTcMsgEvent(this, ex);
			}

			return ret;
		}

		/// <summary>
		/// Returns the stored value of one database symbol. Request: 256-byte null-terminated
		/// symbol name at 0, UInt32 database handle at 256. Output[0] receives the value and
		/// Output[1] a 20-byte status with SQL state at 0, native error at 8 and Tc2 status at 12.
		/// The method returns true from the generic-exception path and the missing-value check.
		/// </summary>
		private bool Tc2ReadDB(byte[] data, ref object[] Output)
		{
			var retBuf = new byte[20];
			bool result = false;
			uint ret = 0;
			var retDatBuf = new ST_ValueInfo();

			bool newConnection = false;
			DBFunctions? con = null;
			uint dbHandle = 0;
			try
			{
				var dbSymbolName = s_adsEncoding.GetString(data, 0, 256);
				dbSymbolName = dbSymbolName.Substring(0, dbSymbolName.IndexOf('\0'));
				dbHandle = BitConverter.ToUInt32(data, 256);

				con = GetOrCreateDbConnection(dbHandle, out newConnection);

				if (con.State != ConnectionState.Open)
				{
					con.ConnOpen();
				}

				DBDataInfo recSet = null!;
				uint dbSize = 0;
				con.PLCDBRead(con.DB.TableName, dbSymbolName, 0, 0, ref recSet, out dbSize);
				if (dbSize > 0)
				{
					ST_RecordInfo recordInfo = recSet.GetRecordInfoList(0, 1, this.ConfigurationData.DBSrvSettings.MaxStringLength, this.ConfigurationData.DBSrvSettings.MaxByteArrayLength, this.ConfigurationData.DBSrvSettings.DBNULLAllowed)[0];

					// Only the first record is used; its value is taken from index 3 when the
					// record has more than three values, otherwise from index 2.
					if (recordInfo.Values.Count > 3)
					{
						retDatBuf = recordInfo.Values[3];
					}
					else
					{
						retDatBuf = recordInfo.Values[2];
					}
				}
				recSet.Clear();
			}
			catch (TcDBSrvException dbEx)
			{
				this.OnTcMsgEvent(this, dbEx);
				ret = OldApi.Tc2ErrorCode.ErrorCodeGenerator(OldApi.Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError, (ushort)dbEx.BaseError.ErrCode);
			}
			catch (Exception ex)
			{
				result = true;
				this.OnTcMsgEvent(this, ex);
				ret = 1;
			}

			ReleaseDbConnection(con, dbHandle, newConnection);

			if (con != null)
			{
				if (con.errStrc.ErrCode != 0)
				{
					ret = OldApi.Tc2ErrorCode.ErrorCodeGenerator(con.DB.DBType);
				}

				if (!string.IsNullOrEmpty(con.errStrc.SQLState))
				{
					Encoding.ASCII.GetBytes(con.errStrc.SQLState).CopyTo(retBuf, 0);
				}

				BitConverter.GetBytes(con.errStrc.ErrCode).CopyTo(retBuf, 8);
			}

			//Reading of Data From Here 
			try
			{
				// A missing value, when no row was found or the column is null, is raised as
				// UnknownError so it passes through the same reporting path. Output[0] then stays
				// null.
				if (retDatBuf.Value == null)
				{
					throw new TcDBSrvException(new HRESULT(HRESULT.E_Facility.eTcDBSrv_DB, true, (ushort)E_Errors.UnknownError));
				}
			}
			catch (TcDBSrvException dbEx)
			{
				result = true;
				this.OnTcMsgEvent(this, dbEx);
				ret = OldApi.Tc2ErrorCode.ErrorCodeGenerator(OldApi.Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError, (ushort)dbEx.BaseError.ErrCode);
			}
			catch (Exception ex)
			{
				this.OnTcMsgEvent(this, ex);
				ret = 1;
				result = true;
			}

			BitConverter.GetBytes(ret).CopyTo(retBuf, 12);

			Output[0] = retDatBuf.Value;
			Output[1] = retBuf;

			return result;
		} // end method TC2_READDB

		/// <summary>
		/// Creates a database from the request and returns 0, or 1 on any exception. Request:
		/// 256-byte null-terminated fields with the server name at 0, the database name at 256, the
		/// user at 768 and the password at 1024, then an Int16 database type at 1280.
		/// Authentication is switched on when either the user or the password is not empty.
		/// </summary>
		private uint Tc2CreateDB(byte[] data)
		{
			uint ret = 0;

			try
			{
				IDatabase db = new Database();


				db.ServerName = s_adsEncoding.GetString(data, 0, 256);
				db.ServerName = db.ServerName.Substring(0, db.ServerName.IndexOf('\0'));
				db.DatabaseName = s_adsEncoding.GetString(data, 256, 256);
				db.DatabaseName = db.DatabaseName.Substring(0, db.DatabaseName.IndexOf('\0'));
				var value = s_adsEncoding.GetString(data, 512, 256);
				value = value.Substring(0, value.IndexOf('\0'));
				db.UserID = s_adsEncoding.GetString(data, 768, 256);
				db.UserID = db.UserID.Substring(0, db.UserID.IndexOf('\0'));
				db.Password = s_adsEncoding.GetString(data, 1024, 256);
				db.Password = db.Password.Substring(0, db.Password.IndexOf('\0'));
				var dbType = (E_DatabaseType)Enum.ToObject(typeof(E_DatabaseType), BitConverter.ToInt16(data, 1280));
				db.DBType = dbType;

				if (db.UserID != "" || db.Password != "")
				{
					db.Authentication = true;
				}

				// File-based types turn the server name into a file path. For example, server
				// C:\Db with database Plant gives C:\Db\Plant.mdb for MS_Access. For XML it gives
				// C:\Db\Plant.xml, and the schema path becomes C:\Db\Plant.xsd. Other types keep
				// the server name unchanged.
				switch (dbType)
				{
					case E_DatabaseType.MS_Compact_Server:
						db.ServerName = String.Format(@"{0}\{1}.sdf", db.ServerName, db.DatabaseName);
						break;
					case E_DatabaseType.MS_Access:
						db.ServerName = String.Format(@"{0}\{1}.mdb", db.ServerName, db.DatabaseName);
						db.Provider = "Microsoft.Jet.OLEDB.4.0";
						break;
					case E_DatabaseType.XML:
						db.ServerName = String.Format(@"{0}\{1}.xml", db.ServerName, db.DatabaseName);
						db.Scheme = db.ServerName.Replace(".xml", ".xsd");
						break;
				}

				if (ret == 0)
				{
					// The instance exists only to create the database and is disposed right after.
					var con = this.CreateSyncDbInstance(db);

					if (con != null)
					{
						con.CreateDatabase();
						con.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				this.OnTcMsgEvent(this, ex);
				ret = 1;
			}

			return ret;
		}

		/// <summary>
		/// Creates a table on the connection for a handle. Request: UInt32 handle at 0, then a
		/// 256-byte table name at 4, then 256 column entries of 122 bytes each. Every entry holds a
		/// 60-byte name, a 60-byte value and an Int16 column type, and entries with an empty name
		/// are skipped. This reply differs from the others: status at 0, SQL state at 4, native
		/// error at 12.
		/// </summary>
		private byte[] Tc2CreateTable(byte[] stream)
		{
			var retBuf = new byte[16];
			uint ret = 0;

			bool newConnection = false;
			DBFunctions? con = null;
			uint dbHandle = 0;

			try
			{
				List<DBFunctions.ST_ColumnInfo> columns = new List<DBFunctions.ST_ColumnInfo>();

				dbHandle = BitConverter.ToUInt32(stream, 0);
				string table = s_adsEncoding.GetString(stream, 4, 256);
				table = table.Substring(0, table.IndexOf('\0'));

				int i = 256 + 4;
				for (int j = 0; j < 256; j++)
				{
					DBFunctions.ST_ColumnInfo column = new DBFunctions.ST_ColumnInfo();
					column.Name = s_adsEncoding.GetString(stream, i, 60);
					column.Name = column.Name.Substring(0, column.Name.IndexOf('\0'));
					i += 60;
					column.Value = s_adsEncoding.GetString(stream, i, 60);
					column.Value = ((string)column.Value).Substring(0, ((string)column.Value).IndexOf('\0'));
					i += 60;
					column.eColumnType = (E_ColumnType)Enum.ToObject(typeof(E_ColumnType), BitConverter.ToInt16(stream, i));

					if (!string.IsNullOrEmpty((string)column.Value))
					{
						switch (column.eColumnType)
						{
							case E_ColumnType.NChar:
							case E_ColumnType.NVarChar:
							case E_ColumnType.Char_WStr:
							case E_ColumnType.VarChar_WStr:
								string pattern = (string)column.Value;
								// A character column whose value looks like (50) gets length 50. A
								// value that does not parse, such as (abc), leaves the length
								// unchanged.
								if (pattern.StartsWith("(") && pattern.Contains(")"))
								{
									pattern = pattern.Substring(pattern.IndexOf("(") + 1, pattern.IndexOf(")") - pattern.IndexOf("(") - 1);
									try
									{
										column.Length = uint.Parse(pattern);
									}
									catch { }
								}

								break;
						}
					}
					// The offset advances past the type field on every entry, so the last entry
					// ends at 4 + 256 + 256 × 122 = 31492 bytes, the minimum stream length.
					i += 2;

					if (column.Name != "")
					{
						columns.Add(column);
					}
				}

				con = this.GetOrCreateDbConnection(dbHandle, out newConnection);

				if (con.State != ConnectionState.Open)
				{
					con.ConnOpen();
				}

				con.PLCDBTableCreate(table, columns);
			}
			catch (TcDBSrvException dbEx)
			{
				this.OnTcMsgEvent(this, dbEx);
				ret = OldApi.Tc2ErrorCode.ErrorCodeGenerator(OldApi.Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError, (ushort)dbEx.BaseError.ErrCode);
			}
			catch (Exception ex)
			{
				this.OnTcMsgEvent(this, ex);
				ret = 1;
			}

			ReleaseDbConnection(con, dbHandle, newConnection);

			if (con != null)
			{
				if (con.errStrc.ErrCode != 0)
				{
					ret = OldApi.Tc2ErrorCode.ErrorCodeGenerator(con.DB.DBType);
				}

				Encoding.ASCII.GetBytes(con.errStrc.SQLState).CopyTo(retBuf, 4);
				BitConverter.GetBytes(con.errStrc.ErrCode).CopyTo(retBuf, 12);
			}

			BitConverter.GetBytes(ret).CopyTo(retBuf, 0);

			return retBuf;
		}


		/// <summary>
		/// Runs the SQL text against the connection for a handle and returns one row. Request:
		/// 256-byte null-terminated SQL at 0, UInt32 handle at 256, maximum result size at 260, row
		/// index at 264. ReadValuesOLD packs the selected row into Output[0], sized to the maximum
		/// result size. Output[1] is a status buffer of cbReadLength with SQL state at 0, native
		/// error at 8, Tc2 status at 12 and row count at 20. The method returns true when an
		/// exception was caught.
		/// </summary>
		private bool Tc2SelectValues(byte[] data, uint cbReadLength, ref object[] objOutput)
		{
			bool result = false;
			uint ret = 0;
			uint rowCount = 0;

			bool newConnection = false;
			DBFunctions? con = null;
			uint dbHandle = 0;

			byte[]? retValue = null;
			byte[] retBuf = new byte[cbReadLength];

			try
			{
				var sqlSrtText = s_adsEncoding.GetString(data, 0, 256);
				sqlSrtText = sqlSrtText.Substring(0, sqlSrtText.IndexOf('\0'));
				dbHandle = BitConverter.ToUInt32(data, 256);
				uint maxResultSize = BitConverter.ToUInt32(data, 260);
				uint row = BitConverter.ToUInt32(data, 264);
				retValue = new byte[maxResultSize];

				con = this.GetOrCreateDbConnection(dbHandle, out newConnection);

				if (con.State != ConnectionState.Open)
				{
					con.ConnOpen();
				}

				DBDataInfo recSet = null;
				con.SQL(sqlSrtText, true, ref recSet, out rowCount);
				if (rowCount > 0)
				{
					this._DataAdapter.ReadValuesOLD(recSet.GetRecordInfoList(row, 1, this.ConfigurationData.DBSrvSettings.MaxStringLength, this.ConfigurationData.DBSrvSettings.MaxByteArrayLength - 1, this.ConfigurationData.DBSrvSettings.DBNULLAllowed), maxResultSize, ref retValue);
				}
			}
			catch (TcDBSrvException dbEx)
			{
				result = true;
				this.OnTcMsgEvent(this, dbEx);
				ret = OldApi.Tc2ErrorCode.ErrorCodeGenerator(OldApi.Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError, (ushort)dbEx.BaseError.ErrCode);
			}
			catch (Exception ex)
			{
				result = true;
				this.OnTcMsgEvent(this, ex);
				ret = 1;
			}

			ReleaseDbConnection(con, dbHandle, newConnection);

			if (con != null)
			{
				if (con.errStrc.ErrCode != 0)
				{
					ret = OldApi.Tc2ErrorCode.ErrorCodeGenerator(con.DB.DBType);
				}

				Encoding.ASCII.GetBytes(con.errStrc.SQLState).CopyTo(retBuf, 0);
				BitConverter.GetBytes(con.errStrc.ErrCode).CopyTo(retBuf, 8);
			}

			BitConverter.GetBytes(ret).CopyTo(retBuf, 12);
			// The row count is written only on success, so a failed query leaves bytes 20 to 23 at
			// zero; cbReadLength must be at least 24 for this copy.
			if (ret == 0)
			{
				BitConverter.GetBytes(rowCount).CopyTo(retBuf, 20);
			}

			objOutput[0] = retValue!;
			objOutput[1] = retBuf;

			return result;
		}

		/// <summary>
		/// Works like Tc2SelectValues but with the header first: handle at 0, maximum result size
		/// at 4, row index at 8. The SQL text fills the rest of the written data from 12 up to
		/// cbWriteLength. This allows statements longer than 256 bytes, provided they are
		/// null-terminated within the written length.
		/// </summary>
		private bool Tc2SelectValuesEX(byte[] data, uint cbWriteLength, uint cbReadLength, ref object[] objOutput)
		{
			bool result = false;
			uint ret = 0;
			uint rowCount = 0;

			bool newConnection = false;
			DBFunctions? con = null;
			uint dbHandle = 0;

			byte[]? retValue = null;
			byte[] retBuf = new byte[cbReadLength];

			try
			{
				dbHandle = BitConverter.ToUInt32(data, 0);
				uint maxResultSize = BitConverter.ToUInt32(data, 4);
				uint row = BitConverter.ToUInt32(data, 8);
				var sqlSrtText = s_adsEncoding.GetString(data, 12, (int)cbWriteLength - 12);
				sqlSrtText = sqlSrtText.Substring(0, sqlSrtText.IndexOf('\0'));
				retValue = new byte[maxResultSize];

				con = GetOrCreateDbConnection(dbHandle, out newConnection);

				if (con.State != ConnectionState.Open)
				{
					con.ConnOpen();
				}

				DBDataInfo recSet = null;
				con.SQL(sqlSrtText, true, ref recSet, out rowCount);
				if (rowCount > 0)
				{
					this._DataAdapter.ReadValuesOLD(recSet.GetRecordInfoList(row, 1, this.ConfigurationData.DBSrvSettings.MaxStringLength, this.ConfigurationData.DBSrvSettings.MaxByteArrayLength - 1, this.ConfigurationData.DBSrvSettings.DBNULLAllowed), maxResultSize, ref retValue);
				}
			}
			catch (TcDBSrvException dbEx)
			{
				result = true;
				this.OnTcMsgEvent(this, dbEx);
				ret = OldApi.Tc2ErrorCode.ErrorCodeGenerator(OldApi.Tc2ErrorCode.ErrorTypes.E_ErrorTypes_InternalError, (ushort)dbEx.BaseError.ErrCode);
			}
			catch (Exception ex)
			{
				this.OnTcMsgEvent(this, ex);
				ret = 1;
			}

			ReleaseDbConnection(con, dbHandle, newConnection);

			if (con != null)
			{
				if (con.errStrc.ErrCode != 0)
				{
					ret = OldApi.Tc2ErrorCode.ErrorCodeGenerator(con.DB.DBType);
				}

				Encoding.ASCII.GetBytes(con.errStrc.SQLState).CopyTo(retBuf, 0);
				BitConverter.GetBytes(con.errStrc.ErrCode).CopyTo(retBuf, 8);
			}

			BitConverter.GetBytes(ret).CopyTo(retBuf, 12);
			if (ret == 0)
			{
				BitConverter.GetBytes(rowCount).CopyTo(retBuf, 20);
			}

			objOutput[0] = retValue!;
			objOutput[1] = retBuf;

			return result;
		}
		#endregion
	}
}
