/*
 * Exposes the ASCII database type to the server as a connector that hands each database operation
 * to one of two handlers. Each call reads Connection_ASCIIFormat from the shared Settings object
 * anew and picks the V1 handler for 1 or the V2 handler for 2. Results and out values come
 * straight from that handler. Assigning Settings is the step that enables dispatch: it passes the
 * object to both handlers and rebuilds the connection-string entries. Handler status and query
 * notifications are re-raised through this object's events, and Dispose releases both handlers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ASCII
{
    /// <summary>
    /// Facade for the ASCII database type. Every operation reads Connection_ASCIIFormat and
    /// forwards to the V1 handler (value 1) or the V2 handler (value 2). With no Settings, or any
    /// other value, calls do nothing. Out parameters then keep their defaults: null, or zero for
    /// row counts.
    /// </summary>
    public class DBType_ASCII: IDBType, IDBConnector, ITcDBSrvConnector
    {
        /// <summary>
        /// Created once in the constructor with the script defaults. The Settings setter later
        /// resets its entries in place, so the instance returned by ConnectionStringBuilder stays
        /// the same.
        /// </summary>
        private ConnectionStringBuilder_ASCII connStrBuilder;
        private ClassDictionary classNames = new ClassDictionary();
        /// <summary>
        /// Both handlers live for the whole lifetime of this object, whichever format is selected.
        /// Settings and Dispose always reach both.
        /// </summary>
        private DBType_ASCII_V1 ASCII_V1      = new DBType_ASCII_V1();
        private DBType_ASCII_V2 ASCII_V2      = new DBType_ASCII_V2();

        /// <summary>
        /// Backing field for Settings. It is null until the setter runs, and every dispatching
        /// member checks it before reading the format.
        /// </summary>
        private DBTypeSettings _Settings;

        public DBType_ASCII()
        {
            connStrBuilder = new ConnectionStringBuilder_ASCII();
            // GetType().Name yields the runtime type name, so a derived class would register its
            // own name as Connector. The other two names are fixed by typeof.
            ClassNames = new ClassDictionary(
                new KeyValuePair<ClassType, string>(ClassType.Connector, GetType().Name),
                new KeyValuePair<ClassType, string>(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_ASCII).Name),
                new KeyValuePair<ClassType, string>(ClassType.CommandBuilder, typeof(SQLCommandBuilder_ASCII).Name));

            // Status events from either handler are re-raised through this object's
            // DBTypeExtensionStatus. The original sender is kept.
            ASCII_V1.DBTypeExtensionStatus      += new EventHandler<DBTypeExtensionStatusEventArgs>(ASCII_DBTypeExtensionStatus);
            ASCII_V2.DBTypeExtensionStatus      += new EventHandler<DBTypeExtensionStatusEventArgs>(ASCII_DBTypeExtensionStatus);
        }

        public int DBTypeID
        {
            get
            {
                // Must match cDBTypeID in ConnectionStringBuilder_ASCII.
                return 3;
            }
        }

        /// <summary>
        /// ToString returns this same text.
        /// </summary>
        public string Name
        {
            get
            {
                return "ASCII DB";
            }
        }

        public string Description
        {
            get
            {
                return "TF6420 Database Server Connector (\"ASCII Database\")";
            }
        }

        /// <summary>
        /// Fixed at false; no setting or handler changes it.
        /// </summary>
        public bool CESupported
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Set in the constructor and set to null by Dispose, so reading it after Dispose gives
        /// null.
        /// </summary>
        public ClassDictionary ClassNames
        {
            get;
            private set;
        }

        /// <summary>
        /// Combines two flags with bitwise OR, one for each connector interface this class
        /// implements besides IDBType.
        /// </summary>
        public DBType_Interface InterfaceType
        {
            get
            {
                return DBType_Interface.IDBConnector | DBType_Interface.ITcDBSrvConnector;
            }
        }

        /// <summary>
        /// Raised only by ASCII_DBTypeExtensionStatus, which both handlers feed from construction
        /// on.
        /// </summary>
        public event EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;

        /// <summary>
        /// Returns the builder created in the constructor. Once Settings has been assigned, its
        /// entries reflect those settings.
        /// </summary>
        public IConnectionStringBuilder ConnectionStringBuilder
        {
            get
            {
                return connStrBuilder;
            }
        }

        /// <summary>
        /// The cmdTimeout is passed to the handler. CommandTimeout on this object is not set here.
        /// </summary>
        public void Connect(string connectionString, int cmdTimeout)
        {
            // The format is looked up on every call and not remembered from Connect. Example:
            // Connect with format 1 opens V1. If Settings is then replaced by one with format 2,
            // Disconnect goes to V2 and V1 is not told.
            if (Settings != null)
            {
                // GetSetting<int> drives the dispatch. Only the values 1 and 2 select a handler.
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.Connect(connectionString, cmdTimeout);
                        break;
                    case 2:
                        ASCII_V2.Connect(connectionString, cmdTimeout);
                        break;
                }
            }
        }

        public void Disconnect()
        {
            // This early return has the same effect as the if-block used elsewhere: a null
            // Settings leaves both handlers untouched.
            if (Settings == null)
                return;
            switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
            {
                case 1:
                    ASCII_V1.Disconnect();
                    break;
                case 2:
                    ASCII_V2.Disconnect();
                    break;
            }
        }

        /// <summary>
        /// Reports Broken, not Closed, when there are no Settings or the format value is not 1 or
        /// 2. ConnectionOpen relies on this to report false.
        /// </summary>
        public System.Data.ConnectionState State
        {
            get
            {
                if (Settings != null)
                {
                    switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                    {
                        case 1:
                            return ASCII_V1.State;
                        case 2:
                            return ASCII_V2.State;
                    }
                }
                // Example: a format value of 0 or 3 matches neither case and ends here.
                return System.Data.ConnectionState.Broken;
            }
        }

        public int CommandTimeout
        {
            get;
            private set;
        }

        /// <summary>
        /// Null is the only value this method produces by itself. Callers must read it as "no
        /// handler selected", not as an empty schema.
        /// </summary>
        public DataSchema GetTableSchema(string tableName)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        return ASCII_V1.GetTableSchema(tableName);
                    case 2:
                        return ASCII_V2.GetTableSchema(tableName);
                }
            }
            return null;
        }

        /// <summary>
        /// getTableSchemaMode is not forwarded. Both overloads give the same result.
        /// </summary>
        public DataSchema GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode)
        {
            return GetTableSchema(tableName);
        }

        /// <summary>
        /// The command text goes to the selected handler unchanged; this class does not parse or
        /// check it.
        /// </summary>
        public DataSchema GetCommandSchema(string sqlCmd)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        return ASCII_V1.GetCommandSchema(sqlCmd);
                    case 2:
                        return ASCII_V2.GetCommandSchema(sqlCmd);
                }
            }
            return null;
        }

        /// <summary>
        /// paraList is passed on as the same list reference, so the caller can see any changes the
        /// handler makes to it.
        /// </summary>
        public DataSchema GetSPTableSchema(string procedureName, List<SQLStoredProcedureParameter> paraList)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        return ASCII_V1.GetSPTableSchema(procedureName, paraList);
                    case 2:
                        return ASCII_V2.GetSPTableSchema(procedureName, paraList);
                }
            }
            return null;
        }

        /// <summary>
        /// Nothing comes back from this overload. The overload with out parameters returns schema,
        /// rows and row count.
        /// </summary>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.ExecuteQuery(sqlCmd, paraList);
                        break;
                    case 2:
                        ASCII_V2.ExecuteQuery(sqlCmd, paraList);
                        break;
                }
            }
        }

        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // Out values are set before the Settings check. C# requires this on every path, and it
            // gives callers null or zero when nothing is dispatched.
            schema = null;
            data = null;
            rowCount = 0;
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.ExecuteQuery(sqlCmd, paraList, out schema, out data, out rowCount);
                        break;
                    case 2:
                        ASCII_V2.ExecuteQuery(sqlCmd, paraList, out schema, out data, out rowCount);
                        break;
                }
            }
        }

        /// <summary>
        /// Both events are raised only through the forwarders that ExecuteQuery_Notification
        /// attaches, so nothing reaches subscribers before the first such call.
        /// </summary>
        public event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;
        public event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;
        /// <summary>
        /// Attaches this object's forwarders to the selected handler's notification events before
        /// starting, so the first notifications are not lost. The forwarders are attached at most
        /// once, however often this method runs.
        /// </summary>
        public void ExecuteQuery_Notification(object statusNotification, object dataNotification, uint sampleCount, uint cycleTime_ms, string sqlCmd)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        {
                            // Removing with a new delegate for the same method and target detaches
                            // a matching subscription, or does nothing if there is none. Paired
                            // with the += below, this keeps exactly one forwarder per event on
                            // this handler. Switching the format later does not detach the
                            // forwarders from the other handler.
                            ASCII_V1.QueryDataNotification -= new EventHandler<QueryDataNotificationEventArgs>(ASCII_QueryDataNotification);
                            ASCII_V1.QueryStatusNotification -= new EventHandler<QueryStatusNotificationEventArgs>(ASCII_QueryStatusNotification);
                            ASCII_V1.QueryDataNotification += new EventHandler<QueryDataNotificationEventArgs>(ASCII_QueryDataNotification);
                            ASCII_V1.QueryStatusNotification += new EventHandler<QueryStatusNotificationEventArgs>(ASCII_QueryStatusNotification);
                            ASCII_V1.ExecuteQuery_Notification(statusNotification, dataNotification, sampleCount, cycleTime_ms, sqlCmd);
                            break;
                        }
                    case 2:
                        {
                            // Same remove-then-add step as the V1 case, applied to V2.
                            ASCII_V2.QueryDataNotification -= new EventHandler<QueryDataNotificationEventArgs>(ASCII_QueryDataNotification);
                            ASCII_V2.QueryStatusNotification -= new EventHandler<QueryStatusNotificationEventArgs>(ASCII_QueryStatusNotification);
                            ASCII_V2.QueryDataNotification += new EventHandler<QueryDataNotificationEventArgs>(ASCII_QueryDataNotification);
                            ASCII_V2.QueryStatusNotification += new EventHandler<QueryStatusNotificationEventArgs>(ASCII_QueryStatusNotification);
                            ASCII_V2.ExecuteQuery_Notification(statusNotification, dataNotification, sampleCount, cycleTime_ms, sqlCmd);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Re-raises the event with the handler as sender. Subscribers see the V1 or V2 instance,
        /// not this object.
        /// </summary>
        private void ASCII_QueryStatusNotification(object sender, QueryStatusNotificationEventArgs e)
        {
            // Without this null check, raising an event that has no subscribers would throw
            // NullReferenceException.
            if (QueryStatusNotification != null)
                QueryStatusNotification(sender, e);
        }

        /// <summary>
        /// Data counterpart of the status forwarder; the handler stays the sender here as well.
        /// </summary>
        private void ASCII_QueryDataNotification(object sender, QueryDataNotificationEventArgs e)
        {
            if (QueryDataNotification != null)
                QueryDataNotification(sender, e);
        }

        /// <summary>
        /// Stops the handler selected at the time of this call. The forwarders attached by
        /// ExecuteQuery_Notification stay attached.
        /// </summary>
        public void ExecuteQuery_NotificationStop()
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.ExecuteQuery_NotificationStop();
                        break;
                    case 2:
                        ASCII_V2.ExecuteQuery_NotificationStop();
                        break;
                }
            }
        }

        /// <summary>
        /// connectionString is passed to the handler separately from the one given to Connect; this
        /// class neither stores nor compares the two.
        /// </summary>
        public void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.ExecuteQuery_Bulk(connectionString, tableName, data, timeout, batchSize, notifyAfter);
                        break;
                    case 2:
                        ASCII_V2.ExecuteQuery_Bulk(connectionString, tableName, data, timeout, batchSize, notifyAfter);
                        break;
                }
            }
        }

        /// <summary>
        /// This form returns only parameter values. The overload below also returns schema, rows
        /// and row count.
        /// </summary>
        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList)
        {
            paraValueList = null;
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.ExecuteStoredProcedure(procedureName, paraList, out paraValueList);
                        break;
                    case 2:
                        ASCII_V2.ExecuteStoredProcedure(procedureName, paraList, out paraValueList);
                        break;
                }
            }
        }

        /// <summary>
        /// All four out values are cleared before dispatch, for the same reason given in
        /// ExecuteQuery.
        /// </summary>
        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList,
            out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            paraValueList = null;
            schema = null;
            data = null;
            rowCount = 0;
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.ExecuteStoredProcedure(procedureName, paraList, out paraValueList, out schema, out data, out rowCount);
                        break;
                    case 2:
                        ASCII_V2.ExecuteStoredProcedure(procedureName, paraList, out paraValueList, out schema, out data, out rowCount);
                        break;
                }
            }
        }

        /// <summary>
        /// FB_PLCDBCreate_Database also routes here, so both paths share the same Settings check
        /// and format dispatch.
        /// </summary>
        public void CreateDatabase(string connectionString, string databaseName)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.CreateDatabase(connectionString, databaseName);
                        break;
                    case 2:
                        ASCII_V2.CreateDatabase(connectionString, databaseName);
                        break;
                }
            }
        }

        /// <summary>
        /// tableName, nameSpace and paraList reach the selected handler unchanged.
        /// </summary>
        public void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.CreateTable(tableName, nameSpace, paraList);
                        break;
                    case 2:
                        ASCII_V2.CreateTable(tableName, nameSpace, paraList);
                        break;
                }
            }
        }

        /// <summary>
        /// Attached to both handlers in the constructor, so status events from the handler that is
        /// not currently selected are forwarded too.
        /// </summary>
        private void ASCII_DBTypeExtensionStatus(object sender, DBTypeExtensionStatusEventArgs e)
        {
            if (DBTypeExtensionStatus != null)
                DBTypeExtensionStatus(sender, e);
        }

        /// <summary>
        /// Assigning Settings hands the same instance to both handlers. It then rebuilds the dialog
        /// entries from it, so the dialog and the handlers agree on separator, format and value
        /// type.
        /// </summary>
        public DBTypeSettings Settings
        {
            get
            {
                return _Settings;
            }
            // The handlers receive the new object before the entries are rebuilt. A null value is
            // passed to both handlers and to ResetEntries as well, and after that every
            // dispatching member does nothing.
            set
            {
                _Settings = value;
                ASCII_V1.Settings                       = _Settings;
                ASCII_V2.Settings                       = _Settings;

                connStrBuilder.ResetEntries(_Settings); 
            }
        }

        #region ITcDBSrvConnector

        /// <summary>
        /// The column and value lists are passed on as separate lists; any pairing between them is
        /// left to the handler.
        /// </summary>
        public void FB_PLCDBWrite(string tableName, WriteMode writeMode, List<string> columnList, List<object> valueList, DataSchema schema)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.FB_PLCDBWrite(tableName, writeMode, columnList, valueList, schema);
                        break;
                    case 2:
                        ASCII_V2.FB_PLCDBWrite(tableName, writeMode, columnList, valueList, schema);
                        break;
                }
            }
        }

        /// <summary>
        /// The out values are cleared before dispatch. The filter list and the ordering strings
        /// pass through unchanged.
        /// </summary>
        public void FB_PLCDBRead(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter,
            out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            rowCount = 0;
            schema = null;
            data = null;
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.FB_PLCDBRead(tableName, columnList, orderBy, orderType, filter, out schema, out data, out rowCount);
                        break;
                    case 2:
                        ASCII_V2.FB_PLCDBRead(tableName, columnList, orderBy, orderType, filter, out schema, out data, out rowCount);
                        break;
                }
            }
        }

        /// <summary>
        /// Same path as CreateTable, including the no-op when no format is selected.
        /// </summary>
        public void FB_PLCDBCreate_Table(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            CreateTable(tableName, nameSpace, paraList);
        }

        /// <summary>
        /// Delegates to CreateDatabase, so the same Settings check and format dispatch apply.
        /// </summary>
        public void FB_PLCDBCreate_Database(string connectionString, string databaseName)
        {
            CreateDatabase(connectionString, databaseName);
        }

        /// <summary>
        /// sExpression and paraList reach the handler unchanged. The out values stay null or zero
        /// when nothing is dispatched.
        /// </summary>
        public void FB_PLCDBCmd(string sExpression, PLCDBCmdParameterList paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            rowCount = 0;
            schema = null;
            data = null;
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.FB_PLCDBCmd(sExpression, paraList, out schema, out data, out rowCount);
                        break;
                    case 2:
                        ASCII_V2.FB_PLCDBCmd(sExpression, paraList, out schema, out data, out rowCount);
                        break;
                }
            }
        }
        #endregion

        #region ITcDBSrvConnector Functionblocks

        public bool ConnectionOpen
        {
            get
            {
                // False whenever State is Broken, which includes the case of no Settings.
                return State == ConnectionState.Open;
            }
        }

        /// <summary>
        /// Inside this method the parameter named CommandTimeout hides the property of the same
        /// name. Its value goes only to Connect and on to the handler.
        /// </summary>
        public void FB_SQLConnection_Open(string connectionString, int CommandTimeout)
        {
            Connect(connectionString, CommandTimeout);
        }

        /// <summary>
        /// Same as Disconnect, including its use of the format value current at call time.
        /// </summary>
        public void FB_SQLConnection_Close()
        {
            Disconnect();
        }

        /// <summary>
        /// Sends no parameters; the handler receives null for paraList.
        /// </summary>
        public void FB_SQLCommand(string sqlCmd)
        {
            ExecuteQuery(sqlCmd, null);
        }

        /// <summary>
        /// Passes null parameters and takes its out values directly from the dispatching
        /// ExecuteQuery overload.
        /// </summary>
        public void FB_SQLCommand(string sqlCmd, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            ExecuteQuery(sqlCmd, null, out schema, out data, out rowCount);
        }

        /// <summary>
        /// dbNullAllowed is forwarded to the handler; ExecuteStoredProcedure takes no such
        /// argument.
        /// </summary>
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed,
            out List<ParameterValueInfo> paraValueList)
        {
            paraValueList = null;
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.FB_SQLStoredProcedure(procedureName, paraList, dbNullAllowed, out paraValueList);
                        break;
                    case 2:
                        ASCII_V2.FB_SQLStoredProcedure(procedureName, paraList, dbNullAllowed, out paraValueList);
                        break;
                }
            }
        }

        /// <summary>
        /// Clears all four out values before dispatch, like the other overloads that return rows.
        /// </summary>
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed,
            out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            paraValueList = null;
            schema = null;
            data = null;
            rowCount = 0;
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.FB_SQLStoredProcedure(procedureName, paraList, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
                        break;
                    case 2:
                        ASCII_V2.FB_SQLStoredProcedure(procedureName, paraList, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
                        break;
                }
            }
        }

        /// <summary>
        /// The handler receives the same byte array; this class does not read it.
        /// </summary>
        public void FB_NoSQLExecuteQuery(byte[] byteStream)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.FB_NoSQLExecuteQuery(byteStream);
                        break;
                    case 2:
                        ASCII_V2.FB_NoSQLExecuteQuery(byteStream);
                        break;
                }
            }
        }

        public void FB_NoSQLExecuteQuery(byte[] byteStream, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            schema = null;
            data = null;
            rowCount = 0;
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.FB_NoSQLExecuteQuery(byteStream, out schema, out data, out rowCount);
                        break;
                    case 2:
                        ASCII_V2.FB_NoSQLExecuteQuery(byteStream, out schema, out data, out rowCount);
                        break;
                }
            }
        }

        /// <summary>
        /// timespan reaches the selected handler unchanged.
        /// </summary>
        public void RingBuffer_Time(string tableName, TimeSpan timespan)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.RingBuffer_Time(tableName, timespan);
                        break;
                    case 2:
                        ASCII_V2.RingBuffer_Time(tableName, timespan);
                        break;
                }
            }
        }

        /// <summary>
        /// ringBuffPara is passed unchanged, and this class gives it no meaning of its own.
        /// </summary>
        public void RingBuffer_Count(string tableName, uint ringBuffPara)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.RingBuffer_Count(tableName, ringBuffPara);
                        break;
                    case 2:
                        ASCII_V2.RingBuffer_Count(tableName, ringBuffPara);
                        break;
                }
            }
        }

        /// <summary>
        /// withSizeCheck and MaxStringLength are forwarded as given.
        /// </summary>
        public void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
            if (Settings != null)
            {
                switch (Settings.GetSetting<int>("Connection_ASCIIFormat"))
                {
                    case 1:
                        ASCII_V1.WStringSupport(schema, withSizeCheck, MaxStringLength);
                        break;
                    case 2:
                        ASCII_V2.WStringSupport(schema, withSizeCheck, MaxStringLength);
                        break;
                }
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Disposes both handlers, because both were created in the constructor whichever format
        /// was in use. ClassNames is null afterwards.
        /// </summary>
        public void Dispose()
        {
            // V1 is disposed before V2. Settings and the connection-string builder are left as
            // they are.
            ASCII_V1.Dispose();
            ASCII_V2.Dispose();
            ClassNames = null;
        }

        #endregion

        #region Object overrides

        public override string ToString()
        {
            // Returns the fixed Name, so lists and logs show "ASCII DB".
            return Name;
        }

        #endregion
    }
}
