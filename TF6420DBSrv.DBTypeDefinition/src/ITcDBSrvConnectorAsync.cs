using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// The interface to declare the methods which shall connect/cooperate with the TwinCAT DataBase component
    /// </summary>
    public interface ITcDBSrvConnectorAsync
    {
        #region Propertys

        /// <summary>
        /// Storage to set a List of Setting Origins
        /// First: Settings passed by the TwinCAT DatabaseServer (.tcDBTypeDefinition)
        /// Second: Settings are passed by the command string (Cmd-Keywords)
        /// </summary>
        public DBTypeSettings Settings { get; set; }

        #endregion

        #region DBTable Access

        /// <summary>
        /// Function Block to write data into a Data-Table.
        /// </summary>
        /// <param name="tableName">Name of the Table the function should write in.</param>
        /// <param name="writeMode">Type of Write used.
        /// FB-Inputs to write the data:
        ///  "columnList": List of the Column-Names
        ///  "valueList": List of Values</param>
        /// <param name="columnList">List of all column names</param>
        /// <param name="valueList">List of values, if not an array, otherwise a list of lists</param>
        /// <param name="schema">The data <see cref="TF6420DBSrv.DBTypeDefinition.DataSchemaElement"/> schema</param>
        public Task FB_PLCDBWriteAsync(string tableName, WriteMode writeMode, List<string> columnList, List<object> valueList, DataSchema schema, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Function Block to read data from a Data-Table.
        /// </summary>
        /// <param name="tableName">Table name to read the data from</param>
        /// <param name="columnList">List of columns to read the data from</param>
        /// <param name="orderBy">Table column to order the data</param>
        /// <param name="orderType">OrderType ascending or descending
        ///  RingBuffer-Para: orders the data within the Ringbuffer</param>
        /// <param name="filter">Filter function to get only special data</param>
        public Task<(DataSchema schema, List<object[]> data, uint rowCount)> FB_PLCDBReadAsync(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Function Block to create a new Database Table.
        /// </summary>
        /// <param name="tableName">Table name what should be created.</param>
        /// <param name="nameSpace">Selects if a new database will be created or if a database will be used</param>
        /// <param name="paraList"><see cref="TF6420DBSrv.DBTypeDefinition.SQLCommandParameter"/>-List used for SQL command generation</param>
        public Task FB_PLCDBCreate_TableAsync(string tableName, string nameSpace, List<SQLCommandParameter> paraList, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Function Block to create a new Database.
        /// </summary>
        /// <param name="connectionString">Active Connection string to the Database</param>
        /// <param name="databaseName">The names of the new Database</param>
        public Task FB_PLCDBCreate_DatabaseAsync(string connectionString, string databaseName, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Function Block to use raw SQLCommands.
        /// TwinCAT is using their StructureFormat (TF6420) for the data type, which is used for the table columns.
        /// For more information see "TF6420-Database-Server.pdf"
        /// </summary>
        /// <param name="sExpression">The SQL command</param>
        /// <param name="paraList"><see cref="TF6420DBSrv.DBTypeDefinition.SQLCommandParameter"/>-List used for SQL command generation</param>
        public Task<(DataSchema schema, List<object[]> data, uint rowCount)> FB_PLCDBCmdAsync(string sExpression, PLCDBCmdParameterList paraList, System.Threading.CancellationToken cancellationToken);

        #endregion

        #region SQL

        /// <summary>
        /// Returns true if a connection was opened
        /// </summary>
        public bool ConnectionOpen { get; }

        /// <summary>
        /// Opens the connection to the database.
        /// </summary>
        public Task FB_SQLConnection_OpenAsync(string connectionString, int ConnectionTimeout, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Close the database connection.
        /// </summary>
        public Task FB_SQLConnection_CloseAsync(System.Threading.CancellationToken cancellationToken);


        /// <summary>
        /// Sends a SQL Command to the database
        /// </summary>
        /// <param name="sqlCmd"><see cref="TF6420DBSrv.DBTypeDefinition.SQLCommandString"/> SQL-Command</param>
        public Task<(DataSchema schema, List<object[]> data, uint rowCount)> FB_SQLCommandAsync(string sqlCmd, bool returnValuesExpected, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Sends a SQL Command to execute a Stored procedure to the database
        /// It can be used to execute commands like insert etc...
        /// Change the Insert_RB_SPROC.json in the <see cref="ProcessImage.StateData"/>-Structure, by adding a stored procedure and than executed it
        /// </summary>
        public Task<(DataSchema schema, List<object[]> data, uint rowCount, List<ParameterValueInfo> paraValueList)> FB_SQLStoredProcedureAsync(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed,
                                                                                            bool withReturnValues = true, System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Sends a SQL Command to execute a Stored procedure to the database with output parameter as well as data return
        /// </summary>
        /// <param name="procedureName">SQL Command</param>
        /// <param name="paraList"><see cref="TF6420DBSrv.DBTypeDefinition.SQLCommandParameter"/>-List used for SQL command generation</param>
        /// <param name="dbNullAllowed">True if the query is allowed to have null values</param>
        public Task<List<ParameterValueInfo>> FB_SQLStoredProcedureAsync(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed,
                                                                                            System.Threading.CancellationToken cancellationToken = default);
        #endregion

        #region NoSQL
        /// <summary>
        /// This is the only asynchronous NoSQL entry point. Callers that expect no result simply
        /// ignore the returned tuple.
        /// </summary>
        public Task<(DataSchema schema, List<object[]> data, uint rowCount)> FB_NoSQLExecuteQueryAsync(byte[] byteStream, System.Threading.CancellationToken cancellationToken);
        #endregion

        #region Specific PLC-DB Table Access
        /// <summary>
        /// Function Block for the RingBuffer  <see cref="TF6420DBSrv.DBTypeDefinition.RingbufferMode"/> with Time in Seconds
        /// </summary>
        public Task RingBuffer_TimeAsync(string table, TimeSpan ringBuffTime, System.Threading.CancellationToken cancellationToken);


        /// <summary>
        /// Function Block for the RingBuffer  <see cref="TF6420DBSrv.DBTypeDefinition.RingbufferMode"/> with Count (entries)
        /// </summary>
        public Task RingBuffer_CountAsync(string table, uint ringBuffPara, System.Threading.CancellationToken cancellationToken);

        #endregion
        /// <summary>
        /// The WString-Support checks the schema in all FB-functionalities.
        /// Strings will be transformed into PLCDB "WString"-Format (See: TF6420 Documentation - .PDF)
        /// So that MicrosoftSQLServer can read them.
        /// </summary>
        /// <param name="schema">The schema which shall be transformed</param>
        /// <param name="withSizeCheck">The size of the string shall be checked</param>
        /// <param name="MaxStringLength">The maximum size in bytes for one string element</param>
        public Task WStringSupportAsync(DataSchema schema, bool withSizeCheck, int MaxStringLength, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Perform application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose();
    }
}
