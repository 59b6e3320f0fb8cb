using System.Data.Common;
using TF6420DBSrv;
using TF6420DBSrv.Data;
using TwinCAT.Ads;

namespace TF6420DBSrv.DatabaseTypes
{
    public abstract class DBFunctionsNoSQL : DBFunctions
    {
        /// <summary>
        /// Query kinds for document database commands; the explicit numbers are the values
        /// exchanged, so existing members must keep them.
        /// </summary>
        public enum E_DocumentDbQueryType
        {
            InsertOne = 1,
            InsertMany = 2,

            UpdateOne = 3,
            UpdateMany = 4,

            Find = 5,

            Aggregation = 6,

            DeleteOne = 7,
            DeleteMany = 8,

            CreateCollection = 9,
            DropCollection = 10
        }

        /// <summary>
        /// Output is passed by ref so the implementation fills the caller's DBDataInfo; rowCount
        /// reports how many rows the command produced.
        /// </summary>
        public abstract void NoSQL_Cmd(byte[] ByteStream, ref DBDataInfo Output, out uint rowCount);
        
        /// <summary>
        /// Die benutzte Datenbankverbindung wird die NoSQL Collection 'collectionName' anlegen,
        /// falls sie noch nicht vorhanden ist.
        /// </summary>
        /// <param name="collectionName">Sammlungsname - z.BSp. "col1"</param>

        public abstract void NoSQL_CreateCollection(string collectionName);

        /// <summary>
        /// Die Schema der Collection zurückgeben
        /// </summary>
        /// <param name="collectionName">Sammlungsname - z.BSp. "col1"</param>
        /// <param name="startIndex">Startindex</param>
        /// <param name="Output">Das Schema als byte[]</param>

        public abstract void NoSQL_CollectionSchema(string collectionName, int startIndex, out byte[] Output);
    
    
    
        /// <summary>
        /// Query kinds for time-series database commands, numbered from 1 like the document kinds.
        /// </summary>
        public enum E_TimeSeriesDbQueryType
        {
            Insert = 1,
            Select = 2,
        }
    }

}
