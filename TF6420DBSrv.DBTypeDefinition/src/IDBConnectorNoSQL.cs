/*
 * Declares document-database operations: JSON writer settings, reading a collection's schema from
 * a start index, running a query given as a byte array that returns schema, rows and count, and
 * creating a collection.
 */
using System.Collections.Generic;

namespace TF6420DBSrv.DBTypeDefinition
{
    public interface IDBConnectorNoSQL
    {
        public string JsonWriterSettings { set; get; }
        void GetCollectionSchema(string collectionName, int startIndex, out DataSchema schema);
        void ExecuteQuery_NoSQL(byte[] byteStream, out DataSchema schema, out List<object[]> data, out uint rowCount);

        void CreateCollection(string connectionString, string collectionName);

        void Dispose();
    }
}
