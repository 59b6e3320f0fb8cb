/*
 * Registers IBM DB2 over ODBC as database type 7. It pairs the DB2 connection string builder with
 * the DB2 SQL command builder and supplies the name and description shown for this type.
 */
using TF6420DBSrv.DBTypeDefinition;

using System.Collections.Generic;
using System.Data.Odbc;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    public class DBType_DB2_ODBC : DBType_ODBC
    {
        // Fields...
        private ConnectionStringBuilder_DB2_ODBC connStrBuilder;

        // Constructors...
        public DBType_DB2_ODBC()
            : base()
        {
            connStrBuilder = new ConnectionStringBuilder_DB2_ODBC();
            commandBuilder = new SQLCommandBuilder_DB2_ODBC();

            // The double quote and the FETCH FIRST row limit match the identifier quoting and
            // limit clause that SQLCommandBuilder_DB2_ODBC writes.
            SQLCmdCharSet = new OdbcCharSet('"', "LIKE", "FETCH FIRST 1 ROWS ONLY", true);

            // GetType().Name reports the runtime class, so a subclass would list its own name as
            // the connector.
            ClassNames = new ClassDictionary(new KeyValuePair<ClassType, string>(ClassType.Connector, GetType().Name),
                                                   new KeyValuePair<ClassType, string>(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_DB2_ODBC).Name),
                                                   new KeyValuePair<ClassType, string>(ClassType.CommandBuilder, typeof(SQLCommandBuilder_DB2_ODBC).Name));
        }

        // Properties...
        public override int DBTypeID { get { return 7; } }
        public override string Name { get { return "ODBC IBM DB2"; } }
        public override string Description {
            get { return "TF6420 Database Server Connector (\"ODBC IBM DB2\")"; }
        }
    }
}
