namespace TF6420DBSrv.DBTypeExtension.MongoDB
{
    using global::MongoDB.Bson;
    using global::MongoDB.Bson.IO;
    using global::MongoDB.Driver;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using TF6420DBSrv.DBTypeDefinition;

    /// <summary>
    /// DBBsonAnalyzer class implements the Bosn analyzer
    /// </summary>
    public class DBBsonAnalyzer : IBsonAnalyzer
    {

        //------------------------------------------------------------------
        #region --- Declarations ---


        int maxStringLength = 256;
        int maxByteArrayLength = 256;

        /// <summary>
        /// Canonical extended JSON keeps BSON types such as Int64 and dates distinguishable in the
        /// text output.
        /// </summary>
        private JsonWriterSettings jsonWriterSettings = new JsonWriterSettings() { OutputMode = JsonOutputMode.CanonicalExtendedJson };//json output mode
        private Dictionary<string, uint> PlcTypeLengthDictionary = new Dictionary<string, uint>()
            {
                                    { "BOOL", 1 },
                                    { "BYTE", 1 },
                                    { "SINT", 1 },

                                    { "ULINT", 8 },
                                    { "LINT", 8},
                                    { "LWORD", 8},
                                    { "LREAL", 8},

                                    { "UDINT", 4},
                                    { "DINT", 4 },
                                    { "DWORD", 4},
                                    { "REAL", 4},
                                    { "DateTime", 4},
                                    { "DT", 4 },

                                    { "UINT", 2 },
                                    { "INT", 2 },
                                    { "WORD", 2 },

                                    { "OBJECTID",12}

           };
        public const string sRootName = "Root";
        private const string sDocumentType = "STRUCT";
        #endregion

        #region --- Properties ---

        /// <summary>
        /// defines the max string length which are used for SchemaAnalyze
        /// </summary>
        public int MaxStringLength { get { return maxStringLength; } set { maxStringLength = value; } }

        /// <summary>
        /// defines the max byte array length which are used for SchemaAnalyze
        /// </summary>
        public int MaxByteArrayLength { get { return maxByteArrayLength; } set { maxByteArrayLength = value; } }

        /// <summary>
        /// defines Json output mode when parsing from BsonDocument or BsonElement to string
        /// </summary>
        public string JsonWriterSettings
        {
            get { return jsonWriterSettings.OutputMode.ToString(); }
            set
            {
                JsonOutputMode outputSetting;
                // Enum.TryParse accepts any JsonOutputMode member name, matched case-sensitively.
                // It also accepts numeric strings, including numbers that are not defined members.
                if (Enum.TryParse(value, out outputSetting))
                {
                    this.jsonWriterSettings.OutputMode = outputSetting;
                }
                else
                {
                    throw new ArgumentException("Invalid value for OutputMode: " + value);
                }
            }
        }
        #endregion

        //------------------------------------------------------------------
        #region --- Methods ---

        /// <summary>
        /// Analyzes a BsonDocoment and split it in values which match with the schema and the remaining Data
        /// </summary>
        /// <param name="Document">BsonDocument that should be analyzed</param>
        /// <param name="docSchema">DataSchmea for anlyzation of the BsonDocument</param>
        /// <param name="Values">list in which all analyzed Values will be stored</param>
        /// <param name="remainingDocumentData">out parameter in which all remaining data which dosen't match with the DataSchema will be stored</param>
        /// <param name="noDataForSchemaList">out patameter in which all schema items without data in the document will be stored</param>
        public void AnalyzeDocument(BsonDocument Document, DataSchema docSchema, List<object> Values, out List<BsonElement> remainingDocumentData, out DataSchema noDataForSchemaList)
        {
            noDataForSchemaList = new DataSchema();
            remainingDocumentData = new List<BsonElement>();
            List<BsonElement> remainingData = new List<BsonElement>(Document.Elements);

            // Values gets exactly one entry per schema item, either the extracted value or null.
            // That keeps value positions lined up with schema positions.
            for (int i = 0; i < docSchema.Count(); i++)
            {
                int valueCountBefore = Values.Count;
                try
                {
                    // Any is checked before Single so that a missing field is reported instead of
                    // throwing. Single still throws if the document holds the field name more than
                    // once, and the catch below then adds null for that schema item.
                    if (Document.Elements.Any(doc => doc.Name == docSchema[i].ColumnName))
                    {
                        BsonElement element = Document.Elements.Single(doc => doc.Name == docSchema[i].ColumnName);
                        DataSchemaItem schema = docSchema[i];
                        List<BsonElement> remainingElementsForSchema = new List<BsonElement>();
                        AnalyzeElement(element, schema, Values, remainingElementsForSchema);
                        if (remainingElementsForSchema.Count > 0)
                        {
                            BsonDocument remainingElmentValue = new BsonDocument(remainingElementsForSchema);
                            // The part of the element that did not fit is appended under the
                            // element's own name. After the Remove below, the list can hold a new
                            // element with the same name as the original.
                            remainingData.AddRange(remainingElmentValue);
                        }

                        // The matched element is removed from the leftovers. Only the part that
                        // did not fit the schema, added just above, stays in the remaining data.
                        remainingData.Remove(element);
                    }
                    else
                    {
                        // A copy is stored so that marking it NotFound does not change the caller's
                        // schema item.
                        DataSchemaItem noDataItem = docSchema[i].Copy();
                        noDataItem.ValidationState = ValidationResult.NotFound;
                        noDataForSchemaList.Add(noDataItem);
                        // A placeholder null keeps the value index equal to the schema index for a
                        // missing field.
                        Values.Add(null);
                    }
                }
                catch
                {
                    if (Values.Count == valueCountBefore)
                        Values.Add(null);
                }

            }

            remainingDocumentData.AddRange(remainingData);
        }
        #endregion

