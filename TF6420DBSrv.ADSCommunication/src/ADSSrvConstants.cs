using System;
using SrvErrorHandling = TF6420DBSrv.Errors;

namespace TF6420DBSrv.ADSCommunication
{
    /// <summary>
    /// Every function code below sits at 0x10000000 plus a small offset. Offsets group by area:
    /// 0x1xx configuration, 0x2xx configurator, 0x1xxx SQL, 0x2xxx PLC database, 0x3xxx error log,
    /// 0x4xxx offline log, 0x5xxx symbols, 0x6xxx notifications, 0x7xxx query creator. A new code
    /// must not collide with an existing one unless the two are meant to share a value.
    /// </summary>
    public static class ADSSrvConstants
    {
        #region TcDatabaseServer ADS Port

        //! Port for TcDatabaseServer
        public const ushort ADSSrvPort = 21372;
        
        #endregion

        #region Functions

        #region Configuration functions
        
        /// <summary>
        /// Ads function to add a database configuration
        /// </summary>
        public const uint ADSRDWRT_CONFIGADD = 0x10000000 + 0x100;
        
        /// <summary>
        /// Ads function to delete a database configuration
        /// </summary>
        public const uint ADSRDWRT_CONFIGDELETE = 0x10000000 + 0x101;

        /// <summary>
        /// Ads function to read the Database configuration
        /// </summary>
        public const uint ADSRDWRT_CONFIGREAD = 0x10000000 + 0x102;

        /// <summary>
        /// Ads function to read the configured database symbol list
        /// </summary>
        public const uint ADSRDWRT_CONFIGREADSYMLIST = 0x10000000 + 0x103;

        /// <summary>
        /// Ads function to activate a changed database configuration
        /// </summary>
        public const uint ADSRDWRT_CONFIGACTIVATE = 0x10000000 + 0x104;

        /// <summary>
        /// Ads function to download the Database server configuration and activate it
        /// </summary>
        public const uint ADSRDWRT_CONFIGDOWNLOAD = 0x10000000 + 0x105;

        /// <summary>
        /// Ads function to read the Database configuration in TC2 format
        /// </summary>
        public const uint ADSRDWRT_CONFIGREADBYEDITOR = 0x10000000 + 0x106;

        /// <summary>
        /// Ads function to set configuration parameters like Autostart etc.
        /// </summary>
        public const uint ADSRDWRT_CONFIGADDPARA = 0x10000000 + 0x107;

        #endregion

        #region Configurator functions

        /// <summary>
        /// Ads read function to read the executable Assembly from the target system
        /// </summary>
        public const uint ADSRDWRT_READEXECUTASSEMBLY = 0x10000000 + 0x200;

        /// <summary>
        /// Ads read function to read the configurator components assembly from the target system
        /// </summary>
        public const uint ADSRDWRT_READCONFIGURATORASSEMBLY = 0x10000000 + 0x201;
        
        /// <summary>
        /// Ads function to read ODBC ddriver supported from the target system.
        /// </summary>
        public const uint ADSRDWRT_READODBCDRIVER = 0x10000000 + 0x202;

        /// <summary>
        /// Ads function to read OLEDB Providers supported from the target system.
        /// </summary>
        public const uint ADSRDWRT_READOLEDBPROVIDER = 0x10000000 + 0x203;

        #endregion

        #region SQLDB functions
        
        /// <summary>
        /// Ads function to send a SQL query to any database
        /// </summary>
        public const uint ADSRDWRT_SQLDB = 0x10000000 + 0x1100;

        /// <summary>
        /// Ads function to open a Database connection
        /// </summary>
        public const uint ADSRDWRT_SQLDBCONOPEN = 0x10000000 + 0x1101;

        /// <summary>
        /// Ads function to close a Database connection
        /// </summary>
        public const uint ADSRDWRT_SQLDBCONCLOSE = 0x10000000 + 0x1102;
        
        /// <summary>
        /// Ads function to trigger the execution of a SQL command
        /// </summary>
        public const uint ADSRDWRT_SQLDBCMD = 0x10000000 + 0x1200;

