/*
 * Registers the Firebird-over-ODBC database type. The constructor creates the Firebird connection
 * string builder and the Firebird SQL command builder, and sets the quoting and row-limit settings
 * used when SQL is generated. It then records the class names of the connector and both builders
 * in a ClassDictionary keyed by ClassType. The overridden properties return a fixed type ID,
 * display name and description.
 */
using System;
using System.Collections.Generic;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    /// <summary>
    /// Database Server extension "Firebird (ODBC)"
    /// </summary>
    public class DBType_Firebird_ODBC : DBType_ODBC
    {
        private ConnectionStringBuilder_Firebird_ODBC connStrBuilder;

        /// <summary>
        /// Constructor
        /// </summary>
        public DBType_Firebird_ODBC()
        {
            this.connStrBuilder = new ConnectionStringBuilder_Firebird_ODBC();
            this.commandBuilder = new SQLCommandBuilder_Firebird_ODBC();
            // The arguments are the double quote as the identifier quote, LIKE as the equals
            // keyword, and FIRST 1 as the limit expression with limitExpAtEnd false. This puts the
            // limit right after SELECT, as CreateCommand_SELECT does with FIRST n.
            this.SQLCmdCharSet = new OdbcCharSet('"', "LIKE", "FIRST 1", false);

            this.ClassNames = new ClassDictionary(new KeyValuePair<ClassType, string>[]
            {   
                new KeyValuePair<ClassType, string>(ClassType.Connector, this.GetType().Name),
                new KeyValuePair<ClassType, string>(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_Firebird_ODBC).Name),
                new KeyValuePair<ClassType, string>(ClassType.CommandBuilder, typeof(SQLCommandBuilder_Firebird_ODBC).Name)
            });
        }

        /// <summary>
        /// Database Type ID
        /// </summary>
        public override int DBTypeID
        {
            get
            {
                return 9;
            }
        }

        /// <summary>
        /// Database Type name
        /// </summary>
        public override string Name
        {
            get
            {
                return "ODBC Firebird";
            }
        }
        /// <summary>
        /// Database Type description
        /// </summary>
        public override string Description
        {
            get
            {
                return "TF6420 Database Server Connector (\"ODBC Firebird\")";
            }
        }
    }
}