        //------------------------------------------------------------------
        #region --- Schema analysis ---

        /// <summary>
        /// Analyzes and gets the DataSchema from various sources
        /// </summary>
        /// <param name="data">source data for DataSchema analysis. Currently supported Types are: MongoDB.Driver.IFindFluent&lt;BsonDocument, BsonDocument>; MongoDB.Driver.IAggregateFluent&lt;BsonDocument>; MongoDB.Driver.IAsyncCursor&lt;BsonDocument></param>
        /// <returns>DataSchema</returns>
        public DataSchema AnalyzeDataSchema(object data, int startIndex, int count)
        {

            if (data is IFindFluent<BsonDocument, BsonDocument>)
                return AnalyzeDataSchema(data as IFindFluent<BsonDocument, BsonDocument>, startIndex, count);
            else if (data is IAggregateFluent<BsonDocument>)
                return AnalyzeDataSchema(data as IAggregateFluent<BsonDocument>, startIndex, count);
            else if (data is IAsyncCursor<BsonDocument>)
                return AnalyzeDataSchema(data as IAsyncCursor<BsonDocument>, startIndex, count);

            // Null is returned for any unsupported source type.
            return null;
        }

        /// <summary>
        /// Analyzes and gets the DataSchema from a IFindFluent of BsonDocument
        /// </summary>
        /// <param name="data"></param>
        /// <returns>Data Schema of the source data</returns>
        public DataSchema AnalyzeDataSchema(IFindFluent<BsonDocument, BsonDocument> data, int startIndex, int count)
        {
            DataSchema comparedSchemaList, dataSchema;
            List<object[]> values;
            List<string> remainingRawData;
            // The database applies skip and limit, so ReadDocuments starts at index 0 over the
            // already-trimmed list.
            using (IAsyncCursor<BsonDocument> cursor = data.Skip(startIndex).Limit(count).ToCursor())
            {
                ReadDocuments(cursor.ToList(), 0, count, ReadDocumentsOptions.ReadSchema, null, out comparedSchemaList, out dataSchema, out values, out remainingRawData);
            }
            return dataSchema;
        }

        /// <summary>
        //// Analyzes and gets the DataSchema from a  IAggregateFluent`BsonDocument of BsonDocument
        /// </summary>
        /// <param name="data"></param>
        /// <returns>Data Schema of the source data</returns>
        public DataSchema AnalyzeDataSchema(IAggregateFluent<BsonDocument> data, int startIndex, int count)
        {
            DataSchema comparedSchemaList, dataSchema;
            List<object[]> values;
            List<string> remainingRawData;
            using (IAsyncCursor<BsonDocument> cursor = data.Skip(startIndex).Limit(count).ToCursor())
            {
                ReadDocuments(cursor.ToList(), 0, count, ReadDocumentsOptions.ReadSchema, null, out comparedSchemaList, out dataSchema, out values, out remainingRawData);
            }
            return dataSchema;
        }

        /// <summary>
        /// Analyzes and gets the DataSchema from a  IAsyncCursor`BsonDocument of BsonDocument
        /// </summary>
        /// <param name="data"></param>
        /// <returns>Data Schema of the source data</returns>
        public DataSchema AnalyzeDataSchema(IAsyncCursor<BsonDocument> data, int startIndex, int count)
        {
            DataSchema comparedSchemaList, dataSchema;
            List<object[]> values;
            List<string> remainingRawData;
            // A raw cursor cannot skip on the server, so the whole cursor is read into a list and
            // startIndex is applied while iterating. The cursor is disposed here even though the
            // caller passed it in.
            using (IAsyncCursor<BsonDocument> cursor = data)
            {
                ReadDocuments(cursor.ToList(), startIndex, count, ReadDocumentsOptions.ReadSchema, null, out comparedSchemaList, out dataSchema, out values, out remainingRawData);
            }
            return dataSchema;
        }

        /// <summary>
        /// Analyzes a schema of a bson.net data type: BsonElement or any BsonValue
        /// </summary>
        /// <param name="SourceElement">Data to analyze</param>
        /// <returns>DataSchemaItem</returns>
        public DataSchemaItem CreateSchemaValue(object SourceElement)
        {
            if (SourceElement is BsonElement)
                return CreateSchemaValue((BsonElement)SourceElement);

            else if (SourceElement is BsonValue)
                return CreateSchemaValue(SourceElement as BsonValue);


            return null;

        }
        #endregion

        //------------------------------------------------------------------
        #region --- Private ---