        /// <summary>
        /// Ads function to send a SQL query to any database
        /// </summary>
        public const uint ADSRDWRT_SQLDBCMDNODATARETURN = 0x10000000 + 0x1200 + 0x10;
        
        /// <summary>
        /// Ads function to trigger the execution of a SQL Stored procedure
        /// </summary>
        public const uint ADSRDWRT_SQLDBSP = 0x10000000 + 0x1300;

        /// <summary>
        /// Ads function to trigger the execution of a SQL Stored procedure
        /// </summary>
        public const uint ADSRDWRT_SQLDBSPPARA = 0x10000000 + 0x1301;

        /// <summary>
        /// Ads function to read the return values of the last executed SQL StoredProcedure
        /// </summary>
        public const uint ADSRDWRT_SQLDBSPRETURNVALUES = 0x10000000 + 0x1302;

        /// <summary>
        /// Ads function to trigger the execution of a SQL Stored procedure called from the TwinCAT Configurator
        /// </summary>
        public const uint ADSRDWRT_SQLDBSP_CONFIGURATOR = 0x10000000 + 0x1303;

        /// <summary>
        /// Ads function to trigger the execution of a SQL Stored procedure
        /// </summary>
        public const uint ADSRDWRT_SQLDBSPNODATARETURN = 0x10000000 + 0x1300 + 0x10;

        /// <summary>
        /// Ads function to read the with the last SQL query requested data.  
        /// </summary>
        public const uint ADSRDWRT_SQLDBREADDATA = 0x10000000 + 0x1400;

        /// <summary>
        /// Ads function to trigger reset of the data in the Data buffer
        /// </summary>
        public const uint ADSRDWRT_SQLDBCLEARDATA = 0x10000000 + 0x1401;

        /// <summary>
        /// Ads function to trigger the verification if the data buffer structure has the completing content as the data base table.
        /// </summary>
        public const uint ADSRDWRT_SQLDBVERIFYSTRCT = 0x10000000 + 0x1402;

        /// <summary>
        /// Ads function to trigger the reading of the data form the last DB query as a string.
        /// </summary>
        public const uint ADSRDWRT_READDATAASSTRING = 0x10000000 + 0x1403;

        /// <summary>
        /// Ads function to read the with the last NoSQL query requested data.  
        /// </summary>
        public const uint ADSRDWRT_NOSQLDBREADDATA = 0x10000000 + 0x1404;
        
        /// <summary>
        /// Ads function to get the table schema of a SQL database table. Trigger the execution as well as get the data.
        /// </summary>
        public const uint ADSRDWRT_SQLGETTABLESCHEMA = 0x10000000 + 0x1500;
        
        /// <summary>
        /// Ads function to get the table schema of a SQL database table. Trigger the execution as well as get the data.
        /// </summary>
        public const uint ADSRDWRT_NOSQLGETCOLLECTIONSCHEMA = 0x10000000 + 0x1501;

        #endregion

        #region PLCDB

        /// <summary>
        /// Write the Data into the Database
        /// </summary>
        public const uint ADSRDWRT_PLCDBWRITE = 0x10000000 + 0x2100;
        /// <summary>
        /// Write the Data into the Database with string type extension
        /// </summary>
        public const uint ADSRDWRT_PLCDBWRITESTRCEX = 0x10000000 + 0x2101;
        /// <summary>
        /// Read the Data from the Database
        /// </summary>
        public const uint ADSRDWRT_PLCDBREAD = 0x10000000 + 0x2200;

        /// <summary>
        /// Create the configured Tables and DataBases in the targeted DB Server
        /// </summary>
        public const uint ADSRDWRT_PLCDBCREATE = 0x10000000 + 0x2300;

        /// <summary>
        /// Create the configured Tables in the targeted DB Server
        /// </summary>
        public const uint ADSRDWRT_PLCDBCREATETABLE = 0x10000000 + 0x2301;

