using MongoDB.Bson;
using System;
using System.Collections.Generic;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.MongoDB
{
    /// <summary>
    /// One document of the metadata collection: the columns a table (collection) was created
    /// with through CreateTable.
    /// </summary>
    public class MongoDBCollectionSchema
    {
        public ObjectId _id;
        public string CollectionName;
        public List<ColumnInfo> columnInfos;
    }

    /// <summary>
    /// Information about one column of a created collection (as DBFunctions.ST_ColumnInfo of the
    /// server).
    /// </summary>
    public class ColumnInfo
    {
        public string Name;
        public ColumnType eColumnType;
        public uint Length;
        public Object Value;

        public ColumnInfo()
        {

        }

        public ColumnInfo(string name, ColumnType eType, uint length, Object val)
        {
            Name = name;
            eColumnType = eType;
            Length = length;
            Value = val;
        }
    }
}