        /// <summary>
        /// Analyze and get the DataSchema from a BsonElement.
        /// </summary>
        /// <param name="SourceElement"></param>
        /// <returns>DataSchema of the BsonElement</returns>
        DataSchemaItem CreateSchemaValue(BsonElement SourceElement)
        {
            // All nested struct and array lengths use a fixed 8-byte alignment. Changing it
            // changes every computed Length and offset the controller side expects.
            int dataAlignment = 8;
            DataSchemaItem temp = new DataSchemaItem();

            temp.ColumnName = SourceElement.Name;
            temp.TypeName = GetTypeStringFromBson(SourceElement.Value);
            // BsonNull has no .NET mapping, so DriverType is left unset for null values.
            if (!(SourceElement.Value is BsonNull))
                temp.DriverType = BsonTypeMapper.MapToDotNetValue(SourceElement.Value).GetType();
            temp.TcDBSrvColumnType = GetColumnTypeFromBson(SourceElement.Value);
            temp.ValidationState = ValidationResult.NotValidated;

            // Scalar sizes come from the controller type table. STRING and BYTE[] take the
            // configurable maximums instead, and any other type name keeps Length 0.
            if (PlcTypeLengthDictionary.ContainsKey(temp.TypeName))
            {
                temp.Length = (int)PlcTypeLengthDictionary[temp.TypeName];
            }
            else if (temp.TypeName == "STRING")
            {
                temp.Length = MaxStringLength;
            }
            else if (temp.TypeName == "BYTE[]")
            {
                temp.Length = MaxByteArrayLength;
            }

            // For documents and arrays, Length starts at 0 and is built only from the children's
            // lengths. The scalar lookup above finds no entry for STRUCT or ARRAY.
            if (SourceElement.Value.BsonType == BsonType.Document)
            {
                foreach (BsonElement element in SourceElement.Value.AsBsonDocument.Elements) //check all elements of the given BsonDocument
                {
                    //and add all elements with their element values as a dependent DataSchemaItem to the lsit
                    temp.DependentSchemaItems.Add(CreateSchemaValue(element));
                }

                //remapping all dependent SchemaItems to get Alilgn, Length and Offset right
                foreach (DataSchemaItem item in temp.DependentSchemaItems)
                {
                    // Packs children like a controller struct with 8-byte alignment. If the room
                    // left in the current 8-byte block is smaller than the next child, the length
                    // is first rounded up to the next multiple of 8. For example, a DINT (4) after
                    // a BOOL (1) pads 1 to 8, giving 12. A BOOL after that fits at 12, giving 13.
                    if (temp.Length % dataAlignment < item.Length)
                    {
                        int overEntry = temp.Length % dataAlignment;
                        if (overEntry > 0)
                            temp.Length += dataAlignment - overEntry;

                    }
                    temp.Length += item.Length;

                }

                // The final padding makes the whole struct a multiple of 8 bytes. The 13 from the
                // example above becomes 16. A document with no children stays at 0.
                int overEntryLastArray = temp.Length % dataAlignment;
                if (overEntryLastArray > 0)
                    temp.Length += dataAlignment - overEntryLastArray;


            }
            else if (SourceElement.Value.BsonType == BsonType.Array)
            {
                BsonArray array = SourceElement.Value.AsBsonArray;

                //read every element value of array and add it to a dependent DataSchemaItem
                for (int i = 0; i < array.Count(); i++)
                {
                    DataSchemaItem item = CreateSchemaValue(array[i]);
                    // An array child gets the parent's name plus an index, such as "values[2]".
                    // The array branch of CreateJsonValue matches its pattern against names of
                    // this form.
                    item.ColumnName = SourceElement.Name + "[" + i.ToString() + "]";
                    temp.DependentSchemaItems.Add(item);
                }

                //remapping all dependent SchemaItems to get Alilgn, Length and Offset right
                foreach (DataSchemaItem item in temp.DependentSchemaItems)
                {
                    // This uses the same 8-byte packing as the document branch, so each array
                    // element is laid out like an element of a controller array of structs.
                    if (temp.Length % dataAlignment < item.Length)
                    {
                        int overEntry = temp.Length % dataAlignment;
                        if (overEntry > 0)
                            temp.Length += dataAlignment - overEntry;

                    }
                    temp.Length += item.Length;

                }

                int overEntryLastArray = temp.Length % dataAlignment;
                if (overEntryLastArray > 0)
                    temp.Length += dataAlignment - overEntryLastArray;


            }

            return temp;
        }

        /// <summary>
        /// Analyze and get the DataSchema from a BsonValue. Could be a BsonArray or any BsonValue
        /// </summary>
        /// <param name="SourceValue"></param>
        /// <returns></returns>
        DataSchemaItem CreateSchemaValue(BsonValue SourceValue)
        {
            DataSchemaItem temp = new DataSchemaItem();
            int dataAlignment = 8;

            temp.TypeName = GetTypeStringFromBson(SourceValue);
            if (!(SourceValue is BsonNull))
                temp.DriverType = BsonTypeMapper.MapToDotNetValue(SourceValue).GetType();

            temp.TcDBSrvColumnType = GetColumnTypeFromBson(SourceValue);
            temp.ValidationState = ValidationResult.NotValidated;


            if (SourceValue.BsonType == BsonType.Array)
            {
                BsonArray array = SourceValue.AsBsonArray;

                //read every element value of array and add it to a dependent DataSchemaItem
                for (int i = 0; i < array.Count(); i++)
                {
                    DataSchemaItem item = CreateSchemaValue(array[i]);
                    // A value with no element name is named only by its index, such as "[0]". For
                    // a nested array, the array-of-array children carry no parent name.
                    item.ColumnName = String.Format("[{0}]", i);
                    temp.DependentSchemaItems.Add(item);
                }

                //remapping all dependent SchemaItems to get Alilgn, Length and Offset right
                foreach (DataSchemaItem item in temp.DependentSchemaItems)
                {
                    if (temp.Length % dataAlignment < item.Length)
                    {
                        int overEntry = temp.Length % dataAlignment;
                        if (overEntry > 0)
                            temp.Length += dataAlignment - overEntry;

                    }
                    temp.Length += item.Length;

                }

                int overEntryLastArray = temp.Length % dataAlignment;
                if (overEntryLastArray > 0)
                    temp.Length += dataAlignment - overEntryLastArray;


            }
            else if (SourceValue.BsonType == BsonType.Document)
            {
                foreach (BsonElement element in SourceValue.AsBsonDocument.Elements) //check all elements of the given BsonDocument
                {
                    //and add all elements with their element values as a dependent DataSchemaItem to the lsit
                    temp.DependentSchemaItems.Add(CreateSchemaValue(element));
                }

                //remapping all dependent SchemaItems to get Alilgn, Length and Offset right
                foreach (DataSchemaItem item in temp.DependentSchemaItems)
                {
                    if (temp.Length % dataAlignment < item.Length)
                    {
                        int overEntry = temp.Length % dataAlignment;
                        if (overEntry > 0)
                            temp.Length += dataAlignment - overEntry;

                    }
                    temp.Length += item.Length;

                }

                int overEntryLastArray = temp.Length % dataAlignment;
                if (overEntryLastArray > 0)
                    temp.Length += dataAlignment - overEntryLastArray;
            }
            else
            {
                // Only scalars get their size from the table here. Arrays and documents are sized
                // by the packing loops above.
                if (PlcTypeLengthDictionary.ContainsKey(temp.TypeName))
                {
                    temp.Length = (int)PlcTypeLengthDictionary[temp.TypeName];
                }
                else if (temp.TypeName == "STRING")
                {
                    temp.Length = MaxStringLength;
                }
                else if (temp.TypeName == "BYTE[]")
                {
                    temp.Length = MaxByteArrayLength;
                }
            }

            return temp;
        }

