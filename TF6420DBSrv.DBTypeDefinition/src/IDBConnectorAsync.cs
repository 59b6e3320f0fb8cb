/*
 * Declares the task-based counterpart of IDBConnector. Every operation except DisconnectAsync and
 * Dispose accepts a CancellationToken. Results that IDBConnector returns through out parameters
 * come back as named tuples instead: (schema, data, rowCount) for queries, plus paraValueList for
 * stored procedures. It also declares CreateCollectionAsync and GetCollectionSchemaAsync, which
 * IDBConnectorNoSQL declares synchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Data;

namespace TF6420DBSrv.DBTypeDefinition
{
	public interface IDBConnectorAsync
	{
		event EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;
        event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;
        event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;
        IConnectionStringBuilder ConnectionStringBuilder { get; }
        ConnectionState State { get; }
        int CommandTimeout { get; }
        Task ConnectAsync(string connectionString, int CommandTimeout, CancellationToken cancellationToken);
        Task DisconnectAsync();
        Task<DataSchema> GetTableSchemaAsync(string tableName, CancellationToken cancellationToken);
        Task<DataSchema> GetTableSchemaAsync(string tableName, GetTableSchemaMode schemaMode, CancellationToken cancellationToken);
        Task<DataSchema> GetCommandSchemaAsync(string sqlCmd, CancellationToken cancellationToken);
        Task<DataSchema> GetSPTableSchemaAsync(string procedureName, List<SQLStoredProcedureParameter> paraList, CancellationToken cancellationToken);
        /// <summary>
        /// These two overloads differ only by the withReturnData flag.
        /// </summary>
        Task<(DataSchema schema, List<object[]> data, uint rowCount)> ExecuteQueryAsync(string sqlCmd, List<SQLCommandParameter> paraList, bool withReturnData, CancellationToken cancellationToken);
        Task<(DataSchema schema, List<object[]> data, uint rowCount)> ExecuteQueryAsync(string sqlCmd, List<SQLCommandParameter> paraList, CancellationToken cancellationToken);
        /// <summary>
        /// Adds the withReturnData and dbNullAllowed flags to the shorter overload below; both
        /// tuples also return paraValueList.
        /// </summary>
        Task<(DataSchema schema, List<object[]> data, uint rowCount, List<ParameterValueInfo> paraValueList)> ExecuteStoredProcedureAsync(string procedureName, List<SQLStoredProcedureParameter> paraList, bool withReturnData, bool dbNullAllowed, CancellationToken cancellationToken);
        Task<(DataSchema schema, List<object[]> data, uint rowCount, List<ParameterValueInfo> paraValueList)> ExecuteStoredProcedureAsync(string procedureName, List<SQLStoredProcedureParameter> paraList, CancellationToken cancellationToken);
        /// <summary>
        /// Takes a sample count, a cycle time in milliseconds and a command;
        /// ExecuteQuery_NotificationStopAsync is its counterpart.
        /// </summary>
        Task ExecuteQuery_NotificationAsync(object statusNotification, object dataNotification, uint sampleCount, uint cycleTime_ms, string sqlCmd, CancellationToken cancellationToken);
        Task ExecuteQuery_NotificationStopAsync(CancellationToken cancellationToken);
        Task ExecuteQuery_BulkAsync(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter, CancellationToken cancellationToken);
        Task CreateDatabaseAsync(string connectionString, string databaseName, CancellationToken cancellationToken);
        Task CreateTableAsync(string tableName, string nameSpace, List<SQLCommandParameter> paraList, CancellationToken cancellationToken);
        Task CreateCollectionAsync(string connectionString, string collectionName, CancellationToken cancellationToken);
        /// <summary>
        /// Takes a start index like IDBConnectorNoSQL.GetCollectionSchema, but returns the schema
        /// through the task instead of an out parameter.
        /// </summary>
        Task<DataSchema> GetCollectionSchemaAsync(string collectionName, int startIndex, CancellationToken cancellationToken);
        void Dispose();
    }
}
