/*
 * Stores live database connector objects of two kinds under randomly drawn 32-bit handles. Callers
 * keep the number, and later look the connector up by its kind or count how many connectors use
 * one database.
 */
using TF6420DBSrv.DatabaseTypes;

namespace TF6420DBSrv.Core.Server
{
    public class DBConnectionList : System.Collections.Concurrent.ConcurrentDictionary<UInt32, Object>
    {
        System.Random r = new Random();
        /// <summary>
        /// Draws keys from 0 up to Int32.MaxValue - 1 and repeats the draw until TryAdd finds an
        /// unused one. The returned handle is therefore unique among current entries and never has
        /// its top bit set; for example, if 42 is already taken, another number is drawn.
        /// </summary>
        public UInt32 Add(Object AsyncDbConnector)
        {
            UInt32 key= 0;
            do
            {
                key = Convert.ToUInt32(r.Next(Int32.MaxValue));
            } while (!this.TryAdd(key, AsyncDbConnector));
            return key;
        }
        /// <summary>
        /// Get the AsyncDBConnector from DBConnectionList
        /// </summary>
        /// <param name="index"></param>
        /// <returns>either the DBConnection or NULL if type missmatch</returns>
        public AsyncDBConnector? GetAsyncDbConnector(uint index)
        {
            if (this.TryGetValue(index, out object? anyObj))
            {
                // Returns null both when the handle is absent and when the stored object is of
                // another kind, such as a DBConnector.
                return anyObj as AsyncDBConnector;
            }
            return null;
        }
        /// <summary>
        /// Get the DBConnector from DBConnectionList
        /// </summary>
        /// <param name="index"></param>
        /// <returns>either the DBConnection or NULL if type missmatch</returns>
        public DBConnector? GetDbConnector(uint index)
        {
            if (this.TryGetValue(index, out object? anyObj))
            {
                return anyObj as DBConnector;
            }
            return null;
        }

        public int DBConnCount(uint dbid)
        {
            int count = 0;
            // Each entry is matched on the DB.ID of its own connector type, and objects of any
            // other type are not counted.
            foreach (var dbCon in this.Values)
            {
                if (dbCon is AsyncDBConnector) 
                {
                    AsyncDBConnector c = (AsyncDBConnector)dbCon;
                    if (c.DB.ID == dbid)
                    { 
                        count = count + 1;
                        continue;
                    }
                }
                else if (dbCon is DBConnector)
                {
                    DBConnector c = (DBConnector)dbCon;
                    if (c.DB.ID == dbid)
                    {
                        count = count + 1;
                        continue;
                    }
                }
            }
            return count;
        }
    }
}