        /// <summary>
        /// Reads and interprets and gets the corresponding DataSchema and dataValues from a given object
        /// </summary>
        /// <param name="obj">IFindFluent&lt;BsonDocument, BsonDocument>, IAggregateFluent&lt;BsonDocument></param>
        /// <param name="startIndex">Start index</param>
        /// <param name="count">Document count</param>
        /// <param name="out parameter">schema">DataSchema of the retrieved data</param>
        /// <param name="out parameter">dataValues">Data values of the Bson data</param>
        [Obsolete("Obsolete: Use \"void ReadAndInterpretValues(object fluent, int startIndex, int count, bool validateSchema, DataSchema validationSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)\" instead.")]
        public void ReadAndInterpretValues(object fluent, int startIndex, int count, bool validateSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)
        {
            ReadAndInterpretValues(fluent, startIndex, count, validateSchema, (DataSchema)null, out ComparedSchemaList, out dataSchema, out data, out RemainingRawData);
        }

        /// <summary>
        /// Reads and interprets and gets the corresponding DataSchema and dataValues from a IFindFluent&lt;BsonDocument, BsonDocument>
        /// </summary>
        /// <param name="FindFluent">IFindFluent&lt;BsonDocument, BsonDocument> for BsonDocument analysis</param>
        /// <param name="startIndex">Start index</param>
        /// <param name="count">Document count</param>
        /// <param name="out parameter">schema">DataSchema of the retrieved data</param>
        /// <param name="out parameter">dataValues">Data values of the Bson data</param>
        [Obsolete("Obsolete: Use \"void ReadAndInterpretValues(IFindFluent<BsonDocument, BsonDocument> FindFluent, int startIndex, int count, bool validateSchema,DataSchema validationSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)\" instead.")]
        public void ReadAndInterpretValues(IFindFluent<BsonDocument, BsonDocument> FindFluent, int startIndex, int count, bool validateSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)
        {
            ReadAndInterpretValues(FindFluent, startIndex, count, validateSchema, (DataSchema)null, out ComparedSchemaList, out dataSchema, out data, out RemainingRawData);
        }

        /// <summary>
        /// Reads and interprets and gets the corresponding DataSchema and dataValues from a IAggregateFluent&lt;BsonDocument>
        /// </summary>
        /// <param name="AggFluent">IAggregateFluent > BsonDocoument></param>
        /// <param name="startIndex">Start index</param>
        /// <param name="count">Document count</param>
        /// <param name="out parameter">schema">DataSchema of the retrieved data</param>
        /// <param name="out parameter">dataValues">Data values of the Bson data</param>
        [Obsolete("Obsolete: \"void ReadAndInterpretValues(IAggregateFluent<BsonDocument> AggFluent, int startIndex, int count, bool validateSchema, DataSchema validationSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)\" instead.")]
        public void ReadAndInterpretValues(IAggregateFluent<BsonDocument> AggFluent, int startIndex, int count, bool validateSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)
        {
            ReadAndInterpretValues(AggFluent, startIndex, count, validateSchema, (DataSchema)null, out ComparedSchemaList, out dataSchema, out data, out RemainingRawData);
        }

        /// <summary>
        /// Reads and interprets and gets the corresponding DataSchema and dataValues from a string array
        /// </summary>
        /// <param name="docs">string[]</param>
        /// <param name="startIndex">Start index</param>
        /// <param name="count">Document count</param>
        /// <param name="out parameter">schema">DataSchema of the retrieved data</param>
        /// <param name="out parameter">dataValues">Data values of the Bson data</param>
        [Obsolete("Obsolete: \"ReadAndInterpretValues(string[] docs, int startIndex, int count, bool validateSchema, DataSchema validationSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)\" instead.")]
        public void ReadAndInterpretValues(string[] docs, int startIndex, int count, bool validateSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)
        {
            ReadAndInterpretValues(docs, startIndex, count, validateSchema, (DataSchema)null, out ComparedSchemaList, out dataSchema, out data, out RemainingRawData);
        }

