/*
 * Declares analysis of document query results. It infers a DataSchema from a range of records,
 * builds a schema item from one element, reads values into rows with the leftover raw data, and
 * turns a find result into raw JSON strings. Sources are typed as object.
 */
using System.Collections.Generic;

namespace TF6420DBSrv.DBTypeDefinition
{
    public interface IBsonAnalyzer
    {
        int MaxStringLength { get; set; }
        int MaxByteArrayLength { get; set; }
        string JsonWriterSettings { get; set; }


        DataSchema AnalyzeDataSchema(object data, int startIndex, int count);

        DataSchemaItem CreateSchemaValue(object SourceElement);
        
        void ReadAndInterpretValues(object FindFluent, int startIndex, int count, bool validateSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData);

        /// <summary>
        /// Same as the overload above, plus a validationSchema argument.
        /// </summary>
        void ReadAndInterpretValues(object FindFluent, int startIndex, int count, bool validateSchema, DataSchema validationSchema, out DataSchema ComparedSchemaList, out DataSchema dataSchema, out List<object[]> data, out List<string> RemainingRawData);
        bool ConvertFluentFindToRawJson(object fluent, int startIndex, int recordCount, out List<string> JsonOutput);
    }
}