        /// <summary>
        /// Create the configured DataBases in the targeted DB Server 
        /// </summary>
        public const uint ADSRDWRT_PLCDBCREATEDATABASE = 0x10000000 + 0x2302;

        /// <summary>
        /// Start or stop the auto logging feature 
        /// </summary>
        public const uint ADSRDWRT_PLCDBAUTOLOG = 0x10000000 + 0x2400;

        /// <summary>
        /// Start or stop the auto logging feature 
        /// </summary>
        public const uint ADSRDWRT_PLCDBAUTOLOGSTATUS = 0x10000000 + 0x2401;

        /// <summary>
        /// PLC database command codes, 0x10002500 and 0x10002501.
        /// </summary>
        public const uint ADSRDWRT_PLCDBCOMMAND        = 0x10000000 + 0x2500;
        public const uint ADSRDWRT_PLCDBCMDEXECUTE   = 0x10000000 + 0x2501;

        /// <summary>
        /// NoSQL commands start at 0x2700, so 0x10002700 is the generic command and 0x10002701
        /// creates a collection.
        /// </summary>
        public const uint ADSRDWRT_NOSQLCMD = 0x10000000 + 0x2700;

        /// <summary>
        /// Sits directly after the NoSQL command code; keep the 0x27xx block free of other
        /// meanings.
        /// </summary>
        public const uint ADSRDWRT_NOSQLCREATECOLLECTION = 0x10000000 + 0x2701;
        #endregion //PLCDB

        #region Error logging
        
        /// <summary>
        /// Write the error log out of the target system into a XML file
        /// </summary>
        public const uint ADSRDWRT_ERRLOGDOWNLOAD = 0x10000000 + 0x3000;

        /// <summary>
        /// Clear gthe Atarget Error log
        /// </summary>
        public const uint ADSRDWRT_ERRLOGCLEAR = 0x10000000 + 0x3001;


        #endregion //Error logging

        #region Offline logging
        
        /// <summary>
        /// Download the Offline logging files from the TC3 targeted device 
        /// </summary>
        public const uint ADSRDWRT_OFFLINELOG = 0x10000000 + 0x4000;

        #endregion //Offline logging

        #region torage reservation ADS commands

        /// <summary>
        /// Symbol loading uses 0x10005000, the first value of the 0x5xxx block.
        /// </summary>
        public const uint ADSREAD_SYMBOLLOAD = 0x10000000 + 0x5000;

        #endregion //torage reservation
        
        #region Service functions

        /// <summary>
        /// Reset Statitic information on the configurator interface
        /// </summary>
        public const uint ADSREAD_RESETSTATISTIC = 0x10000000 + 0x1;


        /// <summary>
        /// Get the version information of the Database Server
        /// </summary>
        public const uint ADSREAD_VERSION = 0x10000000 +0x2;

        /// <summary>
        /// Get the database type extensions of the Database Server
        /// </summary>
        public const uint ADSREAD_DBTYPEEXTENSIONS = 0x10000000 +0x3;


        /// <summary>
        /// Get the generic connection string scription of the Database Server
        /// </summary>
        public const uint ADSREAD_CONNSTRINGSCRIPT = 0x10000000 +0x4;

        /// <summary>
        /// Get the Global configuration
        /// </summary>
        public const uint ADSREAD_GLOBALCONFIG = 0x10000000 +0x110;

        /// <summary>
        /// Read the supported features of the selected database
        /// </summary>
        public const uint ADSREAD_DBTYPESUPPORTINFO = 0x10000000 +0x200;

        /// <summary>
        /// Write the supported features of the selected database
        /// </summary>
        public const uint ADSWRITE_DBTYPESUPPORTINFO = 0x10000000 + 0x200; 
	
		#endregion //Service functions

        #region DataChange Notifications

        /// <summary>
        /// Read the with the last SQL query requested data.  
        /// </summary>
        public const uint ADSRDWRT_SELECTNotification = 0x10000000 + 0x6001;