        /// <summary>
        /// Reads and interprets and gets the corresponding DataSchema and dataValues from a given object
        /// </summary>
        /// <param name="fluent">IFindFluent&lt;BsonDocument, BsonDocument>, IAggregateFluent&lt;BsonDocument>, string[]</param>
        /// <param name="startIndex">Start index</param>
        /// <param name="count">Record count</param>
        /// <param name="out parameter">schemaedDataSchema">DataSchema of the retrieved data</param>
        /// <param name="out parameter">dataSchema">DataSchema of the retrieved data</param>
        /// <param name="out parameter">data">Data values of the Bson data</param>
        public void ReadAndInterpretValues(object fluent, int startIndex, int count, bool validateSchema, DataSchema validationSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)
        {
            // The out parameters stay null when fluent is none of the supported types.
            ComparedSchemaList = null;
            dataSchema = null;
            data = null;
            RemainingRawData = null;

            if (fluent is IFindFluent<BsonDocument, BsonDocument>)
            {
                ReadAndInterpretValues(fluent as IFindFluent<BsonDocument, BsonDocument>, startIndex, count, validateSchema, validationSchema, out ComparedSchemaList, out dataSchema, out data, out RemainingRawData);
            }
            else if (fluent is IAggregateFluent<BsonDocument>)
            {
                ReadAndInterpretValues(fluent as IAggregateFluent<BsonDocument>, startIndex, count, validateSchema, validationSchema, out ComparedSchemaList, out dataSchema, out data, out RemainingRawData);
            }
            else if (fluent is string[])
            {
                ReadAndInterpretValues(fluent as string[], startIndex, count, validateSchema, validationSchema, out ComparedSchemaList, out dataSchema, out data, out RemainingRawData);
            }
        }

        /// <summary>
        /// Reads and interprets and gets the corresponding DataSchema and dataValues from a IFindFluent&lt;BsonDocument, BsonDocument>
        /// </summary>
        /// <param name="FindFluent">IFindFluent&lt;BsonDocument, BsonDocument> for BsonDocument analysis</param>
        /// <param name="startIndex">Start index</param>
        /// <param name="count">Document count</param>
        /// <param name="out parameter">schemaedDataSchema">DataSchema of the retrieved data</param>
        /// <param name="out parameter">dataSchema">DataSchema of the retrieved data</param>
        /// <param name="out parameter">data">Data values of the Bson data</param>
        public void ReadAndInterpretValues(IFindFluent<BsonDocument, BsonDocument> FindFluent, int startIndex, int count, bool validateSchema, DataSchema validationSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)
        {
            ReadDocumentsOptions options = 0;
            options |= ReadDocumentsOptions.ReadSchema;
            options |= ReadDocumentsOptions.ReadData;

            if (validateSchema)
                options |= ReadDocumentsOptions.ValidateSchema;

            // The query applies paging, so startIndex is not passed again to ReadDocuments.
            // Passing it there would skip twice.
            FindFluent = FindFluent.Skip(startIndex).Limit(count);

            var cursor = FindFluent.ToCursor();

            ReadDocuments(cursor.ToList(), 0, count, options, validationSchema, out ComparedSchemaList, out dataSchema, out data, out RemainingRawData);
        }

        /// <summary>
        /// Reads and interprets and gets the corresponding DataSchema and dataValues from a IAggregateFluent&lt;BsonDocument>
        /// </summary>
        /// <param name="AggFluent">IAggregateFluent&lt;BsonDocument></param>
        /// <param name="startIndex">Start index</param>
        /// <param name="count">Document count</param>
        /// <param name="out parameter">schemaedDataSchema">DataSchema of the retrieved data</param>
        /// <param name="out parameter">dataSchema">DataSchema of the retrieved data</param>
        /// <param name="out parameter">data">Data values of the Bson data</param>
        public void ReadAndInterpretValues(IAggregateFluent<BsonDocument> AggFluent, int startIndex, int count, bool validateSchema, DataSchema validationSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)
        {
            ReadDocumentsOptions options = 0;
            options |= ReadDocumentsOptions.ReadSchema;
            options |= ReadDocumentsOptions.ReadData;

            if (validateSchema)
                options |= ReadDocumentsOptions.ValidateSchema;

            AggFluent = AggFluent.Skip(startIndex).Limit(count);
            var cursor = AggFluent.ToCursor();

            ReadDocuments(cursor.ToList(), 0, count, options, validationSchema, out ComparedSchemaList, out dataSchema, out data, out RemainingRawData);
        }

        /// <summary>
        /// Reads and interprets and gets the corresponding DataSchema and dataValues from a string array
        /// </summary>
        /// <param name="docs">string[]</param>
        /// <param name="startIndex">Start index</param>
        /// <param name="count">Document count</param>
        /// <param name="out parameter">schemaedDataSchema">DataSchema of the retrieved data</param>
        /// <param name="out parameter">dataSchema">DataSchema of the retrieved data</param>
        /// <param name="out parameter">data">Data values of the Bson data</param>
        public void ReadAndInterpretValues(string[] docs, int startIndex, int count, bool validateSchema, DataSchema validationSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)
        {
            ReadDocumentsOptions options = 0;
            options |= ReadDocumentsOptions.ReadSchema;
            options |= ReadDocumentsOptions.ReadData;

            if (validateSchema)
                options |= ReadDocumentsOptions.ValidateSchema;

            List<BsonDocument> bsonDocs = new List<BsonDocument>();

            foreach (string doc in docs)
            {
                BsonDocument bdoc;
                // Strings that fail to parse are dropped without notice. This shifts later
                // documents down, so startIndex and schema positions count only the strings that
                // parsed.
                if (BsonDocument.TryParse(doc, out bdoc))
                {
                    bsonDocs.Add(bdoc);
                }
            }

            ReadDocuments(bsonDocs, startIndex, count, options, validationSchema, out ComparedSchemaList, out dataSchema, out data, out RemainingRawData);
        }


