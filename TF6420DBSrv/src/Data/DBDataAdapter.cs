/*
 * Holds result sets from database queries under numeric data handles and serialises them into byte
 * buffers laid out for a PLC structure. Relational rows are stored as record lists and packed by
 * createPLCStream, which uses the ByteAlignment property to insert padding. Document rows
 * (MongoBson) are first turned into a schema and object rows by an analyzer loaded from the
 * MongoDb type assembly, then copied by CopyDatasetToOutput. That step also stores leftover
 * documents, the analyzed schema and validation issues per handle, which later calls read back.
 * Separate per-task values wait in SPDataValues, and a 30-second timer removes entries nobody has
 * read and raises ValueTimeElapsed for each one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TF6420DBSrv.Configuration;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.DBTypeDefinition;
using TF6420DBSrv.Errors;
using static TF6420DBSrv.DBFunctions;

namespace TF6420DBSrv.Data
{
    /// <summary>
    /// The instance keeps shared state across calls: handle tables guarded by separate locks, a
    /// rolling handle counter, and a ByteAlignment value that is written by the schema-based read
    /// and read by every later stream build.
    /// </summary>
    public class DBDataAdapter
    {
        /// <summary>
        /// Stored query results keyed by the handle that AddValues returns; guarded by objLock in
        /// most accessors.
        /// </summary>
        private Dictionary<uint, DBDataInfo> DataValues = new Dictionary<uint, DBDataInfo>();
        /// <summary>
        /// Per-task values keyed by task handle, each paired with the DateTime.Now tick count at
        /// insertion so that CheckTimestamp can expire it after 30 seconds.
        /// </summary>
        private Dictionary<uint, KeyValuePair<long,ST_RecordInfo>> SPDataValues = new Dictionary<uint, KeyValuePair<long, ST_RecordInfo>>();
        /// <summary>
        /// Schema found while validating documents, keyed by data handle; filled in
        /// TransformRawToSchema and read by GetValidationDataSchema.
        /// </summary>
        private Dictionary<uint, List<DataSchemaItem>> AnalyzedDataSchema = new Dictionary<uint, List<DataSchemaItem>>();
        /// <summary>
        /// Documents the analyzer could not map onto the schema, keyed by data handle;
        /// ReadRemainingSchema writes them out as fixed-size strings.
        /// </summary>
        private Dictionary<uint, List<string>> RemainingRawDataValues = new Dictionary<uint, List<string>>();
        /// <summary>
        /// Validation issues per data handle, created in TransformRawToSchema when validation is
        /// requested.
        /// </summary>
        private Dictionary<uint, IssueTracker> IssueList = new Dictionary<uint, IssueTracker>();
        private object objLock = new object();
        /// <summary>
        /// Taken by DeleteValidationInfo when it removes the three validation dictionaries.
        /// </summary>
        private object objLock2 = new object();
        /// <summary>
        /// Guards SPDataValues, including the expiry pass that runs on the timer thread.
        /// </summary>
        private object objSPLock = new object();
        /// <summary>
        /// Assemblies searched for the MongoDb database type when a document analyzer is needed;
        /// set only by the constructor that takes it.
        /// </summary>
        private List<DBTypeAssembly> _dbTypeAssemblies;

        /// <summary>
        /// Last handle issued; AddValues increments it before use, so the first handle after
        /// construction is 1001.
        /// </summary>
        private uint _DataHandle = 1000;

        /// <summary>
        /// When its settings section is present, the configuration overrides the stored length
        /// limits and supplies the JSON writer settings for document analysis.
        /// </summary>
        private ConfigurationFile _configurationFile;
        private int _MaxByteArrayLength;
        private int _MaxStringLength;
        /// <summary>
        /// Kept in a field so the timer stays referenced for the life of the adapter and keeps
        /// firing CheckTimestamp.
        /// </summary>
        private Timer valueTimer;
        /// <summary>
        /// Runs the configuration constructor, which runs the parameterless one and then the (256,
        /// 256) constructor, so the timer and default limits are set before the assembly list is
        /// stored.
        /// </summary>
        public DBDataAdapter(List<DBTypeAssembly> dbTypeAssemblies, ConfigurationFile configurationFile) : this(configurationFile)
        {
            _dbTypeAssemblies = dbTypeAssemblies;
        }
        /// <summary>
        /// Returns a readLength buffer that stays all zero when the handle is unknown, the data
        /// type is neither relational nor document, or startIndex is at or past the stored row
        /// count.
        /// </summary>
        public Task<byte[]> ReadValuesAsync(uint dataHandle, uint startIndex, uint recordCount, uint readLength, int maxStringLength, int maxByteArrayLength, bool dBNULLAllowed)
        {
            DBDataInfo dataInfo;
            // The lock covers only the lookup; conversion then runs on a pool thread against the
            // DBDataInfo captured here.
            lock (objLock)
            {
                if (!this.DataValues.TryGetValue(dataHandle, out dataInfo))
                {
                    return Task.FromResult(new byte[readLength]);
                }
            }
            // Document results cannot be read through this method, so the error is thrown
            // synchronously at call time rather than from inside the returned task.
            if (dataInfo.DataInfoType == E_DataInfoType.MongoBson)
            {
                throw new TcDBSrvException(new Errors.HRESULT(Errors.HRESULT.E_Facility.eTcDbSrv_NoSqlDB, true, 20));
            }
            return Task.Run(() =>
            {
                byte[] returnArr = new byte[readLength];
                // Rows from startIndex onward are converted into records with the caller's limits
                // and packed from offset 0 of the new buffer.
                if( dataInfo.DataInfoType == E_DataInfoType.Relational &&
                    startIndex < dataInfo.Data.Count)
                {
                    List<ST_RecordInfo> records = dataInfo.GetRecordInfoList(startIndex, recordCount, maxStringLength, maxByteArrayLength, dBNULLAllowed);
                    this.ReadValues(records, ref returnArr);
                }
                return returnArr;

            });
        }
        /// <summary>
        /// Falls back to 256 for both the string and byte array limits.
        /// </summary>
        public DBDataAdapter():this(256, 256)
        {

        }
        /// <summary>
        /// The configuration is stored after the chained constructors have set the fallback limits,
        /// so those limits apply only when the settings are missing.
        /// </summary>
        public DBDataAdapter(ConfigurationFile configurationFile) : this()
        {
            this._configurationFile = configurationFile;

        }

        /// <summary>
        /// Prefers DBSrvSettings.MaxByteArrayLength from the configuration and uses the stored
        /// field only when the configuration, its Config or its settings is null; the setter
        /// therefore has no visible effect while settings exist.
        /// </summary>
        public int MaxByteArrayLength
        {
            get
            {
                if (_configurationFile != null &&
                    _configurationFile.Config != null &&
                    _configurationFile.Config.DBSrvSettings != null)
                {
                    return _configurationFile.Config.DBSrvSettings.MaxByteArrayLength;
                }
                return _MaxByteArrayLength;
            }
            set { _MaxByteArrayLength = value; }
        }
        /// <summary>
        /// Resolved the same way as MaxByteArrayLength: the configured setting wins, and the stored
        /// field is the fallback.
        /// </summary>
        public int MaxStringLength
        {
            get
            {
                if (_configurationFile != null &&
                    _configurationFile.Config != null &&
                    _configurationFile.Config.DBSrvSettings != null)
                {
                    return _configurationFile.Config.DBSrvSettings.MaxStringLength;
                }
                return _MaxStringLength;
            }
            set { _MaxStringLength = value; }
        }

        /// <summary>
        /// Erzeugt eine neue Instanz des DBData-Objektes. <para />
        /// Initialisiert den Timer für die Kontrolle auf zu alte Datensätze.
        /// </summary>
        /// <param name="maxStringLen"></param>
        /// <param name="maxByteArrLen"></param>
        public DBDataAdapter(int maxStringLen, int maxByteArrLen)
        {
            // The first check runs 30 seconds after construction and then every 30 seconds on a
            // timer thread, so a per-task value lives between 30 and about 60 seconds unless it is
            // read first.
            valueTimer = new Timer(CheckTimestamp, null, 30000, 30000);
            // Assigned through the property setters, which write the fallback fields.
            MaxStringLength = maxStringLen;
            MaxByteArrayLength = maxByteArrLen;
        }

        /// <summary>
        /// Fügt der Liste mit den zu übergebenden Daten einen neuen Eintrag hinzu. <para />
        /// Bei neuen Einträgen wird erneut der Hanldebasiswert hochgezählt. Wenn dieser Wert das Maximum erreicht,<para />
        /// springt dieser wieder zum Initialwert.
        /// </summary>
        /// <param name="recordValues">Die Recordvalues.</param>
        /// <returns>Datenhandle + Anzahl der Records.</returns>
        public T_HSQLData AddValues(DBDataInfo recordValues)
        {
            // Incrementing and probing under one lock keeps two callers from being given the same
            // handle.
            lock (objLock)
            {
                // Skips handles that are still in use. When the counter reaches uint.MaxValue it
                // resets to 1000, which can then be issued itself, so uint.MaxValue is never
                // returned and 1000 is returned only after a wrap.
                do
                {
                    _DataHandle++;
                    if (_DataHandle == uint.MaxValue)
                        _DataHandle = 1000;
                }
                while (DataValues.ContainsKey(_DataHandle));

                DataValues.Add(_DataHandle, recordValues);
                // The result pairs the new handle with the number of stored rows, for example
                // (1001, 25) for a 25-row result.
                return new T_HSQLData(_DataHandle, (uint)recordValues.Data.Count);
            }
        }

        public void AddSPValues(uint taskhandle, ST_RecordInfo recordValues)
        {
            lock (objSPLock)
            {
                // Dictionary.Add throws if a value for the same task handle is still waiting, so
                // each task handle holds at most one pending value.
                SPDataValues.Add(taskhandle, new KeyValuePair<long, ST_RecordInfo>(DateTime.Now.Ticks, recordValues));
            }
        }

        /// <summary>
        /// Reads a pending per-task value once: it packs the record at offset 0 of Output and then
        /// deletes it. Unknown handles leave Output untouched.
        /// </summary>
        public void GetSPValues(uint taskHandle, ref byte[] Output)
        {
            lock (objSPLock)
            {
                if (SPDataValues.ContainsKey(taskHandle))
                {
                    ST_RecordInfo record = SPDataValues[taskHandle].Value;
                    // This overload rethrows packing errors, so if it fails the removal below is
                    // skipped and the entry stays until the timer expires it.
                    createPLCStream(record, ref Output, 0, false);
                    SPDataValues.Remove(taskHandle);
                }
            }
        }

        /// <summary>
        /// Returns the stored schema list itself, or null for an unknown handle.
        /// </summary>
        public List<ST_SchemaValue> GetSchemaInfo(uint handle)
        {
            lock (objLock)
            {
                if (DataValues.ContainsKey(handle))
                    return DataValues[handle].Schema;
                else
                    return null;
            }
        }

        public DBDataInfo GetDBDataInfo(uint handle)
        {
            lock (objLock)
            {
                if (DataValues.ContainsKey(handle))
                    return DataValues[handle];
                else
                    return null;
            }
        }

        /// <summary>
        /// Unknown handles are ignored silently.
        /// </summary>
        public void SetVerifyData(uint handle, List<ST_VerifyDataInfo> verifyInfo)
        {
            lock (objLock)
            {
                if (DataValues.ContainsKey(handle))
                {
                    DataValues[handle].VerifyInfo = verifyInfo;
                }
            }
        }

        /// <summary>
        /// Löscht alle Einträge aus der Datenliste.
        /// </summary>
        /// <param name="handle">Der betroffene Datenhandle des Eintrages.</param>
        public void DeleteValues(uint handle)
        {
            // Empties the verify list and the stored data before dropping the handle; validation
            // data kept under the same handle is removed separately by DeleteValidationInfo.
            lock (objLock)
            {
                if (DataValues.ContainsKey(handle))
                {
                    if (DataValues[handle].VerifyInfo != null)
                        DataValues[handle].VerifyInfo.Clear();
                    DataValues[handle].VerifyInfo = null;
                    DataValues[handle].Clear();
                    DataValues.Remove(handle);
                }
            }
        }

        /// <summary>
        /// Drops the analyzed schema, the issues and the leftover documents for a handle; after
        /// this, TransformRawToSchema can store them again under that handle without a
        /// duplicate-key error.
        /// </summary>
        public void DeleteValidationInfo(uint handle)
        {
            lock (objLock2)
            {
                if (AnalyzedDataSchema.ContainsKey(handle))
                    AnalyzedDataSchema.Remove(handle);
                if (IssueList.ContainsKey(handle))
                    IssueList.Remove(handle);
                if (RemainingRawDataValues.ContainsKey(handle))
                    RemainingRawDataValues.Remove(handle);
            }
        }

        /// <summary>
        /// Leert die Listen der übergebenen Daten.
        /// </summary>
        public void Clean()
        {
            // Each table is cleared under a separate lock acquisition, and any exception is
            // swallowed, so a failure part way leaves the later tables as they were.
            try
            {
                lock (objLock)
                    DataValues.Clear();
                lock (objSPLock)
                    SPDataValues.Clear();
                lock (objLock)
                    RemainingRawDataValues.Clear();
                lock (objLock)
                    IssueList.Clear();
                lock (objLock)
                    AnalyzedDataSchema.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Diese Funktion weist anhand der Records den Stream entsprechend dem Schema auf alignment 1 dem Output-Array zu.
        /// </summary>
        /// <param name="recordValues">Die Liste mit den Werten.</param>
        /// <param name="Output">Das Ausgabearray.</param>
        public void ReadValues(List<ST_RecordInfo> recordValues, ref byte[] Output)
        {
            // Packs the records starting at offset 0 and leaves stream errors unthrown.
            ReadValues(recordValues, ref Output, 0);
        }
        public void ReadValues(List<ST_RecordInfo> recordValues, ref byte[] Output, int outputOffset)
        {
            // Writes through the list overload with throwException false, so a failing record
            // stops the rest without an exception reaching the caller.
            createPLCStream(recordValues, ref Output, outputOffset, false);
        }

        /// <summary>
        /// Synchronous relational read. It writes nothing for unknown handles or other non-document
        /// types, and throws the NoSQL error for document results.
        /// </summary>
        public void ReadValues(uint dataHandle, uint startIndex, uint recordCount, int MaxStringLength, int MaxByteArrayLength, bool DBNullAllowed, ref byte[] Output)
        {
            if (!this.DataValues.ContainsKey(dataHandle)) return;
            if (this.DataValues[dataHandle].DataInfoType != E_DataInfoType.Relational)
            {
                if (this.DataValues[dataHandle].DataInfoType == E_DataInfoType.MongoBson)
                {
                    throw new TcDBSrvException(new HRESULT(HRESULT.E_Facility.eTcDbSrv_NoSqlDB, true, 20));
                }
            }
            else
            {
                // The handle and row count are checked again under the lock because the first
                // check ran without it and the entry may have been deleted meanwhile.
                lock (objLock)
                {
                    if (this.DataValues.ContainsKey(dataHandle) &&
                        startIndex < this.DataValues[dataHandle].Data.Count)
                    {
                        List<ST_RecordInfo> records = this.DataValues[dataHandle].GetRecordInfoList(startIndex, recordCount, MaxStringLength, MaxByteArrayLength, DBNullAllowed);
                        this.ReadValues(records, ref Output);
                    }
                }
            }
        }

        public int DataValuesListCount
        {
            get { lock (objLock) return DataValues.Count; }
        }
        public int SPDataValuesListCount
        {
            get { lock (objSPLock) return SPDataValues.Count; }
        }
        /// <summary>
        /// Estimates the stored bytes as the sum of schema field lengths times the row count for
        /// each entry; entries without a schema add nothing. Example: fields of 4, 8 and 81 bytes
        /// with 10 rows give 93 × 10 = 930.
        /// </summary>
        public int DataValuesListSize
        {
            get
            {
                int size = 0;
                lock (objLock)
                {
                    int recordsize = 0;
                    // recordsize is reset for each entry so that schemas do not add up across
                    // handles.
                    foreach (DBDataInfo info in DataValues.Values)
                    {
                        if (info.Schema != null)
                        {
                            recordsize = 0;
                            foreach (ST_SchemaValue value in info.Schema)
                            {
                                recordsize += value.nLength;
                            }
                            size += recordsize * info.Data.Count;
                        }
                    }
                }
                return size;
            }
        }
        /// <summary>
        /// Adds up the Size of every pending per-task record.
        /// </summary>
        public int SPDataValuesListSize
        {
            get
            {
                int size = 0;
                lock (objSPLock)
                {
                    foreach (KeyValuePair<long, ST_RecordInfo> kvp in SPDataValues.Values)
                    {
                        size += kvp.Value.Size;
                    }
                }
                return size;
            }
        }

        /// <summary>
        /// Weist die übergebenen Werte direkt dem Ausgabe-Array zu.
        /// </summary>
        /// <param name="schemaItems">Das Schema der Datensätze</param>
        /// <param name="startIndex">Start-Index für die zurückgegebenen Datensätze</param>
        /// <param name="recordCount">Anzahl der zurückzugebenden Datensätze</param>
        /// <param name="Data">Datensätze in einer Liste mit Object-Arrays für jeden Datensatz</param>
        /// <param name="Output">Das Objekt in das die Werte übergeben werden</param>
        public void ReadValues(DataSchema schemaItems, uint startIndex, uint recordCount, List<object[]> Data, ref byte[] Output)
        {
            // Offset runs continuously across records, so each record follows the padded end of
            // the one before it.
            uint Offset = 0;
            newObjectFlag = false;
            // schemaItems is indexed with the record index j, so the schema is expected to hold
            // one entry per record.
            for (int j = (int)startIndex; j < startIndex + recordCount; j++)
            {
                if (j >= Data.Count) break; // Besonders wichtig bei der letzten Seite
                // The alignment for a record is the largest elementary field length in its schema,
                // at least 1.
                uint ByteAlign = GetByteAlignment(schemaItems[j].DependentSchemaItems);

                // CopyDatasetToOutput returns the absolute offset after the record, not the record
                // length. The following step pads the offset to the next multiple of
                // ByteAlignment, for example 13 becomes 16 with an alignment of 8.
                uint size = CopyDatasetToOutput(schemaItems[j].DependentSchemaItems, Data[j], ByteAlign, ref Offset, ref Output, false);
                // Bei den Objektfeldern immer am Ende einer Struktur auf das ByteAlignment auffüllen.
                if (((Offset % ByteAlignment) < size) &&
                    (Offset % ByteAlignment != 0))
                {
                    uint diff = Offset % ByteAlignment;
                    Offset += ByteAlignment - diff;
                }
            }
        }

        /// <summary>
        /// Writes document results as raw JSON text, one document per fixed slot. Unknown handles
        /// and non-document types leave Output untouched, and the whole read runs under objLock.
        /// </summary>
        public void ReadRawValuesAsString(uint dataHandle, uint startIndex, uint recordCount, uint dataLength, uint maxDocumentLength,
            int maxStringLength, int maxByteArrayLength, bool dBNullAllowed, string jsonWriterSettings, ref byte[] Output)
        {
            lock (objLock)
            {
                if (this.DataValues.ContainsKey(dataHandle))
                {
                    List<ST_RecordInfo> tmpRecordValues = new List<ST_RecordInfo>();

                    if (this.DataValues[dataHandle].DataInfoType == E_DataInfoType.MongoBson)
                    {
                        List<string> rawValueList = null;
                        // The analyzer is created from the assembly registered for the MongoDb
                        // database type. The caller's JSON settings and limits are applied to it,
                        // rather than the configured ones used by TransformRawToSchema.
                        IBsonAnalyzer analyzer = this._dbTypeAssemblies.Find(d => d.DBType.DBTypeID == (byte)Configuration.BaseObjects.E_DatabaseType.MongoDb).CreateClassInstance<IBsonAnalyzer>("DBBsonAnalyzer");
                        analyzer.JsonWriterSettings = jsonWriterSettings;
                        analyzer.MaxByteArrayLength = maxByteArrayLength;
                        analyzer.MaxStringLength = maxStringLength;
                        // The stored document cursor is kept in the first cell of the first row.
                        if (!analyzer.ConvertFluentFindToRawJson(this.DataValues[dataHandle].Data[0][0], (int)startIndex, (int)recordCount, out rawValueList))
                        {
                            // If the analyzer cannot convert, the stored rows are treated as
                            // ready-made strings. Every column of rows startIndex up to startIndex
                            // + recordCount is taken, and the loop stops at the end of the stored
                            // rows.
                            rawValueList = new List<string>();
                            for (int i = (int)startIndex; i < (startIndex + recordCount); i++)
                            {
                                if (this.DataValues[dataHandle].Data.Count <= i)
                                    break;
                                for (int j = 0; j < this.DataValues[dataHandle].Data[i].Length; j++)
                                {
                                    rawValueList.Add((string)this.DataValues[dataHandle].Data[i][j]);
                                }
                            }
                        }
                        // Each document becomes a one-value record of type String, sized to
                        // maxDocumentLength.
                        foreach (var item in rawValueList)
                        {
                            List<ST_ValueInfo> valueList = new List<ST_ValueInfo>();
                            valueList.Add(DBDataInfo.GetValueInfo(item, (int)maxDocumentLength, 0, "String", maxStringLength, maxByteArrayLength, true));
                            tmpRecordValues.Add(new ST_RecordInfo(valueList));
                        }
                        this.ReadRawValuesInString(tmpRecordValues, maxDocumentLength, ref Output);
                    }
                }
            }
        }
        /// <summary>
        /// Each record starts at a slot boundary of MaxDocumentLength + 1 bytes, whatever its
        /// values' sizes. Example: with a length of 255, three documents start at offsets 0, 256
        /// and 512.
        /// </summary>
        public void ReadRawValuesInString(List<ST_RecordInfo> recordValues, uint MaxDocumentLength, ref byte[] Output)
        {
            uint offset = 0;
            foreach (var record in recordValues)
            {
                int recOffset = 0;
                foreach (var value in record.Values)
                {
                    // The offset is widened to long by the uint and int addition, and Array.CopyTo
                    // throws if the values run past Output's end.
                    value.Value.CopyTo(Output, offset + recOffset);
                    recOffset += value.Size;
                }
                offset += MaxDocumentLength + 1;
            }
        }
        /// <summary>
        /// Diese Funktion ordnet die Daten aus der Liste entsprechend dem Stream an und gibt diesen zurück.
        /// </summary>
        /// <param name="recordValues">Die Records mit dem Inhalt.</param>
        /// <param name="dataLength">Die Länge des Streams.</param>
        /// <param name="Output">Der Stream.</param>
        /// <returns></returns>
        public void ReadValuesOLD(List<ST_RecordInfo> recordValues, uint dataLength, ref byte[] Output)
        {
            // Replaces the caller's array with a new zeroed buffer of dataLength bytes.
            Output = new byte[dataLength];
            try
            {
                // The last argument selects the old byte-stream layout, which adds one extra byte
                // after each byte-stream value. This list overload reports errors through its
                // return value instead of throwing.
                createPLCStream(recordValues, ref Output, 0, true);
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                // The finally block clears the caller's record list whether or not packing
                // succeeded.
                recordValues.Clear();
            }
        }
        /// <summary>
        /// Diese Funktion erstellt den PLC-Stream für alignment 1.
        /// </summary>
        /// <param name="Records">Die zu verarbeitenden Records.</param>
        /// <param name="PLCStream">Der generierte Stream.</param>
        /// <param name="throwException">Gibt an ob Exceptions geschmissen werden sollen.</param>
        /// <returns>Gibt bei einem Fehler true zurück, ansonsten false.</returns>
        private bool createPLCStream(List<ST_RecordInfo> Records, ref byte[] PLCStream, int offset, bool old)
        {
            // Forwards with throwException false: stream errors are reported only through the
            // return value.
            return createPLCStream(Records, ref PLCStream, offset, false, old);
        }
        /// <summary>
        /// Diese Funktion erstellt den PLC-Stream für alignment 1.
        /// </summary>
        /// <param name="Records">Die zu verarbeitenden Records.</param>
        /// <param name="PLCStream">Der generierte Stream.</param>
        /// <param name="offset">Der Offset in den PLC-Stream</param>
        /// <param name="throwException">Gibt an ob Exceptions geschmissen werden sollen.</param>
        /// <returns>Gibt bei einem Fehler true zurück, ansonsten false.</returns>
        private bool createPLCStream(List<ST_RecordInfo> Records, ref byte[] PLCStream, int offset, bool throwException, bool old)
        {
            try
            {
                // Records are packed one after another. The shared pos is advanced by each
                // record's padded length, so the second record starts where the first one's
                // padding ends.
                if (Records.Count > 0)
                {
                    int pos = offset;
                    foreach (ST_RecordInfo Record in Records)
                    {
                        // This per-record overload rethrows, so the first failing record ends the
                        // loop and the catch below decides whether to rethrow.
                        createPLCStream(Record, ref PLCStream, ref pos, old);
                    }
                }
                // A false result means success and a true result means an error occurred, which is
                // the reverse of a usual success flag.
                return false;
            }
            catch
            {
                if (throwException)
                {
                    throw;
                }
                return true;
            }
        }
        /// <summary>
        /// Diese Funktion erstellt den PLC-Stream für alignment 1.
        /// </summary>
        /// <param name="recordValues">Die zu verarbeitenden Records.</param>
        /// <param name="PLCStream">Der generierte Stream.</param>
        /// <param name="pos">Die zurückzugebende Pos im Stream.</param>
        /// <returns>Gibt bei einem Fehler true zurück, ansonsten false.</returns>		
        private bool createPLCStream(ST_RecordInfo Record, ref byte[] PLCStream, int offset, bool old)
        {
            // pos is a local copy, so the caller never sees how far the record advanced.
            int pos = offset;
            return createPLCStream(Record, ref PLCStream, true, ref pos, old);
        }
        /// <summary>
        /// Diese Funktion erstellt den PLC-Stream für alignment 1.
        /// </summary>
        /// <param name="recordValues">Die zu verarbeitenden Records.</param>
        /// <param name="PLCStream">Der generierte Stream.</param>
        /// <param name="pos">Die zurückzugebende Pos im Stream.</param>
        /// <returns>Gibt bei einem Fehler true zurück, ansonsten false.</returns>		
        private bool createPLCStream(ST_RecordInfo Record, ref byte[] PLCStream, ref int pos, bool old)
        {
            // Packs one record with throwException true and advances the caller's pos by the
            // record's padded length.
            return createPLCStream(Record, ref PLCStream, true, ref pos, old);
        }
        /// <summary>
        /// Diese Funktion erstellt den PLC-Stream für alignment 1.
        /// </summary>
        /// <param name="recordValues">Die zu verarbeitenden Records.</param>
        /// <param name="PLCStream">Der generierte Stream.</param>
        /// <param name="offset">Der Offset im PLC-Stream</param>
        /// <param name="throwException">Gibt an ob Exceptions geschmissen werden sollen.</param>
        /// <returns>Gibt bei einem Fehler true zurück, ansonsten false.</returns>		
        private bool createPLCStream(ST_RecordInfo Record, ref byte[] PLCStream, int offset, bool throwException, bool old)
        {
            // Like the overload above, but lets the caller choose whether errors are thrown.
            int pos = offset;
            return createPLCStream(Record, ref PLCStream, throwException, ref pos, old);
        }
        /// <summary>
        /// Core packer for one record. It copies each value's bytes into PLCStream at pos plus the
        /// running length, inserts padding according to ByteAlignment, and on success advances pos
        /// by the total.
        /// </summary>
        private bool createPLCStream(ST_RecordInfo Record, ref byte[] PLCStream, bool throwException, ref int pos, bool old)
        {
            try
            {
                int datalengthPos = 0; // Länge der verarbeiteten Daten
                int subObjectAlignment = 0; // Aktuelle Länge des letzen String Wertes für die Subobject Alignment

                // An empty record writes nothing and leaves pos unchanged.
                if (Record.Values.Count > 0)
                {
                    switch (ByteAlignment)
                    {
                        // With an alignment of 0 or 1 the values are packed back to back with no
                        // padding.
                        case 0:
                        case 1:
                            {
                                for (int i = 0; i < Record.Values.Count; i++)
                                {
                                    Record.Values[i].Value.CopyTo(PLCStream, pos + datalengthPos);
                                    datalengthPos += Record.Values[i].Size;
                                }
                            }
                            break;
                        // For alignments 2, 4 and 8, each standard value is placed at a multiple
                        // of min(its size, ByteAlignment). Example with 8: BYTE at 0, DINT moved
                        // from 1 to 4, LREAL at 8, giving a length of 16. Any other ByteAlignment
                        // value writes nothing for the record.
                        case 2:
                        case 4:
                        case 8:
                            {
                                // The first value always sits at the record start and needs no
                                // padding.
                                Record.Values[0].Value.CopyTo(PLCStream, pos + datalengthPos);
                                datalengthPos += Record.Values[0].Size;
                                // Records whether the last value placed was a string or byte
                                // stream, whose lengths are arbitrary and may leave the position
                                // unaligned.
                                bool subObject = Record.Values[0].Type == E_RecordValueType.e_StringValue || Record.Values[0].Type == E_RecordValueType.e_ByteStreamValue;
                                for (int i = 1; i < Record.Values.Count; i++)
                                {
                                    // Zero-size values are skipped completely, so they neither pad
                                    // nor advance the position.
                                    if (Record.Values[i].Size > 0)
                                    {
                                        switch (Record.Values[i].Type)
                                        {
                                            case E_RecordValueType.e_StringValue:
                                            case E_RecordValueType.e_ByteStreamValue:
                                                subObject = true;
                                                break;
                                            case E_RecordValueType.e_StandardDatatype:
                                                // A standard value aligns to its own size, capped at
                                                // ByteAlignment; a 2-byte INT aligns to 2 even when
                                                // ByteAlignment is 8.
                                                subObjectAlignment = Record.Values[i].Size > ByteAlignment ? ByteAlignment : Record.Values[i].Size;
                                                // After a string or byte stream, the position is
                                                // rounded up before the next standard value, for
                                                // example from 81 to 84 for a DINT.
                                                if (subObject)
                                                {
                                                    datalengthPos += datalengthPos % subObjectAlignment != 0 ? subObjectAlignment - datalengthPos % subObjectAlignment : 0;
                                                    subObject = false;
                                                }
                                                // Rounds up to the value's own alignment; when the
                                                // branch above has already aligned, this adds
                                                // nothing.
                                                if (datalengthPos % subObjectAlignment != 0)
                                                    datalengthPos += subObjectAlignment - datalengthPos % subObjectAlignment;
                                                break;
                                        }
                                        // Strings and byte streams are copied without any padding
                                        // before them.
                                        Record.Values[i].Value.CopyTo(PLCStream, pos + datalengthPos);

                                        // Wenn Var-Länge 0 -> nur 1 Byte = Felddeklaration
                                        // Sonst alignment 1 ohne padding.
                                        if (Record.Values[i].Type == E_RecordValueType.e_ByteStreamValue && old)
                                            datalengthPos += 1;

                                        // The position advances by the value's stated Size, not by
                                        // the length of its byte array.
                                        datalengthPos += Record.Values[i].Size;
                                    }
                                }
                                // Pads the record end to min(MaxValueSize, ByteAlignment), so
                                // records in an array stay aligned. Example: a length of 13 with
                                // an 8-byte maximum becomes 16.
                                subObjectAlignment = Record.MaxValueSize > ByteAlignment ? ByteAlignment : Record.MaxValueSize;
                                if (subObjectAlignment > 0)
                                    datalengthPos += datalengthPos % subObjectAlignment != 0 ? subObjectAlignment - datalengthPos % subObjectAlignment : 0;
                            }
                            break;
                        default:
                            break;
                    }
                }
                // pos is updated only on success; on an exception it keeps its value from before
                // this record.
                pos = pos + datalengthPos;
                return false;
            }
            catch (Exception)
            {
                // With throwException false, errors become a true return value and nothing is
                // written to pos.
                if (throwException)
                {
                    throw;
                }
                return true;
            }
        }

        bool newObjectFlag { get; set; }
        /// <summary>
        /// Finds the alignment of a schema level: the largest Length among PLC elementary types,
        /// searched recursively into ARRAY items. STRUCT and all other type names, strings
        /// included, are ignored, and the result is never below 1. Example: BOOL(1), INT(2),
        /// LREAL(8) gives 8.
        /// </summary>
        private uint GetByteAlignment(DataSchema schema)
        {
            uint result = 1;
            foreach (DataSchemaItem i in schema)
            {
                // Type names are compared in upper case, so "dint" and "DINT" count the same.
                switch (i.TypeName.ToUpper())
                {
                    // PLC Systemdatentypen
                    case "BYTE":
                    case "BOOL":
                    case "LINT":
                    case "DINT":
                    case "SINT":
                    case "UINT":
                    case "REAL":
                    case "WORD":
                    case "INT":
                    case "ULINT":
                    case "UDINT":
                    case "USINT":
                    case "LREAL":
                    case "DWORD":
                    case "LWORD":
                    case "DATETIME":
                        // For these types the Length is treated as the byte size of the value.
                        result = Math.Max(result, (uint)i.Length);
                        break;
                    case "ARRAY":
                        result = Math.Max(result, GetByteAlignment(i.DependentSchemaItems));
                        break;
                    case "STRUCT":
                        break;
                    default:
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Rounds offset up for a value of the given length. A value shorter than the parent
        /// alignment aligns to its own length, which must therefore be nonzero because it is used
        /// as a divisor. Otherwise the offset moves to the next parent boundary only when the
        /// remainder is nonzero and shorter than the value. Examples: offset 5, parent 8, length 4
        /// gives 8; offset 5, parent 4, length 8 gives 8.
        /// </summary>
        private void AlignOffset(ref uint offset, uint parentAlign, uint length)
        {
            if (length < parentAlign)
            {
                if (offset % length != 0)
                {
                    offset += (length - offset % length); // auf Arraylänge aligne - z.b. bool
                }
            }
            else
            {
                uint diff = offset % parentAlign;
                if (diff != 0 && diff < length)
                {
                    offset += parentAlign - (diff); // auf alignment des umgebenen Strukturelements
                }
            }
        }

        /// <summary>
        /// Kopiert das Datenarray anhand des Schemas für den PLC-Stream in das Output-Array.
        /// </summary>
        /// <param name="schema"></param>
        /// <param name="dataset"></param>
        /// <param name="PaddingLimit"></param>
        /// <param name="offset"></param>
        /// <param name="output"></param>
        /// <param name="isArrayOfStruct"></param>
        /// <returns></returns>
        private uint CopyDatasetToOutput(DataSchema schema, object[] dataset, uint ParentHighestByteAlign, ref uint offset, ref byte[] output, bool isArrayOfStruct = false)
        {
            // Walks as many positions as the longer of the dataset and the schema, so schema
            // fields without data still reserve their space.
            for (int i = 0; i < Math.Max(dataset.Length, schema.Count); i++)
            {
                // Fields the PLC structure has no place for are read as remaining data.
                if (schema[i].ValidationState.HasFlag(ValidationResult.Remaining))
                    continue;
                // Fields with dependent items are containers; their data is expected as a nested
                // object array at the same index.
                DataSchema curSchema = schema[i].DependentSchemaItems;
                if (curSchema.Count > 0)
                {
                    // A missing or non-array value for a container writes nothing and does not
                    // advance the offset.
                    object[] curDataset = i < dataset.Length ? dataset[i] as object[] : null;
                    // Arrays and documents are aligned with the parent's alignment, while their
                    // elements use the alignment computed from their own schema.
                    if (schema[i].TypeName.ToUpper() == "ARRAY" ||
                        schema[i].TypeName.ToUpper() == "DOCUMENT")
                    {
                        if (curDataset != null)
                        {
                            AlignOffset(ref offset, ParentHighestByteAlign, (uint)schema[i].Length);
                            uint ElementByteAlign = GetByteAlignment(curSchema);
                            CopyDatasetToOutput(curSchema, curDataset, ElementByteAlign, ref offset, ref output);
                        }
                    }
                    else
                        if (schema[i].TypeName.ToUpper() == "STRUCT")
                    {
                        if (curDataset != null)
                        {
                            // A struct is aligned with its own element alignment rather than the
                            // parent's, and its fields are then copied recursively.
                            uint ElementByteAlign = GetByteAlignment(curSchema);

                            AlignOffset(ref offset, ElementByteAlign, (uint)schema[i].Length);
                            CopyDatasetToOutput(curSchema, curDataset, ElementByteAlign, ref offset, ref output);
                        }
                    }
                }
                else
                {
                    // Leaf field: a present value is converted to bytes with fixed 256-byte string
                    // and byte array limits, independent of the adapter's configured limits.
                    if (i < dataset.Length &&
                        dataset[i] != null)
                    {
                        ST_ValueInfo valueInfo = DBDataInfo.GetValueInfo(dataset[i], schema[i].Length, schema[i].Decimalplaces, schema[i].TypeName, 256, 256, false);

                        // Bounds are checked before alignment, so padding added afterwards is not
                        // part of this check.
                        if ((offset + schema[i].Length) > output.Length) throw new IndexOutOfRangeException("Stream of data is too long for the destination byte array.");
                        // Only fixed-size values are aligned; strings and byte streams follow
                        // directly after the previous field.
                        if (valueInfo.Type != E_RecordValueType.e_ByteStreamValue &&
                            valueInfo.Type != E_RecordValueType.e_StringValue)
                        {
                            AlignOffset(ref offset, ParentHighestByteAlign, (uint)schema[i].Length);

                        }
                        // Copies the converted bytes at the current offset.
                        valueInfo.Value.CopyTo(output, (int)offset);
                        // The offset advances by the schema length, not by the converted byte
                        // count, so each field takes exactly its declared slot.
                        offset += (uint)schema[i].Length;
                    }
                    else
                    {
                        // A null or missing value still reserves its slot, and those bytes are not
                        // written.
                        if ((offset + schema[i].Length) > output.Length) throw new IndexOutOfRangeException("Stream of data is too long for the destination byte array.");
                        // Aligns unless the type name is empty or contains STRING; unlike the
                        // branch above, the check here is by type name rather than by converted
                        // value type.
                        if (schema[i].TypeName != "" &&
                            !schema[i].TypeName.Contains("STRING"))
                        {
                            AlignOffset(ref offset, ParentHighestByteAlign, (uint)schema[i].Length);
                        }
                        offset += (uint)schema[i].Length;
                    }
                }
            }
            // Returns the running absolute offset; callers use it as the position after the
            // record.
            return offset;
        }

        /// <summary>
        /// Turns a document result into a schema and object rows for startIndex and recordCount.
        /// Only MongoBson data is processed; every other type gets null for both outputs.
        /// </summary>
        private void TransformRawToSchema(DBDataInfo dBDataInfo, uint startIndex, uint recordCount, bool validateSchema, uint DataHandle, out DataSchema dataSchema, out List<object[]> data)
        {
            if (dBDataInfo.DataInfoType == E_DataInfoType.MongoBson)
            {
                DataSchema schema;
                List<string> unanalyzedValues = new List<string>();
                // Unlike ReadRawValuesAsString, this uses the configured JSON writer settings and
                // the adapter's own length limits.
                IBsonAnalyzer analyzer = this._dbTypeAssemblies.Find(d => d.DBType.DBTypeID == (byte)Configuration.BaseObjects.E_DatabaseType.MongoDb).CreateClassInstance<IBsonAnalyzer>("DBBsonAnalyzer");
                analyzer.JsonWriterSettings = this._configurationFile.ApplicationSettings.JsonWriterSettings;
                analyzer.MaxByteArrayLength = this.MaxByteArrayLength;
                analyzer.MaxStringLength = this.MaxStringLength;
                // The analyzer reads from the document cursor in the first cell, checks against
                // the stored schema converted by DBConnector, and reports documents it could not
                // place.
                analyzer.ReadAndInterpretValues(dBDataInfo.Data[0][0], (int)startIndex, (int)recordCount, validateSchema, DBConnector.ConvertSchema(dBDataInfo.Schema), out schema, out dataSchema, out data, out unanalyzedValues);
                List<DataSchemaItem> resultSchema = null;
                if (validateSchema)
                    resultSchema = schema;
                // Leftover documents are stored under the handle. Dictionary.Add throws if the
                // handle already has leftovers, so DeleteValidationInfo must run before the same
                // handle is read again.
                if (unanalyzedValues.Any())
                    this.RemainingRawDataValues.Add(DataHandle, unanalyzedValues);
                // The validation results are kept only when validation was requested and the
                // analyzer returned a schema.
                if (validateSchema && resultSchema != null)
                {
                    if (resultSchema.Any())
                        this.AnalyzedDataSchema.Add(DataHandle, resultSchema);
                    // Wraps the result schema in one parent item so issues can be collected from
                    // the whole tree in one call.
                    DataSchemaItem objectSchema = new DataSchemaItem();
                    objectSchema.DependentSchemaItems.AddRange(resultSchema);
                    this.IssueList.Add(DataHandle, new IssueTracker());
                    // Fewer schema entries than requested records means some documents did not get
                    // a schema; this is logged as an Information issue carrying the Error state.
                    if (resultSchema.Count < recordCount)
                    {
                        this.IssueList[DataHandle].Add(new TF6420DBSrv.Data.Issue("Information", ValidationResult.Error, $"SchemaLength({resultSchema.Count}) < RecordCount ({recordCount}) - some documents may remain."));
                    }
                    this.IssueList[DataHandle].AddSchemaIssues(string.Empty, objectSchema);
                }
            }
            else
            {
                // Relational and other types produce no schema and no rows here.
                dataSchema = null;
                data = null;
            }
        }

        /// <summary>
        /// Schema-aware read. Relational handles go to the plain record path, and document handles
        /// go through TransformRawToSchema and CopyDatasetToOutput into returnData.
        /// </summary>
        public void ReadValues(uint dataHandle, uint startIndex, uint recordCount, uint readLenght, int maxStringLength, int maxByteArrayLength, bool dBNULLAllowed, bool validateSchema, List<ST_SchemaValue> schemainfo, byte systemByteAlignment, ref byte[] returnData)
        {
            DBDataInfo dataInfos;
            // The lock covers only the lookup; analysing the documents happens outside it.
            lock (objLock)
            {
                if (!this.DataValues.TryGetValue(dataHandle, out dataInfos))
                    return;
            }
            if (dataInfos.DataInfoType != E_DataInfoType.Relational)
            {
                DBDataInfo dataInfo = null;
                // A caller-supplied schema is applied to a new DBDataInfo that shares the stored
                // rows, leaving the stored schema unchanged.
                if (schemainfo != null)
                {
                    dataInfo = new DBDataInfo(schemainfo, dataInfos.DataInfoType);
                    dataInfo.Data.AddRange(dataInfos.Data);
                }
                else
                {
                    dataInfo = dataInfos;
                }
                DataSchema dataSchema = null;
                List<object[]> data = null;
                // Reading an unknown handle type other than MongoBson yields null data, so the
                // loop below would dereference null; only document handles reach this line in
                // practice if the type is MongoBson.
                this.TransformRawToSchema(dataInfo, startIndex, recordCount, validateSchema, dataHandle, out dataSchema, out data);

                lock (objLock)
                {
                    if (this.DataValues.ContainsKey(dataHandle))
                    {
                        uint offset = 0;
                        // Sets the shared ByteAlignment from the largest field length, capped at
                        // the system alignment; later createPLCStream calls on this instance use
                        // this value too.
                        this.ByteAlignment = (byte)this.GetMaxByteAlignment(dataSchema, systemByteAlignment);

                        this.newObjectFlag = false;
                        // Starts at 0 because startIndex was already applied during the transform,
                        // and stops early when fewer records came back than requested.
                        for (int j = 0; j < recordCount; j++)
                        {
                            if (j >= data.Count)// Besonders wichtig bei der letzten Seite
                                return;
                            // Each record is aligned by its own schema entry, so dataSchema holds
                            // one entry per returned record.
                            uint ByteAlign = GetByteAlignment(dataSchema[j].DependentSchemaItems);

                            // Returns the offset after the record. The step below pads it to the
                            // next multiple of ByteAlignment, for example from 21 to 24 with an
                            // alignment of 8.
                            uint size = CopyDatasetToOutput(dataSchema[j].DependentSchemaItems, data[j], ByteAlign, ref offset, ref returnData);
                            // Bei den Objektfeldern immer am Ende einer Struktur auf das ByteAlignment auffüllen.
                            if (((offset % ByteAlignment) < size) &&
                                (offset % ByteAlignment != 0))
                            {
                                uint diff = (offset % ByteAlignment);
                                offset += ByteAlignment - diff;
                            }
                        }
                    }
                }
            }
            else
            {
                // Relational data ignores validation and schemainfo and uses the stored schema.
                this.ReadValues(dataHandle, startIndex, recordCount, maxStringLength, maxByteArrayLength, dBNULLAllowed, ref returnData);
            }
        }

        /// <summary>
        /// Finds the overall alignment: for each top-level item that has children, the largest
        /// child Length, capped at systemByteAlignment. Items without children reuse the value from
        /// the previous item. Example: children of 1, 4 and 8 with system 4 give 4. If no item has
        /// children the result is 0.
        /// </summary>
        private uint GetMaxByteAlignment(DataSchema schemainfo, byte systemByteAlignment)
        {
            uint result = 0;
            uint curLength = 0;
            foreach (DataSchemaItem schemaItem in schemainfo)
            {
                if (schemaItem.DependentSchemaItems.Count > 0)
                {
                    curLength = this.GetMaxByteAlignmentLevel1(schemaItem.DependentSchemaItems, systemByteAlignment);
                }
                if (result < curLength)
                {
                    if (curLength > systemByteAlignment)
                        result = systemByteAlignment;
                    else
                        result = curLength;
                }
            }
            return result;
        }

        /// <summary>
        /// Largest Length among the direct items, capped at systemByteAlignment; no recursion, and
        /// an empty schema gives 0.
        /// </summary>
        private uint GetMaxByteAlignmentLevel1(DataSchema schemainfo, byte systemByteAlignment)
        {
            uint result = 0;
            uint curLength = 0;
            foreach (DataSchemaItem schemaItem in schemainfo)
            {
                curLength = (uint)schemaItem.Length;
                if (result < curLength)
                {
                    if (curLength > systemByteAlignment)
                        result = systemByteAlignment;
                    else
                        result = curLength;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the leftover documents of a handle as fixed slots of DocumentsSize bytes. It
        /// throws the NoSQL error when the handle has none.
        /// </summary>
        public void ReadRemainingSchema(uint handle, int DocumentsSize, ref byte[] returnData)
        {
            uint offset = 0;

            if (!this.RemainingRawDataValues.ContainsKey(handle))
            {
                throw new TcDBSrvException(new HRESULT(HRESULT.E_Facility.eTcDbSrv_NoSqlDB, false, 51));
            }
            // Capacity equals the total slot size, so GetBuffer returns exactly DocumentsSize
            // times the count bytes, and returnData must be at least that long.
            using (MemoryStream ms = new MemoryStream(DocumentsSize * this.RemainingRawDataValues[handle].Count))
            {
                foreach (string item in this.RemainingRawDataValues[handle])
                {
                    byte[] buffer = AdsProtocolEncoding.Encoding.GetBytes(item);
                    // Text longer than a slot is cut at DocumentsSize bytes, which then leaves no
                    // terminating zero.
                    ms.Write(buffer, 0, Math.Min(buffer.Length, DocumentsSize));
                    // Zero-fills to the slot end. Example: a 30-byte string in a 100-byte slot
                    // gets 70 zeros.
                    while (offset + DocumentsSize > ms.Position)
                    {
                        ms.WriteByte(0x00);
                    }
                    offset += (uint)DocumentsSize;
                }
                ms.GetBuffer().CopyTo(returnData, 0);
            }
        }
        /// <summary>
        /// Serialises the analyzed schema items in NoSQL layout and returns their count; throws an
        /// ADS device error when no analyzed schema exists for the handle.
        /// </summary>
        public void GetValidationDataSchema(uint handle, out int count, ref byte[] returnData)
        {
            // The four bytes added to the capacity are not written, so they stay zero at the end
            // of the buffer returned by GetBuffer.
            int size = 4;
            if (!this.AnalyzedDataSchema.ContainsKey(handle))
            {
                throw new TcDBSrvException(new HRESULT(HRESULT.E_Facility.eTcDBSrv_ADSDev, true, 13));
            }

            foreach (DataSchemaItem item in this.AnalyzedDataSchema[handle])
            {
                ST_SchemaValue schemaValue = new ST_SchemaValue(item);
                size += schemaValue.NoSQLSchemaSize(true);
            }
            using (MemoryStream ms = new MemoryStream(size))
            {
                foreach (DataSchemaItem item in this.AnalyzedDataSchema[handle])
                {
                    TF6420DBSrv.DBFunctions.ST_SchemaValue info = new TF6420DBSrv.DBFunctions.ST_SchemaValue(item);
                    ms.Write(info.GetNoSQLSchemaBytes(), 0, info.NoSQLSchemaSize(true));
                }
                // A null returnData receives the stream's own buffer; otherwise the buffer is
                // copied in, and returnData must then be at least as long as it.
                if (returnData == null)
                    returnData = ms.GetBuffer();
                else
                    ms.GetBuffer().CopyTo(returnData, 0);
            }
            count = this.AnalyzedDataSchema[handle].Count;
        }
        /// <summary>
        /// Writes an Int32 with the total issue count followed by up to 100 issue texts of 256
        /// bytes each. An unknown handle throws KeyNotFoundException from the dictionary.
        /// </summary>
        public void GetValidationIssueData(uint handle, ref byte[] returnData)
        {
            // Capacity is 256 bytes per issue plus 4 for the count, so the copied buffer grows
            // with the total count even when only 100 texts are written.
            using (MemoryStream ms = new MemoryStream(256 * this.IssueList[handle].Items.Count + 4))
            {
                using (BinaryWriter bw = new BinaryWriter(ms, AdsProtocolEncoding.Encoding))
                {
                    // Reset is called on the tracker before its items are counted and written.
                    this.IssueList[handle].Reset();
                    // The count covers all issues, not only the ones written below; example: 150
                    // issues write 150 followed by 100 texts.
                    bw.Write(this.IssueList[handle].Items.Count());
                    for (int i = 0; i < this.IssueList[handle].Items.Count && i < 100; i++)
                    {
                        // Each text is written as a fixed 256-byte PLC string, regardless of its
                        // length.
                        bw.WritePlcAnsiString(this.IssueList[handle].Items[i].ToString(), 256u);
                    }
                    ms.GetBuffer().CopyTo(returnData, 0);
                }
            }
        }

        /// <summary>
        /// Timer callback on a pool thread; removes per-task values whose insertion ticks are more
        /// than 30 seconds old.
        /// </summary>
        private void CheckTimestamp(object obj)
        {
            lock (objSPLock)
            {
                List<uint> del = new List<uint>();
                // The bound uses local time, like AddSPValues, so both sides compare DateTime.Now
                // ticks.
                long bound = DateTime.Now.Subtract(new TimeSpan(0, 0, 30)).Ticks;
                foreach (var value in SPDataValues)
                {
                    if (value.Value.Key < bound)
                    {
                        // The event is raised once per expired entry while objSPLock is held, so
                        // handlers that call back into the per-task methods on another thread will
                        // wait for it.
                        OnValueTimeElapsed();
                        del.Add(value.Key);
                    }
                }
                // Keys are removed after the enumeration ends, because changing the dictionary
                // during foreach would throw.
                foreach (var value in del)
                {
                    try
                    {
                        SPDataValues.Remove(value);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Raised from the timer thread, once for each per-task value that expires unread.
        /// </summary>
        public event EventHandler ValueTimeElapsed;
        /// <summary>
        /// Copies nothing before the null check, so a handler removed between check and call can
        /// still be invoked.
        /// </summary>
        protected void OnValueTimeElapsed()
        {
            if (ValueTimeElapsed != null)
            {
                ValueTimeElapsed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Instance alignment used by the record packer and the schema-based padding. It starts at
        /// 0, which means unpadded packing, until a schema read or a caller sets it.
        /// </summary>
        public byte ByteAlignment { get; set; }
    }
}