        /// <summary>
        /// Same value as ADSRDWRT_SELECTNotification (0x10006001); the read/write and notification
        /// paths rely on one shared code, so change both together or neither.
        /// </summary>
        public const uint ADSNOTIFI_SELECTNotification = 0x10000000 + 0x6001;

        /// <summary>
        /// Status of the notification, one above the notification code itself.
        /// </summary>
        public const uint ADSNOTIFI_SELECTNotificationStatus = 0x10000000 + 0x6002;
#endregion // DataChange Notifications

        #region Query Creator

        /// <summary>
        /// Query creator codes start at 0x7001, giving 0x10007001.
        /// </summary>
        public const uint ADSRDWRT_CREATESQLCMD = 0x10000000 + 0x7001;
        #endregion // Query Creator

 #region DBADS_IGrp

        /// <summary>
        /// The DBADS_IGR values are plain decimal numbers and do not carry the 0x10000000 base.
        /// 256, 257 and 258 are 0x100, 0x101 and 0x102, so the XML reload, write and read codes lie
        /// next to each other.
        /// </summary>
        public const uint DBADS_IGR_RELOADXML = 256U;

        public const uint DBADS_IGR_WRITEXML = 257U;

        public const uint DBADS_IGR_READXML = 258U;

        /// <summary>
        /// 512 is 0x200.
        /// </summary>
        public const uint DBADS_IGR_GETSTATE = 512U;

        /// <summary>
        /// Open the database connection specified from the Database connection ID.
        /// </summary>
        /// <remarks>
        /// Before this NGB Read command can be called the Database Connection ID has to be specified in the 
        /// IndexOffset (BaseClass.cs)! 
        /// </remarks>
        public const uint DBADS_IGR_DBCONNOPEN = 768U;

        /// <summary>
        /// Close the database connection specified from the Database connection ID.
        /// </summary>
        /// <remarks>
        /// Before this NGB Read command can be called the Database Connection ID has to be specified in the 
        /// IndexOffset (BaseClass.cs)! 
        /// </remarks>
        public const uint DBADS_IGR_DBCONNCLOSE = 769U;

        /// <summary>
        /// Open the ADS connection specified from the Database ID via the IndexOffset.
        /// </summary>
        /// <remarks>
        /// Before this NGB Read command can be called the Database Connection ID has to be specified in the 
        /// IndexOffset (BaseClass.cs)! 
        /// </remarks>
        public const uint DBADS_IGR_ADSDEVCONNOPEN = 770U;

        /// <summary>
        /// Close the database connection specified from the Database connection ID.
        /// </summary>
        /// <remarks>
        /// Before this NGB Read command can be called the Database Connection ID has to be specified in the 
        /// IndexOffset (BaseClass.cs)! 
        /// </remarks>
        public const uint DBADS_IGR_ADSDEVCONNCLOSE = 771U;

        /// <summary>
        /// Omit a database statement specified by the command id and the database connection id. 
        /// </summary>
        /// <remarks>
        /// Before this NGB Read command can be called the command ID (query) and the Database Connection ID have to be specified in the 
        /// IndexOffset (BaseClass.cs)! 
        /// </remarks>
        public const uint DBADS_IGR_DBSTOREDPROCEDURES = 1024U;

        /// <summary>
        /// Omit a database statement specified by the command id and the database connection id. The answer is returned in a record data area.
        /// </summary>
        /// <remarks>
        /// Before this NGB Read command can be called the command ID (query) and the Database Connection ID have to be specified in the 
        /// IndexOffset (BaseClass.cs)! 
        /// </remarks>
        public const uint DBADS_IGR_DBSTOREDPROCEDURES_RETURNRECORD = 1025U;

        /// <summary>
        /// Omit a database statement specified by the command id and the database connection id. The answer is returned in a record data area.
        /// </summary>
        /// <remarks>
        /// Before this NGB Read command can be called the command ID (query) and the Database Connection ID will be specified in the 
        /// IndexOffset (BaseClass.cs)! The Database records set array will be returned!
        /// </remarks>
        public const uint DBADS_IGR_DBSTOREDPROCEDURES_RETURNRECORDARRAY = 1026U;