        public bool ConvertFluentFindToRawJson(object fluent, int startIndex, int recordCount, out List<string> JsonOutput)
        {
            object sender = fluent;
            JsonOutput = new List<string>();
            if (fluent is IFindFluent<BsonDocument, BsonDocument>)
            {
                // Paging is done by the query. The returned JSON uses the configured output mode.
                foreach (BsonDocument bdoc in ((sender as IFindFluent<BsonDocument, BsonDocument>).Skip(startIndex).Limit(recordCount).ToCursor().ToList()))
                {
                    JsonOutput.Add(bdoc.ToJson(jsonWriterSettings));
                }
            }
            else if (fluent is IAggregateFluent<BsonDocument>)
            {
                foreach (BsonDocument bdoc in ((sender as IAggregateFluent<BsonDocument>).Skip(startIndex).Limit(recordCount).ToCursor().ToList()))
                {
                    JsonOutput.Add(bdoc.ToJson(jsonWriterSettings));
                }
            }
            else return false;

            return true;
        }

        /// <summary>
        /// Reads and interprets and gets the corresponding DataSchema and dataValues from a List of BsonDocument
        /// </summary>
        /// <param name="bsondocs">List&lt;BsonDocument></param>
        /// <param name="startIndex">Start index</param>
        /// <param name="count">Document count</param>
        /// <param name="options">Defines what should be read</param>
        /// <param name="schema">Validation schema</param>
        /// <param name="dataSchema">DataSchema of the retrieved data</param>
        /// <param name="data">Data values of the Bson data</param>
        private void ReadDocuments(List<BsonDocument> bsondocs, int startIndex, int count, ReadDocumentsOptions options, DataSchema schema, out DataSchema comparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData)
        {
            //create DataSchema
            if (options.HasFlag(ReadDocumentsOptions.ValidateSchema) && schema != null)
                comparedSchemaList = new DataSchema();
            else
                comparedSchemaList = null;

            dataSchema = new DataSchema();
            data = new List<object[]>();
            RemainingRawData = new List<string>();


            //start iteration of all BsonDocuments which fall into start and record count
            int startCounter = 0;
            int CountCounter = 0;
            foreach (BsonDocument doc in bsondocs)
            {
                // When a validation schema is given, documents past its item count are skipped,
                // because each read document is matched with schema[CountCounter]. With a null
                // schema this comparison is false, so every document is read.
                if (schema?.Count <= CountCounter)
                {
                    CountCounter++;
                    continue;
                }
                // Documents before startIndex are skipped here. The query-based callers pass 0
                // because the database has already applied Skip. The string-array and cursor paths
                // rely on this loop instead.
                if (startCounter < startIndex)
                {
                    startCounter++;
                    continue;
                }


                DataSchemaItem docSchemaItem;
                if (options.HasFlag(ReadDocumentsOptions.ReadSchema))
                {
                    //Create DataSchema of one document
                    docSchemaItem = CreateSchemaValue(doc);
                    dataSchema.Add(docSchemaItem);

                    //compare the schema with the given validation schema
                    if (options.HasFlag(ReadDocumentsOptions.ValidateSchema) && schema != null)
                    {
                        // The document item takes the validation item's name so that CompareSchema
                        // matches by position and not by the generated document name.
                        docSchemaItem.ColumnName = schema[CountCounter].ColumnName;

                        DataSchemaItem comparedSchema;
                        SchemaAnalyzer.CompareSchema(schema[CountCounter], docSchemaItem, SchemaAnalyzer.ValidationFlags.e_CheckForNull | SchemaAnalyzer.ValidationFlags.e_CheckForRemaining, out comparedSchema);
                        comparedSchemaList.Add(comparedSchema);
                    }
                }
                else docSchemaItem = null;

                if (options.HasFlag(ReadDocumentsOptions.ReadData))
                {
                    //Anly and create Values from a given BsonDocument
                    List<object> docvalues = new List<object>();
                    List<BsonElement> remainingElements;
                    DataSchema noDataForSchema;
                    DataSchema docDependentSchema;
                    // With no validation schema, values are extracted using the schema just
                    // derived from this same document, so ReadData depends on ReadSchema being set
                    // as well. Otherwise docSchemaItem is null here.
                    if (schema == null)
                        docDependentSchema = docSchemaItem.DependentSchemaItems;
                    else
                        docDependentSchema = schema[CountCounter].DependentSchemaItems;

                    AnalyzeDocument(doc, docDependentSchema, docvalues, out remainingElements, out noDataForSchema);

                    data.Add(docvalues.ToArray());

                    // Leftover JSON is added only for documents that have leftovers.
                    // RemainingRawData is therefore not index-aligned with data.
                    if (remainingElements != null && remainingElements.Any())
                    {
                        BsonDocument remainingData = new BsonDocument(remainingElements);
                        RemainingRawData.Add(remainingData.ToJson(jsonWriterSettings));
                    }

                }

                CountCounter++;

                // count limits how many documents are processed after startIndex. A count of 0
                // still processes the first document, because the check runs after the increment.
                if (CountCounter >= count)
                    break;
            }

            // overgive SchemaList with the Validation
            if (comparedSchemaList != null)
            {
                dataSchema = comparedSchemaList;
            }
            else if (schema != null)
            {
                dataSchema = schema;
            }


        }

