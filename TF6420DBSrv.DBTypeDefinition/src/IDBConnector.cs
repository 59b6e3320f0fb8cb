/*
 * Declares the synchronous database connector. It connects with a connection string and command
 * timeout, reads table, command and stored procedure schemas, runs queries and stored procedures,
 * bulk-loads a DataTable, and creates databases and tables. Results come back through out
 * parameters as a DataSchema, rows as object arrays and a row count. Status and data notifications
 * arrive as events.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace TF6420DBSrv.DBTypeDefinition
{
    public interface IDBConnector
    {
        event EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;
        event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;
        event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;
        IConnectionStringBuilder ConnectionStringBuilder { get; }
        ConnectionState State { get; }
        int CommandTimeout { get; }
        void Connect(string connectionString, int CommandTimeout);
        void Disconnect();
        DataSchema GetTableSchema(string tableName);
        DataSchema GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode);
        DataSchema GetCommandSchema(string sqlCmd);
        DataSchema GetSPTableSchema(string procedureName, List<SQLStoredProcedureParameter> paraList);
        void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList);
        /// <summary>
        /// The overload above has no outputs; this one also returns the result schema, rows and row
        /// count.
        /// </summary>
        void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, out DataSchema schema, out List<object[]> data, out uint rowCount);
        void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList);
        void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount);
        /// <summary>
        /// Takes a sample count, a cycle time in milliseconds and a command;
        /// ExecuteQuery_NotificationStop is its counterpart.
        /// </summary>
        void ExecuteQuery_Notification(object statusNotification, object dataNotification, uint sampleCount, uint cycleTime_ms, string sqlCmd);
        void ExecuteQuery_NotificationStop();
        /// <summary>
        /// Takes a connection string of its own, besides the table, the data, the timeout, the
        /// batch size and notifyAfter.
        /// </summary>
        void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter);
        void CreateDatabase(string connectionString, string databaseName);
        void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList);
        void Dispose();
    }
}