        /// <summary>
        /// Start the task.
        /// </summary>
        public const uint DBADS_IGR_START = 65536U;

        /// <summary>
        /// Stop the task.
        /// </summary>
        public const uint DBADS_IGR_STOP = 131072U;

        /// <summary>
        /// Add a Database connection
        /// </summary>
        public const uint DBADS_IGR_DBCONNADD = 196608U;

        /// <summary>
        /// Add an Ads connection
        /// </summary>
        public const uint DBADS_IGR_ADSDEVCONNADD = 196609U;

        /// <summary>
        /// Add an additional parameter (base on the DB Connection ID) for ODBC connection string
        /// </summary>
        public const uint DBADS_IGR_ODBC_DBCONNADD = 196624U;

        /// <summary>
        /// 196865 is 0x30101 and the _NEW variant 196881 is 0x30111, so the two differ by 0x10; the
        /// ADS device variant below is 0x30102.
        /// </summary>
        public const uint DBADS_IGR_GETDBXMLCONFIG = 196865U;

        /// <summary>
        /// Its value is 0x10 above DBADS_IGR_GETDBXMLCONFIG; keep the two distinct.
        /// </summary>
        public const uint DBADS_IGR_GETDBXMLCONFIG_NEW = 196881U;

        /// <summary>
        /// 0x30102, one above the database XML configuration code.
        /// </summary>
        public const uint DBADS_IGR_GETADSDEVXMLCONFIG = 196866U;

        /// <summary>
        /// Write data (write) to independent ADS device.
        /// </summary>
        public const uint DBADS_IGR_DBWRITE = 262144U;

        /// <summary>
        /// Read data (read) from independent ADS device.
        /// </summary>
        public const uint DBADS_IGR_DBREAD = 327680U;

        /// <summary>
        /// Create a Table with a predefined structure by data type.
        /// </summary>
        public const uint DBADS_IGR_DBTABLECREATE = 393216U;

        /// <summary>
        /// Create a Database with a Table on the DBMS server with predefined structure by data type.
        /// </summary>
        public const uint DBADS_IGR_DBCREATE = 458752U;

        /// <summary>
        /// Read data for a "Record_Selected"-Request
        /// </summary>
        public const uint DBADS_IGR_DBRECORDSELECT = 524289U;

        /// <summary>
        /// Insert data for a "Record_Insert"-Request
        /// </summary>
        public const uint DBADS_IGR_DBRECORDINSERT = 524290U;

        /// <summary>
        /// Delete data for a "Record_Delete"-Request
        /// </summary>
        public const uint DBADS_IGR_DBRECORDDELETE = 524291U;

        /// <summary>
        /// Read schema for a "Get_TableSchema"-Request
        /// </summary>
        public const uint DBADS_IGR_DBGETTABLESCHEMA = 524292U;

        /// <summary>
        /// Add an authentification password (base on the DB Connection ID) for ODBC connection string
        /// </summary>
        public const uint DBADS_IGR_DBAUTHENTIFICATIONADD = 589824U;

        #endregion

        #region IndexOffsets for DataSets and schema returned

        /// <summary>
        /// Used as the index offset that chooses which part of a NoSQL result is read. The values
        /// are consecutive from 0, so a new entry should take the next free number.
        /// </summary>
        public enum E_NoSQLResultIdxOffset : uint
        {
            DataResult = 0x00000000,        //! Index Offset to read the query result
            DbDataSchema = 0x00000001,      //! Index Offset to read the database schema
            DbDataSchemaStream = 0x00000002,//! Index Offset to read the database schema stream
            ValidationMergeResult = 0x00000003, //! Index Offset to read the database data suceesfuully validated and merged
            ValidationRemainingData = 0x00000004, //! Index Offset To read the data wasn't suceessfully validated
            /// <summary>
            /// Index offset 5 reads the issues found during validation.
            /// </summary>
            ValidationIssues = 0x00000005,
                
        }


        #endregion
    }
    #endregion
}