        /// <summary>
        /// Analyzes a BsonElement based on its Schema
        /// </summary>
        /// <param name="element">BsonElement for analysis</param>
        /// <param name="elementsSchema">Schema information</param>
        /// <param name="values">list to which the analyzed value is added</param>
        /// <param name="remainingElementsData">remaining element data which couldn't be analyzed</param>
        private void AnalyzeElement(BsonElement element, DataSchemaItem elementsSchema, List<object> values, List<BsonElement> remainingElementsData)
        {
            //Analyze BsonValue within the BsonElement
            BsonValue remainingValue;
            DataSchemaItem noDataForSchema;
            object value = AnalyzeValue(element.Value, elementsSchema, out remainingValue, out noDataForSchema);


            //create BsonElement with remaining BsonValues of the element and add BsonElement to RemainingData
            if (remainingValue != null)
            {
                BsonElement remainingElement = new BsonElement(element.Name, remainingValue);
                remainingElementsData.Add(remainingElement);
            }

            values.Add(value);



        }

        /// <summary>
        /// Analyze the Bsonvalue based on the schema information
        /// </summary>
        /// <param name="value">BsonValue to analyze</param>
        /// <param name="elementsSchema">Schema information</param>
        /// <param name="remainingValuesData">out value: the BsonValue where all  bson values which doesn't match the schema are stored</param>
        /// <param name="noDataForSchema">out value: schema for which no data is available</param>
        /// <returns></returns>
        private object AnalyzeValue(BsonValue value, DataSchemaItem elementsSchema, out BsonValue remainingValuesData, out DataSchemaItem noDataForSchema)
        {
            remainingValuesData = null;
            noDataForSchema = new DataSchemaItem();


            switch (value.BsonType)
            {
                case BsonType.Double:
                    return value.AsDouble;

                case BsonType.Decimal128:
                    // Decimal128 is narrowed to double to fit the LREAL column type. Precision
                    // beyond double is lost.
                    return (double)value.AsDecimal;

                case BsonType.ObjectId:
                    {
                        // The ObjectId is returned as its 12 raw bytes, decoded from the
                        // 24-character hex string two digits at a time. This matches the OBJECTID
                        // length of 12.
                        string hex = value.AsObjectId.ToString();
                        return Enumerable.Range(0, hex.Length)
                                         .Where(s => s % 2 == 0)
                                         .Select(s => Convert.ToByte(hex.Substring(s, 2), 16)).ToArray();
                    }

                case BsonType.Int64:
                    return value.AsInt64;

                case BsonType.DateTime:
                    // DateTime and Timestamp values are converted to the local time of the machine
                    // running the service.
                    return value.ToLocalTime();

                case BsonType.Timestamp:
                    return BsonUtils.ToDateTimeFromMillisecondsSinceEpoch(value.AsBsonTimestamp.Timestamp * 1000L).ToLocalTime();

                case BsonType.Int32:
                    return value.AsInt32;

                case BsonType.Boolean:
                    return value.AsBoolean;

                case BsonType.String:
                    return value.AsString;

                case BsonType.Binary:
                    return value.AsByteArray;

                case BsonType.Undefined:
                case BsonType.RegularExpression:
                case BsonType.JavaScript:
                case BsonType.Symbol:
                case BsonType.JavaScriptWithScope:
                    // These types are returned as their string form where the schema gives them room.
                    return elementsSchema.Length > 0 ? value.ToString() : null;

                case BsonType.Document:
                    {
                        List<object> nestedValues = new List<object>();
                        List<BsonElement> nestedRemainingData;
                        DataSchema nestedNoDataForSchema;

                        // Nested documents are matched against the schema item's own children. The
                        // values come back as a nested object array in schema order.
                        AnalyzeDocument(value.AsBsonDocument, elementsSchema.DependentSchemaItems, nestedValues, out nestedRemainingData, out nestedNoDataForSchema);

                        if (nestedNoDataForSchema.Count > 0)
                        {
                            noDataForSchema = elementsSchema.Copy();
                            noDataForSchema.ValidationState = ValidationResult.NotFound;
                            noDataForSchema.DependentSchemaItems.Clear();
                            noDataForSchema.DependentSchemaItems.AddRange(nestedNoDataForSchema);
                        }

                        if (nestedRemainingData.Count > 0)
                        {
                            BsonDocument remainingDocument = new BsonDocument();
                            remainingDocument.AddRange(nestedRemainingData);
                            remainingValuesData = remainingDocument;
                        }

                        return nestedValues.ToArray();
                    }

                case BsonType.Array:
                    {
                        List<object> nestedArrayValues = new List<object>();
                        BsonArray array = value.AsBsonArray;
                        List<BsonValue> remainingArrayValues = new List<BsonValue>();

                        for (int i = 0; i < array.Count(); i++)
                        {
                            BsonValue arrayElement = array[i];

                            // Array elements beyond the schema's child count are not interpreted
                            // and go straight to the leftover data.
                            if (i >= elementsSchema.DependentSchemaItems.Count())
                            {
                                //if there is no corresponding dependent schema for a given array element, it can be returned directly
                                remainingArrayValues.Add(arrayElement);
                                continue;
                            }

                            BsonValue remainingElementValue;
                            DataSchemaItem noDataForElement;
                            object arrayValue = AnalyzeValue(arrayElement, elementsSchema.DependentSchemaItems[i], out remainingElementValue, out noDataForElement);

                            // Only the last invalid element is kept. Each invalid element replaces
                            // the previous noDataForSchema.
                            if (noDataForElement.ValidationState == ValidationResult.NotFound)
                            {
                                noDataForSchema = elementsSchema.Copy();
                                noDataForSchema.ValidationState = ValidationResult.NotFound;
                                noDataForSchema.DependentSchemaItems.Clear();
                                noDataForSchema.DependentSchemaItems.Add(noDataForElement);
                            }

                            //an empty document keeps the position of the array element
                            if (remainingElementValue != null)
                            {
                                remainingArrayValues.Add(remainingElementValue);
                            }
                            else
                            {
                                // Matched elements with no leftovers still take a slot, so the
                                // leftover array keeps the same index positions as the source
                                // array.
                                remainingArrayValues.Add(new BsonDocument());
                            }

                            nestedArrayValues.Add(arrayValue);
                        }

                        if (remainingArrayValues.Count > 0)
                        {
                            // BsonDocument compares by value, so an all-empty leftover array means
                            // every element fully matched, and no leftover is reported.
                            if (!remainingArrayValues.TrueForAll(v => v == new BsonDocument()))
                            {
                                remainingValuesData = BsonValue.Create(remainingArrayValues);
                            }
                        }

                        return nestedArrayValues.ToArray();
                    }

                // Unhandled BSON types such as Null yield a null value at their position.
                default:
                    return null;
            }
        }


