/*
 * Connects the generic ODBC connector to a PostgreSQL server and builds the SQL text sent to it.
 * DBType_PostgreSQL_ODBC reads result sets into row arrays plus a column schema, turning char(1)
 * and varchar(5) columns into booleans. After the base wide-string handling, it asks the session
 * for its client_encoding to decide whether string columns become WString.
 * SQLCommandBuilder_PostgreSQL_ODBC maps the shared ColumnType enum to PostgreSQL type names and
 * assembles statements with double-quoted identifiers (EscapeIdentifier) and value literals
 * (FormatValueLiteral, GetColumnsAndValues). The ICommandParameter and condition-list overloads
 * only convert their input to strings and hand it to the string-based overloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Text;

using TF6420DBSrv.DBTypeDefinition;


namespace TF6420DBSrv.DBTypeExtension.ODBC
{
    /// <summary>
    /// Class DBType_PostgreSQL_ODBC
    /// Implements the <see cref="TF6420DBSrv.DBTypeExtension.ODBC.DBType_ODBC" />
    /// </summary>
    /// <seealso cref="TF6420DBSrv.DBTypeExtension.ODBC.DBType_ODBC" />
    public class DBType_PostgreSQL_ODBC : DBType_ODBC
    {
        /// <summary>
        /// The connection string builder
        /// </summary>
        private ConnectionStringBuilder_PostgreSQL_ODBC connStrBuilder;

        /// <summary>
        /// The postgres encoding dictionary
        /// </summary>
        private Dictionary<string, Encoding> PostgresEncodingDict = new Dictionary<string, Encoding> { { "utf8", Encoding.UTF8 }, { "utf16", Encoding.Unicode }, { "unicode", Encoding.Unicode }, { "utf32", Encoding.UTF32 }, { "ucs2", Encoding.Unicode }, { "latin1", Encoding.UTF8 }, { "gbk", Encoding.Unicode } };

        /// <summary>
        /// Initializes a new instance of the <see cref="DBType_PostgreSQL_ODBC"/> class.
        /// </summary>
        public DBType_PostgreSQL_ODBC()
        {
            // ClassNames below registers the type names of these same two builders, so replacing a
            // builder type here means changing that list as well.
            connStrBuilder = new ConnectionStringBuilder_PostgreSQL_ODBC();
            commandBuilder = new SQLCommandBuilder_PostgreSQL_ODBC();

            // Uses the double quote as identifier quote, LIKE as pattern operator and a LIMIT
            // clause, matching the quoting and LIMIT syntax the command builder below emits.
            SQLCmdCharSet = new OdbcCharSet('"', "LIKE", "LIMIT 10", true);

            // GetType().Name takes the runtime type, so a class deriving from this connector
            // registers its own name as Connector.
            ClassNames = new ClassDictionary(new[]
            {
                        new KeyValuePair<ClassType, string>(ClassType.Connector, GetType().Name),
                        new KeyValuePair<ClassType, string>(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_PostgreSQL_ODBC).Name),
                        new KeyValuePair<ClassType, string>(ClassType.CommandBuilder, typeof(SQLCommandBuilder_PostgreSQL_ODBC).Name)
                    });
        }

        /// <summary>
        /// Gets the database type identifier.
        /// </summary>
        /// <value>The database type identifier.</value>
        public override int DBTypeID => 5;
        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public override string Name => "ODBC PostgreSQL";

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>The description.</value>
        public override string Description => "TF6420 Database Server Connector (\"ODBC PostgreSQL\")";

        /// <summary>
        /// Gets the data values.
        /// </summary>
        /// <param name="dr">The dr.</param>
        /// <param name="schema">The schema.</param>
        /// <param name="data">The data.</param>
        /// <param name="rowCount">The row count.</param>
        protected override void GetDataValues(OdbcDataReader dr, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            // The schema is read before any row because the loop below relies on its TypeName
            // values to convert boolean-like strings; rowCount always ends equal to data.Count.
            schema = getTableSchema(dr);
            rowCount = 0;
            data = new List<object[]>();

            while (dr.Read())
            {
                // A new array is needed for every row because each one is kept in data; reusing
                // one array would make every entry refer to the last row read.
                object[] row = new object[dr.FieldCount];
                dr.GetValues(row);

                // The Exists check lets result sets without a Boolean column skip the per-column
                // conversion loop entirely.
                if (schema.Exists(s => s.TypeName == "Boolean"))
                {
                    for (int i = 0; i < schema.Count; i++)
                    {
                        // getTableSchema relabels char(1) and varchar(5) columns as Boolean, but
                        // the driver still hands back their text. Only string values are
                        // converted: "1" becomes true and any other string, such as "0", becomes
                        // false. DBNull values are not strings and stay as they are.
                        if (schema[i].TypeName == "Boolean" && row[i].GetType() == typeof(string))
                        {
                            row[i] = (string)row[i] == "1" ? true : false;
                        }
                    }
                }

                data.Add(row);
                rowCount++;
            }
        }

        /// <summary>
        /// Gets the table schema.
        /// </summary>
        /// <param name="dr">The dr.</param>
        /// <returns>DataSchema.</returns>
        protected override DataSchema getTableSchema(OdbcDataReader dr)
        {

            // Any exception thrown inside the try below is discarded by the empty catch, so
            // callers get the columns added before it, or an empty schema.
            DataSchema schema = new DataSchema();

            try
            {
                using (DataTable schemaTable = dr.GetSchemaTable())
                {

                    // If there is a schema table, get the schema information of each column
                    if (schemaTable != null)
                    {

                        DataSchemaItem item;
                        // Each schema-table row describes one result column, in column order.
                        // Fields are read by position, not by name. The casts show what each
                        // position holds: 0 the column name, 2 an int size, 4 a short scale, 5 a
                        // CLR Type, 6 an OdbcType and 9 a read-only flag.
                        for (int i = 0; i < schemaTable.Rows.Count; i++)
                        {
                            item = new DataSchemaItem();

                            // DBNull is detected by its type name. A DBNull entry leaves the
                            // item's default in place.
                            if (schemaTable.Rows[i].ItemArray[0] != null && schemaTable.Rows[i].ItemArray[0].GetType().Name != "DBNull")
                                item.ColumnName = schemaTable.Rows[i].ItemArray[0].ToString();

                            if (schemaTable.Rows[i].ItemArray[5] != null && schemaTable.Rows[i].ItemArray[5].GetType().Name != "DBNull")
                                item.TypeName = ((Type)schemaTable.Rows[i].ItemArray[5]).Name;

                            if (schemaTable.Rows[i].ItemArray[2] != null && schemaTable.Rows[i].ItemArray[2].GetType().Name != "DBNull")
                                item.Length = (int)schemaTable.Rows[i].ItemArray[2];

                            // A negative size is replaced by configured maxima, but only for
                            // String and Byte[] columns. Strings get one less than
                            // Helper_MaxStringLength (for example, 255 becomes 254). Byte arrays
                            // get Helper_MaxByteArrayLength unchanged. Every other type keeps its
                            // negative length.
                            if (item.Length < 0)
                            {
                                if (item.TypeName == "String")
                                    item.Length = Settings.GetSetting<int>("Helper_MaxStringLength") - 1;
                                else if (item.TypeName == "Byte[]")
                                    item.Length = Settings.GetSetting<int>("Helper_MaxByteArrayLength");
                            }


                            // A missing scale is stored as -1 rather than left at the item's
                            // default.
                            if (schemaTable.Rows[i].ItemArray[4] != null && schemaTable.Rows[i].ItemArray[4].GetType().Name != "DBNull")
                                item.Decimalplaces = (short)schemaTable.Rows[i].ItemArray[4];
                            else
                                item.Decimalplaces = -1;

                            if (schemaTable.Rows[i].ItemArray[9] != null && schemaTable.Rows[i].ItemArray[9].GetType().Name != "DBNull")
                                item.IsReadOnly = (bool)schemaTable.Rows[i].ItemArray[9];


                            if (schemaTable.Rows[i].ItemArray[6] != null && schemaTable.Rows[i].ItemArray[6].GetType().Name != "DBNull")
                                item.DriverType = (OdbcType)schemaTable.Rows[i].ItemArray[6];

                            // Columns of type char(1) or varchar(5) are treated as boolean flags.
                            // They are relabelled Bit/Boolean here so that GetDataValues converts
                            // their values and GetColumnType maps them as Bit.
                            if ((((OdbcType)item.DriverType) == OdbcType.Char && item.Length == 1)
                                || (((OdbcType)item.DriverType) == OdbcType.VarChar && item.Length == 5)
                                )
                            {
                                item.DriverType = OdbcType.Bit;
                                item.TypeName = "Boolean";
                            }

                            // This runs after the relabelling above, so boolean-like columns
                            // receive the column type mapped from OdbcType.Bit.
                            if (item.DriverType != null)
                            {
                                item.TcDBSrvColumnType = GetColumnType((OdbcType)item.DriverType);
                            }

                            schema.Add(item);
                        }
                    }
                }
            }
            catch { }

            return schema;
        }
        #region supportWString

        /// <summary>
        /// Wes the string support.
        /// </summary>
        /// <param name="schema">The schema.</param>
        /// <param name="withSizeCheck">if set to <c>true</c> [with size check].</param>
        /// <param name="MaxStringLength">Maximum length of the string.</param>
        public override void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
            // The base processing runs first. GetColumnEncodings then works from StringColumnList
            // and returns at once when that list is null or empty.
            base.WStringSupport(schema, withSizeCheck, MaxStringLength);
            if (schema != null)
                GetColumnEncodings(schema, Settings.GetSetting<string>("Connection_Database"), withSizeCheck, MaxStringLength);


        }

        /// <summary>
        /// Gets the column encodings.
        /// </summary>
        /// <param name="schema">The schema.</param>
        /// <param name="database">The database.</param>
        /// <param name="withSizeCheck">if set to <c>true</c> [with size check].</param>
        /// <param name="MaxStringLength">Maximum length of the string.</param>
        /// <exception cref="DBTypeException"></exception>
        /// <exception cref="TF6420DBSrv.DBTypeDefinition.DBTypeException"></exception>
        private void GetColumnEncodings(DataSchema schema, string database, bool withSizeCheck, int MaxStringLength)
        {
            // Nothing is queried when there are no string columns to retype.
            if (StringColumnList == null || StringColumnList.Count == 0 || schema == null)
                return;

            try
            {
                using (OdbcCommand cmd = Conn.CreateCommand())
                {
                    // SHOW client_encoding returns a single row and column holding the current
                    // session's encoding name.
                    cmd.CommandText = string.Format("SHOW client_encoding;", new object[] { });
                    cmd.CommandTimeout = CommandTimeout;
                    using (OdbcDataReader dr = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                    {
                        // Only the first row is read. If the reader has no rows, the schema is
                        // left unchanged.
                        dr.Read();
                        if (dr.HasRows)
                        {

                            object[] row = new object[dr.FieldCount];
                            dr.GetValues(row);

                            Encoding enc;
                            // The name is lowercased before lookup, so "UTF8" matches "utf8".
                            // Columns are retyped only for names mapped to Encoding.Unicode in
                            // PostgresEncodingDict: utf16, unicode, ucs2 and gbk. utf8, utf32,
                            // latin1 and unknown names leave the schema as it is.
                            if (PostgresEncodingDict.TryGetValue(((string)row[0]).ToLower(), out enc) && enc == Encoding.Unicode)
                            {
                                for (int i = 0; i < StringColumnList.Count; i++)
                                {
                                    // Each StringColumnList entry carries an Index into schema,
                                    // and that column is retyped as WString.
                                    schema[StringColumnList[i].Index].TypeName = "WString";

                                    // With the size check on, the length grows by one (80 becomes
                                    // 81), but only while it is below MaxStringLength, so a column
                                    // already at the maximum stays there.
                                    if (withSizeCheck && schema[StringColumnList[i].Index].Length < MaxStringLength)
                                    {
                                        schema[StringColumnList[i].Index].Length++;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (OdbcException oex)
            {
                // ODBC errors are rethrown as DBTypeException. It carries the SQLSTATE of the
                // first driver error when there is one, otherwise the numeric ErrorCode as text.
                // Other exceptions pass through unchanged.
                if (oex.Errors != null && oex.Errors.Count > 0)
                {
                    throw new DBTypeException(oex.ErrorCode, oex.Errors[0].SQLState, oex.Message, oex);
                }
                else
                {
                    throw new DBTypeException(oex.ErrorCode, oex.ErrorCode.ToString(), oex.Message, oex);
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Class SQLCommandBuilder_PostgreSQL_ODBC
    /// Implements the <see cref="TF6420DBSrv.DBTypeExtension.ODBC.SQLCommandBuilder_ODBC" />
    /// </summary>
    /// <seealso cref="TF6420DBSrv.DBTypeExtension.ODBC.SQLCommandBuilder_ODBC" />
    public class SQLCommandBuilder_PostgreSQL_ODBC : SQLCommandBuilder_ODBC
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="SQLCommandBuilder_PostgreSQL_ODBC"/> class.
        /// </summary>
        public SQLCommandBuilder_PostgreSQL_ODBC()
        {

            // Overwrites entries of the inherited ColumnTypes table, indexed by ColumnType, with
            // PostgreSQL type names used when building statements. Indexes not listed keep the
            // base values. TinyInt shares smallint. The N-types and _WStr types share text,
            // character and character varying. Image, Binary and VarBinary all map to bytea.
            ColumnTypes[(int)ColumnType.BigInt] = "bigint";
            ColumnTypes[(int)ColumnType.Integer] = "integer";
            ColumnTypes[(int)ColumnType.SmallInt] = "smallint";
            ColumnTypes[(int)ColumnType.TinyInt] = "smallint";
            ColumnTypes[(int)ColumnType.Bit] = "boolean";
            ColumnTypes[(int)ColumnType.Money] = "money";
            ColumnTypes[(int)ColumnType.Float] = "double precision";
            ColumnTypes[(int)ColumnType.Real] = "real";
            ColumnTypes[(int)ColumnType.DateTime] = "timestamp";
            ColumnTypes[(int)ColumnType.NText] = "text";
            ColumnTypes[(int)ColumnType.NChar] = "character";
            ColumnTypes[(int)ColumnType.Image] = "bytea";
            ColumnTypes[(int)ColumnType.NVarChar] = "character varying";
            ColumnTypes[(int)ColumnType.Binary] = "bytea";
            ColumnTypes[(int)ColumnType.VarBinary] = "bytea";
            ColumnTypes[(int)ColumnType.Text_WStr] = "text";
            ColumnTypes[(int)ColumnType.Char_WStr] = "character";
            ColumnTypes[(int)ColumnType.VarChar_WStr] = "character varying";
        }


        /// <summary>
        /// Create the given SQL-SELECT-Command.
        /// </summary>
        /// <param name="nameSpace">Schema name.</param>
        /// <param name="table">Table name.</param>
        /// <param name="columns">Columns to select (NULL reads all columns).</param>
        /// <param name="condition">WHERE condition.</param>
        /// <param name="orderBy">Order by column name.</param>
        /// <param name="orderType">ASC or DESC order by.</param>
        /// <param name="maxRowCount">Maximum row count limitation</param>
        /// <returns>ICommand.</returns>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns = null, string condition = null, string orderBy = null, string orderType = null, int maxRowCount = -1)
        {
            // TabStops and LineBreaks only add whitespace. With both off and columns {a,b}, schema
            // s, table t, condition "x = 1", orderBy a, orderType DESC and maxRowCount 10, the
            // result is: SELECT "a", "b" FROM "s"."t" WHERE x = 1  ORDER BY "a" DESC LIMIT 10
            string tab = TabStops ? "\t" : "";
            string newLine = LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();


            sb.Append("SELECT ");

            sb.Append(newLine);

            // A null or empty column array selects every column with *.
            if (columns != null && columns.Length > 0)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    sb.Append(tab);
                    // Every column except the last is followed by a comma, so the list ends
                    // cleanly before FROM.
                    if (i + 1 < columns.Length)
                        sb.AppendFormat("\"{0}\", ", EscapeIdentifier(columns[i]));
                    else
                        sb.AppendFormat("\"{0}\" ", EscapeIdentifier(columns[i]));

                    sb.Append(newLine);
                }
            }
            else
            {
                sb.Append(tab);
                sb.Append("* ");
                sb.Append(newLine);
            }

            sb.Append("FROM ");
            sb.Append(newLine);

            sb.Append(tab);
            if (!string.IsNullOrEmpty(nameSpace))
                sb.AppendFormat("\"{0}\".\"{1}\" ", EscapeIdentifier(nameSpace), EscapeIdentifier(table));
            else
                sb.AppendFormat("\"{0}\" ", EscapeIdentifier(table));

            sb.Append(newLine);

            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(tab);
                sb.Append(tab);
                // The condition text is inserted verbatim. A leading "WHERE " in any letter case
                // is kept as given; otherwise the keyword is added.
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                    sb.AppendFormat("{0}", condition);
                else
                    sb.AppendFormat("WHERE {0} ", condition);
            }
            sb.Append(newLine);

            if (!string.IsNullOrEmpty(orderBy))
            {
                sb.Append(tab);
                sb.Append(tab);
                sb.Append(tab);
                // The orderBy name is quoted as an identifier, while orderType is appended as
                // given; a null orderType adds nothing after the column.
                sb.AppendFormat(" ORDER BY \"{0}\" {1}", EscapeIdentifier(orderBy), orderType);
            }

            // The default -1 omits LIMIT. Zero or more is emitted as given, so 0 produces LIMIT 0.
            if (maxRowCount > -1)
                sb.AppendFormat(" LIMIT {0}", maxRowCount.ToString());

            return CreateCommand(sb.ToString());
        }
        /// <summary>
        /// Create the given SQL-SELECT-Command.
        /// </summary>
        /// <param name="nameSpace">Schema name.</param>
        /// <param name="table">Table name.</param>
        /// <param name="columns">Columns to select (NULL reads all columns).</param>
        /// <param name="condition">WHERE condition.</param>
        /// <param name="orderBy">Order by column name.</param>
        /// <param name="orderType">ASC or DESC order by.</param>
        /// <param name="maxRowCount">Maximum row count limitation</param>
        /// <returns>ICommand.</returns>
        public override ICommand CreateCommand_SELECT(string nameSpace, string table, string[] columns, List<SQLConditionParameter> condition, string orderBy, string orderType, int maxRowCount)
        {
            // CreateCondition writes text that starts with "WHERE ". The string overload then
            // keeps it unchanged. A null or empty list leaves cond empty, so no WHERE clause is
            // produced.
            StringBuilder cond = new StringBuilder();

            if (condition != null && condition.Count > 0)
                CreateCondition("WHERE ", condition, cond);


            return CreateCommand_SELECT(nameSpace, table, columns, cond.ToString(), orderBy, orderType, maxRowCount);
        }

        /// <summary>
        /// Creates the condition.
        /// </summary>
        /// <param name="begin">The begin.</param>
        /// <param name="conditions">The conditions.</param>
        /// <param name="sb">The sb.</param>
        private void CreateCondition(string begin, List<SQLConditionParameter> conditions, StringBuilder sb)
        {
            // Siblings are joined with OR. Each condition's nested list follows it, prefixed with
            // " AND ", through recursion. With a=1 nested b=2 and a sibling c=3, the result is
            // WHERE ("a" = 1 AND "b" = 2 OR "c" = 3); since AND binds tighter, this means (a AND
            // b) OR c.
            bool firstRun = true;

            // Parentheses are added only when there are several siblings or some sibling has
            // nested conditions. A single plain condition is written without them.
            bool subCondition = conditions.Count > 1 || conditions.Any(c => c.SQLConditions.Any());
            sb.Append(begin);

            if (subCondition)
                sb.Append("(");


            foreach (SQLConditionParameter cond in conditions)
            {
                if (firstRun)
                    firstRun = false;
                else
                    sb.Append(" OR ");

                sb.Append($"\"{EscapeIdentifier(cond.Name)}\"");
                // An operator value not listed below appends nothing between the quoted name and
                // the value.
                switch (cond.Operator)
                {
                    case SQLConditionParameter.ConditionOperator.EQ:
                        sb.Append(" = ");
                        break;
                    case SQLConditionParameter.ConditionOperator.GT:
                        sb.Append(" > ");
                        break;
                    case SQLConditionParameter.ConditionOperator.LT:
                        sb.Append(" < ");
                        break;
                    case SQLConditionParameter.ConditionOperator.LE:
                        sb.Append(" <= ");
                        break;
                    case SQLConditionParameter.ConditionOperator.GE:
                        sb.Append(" >= ");
                        break;
                    case SQLConditionParameter.ConditionOperator.Like:
                        sb.Append(" Like ");
                        break;
                    default:
                        break;
                }


                // Integer types go through FormatValueLiteral, so a numeric CLR value stays bare
                // while a string such as "5" becomes '5'. For Bit, Money, Float and Real, commas
                // are turned into dots first (1,5 becomes 1.5). DateTime and text types are quoted
                // with single quotes doubled; a null value gives ''. Other TypeIDs append no
                // value.
                switch (cond.TypeID)
                {
                    case (int)ColumnType.BigInt:
                    case (int)ColumnType.Integer:
                    case (int)ColumnType.SmallInt:
                    case (int)ColumnType.TinyInt:
                        sb.Append(FormatValueLiteral(cond.Value, cond.Value?.ToString()));
                        break;
                    case (int)ColumnType.Bit:
                    case (int)ColumnType.Money:
                    case (int)ColumnType.Float:
                    case (int)ColumnType.Real:
                        sb.Append(FormatValueLiteral(cond.Value, cond.Value.ToString().Replace(",", ".")));
                        break;
                    case (int)ColumnType.DateTime:
                    case (int)ColumnType.NText:
                    case (int)ColumnType.NChar:
                    case (int)ColumnType.Text_WStr:
                    case (int)ColumnType.VarChar_WStr:
                    case (int)ColumnType.Char_WStr:
                    case (int)ColumnType.NVarChar:
                        sb.Append($"'{cond.Value?.ToString().Replace("'", "''")}'");
                        break;
                    default:
                        break;
                }

                // Nested conditions are written right after this condition's value, so they attach
                // to it with AND inside the same parenthesised group.
                if (cond.SQLConditions.Count > 0)
                    CreateCondition(" AND ", cond.SQLConditions, sb);

            }
            if (subCondition)
                sb.Append(")");
        }


        /// <summary>
        /// Create the given SQL-INSERT-Command.
        /// </summary>
        /// <param name="nameSpace">Schema name.</param>
        /// <param name="table">Table name.</param>
        /// <param name="columns">Columns to write to.</param>
        /// <param name="values">Values to write.</param>
        /// <returns>ICommand.</returns>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, string[] columns = null, string[] values = null)
        {
            // Values are inserted verbatim and must already be SQL literals, as produced by
            // GetColumnsAndValues. With formatting off, columns {a,b} and values {1,'x'} give:
            // INSERT INTO "t" ("a", "b") VALUES (1, 'x')
            string tab = TabStops ? "\t" : "";
            string newLine = LineBreaks ? "\n" : "";


            StringBuilder sb = new StringBuilder();

            sb.Append("INSERT INTO ");

            if (!string.IsNullOrEmpty(nameSpace))
                sb.AppendFormat("\"{0}\".\"{1}\" (", EscapeIdentifier(nameSpace), EscapeIdentifier(table));
            else
                sb.AppendFormat("\"{0}\" (", EscapeIdentifier(table));

            sb.Append(newLine);

            if (columns != null && columns.Length > 0)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    sb.Append(tab);
                    if (i + 1 < columns.Length)
                        sb.AppendFormat("\"{0}\", ", EscapeIdentifier(columns[i]));
                    else
                        sb.AppendFormat("\"{0}\") ", EscapeIdentifier(columns[i]));

                    sb.Append(newLine);
                }
            }

            if (values != null && values.Length > 0)
            {
                sb.Append("VALUES (");
                sb.Append(newLine);

                for (int i = 0; i < values.Length; i++)
                {
                    sb.Append(tab);
                    if (i + 1 < values.Length)
                        sb.AppendFormat("{0}, ", values[i]);
                    else
                        sb.AppendFormat("{0}) ", values[i]);

                    sb.Append(newLine);
                }
            }

            return CreateCommand(sb.ToString());
        }

        /// <summary>
        /// Create the given SQL-INSERT-Command.
        /// </summary>
        /// <param name="nameSpace">Schema name.</param>
        /// <param name="table">Table name.</param>
        /// <param name="columns">Columns to write to.</param>
        /// <returns>ICommand.</returns>
        public override ICommand CreateCommand_INSERT(string nameSpace, string table, ICommandParameter[] columns = null)
        {
            string[] cols, vals;
            // Parameters become quoted-ready literals through GetColumnsAndValues before the
            // string overload builds the statement.
            GetColumnsAndValues(columns, out cols, out vals);

            return CreateCommand_INSERT(nameSpace, table, cols, vals);
        }

        /// <summary>
        /// Create the given SQL-UPDATE-Command.
        /// </summary>
        /// <param name="nameSpace">Schema name.</param>
        /// <param name="table">Table name.</param>
        /// <param name="columns">Columns to update.</param>
        /// <param name="values">Updated values.</param>
        /// <param name="condition">WHERE condition.</param>
        /// <returns>ICommand.</returns>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, string[] columns = null, string[] values = null, string condition = null)
        {
            string tab = TabStops ? "\t" : "";
            string newLine = LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();



            sb.Append("UPDATE ");

            if (!string.IsNullOrEmpty(nameSpace))
                sb.AppendFormat("\"{0}\".\"{1}\"", EscapeIdentifier(nameSpace), EscapeIdentifier(table));
            else
                sb.AppendFormat("\"{0}\"", EscapeIdentifier(table));



            sb.Append(newLine);

            // values[i] is paired with columns[i] by index, so values needs at least as many
            // entries as columns. Values are inserted verbatim as SQL literals.
            if (columns != null && columns.Length > 0)
            {
                sb.Append(tab);
                sb.Append("SET ");
                sb.Append(newLine);

                for (int i = 0; i < columns.Length; i++)
                {
                    sb.Append(tab);
                    if (i + 1 < columns.Length)
                        sb.AppendFormat("\"{0}\"={1}, ", EscapeIdentifier(columns[i]), values[i]);
                    else
                        sb.AppendFormat("\"{0}\"={1} ", EscapeIdentifier(columns[i]), values[i]);

                    sb.Append(newLine);
                }
            }
            // The same WHERE rule as in SELECT applies: a leading "WHERE " is kept, otherwise
            // added. Without a condition, the UPDATE applies to every row.
            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(newLine);
                sb.Append(tab);
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                    sb.AppendFormat("{0}", condition);
                else
                    sb.AppendFormat("WHERE {0}", condition);
            }

            return CreateCommand(sb.ToString());
        }
        /// <summary>
        /// Create the given SQL-UPDATE-Command.
        /// </summary>
        /// <param name="nameSpace">Schema name.</param>
        /// <param name="table">Table name.</param>
        /// <param name="columns">Columns to update and new values.</param>
        /// <param name="condition">WHERE condition.</param>
        /// <returns>ICommand.</returns>
        public override ICommand CreateCommand_UPDATE(string nameSpace, string table, ICommandParameter[] columns = null, string condition = null)
        {
            string[] cols, vals;
            // The same conversion as the INSERT overload, after which the string overload pairs
            // columns and values by index.
            GetColumnsAndValues(columns, out cols, out vals);

            return CreateCommand_UPDATE(nameSpace, table, cols, vals, condition);
        }
        /// <summary>
        /// Create the given SQL-DELETE-Command.
        /// </summary>
        /// <param name="nameSpace">Schema name.</param>
        /// <param name="table">Table name.</param>
        /// <param name="condition">WHERE condition.</param>
        /// <returns>ICommand.</returns>
        public override ICommand CreateCommand_DELETE(string nameSpace, string table, string condition = null)
        {
            string tab = TabStops ? "\t" : "";
            string newLine = LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(nameSpace))
                sb.AppendFormat("DELETE FROM \"{0}\".\"{1}\"", EscapeIdentifier(nameSpace), EscapeIdentifier(table));
            else
                sb.AppendFormat("DELETE FROM \"{0}\"", EscapeIdentifier(table));

            // Without a condition, the DELETE removes every row of the table. A condition already
            // starting with "WHERE " is used as given.
            if (!string.IsNullOrEmpty(condition))
            {
                sb.Append(newLine);
                sb.Append(tab);
                if (condition.StartsWith("WHERE ", StringComparison.CurrentCultureIgnoreCase))
                    sb.AppendFormat("{0}", condition);
                else
                    sb.AppendFormat(" WHERE {0}", condition);
            }

            return CreateCommand(sb.ToString());
        }
        /// <summary>
        /// Create the given SQL-DROP-Table-Command.
        /// </summary>
        /// <param name="nameSpace">Schema name.</param>
        /// <param name="table">Table name.</param>
        /// <returns>ICommand.</returns>
        public override ICommand CreateCommand_DROP_Table(string nameSpace, string table)
        {
            StringBuilder sb = new StringBuilder();
            // Both schema and table names are escaped and quoted separately, so names containing
            // dots or quotes stay single identifiers.
            if (!string.IsNullOrEmpty(nameSpace))
                sb.AppendFormat("DROP TABLE \"{0}\".\"{1}\"", EscapeIdentifier(nameSpace), EscapeIdentifier(table));
            else
                sb.AppendFormat("DROP TABLE \"{0}\"", EscapeIdentifier(table));

            return CreateCommand(sb.ToString());
        }
        /// <summary>
        /// Create the given SQL-CREATE-DATABASE-Command.
        /// </summary>
        /// <param name="database">Database name.</param>
        /// <param name="additionalConfig">Additional char set and collation configuration.</param>
        /// <returns>ICommand.</returns>
        public override ICommand CreateCommand_CREATE_DB(string database, string additionalConfig = null)
        {
            string tab = TabStops ? "\t" : "";
            string newLine = LineBreaks ? "\n" : "";

            StringBuilder sb = new StringBuilder();
            // additionalConfig is appended raw after the quoted name. The format indexes put the
            // optional newline and tab ({2}{3}) before it.
            if (!string.IsNullOrEmpty(additionalConfig))
                sb.AppendFormat("CREATE DATABASE \"{0}\" {2}{3}{1}", EscapeIdentifier(database), additionalConfig, newLine, tab);
            else
                sb.AppendFormat("CREATE DATABASE \"{0}\"", EscapeIdentifier(database));

            return CreateCommand(sb.ToString());
        }
        /// <summary>
        /// Create the given SQL-DROP-DATABASE-Command.
        /// </summary>
        /// <param name="database">Database name.</param>
        /// <returns>ICommand.</returns>
        public override ICommand CreateCommand_DROP_DB(string database)
        {
            StringBuilder sb = new StringBuilder();

            // The database name is quoted and escaped in the same way as table names.
            sb.AppendFormat("DROP DATABASE \"{0}\"", EscapeIdentifier(database));

            return CreateCommand(sb.ToString());
        }

        /// <summary>
        /// Create the given SQL-CREATE-TABLE-Command.
        /// </summary>
        /// <param name="nameSpace">Schema name.</param>
        /// <param name="table">Table name.</param>
        /// <param name="parameters">Table columns.</param>
        /// <returns>ICommand.</returns>
        public override ICommand CreateCommand_CREATE_TABLE(string nameSpace, string table, ICommandParameter[] parameters)
        {
            string tab = TabStops ? "\t" : "";
            string newLine = LineBreaks ? "\n" : "";


            StringBuilder sb = new StringBuilder();

            sb.Append("CREATE TABLE ");
            if (string.IsNullOrEmpty(nameSpace))
                sb.AppendFormat("\"{0}\" ", EscapeIdentifier(table));
            else
                sb.AppendFormat("\"{0}\".\"{1}\" ", EscapeIdentifier(nameSpace), EscapeIdentifier(table));

            sb.Append(newLine);
            sb.Append("(");
            // Each parameter becomes a quoted name, a type and optional Data text. For example, id
            // with DataLength 0 and Data "IDENTITY" gives "id" bigserial, while n as character
            // varying with length 80 and Data "NOT NULL" gives "n" character varying(80) NOT NULL.
            for (int i = 0; i < parameters.Length; i++)
            {
                ICommandParameter param = parameters[i];

                // A comma goes before every column after the first, so no trailing comma precedes
                // the closing parenthesis.
                if (i > 0)
                    sb.Append(", ");

                sb.Append(newLine);
                sb.Append(tab);
                sb.AppendFormat(" \"{0}\" ", EscapeIdentifier(param.Name));

                // A zero length emits the bare type name. Otherwise the length is put in
                // parentheses after the type name.
                if (param.Type.DataLength == 0)
                {

                    // IDENTITY found anywhere in Data, in any letter case, replaces the type with
                    // bigserial, but only when DataLength is 0.
                    if (!string.IsNullOrEmpty(param.Data?.ToString()) && ((string)param.Data).ToUpper().IndexOf("IDENTITY") > -1)
                        sb.Append("bigserial");
                    else
                        sb.Append(param.Type.ColumnTypeName);

                }
                else
                    sb.AppendFormat("{0}({1})", param.Type.ColumnTypeName, param.Type.DataLength);

                // Data without IDENTITY is appended as column options. Data containing IDENTITY is
                // never appended, even when the length branch kept the ordinary type.
                if (!string.IsNullOrEmpty(param.Data?.ToString()) && ((string)param.Data).ToUpper().IndexOf("IDENTITY") < 0)
                    sb.Append(" " + param.Data.ToString());
                
            }
            sb.Append(newLine);
            sb.Append(")");


            return CreateCommand(sb.ToString());
        }

        /// <summary>
        /// Gets the date time string.
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <returns>System.String.</returns>
        public override string GetDateTimeString(DateTime dt)
        {
            // Simply defers to the base implementation without change.
            return base.GetDateTimeString(dt);
        }

        /// <summary>
        /// Gets the syntax items.
        /// </summary>
        /// <returns>SQLCmdSyntaxItems.</returns>
        public override SQLCmdSyntaxItems GetSyntaxItems()
        {
            // Supplies the double-quote identifier character and the decode('{0}','hex') pattern,
            // the same pattern GetColumnsAndValues emits for binary values.
            return new SQLCmdSyntaxItems("\"", "\"", "", "decode('{0}','hex')");
        }

        /// <summary>
        /// Gets the columns and values.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <param name="columns">The columns.</param>
        /// <param name="values">The values.</param>
        protected override void GetColumnsAndValues(ICommandParameter[] parameter, out string[] columns, out string[] values)
        {
            // Each parameter adds its name to cols. Its value is turned into SQL text according to
            // p.Type.DataType.
            List<string> cols = new List<string>();
            List<string> vals = new List<string>();

            foreach (var p in parameter)
            {
                cols.Add(p.Name);

                switch (p.Type.DataType)
                {
                    case "String":
                        // Single quotes are doubled, so it's becomes 'it''s'. Data that is not a
                        // string, or null, produces ''.
                        vals.Add("'" + (p.Data as string)?.Replace("'", "''") + "'");
                        break;
                    // Null gives NULL. The strings CURRENT_TIMESTAMP and CURRENT_DATE pass through
                    // unquoted so the server evaluates them, while other strings are quoted with
                    // quotes doubled. DateTime values are formatted as yyyy-MM-dd HH:mm:ss, which
                    // drops fractional seconds.
                    case "DateTime":
                        if (p.Data == null)
                            vals.Add("NULL");
                        else if (p.Data.GetType() == typeof(string))
                        {
                            if ((string)p.Data != "CURRENT_TIMESTAMP" && (string)p.Data != "CURRENT_DATE")
                                vals.Add("'" + ((string)p.Data).Replace("'", "''") + "'");
                            else
                                vals.Add((string)p.Data);
                        }
                        else if (p.Data as DateTime? != null)
                            vals.Add("'" + ((DateTime)(p.Data as DateTime?)).ToString("yyyy-MM-dd HH:mm:ss") + "'");
                        break;
                    case "Byte[]":
                        if (p.Data == null)
                            vals.Add("NULL");
                        else if (p.Data.GetType() == typeof(string))
                        {
                            string val = string.Empty;
                            // A dashed string is read like BitConverter output. Only parts exactly
                            // two characters long are kept, without checking their digits, so
                            // "0A-1B-FF" becomes decode('0A1BFF','hex').
                            if ((string)p.Data != null && ((string)p.Data).Contains("-"))
                            {
                                string[] parts = ((string)p.Data).Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < parts.Length; i++)
                                {
                                    string part = parts[i];
                                    if (part.Length == 2)
                                        val += part.Substring(0, 2);
                                }

                                vals.Add(string.Format("decode('{0}','hex')", val));
                            }
                            else
                            {
                                byte data;
                                string hex = (string)p.Data;
                                // An undashed string is parsed two characters at a time and stops
                                // at the first pair that is not hex. "0a1bzz" yields 0A1B, and a
                                // trailing odd character is ignored. If nothing parses, no value
                                // is added.
                                for (int i = 0; i + 1 < hex.Length && byte.TryParse(hex.Substring(i, 2), NumberStyles.HexNumber, null, out data); i += 2)
                                    val += data.ToString("X2");
                                if (val.Length > 0)
                                    vals.Add(string.Format("decode('{0}','hex')", val));
                            }
                        }
                        else if (p.Data is byte[])
                            vals.Add(string.Format("decode('{0}','hex')", BitConverter.ToString((byte[])p.Data).Replace("-", "")));
                        break;
                    default:
                        // An empty or null value becomes the literal 0. Otherwise the text is
                        // formatted with the invariant culture, so 1.5 keeps its dot under any
                        // culture; numbers and bools stay bare and everything else is quoted.
                        if (string.IsNullOrEmpty(p.Data?.ToString()))
                            vals.Add("0");
                        else
                            vals.Add(FormatValueLiteral(p.Data, Convert.ToString(p.Data, CultureInfo.InvariantCulture)));
                        break;
                }
            }
            columns = cols.ToArray();
            values = vals.ToArray();
        }

        /// <summary>
        /// Doubles embedded quote characters of a quoted identifier.
        /// </summary>
        /// <param name="name">The identifier.</param>
        /// <returns>System.String.</returns>
        private static string EscapeIdentifier(string name)
        {
            // Doubles any double quote inside the name so it stays one quoted identifier: my"col
            // is written as "my""col". A null name stays null, which AppendFormat renders as
            // empty.
            return name?.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Returns the text of numeric and boolean values as is and all other values as string literal.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="text">The text of the value.</param>
        /// <returns>System.String.</returns>
        private static string FormatValueLiteral(object value, string text)
        {
            // The decision is made on the runtime type of value, not on its text. An int 5 with
            // text "5" returns 5, while the string "5" returns '5'.
            if (value is bool || value is sbyte || value is byte || value is short || value is ushort
                || value is int || value is uint || value is long || value is ulong
                || value is float || value is double || value is decimal)
                return text;

            // Everything else becomes a single-quoted literal with quotes doubled. A null text
            // yields ''.
            return "'" + text?.Replace("'", "''") + "'";
        }
    }
}