        private string GetTypeStringFromBson(BsonValue SourceValue)
        {
            switch (SourceValue.BsonType)
            {

                case BsonType.Array:
                    return "ARRAY";

                // Binary maps to "BYTE[]", so binary fields are sized as MaxByteArrayLength.
                case BsonType.Binary:
                    return "BYTE[]";

                case BsonType.String:
                    return "STRING";

                case BsonType.Document:
                    return sDocumentType;

                case BsonType.Int32:
                    return "DINT";

                case BsonType.Int64:
                    return "LINT";

                case BsonType.Decimal128:
                    return "LREAL";

                case BsonType.Double:
                    return "LREAL";

                case BsonType.Boolean:
                    return "BOOL";

                case BsonType.DateTime:
                    return "DateTime";

                case BsonType.Timestamp:
                    return "DateTime";

                case BsonType.ObjectId:
                    return "OBJECTID";

                default:
                    // An empty name matches no table entry, so the schema item gets Length 0.
                    return string.Empty;


            }
        }

        private ColumnType GetColumnTypeFromBson(BsonValue SourceValue)
        {
            switch (SourceValue.BsonType)
            {
                case BsonType.Binary:
                    return ColumnType.Binary;

                case BsonType.String:
                    return ColumnType.NText;

                case BsonType.Document:
                    return ColumnType.Struct;

                case BsonType.Int32:
                    return ColumnType.Integer;

                case BsonType.Int64:
                    return ColumnType.BigInt;

                case BsonType.Decimal128:
                    return ColumnType.Float;

                case BsonType.Double:
                    return ColumnType.Float;

                case BsonType.Boolean:
                    return ColumnType.Bit;

                case BsonType.DateTime:
                case BsonType.Timestamp:
                    return ColumnType.DateTime;

                // ObjectId has no column type of its own and is reported as Undefined. Its
                // TypeName OBJECTID still gives it 12 bytes.
                case BsonType.ObjectId:
                    return ColumnType.Undefined;

                case BsonType.Array:
                    return ColumnType.Array;

                default:
                    return ColumnType.Undefined;
            }
        }

        private string CreateJsonValue(DataSchemaItem schemaItem)
        {
            if (schemaItem == null) { return string.Empty; }

            BsonElement be = default(BsonElement);

            // An array with no children, or a struct with no children, leaves be as the default
            // element.
            if (schemaItem.TypeName.ToUpper() == "ARRAY")//for array
            {
                if (schemaItem.DependentSchemaItems.Count() > 0)
                {
                    string pattern = @"\w*(?=\[\d{1,}\])";
                    string arrayName = Regex.Match(schemaItem.DependentSchemaItems.First().ColumnName, pattern).Value;
                    BsonArray arr = new BsonArray();

                    foreach (DataSchemaItem item in schemaItem.DependentSchemaItems)
                    {
                        arr.Add(BsonValue.Create(CreateJsonValue(item)));
                    }


                    be = new BsonElement(schemaItem.ColumnName, arr);
                }
            }
            else if (schemaItem.TypeName.ToUpper() == sDocumentType)//for structs
            {
                if (schemaItem.DependentSchemaItems.Count() > 0)
                {
                    BsonDocument doc = new BsonDocument();

                    foreach (DataSchemaItem item in schemaItem.DependentSchemaItems)
                    {
                        doc.AddRange(BsonDocument.Create(CreateJsonValue(item)));
                    }

                    be = new BsonElement(schemaItem.ColumnName, doc);

                }
            }
            else
            {
                // Scalars are written as name mapped to the type name string, giving a JSON
                // template of the schema and not of the data.
                be = new BsonElement(schemaItem.ColumnName, schemaItem.TypeName);
            }


            return BsonDocument.Create(be).ToJson();
        }


        /// <summary>
        /// These are bit flags meant to be combined. ReadData without ReadSchema and with no
        /// validation schema fails in ReadDocuments.
        /// </summary>
        [System.Flags]
        public enum ReadDocumentsOptions
        {
            ReadSchema = 1,
            ReadData = 2,
            ValidateSchema = 4
        }
        #endregion
    }
}
