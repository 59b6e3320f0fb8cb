/*
 * Serves an XML document as a small database. Connect loads the document, requires a root element
 * named by the Connection_Database setting, registers its namespaces and reads the matching XSD,
 * and all later calls work on that in-memory XmlDocument. Tables are children of the root, and
 * rows are "row" elements whose attributes hold column values typed by the XSD. SQL-like commands
 * are parsed by helper command classes and turned into XPath, while XPATH-prefixed commands
 * address the document directly. GetValues and createXmlValue convert between stored text and .NET
 * values, and each write saves the whole document to the Connection_Server path, so Settings must
 * be assigned first.
 */
namespace TF6420DBSrv.DBTypeExtension.XML
{
    using System;
    using System.Data;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Schema;
    using TF6420DBSrv.DBTypeDefinition;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.Collections;

    public partial class DBType_XML : IDBType, IDBConnector, ITcDBSrvConnector
    {
        #region Members

        /// <summary>
        /// Each ExecuteQuery_Notification run creates a new one, and ExecuteQuery_NotificationStop
        /// cancels it. The streaming loop polls it after every row, so a stop request takes effect
        /// between rows. Only the source of the most recent run is reachable here, and Dispose
        /// disposes that one.
        /// </summary>
        private CancellationTokenSource NotificationCts;
        /// <summary>
        /// The whole database, held in memory. All queries and writes go through it, and changes
        /// reach disk only when a method calls Save with the Connection_Server path. It is null
        /// before the first Connect and after Disconnect; queries made then end in an exception,
        /// which the catch blocks wrap as error 4.
        /// </summary>
        private XmlDocument Conn;
        /// <summary>
        /// XSD loaded by ReloadSchema and registered in Conn.Schemas. XMLDataBase.TableColumnTypes
        /// and TableColumnTypeByName read column types from it. It stays null when no schema file
        /// exists at the Connection_Schema path.
        /// </summary>
        private XmlSchema Schema;
        /// <summary>
        /// Built during Connect from every namespace declaration found in the data file. Only the
        /// XPath selection in FB_PLCDBCmd uses it, so user XPath expressions can use the document's
        /// prefixes. The default namespace is registered under the prefix "default".
        /// </summary>
        private XmlNamespaceManager NamespaceManager;
        /// <summary>
        /// Connection string builder exposed through ConnectionStringBuilder. Its entries are reset
        /// from the new settings each time Settings is assigned, and Dispose disposes it.
        /// </summary>
        private ConnectionStringBuilder_XML connStrBuilder;
        /// <summary>
        /// Backing field of Settings. It supplies the root element name (Connection_Database), the
        /// data file path used for namespace reading and every save (Connection_Server), and the
        /// XSD path (Connection_Schema). It also holds the string and byte array length limits and
        /// the timestamp mode for the time ring buffer.
        /// </summary>
        private DBTypeSettings _Settings;

        /// <summary>
        /// Type names passed to XMLDataBase.CreateTable together with the column parameters when a
        /// table is created. getTableSchema and GetValues_DBSchemaType recognise the same base
        /// names when they read column types back, with an optional "_length" suffix for the string
        /// and binary types.
        /// </summary>
        private string[] XMLColumnTypes = new string[]{"bigint",
                                                    "integer",
                                                    "smallint",
                                                    "tinyint",
                                                    "bit",
                                                    "money",
                                                    "float",
                                                    "real",
                                                    "datetime",
                                                    "ntext" ,
                                                    "nchar",
                                                    "image",
                                                    "nvarchar",
                                                    "binary",
                                                    "varbinary",
                                                    "ntext",
                                                    "nchar",
                                                    "nvarchar"};

        /// <summary>
        /// Orders rows, given as their attribute collections, by the value of one attribute. The
        /// value is parsed as the .NET type named in SortAttributeType, so numbers and dates sort
        /// by value rather than as text. FB_PLCDBRead sets both properties before passing Compare
        /// to List.Sort.
        /// </summary>
        private class XmlAttributeValueComparer : IComparer<XmlAttributeCollection>
        {
            private string _SortAttributeName = string.Empty;
            private string _SortAttributeType = string.Empty;
            /// <summary>
            /// A null collection sorts before any non-null one, and two nulls are equal. The
            /// attribute is found by scanning v1 and then read from v2 by the same name. Worked
            /// example with SortAttributeType "Int32": values "10" and "9" parse to 10 and 9, so
            /// Compare returns 1 and "9" sorts first. With "String" the text is compared and "10"
            /// comes first.
            /// </summary>
            public int Compare(XmlAttributeCollection v1, XmlAttributeCollection v2)
            {
                if (v1 == null)
                {
                    if (v2 == null)
                    {
                        return 0;
                    }
                    return -1;
                }
                if (v2 == null)
                {
                    return 1;
                }
                // When v1 has no attribute named SortAttributeName, the loop finds nothing and the
                // method returns 0, so such rows count as equal to everything.
                foreach (XmlAttribute attribute in v1)
                {
                    if (attribute.Name == _SortAttributeName)
                    {
                        string v1Value = v1[attribute.Name].Value;
                        string v2Value = v2[attribute.Name].Value;
                        // Numeric, Boolean and DateTime parses use the current culture, so stored
                        // values must be in a form that culture can read. A value that fails to
                        // parse throws out of List.Sort, which wraps it in
                        // InvalidOperationException, and FB_PLCDBRead reports it as error 4.
                        switch (_SortAttributeType)
                        {
                            case "Int64":
                                {
                                    return Int64.Parse(v1Value).CompareTo(Int64.Parse(v2Value));
                                }
                            case "Int32":
                                {
                                    return Int32.Parse(v1Value).CompareTo(Int32.Parse(v2Value));
                                }
                            case "Int16":
                                {
                                    return Int16.Parse(v1Value).CompareTo(Int16.Parse(v2Value));
                                }
                            case "SByte":
                                {
                                    return SByte.Parse(v1Value).CompareTo(SByte.Parse(v2Value));
                                }
                            case "UInt64":
                                {
                                    return UInt64.Parse(v1Value).CompareTo(UInt64.Parse(v2Value));
                                }
                            case "UInt32":
                                {
                                    return UInt32.Parse(v1Value).CompareTo(UInt32.Parse(v2Value));
                                }
                            case "UInt16":
                                {
                                    return UInt16.Parse(v1Value).CompareTo(UInt16.Parse(v2Value));
                                }
                            case "Byte":
                                {
                                    return Byte.Parse(v1Value).CompareTo(Byte.Parse(v2Value));
                                }
                            case "Boolean":
                                {
                                    return Boolean.Parse(v1Value).CompareTo(Boolean.Parse(v2Value));
                                }
                            case "Double":
                                {
                                    return Double.Parse(v1Value).CompareTo(Double.Parse(v2Value));
                                }
                            case "Single":
                                {
                                    return Single.Parse(v1Value).CompareTo(Single.Parse(v2Value));
                                }
                            case "DateTime":
                                {
                                    return DateTime.Parse(v1Value).CompareTo(DateTime.Parse(v2Value));
                                }
                            case "String":
                                {
                                    return v1Value.CompareTo(v2Value);
                                }
                            // Byte array columns return 0 here, and type names not listed reach
                            // the final return 0. Either way the order is left to List.Sort, which
                            // is not stable, so equal rows may change their relative order.
                            case "Byte[]":
                                {
                                    return 0;
                                }
                        }
                    }
                }
                return 0;
            }
            /// <summary>
            /// Must be set before sorting. It is matched against attribute names exactly, including
            /// case.
            /// </summary>
            public string SortAttributeName
            {
                get { return _SortAttributeName; }
                set { _SortAttributeName = value; }
            }
            /// <summary>
            /// Holds a DataSchemaItem.TypeName such as "Int32" or "String". It stays empty when the
            /// sort column is not in the read schema, which makes every comparison return 0.
            /// </summary>
            public string SortAttributeType
            {
                get { return _SortAttributeType; }
                set { _SortAttributeType = value; }
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Fills the class-name map that tells callers which connector, connection string builder
        /// and command builder classes belong to this database type. Settings is not assigned here,
        /// so it must be set before Connect or any query.
        /// </summary>
        public DBType_XML()
        {
            this.connStrBuilder = new ConnectionStringBuilder_XML();

            this.ClassNames = new ClassDictionary(
                    new KeyValuePair<ClassType, string>(ClassType.Connector, this.GetType().Name),
                    new KeyValuePair<ClassType, string>(ClassType.ConnectionStringBuilder, typeof(ConnectionStringBuilder_XML).Name),
                    new KeyValuePair<ClassType, string>(ClassType.CommandBuilder, typeof(SQLCommandBuilder_XML).Name)
                );
        }

        #endregion

        #region IDBType

        /// <summary>
        /// Server type id
        /// </summary>
        public int DBTypeID => 10; //"XML"

        /// <summary>
        /// Name of the server type
        /// </summary>
        public string Name => "XML Database";

        /// <summary>
        /// Description of the server type
        /// </summary>
        public string Description => "TF6420 Database Server Connector (\"XML Database\")";

        /// <summary>
        /// CE work compatible DB-Types
        /// </summary>
        public bool CESupported => false;

        /// <summary>
        /// Class names used by 
        /// a) library
        /// b) config manager
        /// </summary>
        public ClassDictionary ClassNames { get; private set; }

        /// <summary>
        /// Interface(s) supported
        /// </summary>
        public DBType_Interface InterfaceType => DBType_Interface.IDBConnector | DBType_Interface.ITcDBSrvConnector;

        /// <summary>
        /// Informs about a change of the extension state
        /// </summary>
        public event EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;

        #endregion

        #region IDBConnector

        /// <summary>
        /// Operational class used by a extension
        /// </summary>
        public IConnectionStringBuilder ConnectionStringBuilder => this.connStrBuilder;

        /// <summary>
        /// Open connection
        /// </summary>
        /// <param name="connectionString"></param>
        public void Connect(string connectionString, int cmdTimeout)
        {
            // The document is loaded from connectionString, yet namespace reading and every later
            // save use the Connection_Server setting, so both must name the same file for changes
            // to land where they were read from. When Connection_Schema is empty, it defaults to
            // the data path with its extension changed; for example "plant.xml" gives "plant.xsd".
            try
            {
                // A document kept from an earlier Connect without Disconnect is reused. Load
                // replaces its content, and ReloadSchema later removes the schema it registered
                // before.
                if (this.Conn == null)
                {
                    this.Conn = new XmlDocument();
                }
                this.Conn.Load(connectionString);

                // The root element must carry exactly the Connection_Database name. Otherwise the
                // namespaces and schema are not loaded and error 9 is raised naming the
                // Connection_Server path, while Conn keeps the loaded content, so State still
                // reports Open.
                if (this.Conn.SelectSingleNode(string.Format("/{0}", Settings.GetSetting<string>("Connection_Database"))) != null)
                {
                    this.NamespaceManager = getAllNamespaces(this.Conn);
                    if (string.IsNullOrEmpty(Settings.GetSetting<string>("Connection_Schema")))
                    {
                        Settings.EditSetting("Connection_Schema", Path.ChangeExtension(Settings.GetSetting<string>("Connection_Server"), ".xsd"));
                    }
                    ReloadSchema();
                }
                else
                {
                    throw new DBTypeException(9, "XML", string.Format("[XML could not be load]" + "[XML Database \"{0}\" couldn't be found]", Settings.GetSetting<string>("Connection_Server")), null);
                }
            }
            catch (DBTypeException)
            {
                // DBTypeException passes through unchanged, so code 9 and the schema error code 3
                // keep their meaning. Any other failure, such as a missing file or malformed XML
                // from Load, becomes error 2.
                throw;
            }
            catch (Exception ex)
            {
                throw new DBTypeException(2, "XML", "[XML could not be load]" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Close connection
        /// </summary>
        public void Disconnect()
        {
            // Drops the document and schema references without saving, and State then reports
            // Closed. NamespaceManager is kept until the next Connect replaces it.
            try
            {
                if (this.Conn != null)
                {
                    this.Conn = null;
                }                    
                if (this.Schema != null)
                {
                    this.Schema = null;
                }
            }
            catch
            {                
            }
        }

        /// <summary>
        /// Actual connection state
        /// </summary>
        public ConnectionState State
        {
            get
            {
                // Open requires a document with some content, so a document that was created but
                // never loaded successfully counts as Closed.
                if ((this.Conn != null) && (this.Conn.InnerXml != string.Empty))
                {
                    return ConnectionState.Open;
                }
                else
                {
                    return ConnectionState.Closed;
                }
            }
        }

        /// <summary>
        /// Actual command timeout
        /// </summary>
        public int CommandTimeout { get; private set; }

        /// <summary>
        /// Returns a type specific structure which includes dependencies,
        /// according to the get table schema mode. In XML its always a simple read of the schema
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns>DBType specific table structure</returns>
        public DataSchema GetTableSchema(string tableName)
        {
            // Column types come from the loaded XSD for the named table, and all columns are
            // returned in the order TableColumnTypes gives them.
            return getTableSchema(XMLDataBase.TableColumnTypes(this.Schema, tableName), null);
        }
        public DataSchema GetTableSchema(string tableName, GetTableSchemaMode getTableSchemaMode)
        {
            // getTableSchemaMode has no effect; the result equals that of the single-argument
            // overload.
            return this.GetTableSchema(tableName);
        }

        /// <summary>
        /// Returns a type specific structure which includes dependencies
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <returns>DBType specific table structure</returns>
        public DataSchema GetCommandSchema(string sqlCmd)
        {
            // Parses the text as a SELECT, builds the table's schema restricted to the selected
            // columns, then reorders it to follow the column list case-insensitively. For example
            // "SELECT Value, Name FROM t" yields Value then Name. A leading "*" adds every column
            // and ends the loop.
            DataSchema schema = new DataSchema();
            SQLDataBaseSELECTCommand sel = new SQLDataBaseSELECTCommand(sqlCmd.TrimStart());
            sel.DBDatabase = Settings.GetSetting<string>("Connection_Database");
            sel.Schema = getTableSchema(XMLDataBase.TableColumnTypes(this.Schema, sel.DBTable), sel.SelectedColumns);
            foreach (string col in sel.SelectedColumns)
            {
                if (col == "*")
                {
                    schema.AddRange(sel.Schema);
                    break;
                }
                else
                {
                    schema.Add(sel.Schema.Find(s => s.ColumnName.ToUpper() == col.ToUpper()));
                }
            }
            return schema;
        }

        /// <summary>
        /// Stored procedures are not supported by the XML database
        /// </summary>
        public DataSchema GetSPTableSchema(string procedureName, List<SQLStoredProcedureParameter> paraList)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Call database query        
        /// </summary>
        /// <param name="sqlCmd">SQL Command</param>
        /// <param name="paraList">Command Parameters</param>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList)
        {
            // Public overload without results. withReturnData is false, so a SELECT still runs but
            // builds no rows, and the outputs are discarded.
            DataSchema schema = null;
            List<Object[]> data = null;
            UInt32 rowCount = 0;
            this.ExecuteQuery(sqlCmd, paraList, false, out schema, out data, out rowCount);
        }
        /// <summary>
        /// Returns schema, rows and row count. For commands other than SELECT and TABLE_NAME the
        /// outputs stay null and zero.
        /// </summary>
        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, out DataSchema schema, out List<Object[]> data, out UInt32 rowCount)
        {
            this.ExecuteQuery(sqlCmd, paraList, true, out schema, out data, out rowCount);
        }
        /// <summary>
        /// Runs one SQL-like command in two steps. First, parameter placeholders are replaced in
        /// the text. Then the leading keyword picks INSERT, DELETE, DROP, SELECT or the TABLE_NAME
        /// pseudo-command, each translated into XPath work on Conn. Every outcome raises a
        /// DBTypeExtensionStatus event, and failures are rethrown as DBTypeException.
        /// </summary>
        private void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, bool withReturnData, out DataSchema schema, out List<Object[]> data, out UInt32 rowCount)
        {
            schema = null;
            data = null;
            rowCount = 0;
            try
            {
                if (paraList != null)
                {
                    bool isStringType = false;
                    string xmlValue = string.Empty;
                    foreach (SQLCommandParameter para in paraList)
                    {
                        isStringType = false;
                        xmlValue = string.Empty;
                        // Placeholders are written as the parameter name in braces. A parameter
                        // whose placeholder does not occur is skipped, and Replace substitutes
                        // every occurrence of one that does.
                        if (sqlCmd.Contains(string.Format("{{{0}}}", para.Name)))
                        {
                            // Formats the value as it is stored in the XML. For example, a Double
                            // 1.5 becomes "1.5" in any culture, a Boolean becomes "true", and a
                            // byte array becomes hex digits without dashes.
                            xmlValue = createXmlValue(para.Value);
                            // Parameters with the type IDs listed here are substituted as quoted
                            // text; all other IDs are substituted bare.
                            switch (para.TypeID)
                            {
                                case 9:
                                case 10:
                                case 12:
                                case 15:
                                case 16:
                                case 17:
                                    isStringType = true;
                                    break;
                            }
                            if (isStringType)
                            {
                                // Example: for "VALUES ({n})" with string "abc" the result is
                                // "VALUES ('abc')". "VALUES ('{n}')" already has quotes, so it
                                // also becomes "VALUES ('abc')" without doubling them.
                                if (sqlCmd.Contains(string.Format("'{{{0}}}'", para.Name)))
                                {
                                    sqlCmd = sqlCmd.Replace(string.Format("{{{0}}}", para.Name), xmlValue);
                                }
                                else
                                {
                                    sqlCmd = sqlCmd.Replace(string.Format("{{{0}}}", para.Name), "'" + xmlValue + "'");
                                }
                            }
                            else
                            {
                                sqlCmd = sqlCmd.Replace(string.Format("{{{0}}}", para.Name), xmlValue);
                            }
                        }
                    }
                }

                SQLDatabaseCmd cmd = null;
                // The keyword test ignores case and leading whitespace. Text starting with none of
                // the five keywords changes nothing, leaves every output null or zero, and is
                // still reported as "Executed SQL Query".
                if (sqlCmd.TrimStart().ToUpper().StartsWith("INSERT"))
                {
                    cmd = new SQLDataBaseINSERTCommand(sqlCmd.TrimStart());
                    cmd.DBDatabase = Settings.GetSetting<string>("Connection_Database");
                    cmd.Schema = getTableSchema(XMLDataBase.TableColumnTypes(this.Schema, cmd.DBTable), null);
                    if ((cmd as SQLDataBaseINSERTCommand).InsertValues.Length > 0)
                    {
                        // Each value becomes an attribute named after its column on a new "row"
                        // element. createXmlValue converts it with the column's .NET type name, so
                        // numbers are normalised and quoted strings lose their quotes. The row
                        // goes at the end of the table element; if that element does not exist,
                        // AppendChild is called on null and the failure is reported as error 4.
                        XmlNode newNode = Conn.CreateElement("row");
                        foreach (SQLDataBaseINSERTCommand.ST_InsertValue val in (cmd as SQLDataBaseINSERTCommand).InsertValues)
                        {
                            newNode.Attributes.Append(Conn.CreateAttribute(val.ColumnName)).Value = createXmlValue(val.ColumnType, val.ColumnValue);
                        }
                        Conn.SelectSingleNode(string.Format("/{0}/{1}", Settings.GetSetting<string>("Connection_Database"), cmd.DBTable)).AppendChild(newNode);
                        // The entire document is rewritten to Connection_Server after every
                        // insert, so the cost grows with the file size, not with the number of
                        // rows added.
                        Conn.Save(Settings.GetSetting<string>("Connection_Server"));
                    }
                    else
                    {
                        throw new DBTypeException(6, "XML", "Insert value list does not match column list", null);
                    }
                }
                else if (sqlCmd.TrimStart().ToUpper().StartsWith("DELETE"))
                {
                    cmd = new SQLDatabaseCmd(sqlCmd.TrimStart());
                    cmd.DBDatabase = Settings.GetSetting<string>("Connection_Database");
                    cmd.Schema = getTableSchema(XMLDataBase.TableColumnTypes(this.Schema, cmd.DBTable), null);
                    XmlNodeList nodes = null;
                    if (cmd.Condition != string.Empty)
                    {
                        // The WHERE condition from the parsed command is inserted verbatim as an
                        // XPath predicate, so it must already be valid XPath. For example, the
                        // condition "@ID=3" selects "db/t/row[@ID=3]". The path has no leading
                        // slash but is evaluated from the document node, so it selects the same
                        // rows as the absolute form.
                        nodes = Conn.SelectNodes(string.Format("{0}/{1}/row[{2}]", cmd.DBDatabase, cmd.DBTable, cmd.Condition));
                    }
                    else
                    {
                        // Without a condition, every row of the table is removed.
                        nodes = Conn.SelectNodes(string.Format("{0}/{1}/row", cmd.DBDatabase, cmd.DBTable));
                    }
                    if (nodes != null)
                    {
                        foreach (XmlNode node in nodes)
                        {
                            Conn.SelectSingleNode(string.Format("/{0}/{1}", Settings.GetSetting<string>("Connection_Database"), cmd.DBTable)).RemoveChild(node);
                        }
                        // Saved even when no row matched.
                        Conn.Save(Settings.GetSetting<string>("Connection_Server"));
                    }
                }
                else if (sqlCmd.TrimStart().ToUpper().StartsWith("DROP"))
                {
                    cmd = new SQLDatabaseCmd(sqlCmd.TrimStart());
                    cmd.DBDatabase = Settings.GetSetting<string>("Connection_Database");
                    cmd.Schema = getTableSchema(XMLDataBase.TableColumnTypes(this.Schema, cmd.DBTable), null);
                    XmlNode node = null;
                    // Removes the table element and all its rows from the document and saves, then
                    // lets XMLDataBase.DeleteTable handle the schema side. When the table element
                    // is not found, nothing is changed or saved.
                    node = Conn.SelectSingleNode(string.Format("{0}/{1}", cmd.DBDatabase, cmd.DBTable));
                    if (node != null)
                    {
                        Conn.SelectSingleNode(string.Format("/{0}", Settings.GetSetting<string>("Connection_Database"))).RemoveChild(node);
                        Conn.Save(Settings.GetSetting<string>("Connection_Server"));
                        if (!XMLDataBase.DeleteTable(Settings.GetSetting<string>("Connection_Server"), Settings.GetSetting<string>("Connection_Schema"), Settings.GetSetting<string>("Connection_Database"), cmd.DBTable))
                        {
                            ReloadSchema();
                        }
                    }
                }
                else if (sqlCmd.TrimStart().ToUpper().StartsWith("SELECT"))
                {
                    cmd = new SQLDataBaseSELECTCommand(sqlCmd.TrimStart());
                    cmd.DBDatabase = Settings.GetSetting<string>("Connection_Database");
                    cmd.Schema = getTableSchema(XMLDataBase.TableColumnTypes(this.Schema, cmd.DBTable), (cmd as SQLDataBaseSELECTCommand).SelectedColumns);
                    data = new List<Object[]>();
                    XmlNodeList nodes = null;
                    if (cmd.Condition != string.Empty)
                    {
                        nodes = Conn.SelectNodes(string.Format("{0}/{1}/row[{2}]", cmd.DBDatabase, cmd.DBTable, cmd.Condition));
                    }
                    else
                    {
                        nodes = Conn.SelectNodes(string.Format("{0}/{1}/row", cmd.DBDatabase, cmd.DBTable));
                    }
                    if (nodes != null)
                    {
                        if (withReturnData)
                        {
                            // Each selected name scans the row's attributes. "*" adds every
                            // attribute in the order it appears on that row element, while a name
                            // adds the first attribute with exactly that name, including case. An
                            // attribute absent from a row adds nothing, so such a row has fewer
                            // values than the schema has columns.
                            for (int i = 0; i < nodes.Count; i++)
                            {
                                List<Object> row = new List<Object>();
                                foreach (string name in (cmd as SQLDataBaseSELECTCommand).SelectedColumns)
                                {
                                    foreach (XmlAttribute attr in nodes[i].Attributes)
                                    {
                                        if (name == "*" || name == attr.Name)
                                        {
                                            // The raw text is converted using the column's XSD
                                            // type string. For example, "integer" gives an Int32,
                                            // and "nvarchar_20" gives a string cut to at most 21
                                            // characters.
                                            row.Add(GetValues_DBSchemaType(XMLDataBase.TableColumnTypeByName(this.Schema, cmd.DBTable, attr.Name), attr.Value));
                                            if (name != "*")
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                                data.Add(row.ToArray());
                            }
                            // rowCount is only filled when rows were built. With withReturnData
                            // false it stays 0, and data remains an empty list.
                            rowCount = Convert.ToUInt32(nodes.Count);
                        }
                    }
                    schema = cmd.Schema;
                }
                else if (sqlCmd.TrimStart().ToUpper().StartsWith("TABLE_NAME"))
                {
                    // TABLE_NAME is answered from the document itself: one String column
                    // "tablename" of length 80 and one row per child node of the database element.
                    // Names pass through GetValues with size 80, so names longer than 81
                    // characters are cut to 81. Child nodes of any kind count, so an XML comment
                    // under the root appears as "#comment".
                    schema = new DataSchema();
                    DataSchemaItem tableNameItem = new DataSchemaItem();
                    tableNameItem.ColumnName = "tablename";
                    tableNameItem.TypeName = "String";
                    tableNameItem.Length = 80;
                    tableNameItem.Decimalplaces = 0;
                    tableNameItem.IsReadOnly = false;
                    tableNameItem.DriverType = null;
                    schema.Add(tableNameItem);
                    data = new List<Object[]>();
                    XmlNode dbNode = Conn.SelectSingleNode(string.Format("/{0}", Settings.GetSetting<string>("Connection_Database")));
                    if (dbNode != null)
                    {
                        foreach (XmlNode node in dbNode.ChildNodes)
                        {
                            data.Add(
                                    new object[]
                                    {
                                        GetValues("String", 80, node.Name)
                                    }
                                );
                        }
                    }
                    rowCount = Convert.ToUInt32(data.Count);
                }
                // Reports the command text after placeholder substitution.
                this.OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);
            }
            catch (DBTypeException)
            {
                // Errors already typed as DBTypeException are reported and rethrown unchanged.
                // Anything else, including parse and XPath errors, becomes error 4 with the
                // original exception as the inner exception.
                this.OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                throw;
            }
            catch (Exception ex)
            {
                this.OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                throw new DBTypeException(4, "XML", "[Syntax Error]" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Notifications about asynchronous call results
        /// </summary>
        public event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;
        public event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;

        /// <param name="statusNotification">Notification service for the process status result</param>
        /// <param name="dataNotification">Notification service for return data results</param>
        /// <param name="sampleCount">Sample count</param>
        /// <param name="cycleTime_ms">Cycle time in milliseconds</param>
        /// <param name="sqlCmd">SQL Command</param>
        public void ExecuteQuery_Notification(object statusNotification, object dataNotification, UInt32 sampleCount, UInt32 cycleTime_ms, string sqlCmd)
        {
            // Streams a SELECT result through QueryDataNotification in blocks of sampleCount rows,
            // with QueryStatusNotification reporting progress. Any other command kind raises
            // neither notification event. Each block carries a start time that advances by rows
            // times cycleTime_ms, so consumers can place each row on a time axis. A sampleCount of
            // 0 never equals the size of a non-empty block, so all rows arrive in the single final
            // block.
            try
            {
                Int64 startTicks = 0;
                this.NotificationCts = new CancellationTokenSource();
                if (sqlCmd.TrimStart().ToUpper().StartsWith("SELECT"))
                {
                    SQLDatabaseCmd cmd = new SQLDataBaseSELECTCommand(sqlCmd.TrimStart());
                    cmd.DBDatabase = Settings.GetSetting<string>("Connection_Database");
                    cmd.Schema = getTableSchema(XMLDataBase.TableColumnTypes(this.Schema, cmd.DBTable), (cmd as SQLDataBaseSELECTCommand).SelectedColumns);
                    this.OnDBTypeExtensionStatus(DBTypeExtensionStatusType.StatusInfo, "Executed SQL Query", sqlCmd);

                    // ToFileTime gives 100-nanosecond units since 1601 in UTC. That is why the
                    // cycle time below is multiplied by 10000 to convert milliseconds.
                    startTicks = DateTime.Now.ToFileTime();

                    List<Object[]> data = new List<Object[]>();
                    XmlNodeList nodes = null;
                    if (cmd.Condition != string.Empty)
                    {
                        nodes = Conn.SelectNodes(string.Format("{0}/{1}/row[{2}]", cmd.DBDatabase, cmd.DBTable, cmd.Condition));
                    }
                    else
                    {
                        nodes = Conn.SelectNodes(string.Format("{0}/{1}/row", cmd.DBDatabase, cmd.DBTable));
                    }
                    if (nodes != null)
                    {
                        UInt32 rowCount = 0;
                        UInt32 sampleBlockCout = 0;
                        // A first status with zero samples and no done flag signals that streaming
                        // has started.
                        this.OnExecuteQueryStatusNotification(statusNotification, rowCount, false, false, false);
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            List<Object> row = new List<Object>();
                            foreach (string name in (cmd as SQLDataBaseSELECTCommand).SelectedColumns)
                            {
                                foreach (XmlAttribute attr in nodes[i].Attributes)
                                {
                                    if (name == "*" || name == attr.Name)
                                    {
                                        row.Add(GetValues_DBSchemaType(XMLDataBase.TableColumnTypeByName(this.Schema, cmd.DBTable, attr.Name), attr.Value));
                                        if (name != "*")
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            data.Add(row.ToArray());
                            rowCount++;

                            // A block is sent as soon as it holds exactly sampleCount rows,
                            // preceded by a status update with the running row count.
                            if (sampleCount == data.Count)
                            {
                                this.OnExecuteQueryStatusNotification(statusNotification, rowCount, false, false, false);
                                this.OnExecuteQueryNotification(dataNotification, startTicks, cmd.Schema, data);
                                sampleBlockCout++;
                                // Worked example: with sampleCount 3 and cycleTime_ms 100, rows
                                // 1-3 are sent with the initial start time. The start time then
                                // advances by 3 × 100 × 10000 = 3,000,000 units (0.3 s) for rows
                                // 4-6.
                                startTicks += data.Count * ((Int64)cycleTime_ms * 10000);
                                data.Clear();
                            }
                            //Cancellation requested from external (ExecuteQuery_NotificationStop())
                            if (this.NotificationCts.Token.IsCancellationRequested)
                            {
                                break;
                            }
                        }
                        // Unless the run was cancelled, the remaining rows are sent as a last
                        // block even when none remain. A result of 6 rows with sampleCount 3
                        // therefore ends with an empty third block.
                        if (!this.NotificationCts.Token.IsCancellationRequested)
                        {
                            sampleBlockCout++; ;
                            this.OnExecuteQueryNotification(dataNotification, startTicks, cmd.Schema, data);
                        }
                        // The final status always sets done. Its cancel flag tells the consumer
                        // whether ExecuteQuery_NotificationStop ended the run early, and samples
                        // holds the rows read until then.
                        this.OnExecuteQueryStatusNotification(statusNotification, rowCount, this.NotificationCts.Token.IsCancellationRequested, true, false);
                    }
                }
            }
            catch (DBTypeException)
            {
                this.OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                throw;
            }
            catch (Exception ex)
            {
                this.OnDBTypeExtensionStatus(DBTypeExtensionStatusType.ErrorInfo, "Failed SQL Query", sqlCmd);
                // Only failures that are not already DBTypeException send a final error status. A
                // DBTypeException ends the run without any status notification.
                this.OnExecuteQueryStatusNotification(statusNotification, 0, this.NotificationCts.Token.IsCancellationRequested, true, true);
                throw new DBTypeException(4, "XML", "[Syntax Error]" + ex.Message, ex);
            }
        }
        /// <summary>
        /// Cancels the most recent notification run; with none started it does nothing. The running
        /// loop notices the request only after finishing its current row.
        /// </summary>
        public void ExecuteQuery_NotificationStop()
        {
            if (this.NotificationCts != null)
            {
                this.NotificationCts.Cancel();
            }
        }
        /// <summary>
        /// Raises the data event with the caller's notification object as sender rather than this
        /// connector, so the handler receives the object the caller supplied.
        /// </summary>
        protected void OnExecuteQueryNotification(object notification, Int64 startTicks, DataSchema schema, List<Object[]> data)
        {
            if (this.QueryDataNotification != null)
            {
                this.QueryDataNotification(notification, new QueryDataNotificationEventArgs(startTicks, schema, data));
            }
        }
        protected void OnExecuteQueryStatusNotification(object notification, UInt32 samples, bool cancel, bool done, bool error)
        {
            if (this.QueryStatusNotification != null)
            {
                // The second constructor argument is the inverse of done. Every status before the
                // last one reports it set, and the final one reports it cleared.
                this.QueryStatusNotification(notification, new QueryStatusNotificationEventArgs(samples, !done, cancel, done, error));
            }
        }

        /// <summary>
        /// Call database stored procedure
        /// </summary>
        /// <param name="procedureName"></param>
        /// <param name="paraList">Request parameter</param>
        /// <param name="paraValueList">Response parameter</param>
        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<Object[]> data = null;
            UInt32 rowCount = 0;
            // Stored procedures are not supported. Both public overloads reach the private method
            // below, which always throws NotSupportedException.
            this.ExecuteStoredProcedure(procedureName, paraList, false, true, out paraValueList, out schema, out data, out rowCount);
        }
        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<Object[]> data, out UInt32 rowCount)
        {
            this.ExecuteStoredProcedure(procedureName, paraList, true, true, out paraValueList, out schema, out data, out rowCount);
        }
        private void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool withReturnData, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<Object[]> data, out UInt32 rowCount)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Bulk insert is not supported by the XML database
        /// </summary>
        public void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Create database
        /// </summary>
        /// <param name="connectionString">Server connection string</param>
        /// <param name="databaseName">Database name</param>
        public void CreateDatabase(string connectionString, string databaseName)
        {
            // Here the default schema path is derived from the connectionString argument, for
            // example "plant.xml" gives "plant.xsd", not from Connection_Server as in Connect.
            // Only XmlException is wrapped, as error 1 with an empty type name; other exceptions
            // from XMLDataBase.CreateDB pass through unchanged.
            try
            {
                if (string.IsNullOrEmpty(Settings.GetSetting<string>("Connection_Schema")))
                {
                    Settings.EditSetting("Connection_Schema", Path.ChangeExtension(connectionString, ".xsd"));
                }
                XMLDataBase.CreateDB(connectionString, databaseName, Settings.GetSetting<string>("Connection_Schema"));
            }
            catch(DBTypeException)
            {
                throw;
            }
            catch (XmlException ex)
            {
                throw new DBTypeException(1, "", ex.Message, ex);
            }
        }
        /// <summary>
        /// Add a new table into database
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="nameSpace">namespace of table</param>
        /// <param name="paraList"></param>
        public void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            // Passes the data file, schema path, database name, table name, column parameters and
            // the known type names to XMLDataBase.CreateTable. A true result is raised as error 5.
            // Otherwise the schema is reloaded, so later column lookups see the new table.
            if (XMLDataBase.CreateTable(Settings.GetSetting<string>("Connection_Server"), Settings.GetSetting<string>("Connection_Schema"), Settings.GetSetting<string>("Connection_Database"), tableName, paraList, XMLColumnTypes))
            {
                throw new DBTypeException(5, "XML", "Table could not be created", null);
            }
            ReloadSchema();
        }
        /// <summary>
        /// Re-reads the XSD so column type lookups match the file on disk. The default schema path
        /// is set here as well, so it also covers calls made without Connect. An existing schema is
        /// first removed from Conn.Schemas, which requires Conn to be set. When no schema file
        /// exists, Schema stays null and column type lookups receive null.
        /// </summary>
        private void ReloadSchema()
        {
            if (string.IsNullOrEmpty(Settings.GetSetting<string>("Connection_Schema")))
            {
                Settings.EditSetting("Connection_Schema", Path.ChangeExtension(Settings.GetSetting<string>("Connection_Server"), ".xsd"));
            }

            try
            {
                if (this.Schema != null)
                {
                    this.Conn.Schemas.Remove(this.Schema);
                    this.Schema = null;
                }

                if (File.Exists(Settings.GetSetting<string>("Connection_Schema")))
                {
                    using (FileStream fs = File.Open(Settings.GetSetting<string>("Connection_Schema"), FileMode.Open, FileAccess.ReadWrite))
                    {
                        this.Schema = XmlSchema.Read(fs, null);
                        // Adding and compiling the set makes the schema available to
                        // Conn.Validate, which FB_PLCDBCmd uses to type selected values.
                        this.Conn.Schemas.Add(this.Schema);
                        this.Conn.Schemas.Compile();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure to open, parse, register or compile the schema is reported as error
                // 3.
                throw new DBTypeException(3, "XML", "[XML-Schema could not be load]" + ex.Message, ex);
            }
        }
        /// <summary>
        /// Reads the data file again with a forward-only reader, using xDoc only for its name
        /// table, and registers each prefix declared on any element. XmlResolver is set to null, so
        /// the reader fetches no external DTDs or entities. XPath 1.0 has no default namespace, so
        /// a declaration xmlns="urn:x" is registered as prefix "default", and expressions must
        /// write default:row to reach such elements.
        /// </summary>
        private XmlNamespaceManager getAllNamespaces(XmlDocument xDoc)
        {
            XmlNamespaceManager nsManager = new XmlNamespaceManager(xDoc.NameTable);
            using (XmlTextReader reader = new XmlTextReader(Settings.GetSetting<string>("Connection_Server")))
            {
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        foreach (KeyValuePair<string, string> kv in reader.GetNamespacesInScope(XmlNamespaceScope.Local))
                        {
                            string key = kv.Key;
                            if (string.IsNullOrEmpty(key))
                            {
                                key = "default";
                            }
                            nsManager.AddNamespace(key, kv.Value);
                        }
                    }
                }
            }
            return nsManager;
        }
        /// <summary>
        /// Turns the XSD column type strings into DataSchemaItem entries. They follow the order of
        /// selectedColumns or, when that is null or starts with "*", the table order. Names are
        /// matched case-insensitively, and each item takes the spelling from the XSD. Any exception
        /// ends the loop and returns the schema built so far, so an unknown selected name, a null
        /// column list or an unparsable length cuts the result short at that point.
        /// </summary>
        private DataSchema getTableSchema(List<XMLDataBase.ST_ColumnType> columnList, string[] selectedColumns = null)
        {
            DataSchema schema = new DataSchema();
            try
            {
                if ((selectedColumns == null) || (selectedColumns[0] == "*"))
                {
                    /*select * ...*/
                    selectedColumns = (from c in columnList select c.sColumnName).ToArray();
                }
                foreach (string col in selectedColumns)
                {
                    XMLDataBase.ST_ColumnType type = columnList.Find(c => c.sColumnName.ToUpper() == col.ToUpper());

                    DataSchemaItem item = new DataSchemaItem();
                    item.ColumnName = type.sColumnName;
                    item.Decimalplaces = 0;
                    // A type with an underscore carries its length after it: "nvarchar_50" becomes
                    // String of length 50, and "varbinary_16" becomes Byte[] of length 16. Other
                    // base names with a suffix get an empty type name and length 0.
                    if(type.sColumnType.IndexOf("_") != -1)
                    {
                        string[] size = type.sColumnType.Split('_');
                        int len = int.Parse(size[1]);
                        switch (size[0])
                        {
                            case "ntext":
                            case "nchar":
                            case "nvarchar":
                                item.TypeName = "String";
                                item.Length = len;
                                break;
                            case "image":
                            case "binary":
                            case "varbinary":
                                item.TypeName = "Byte[]";
                                item.Length = len;
                                break;
                            default:
                                item.TypeName = string.Empty;
                                item.Length = 0;
                                break;
                        }
                    }
                    else
                    {
                        // Types without a suffix get fixed .NET sizes. Unsized string and binary
                        // types fall back to the Helper_MaxStringLength and
                        // Helper_MaxByteArrayLength settings, and the floating types get 10
                        // decimal places.
                        switch (type.sColumnType)
                        {
                            case "bigint":
                                item.TypeName = "Int64";
                                item.Length = 8;
                                break;
                            case "integer":
                                item.TypeName = "Int32";
                                item.Length = 4;
                                break;
                            case "smallint":
                                item.TypeName = "Int16";
                                item.Length = 2;
                                break;
                            case "tinyint":
                                item.TypeName = "Byte";
                                item.Length = 1;
                                break;
                            case "bit":
                                item.TypeName = "Boolean";
                                item.Length = 1;
                                break;
                            case "money":
                            case "float":
                                item.TypeName = "Double";
                                item.Length = 8;
                                item.Decimalplaces = 10;
                                break;
                            case "real":
                                item.TypeName = "Single";
                                item.Length = 4;
                                item.Decimalplaces = 10;
                                break;
                            case "datetime":
                                item.TypeName = "DateTime";
                                item.Length = 4;
                                break;
                            case "nvarchar":
                            case "ntext":
                            case "nchar":
                                item.TypeName = "String";
                                item.Length = Settings.GetSetting<int>("Helper_MaxStringLength");
                                break;
                            case "binary":
                            case "image":
                            case "varbinary":
                                item.TypeName = "Byte[]";
                                item.Length = Settings.GetSetting<int>("Helper_MaxByteArrayLength");
                                break;
                            default:
                                item.TypeName = string.Empty;
                                item.Length = 0;
                                break;
                        }
                    }
                    item.IsReadOnly = false;
                    schema.Add(item);
                }
            }
            catch
            {
            }
            return schema;
        }
        /// <summary>
        /// Used for TAG selects of nodes that validated against the XSD. For a type derived by
        /// restriction, the first maxLength facet sets the size; a missing or unparsable facet
        /// makes int.Parse throw, which gives 255. Other types get size 0. The XSD type's .NET
        /// value type name picks the conversion in GetValues, for example "Int32" for xs:int,
        /// "String" for xs:string and "Decimal" for xs:decimal or xs:integer.
        /// </summary>
        private object GetValues_SchemaInfo(string sValue, IXmlSchemaInfo schemaInfo)
        {
            if (schemaInfo.SchemaType.DerivedBy == XmlSchemaDerivationMethod.Restriction)
            {
                int maxSize = 0;
                string maxStrSize = "";
                if (((XmlSchemaSimpleTypeRestriction)((System.Xml.Schema.XmlSchemaSimpleType)schemaInfo.SchemaType).Content).Facets.Count > 0)
                {
                    foreach (XmlSchemaObject obj in ((XmlSchemaSimpleTypeRestriction)((System.Xml.Schema.XmlSchemaSimpleType)schemaInfo.SchemaType).Content).Facets)
                    {
                        if (obj is XmlSchemaMaxLengthFacet)
                        {
                            maxStrSize = ((XmlSchemaMaxLengthFacet)obj).Value;
                            break;
                        }
                    }
                }

                try
                {
                    maxSize = int.Parse(maxStrSize);
                }
                catch
                {
                    maxSize = 255;
                }
                return GetValues(schemaInfo.SchemaType.Datatype.ValueType.Name, maxSize, sValue);
            }
            return GetValues(schemaInfo.SchemaType.Datatype.ValueType.Name, 0, sValue);
        }
        /// <summary>
        /// Converts a stored attribute using the XSD column type string from TableColumnTypeByName,
        /// with the same base names as getTableSchema. A suffix such as "nvarchar_50" gives the
        /// size directly, which GetValues turns into a limit of 51 characters. Unsized strings pass
        /// Helper_MaxStringLength - 1, so with a setting of 255 the limit is exactly 255
        /// characters.
        /// </summary>
        private object GetValues_DBSchemaType(string type, string sValue)
        {
            int maxSize = 0;
            if (type.IndexOf("_") != -1)
            {
                string[] size = type.Split('_');
                maxSize = int.Parse(size[1]);
                switch (size[0])
                {
                    case "ntext":
                    case "nchar":
                    case "nvarchar":
                        return GetValues("String", maxSize, sValue);
                    case "image":
                    case "binary":
                    case "varbinary":
                        return GetValues("Byte[]", maxSize, sValue);
                    default:
                        // Unknown base names fall to the default branch of GetValues, which
                        // returns an empty byte array instead of the text.
                        return GetValues("", 0, sValue);
                }
            }
            switch (type)
            {
                case "bigint":
                    return GetValues("Int64", 8, sValue);
                case "integer":
                    return GetValues("Int32", 4, sValue);
                case "smallint":
                    return GetValues("Int16", 2, sValue);
                case "tinyint":
                    return GetValues("Byte", 1, sValue);
                case "bit":
                    return GetValues("Boolean", 1, sValue);
                case "money":
                case "float":
                    // Replacing "." with the current culture's decimal separator lets values
                    // written as "1.5" parse under a culture that uses a comma. The replace in
                    // GetValues then finds no dot and leaves the text unchanged.
                    return GetValues("Double", 8, sValue.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                case "real":
                    return GetValues("Single", 4, sValue.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                case "datetime":
                    return GetValues("DateTime", 4, sValue);
                case "nvarchar":
                case "ntext":
                case "nchar":
                    return GetValues("String", Settings.GetSetting<int>("Helper_MaxStringLength") - 1, sValue);
                case "binary":
                case "image":
                case "varbinary":
                    return GetValues("Byte[]", Settings.GetSetting<int>("Helper_MaxByteArrayLength") - 1, sValue);
                default:
                    return GetValues("", 0, sValue);
            }
        }
        /// <summary>
        /// Converts stored text into a value of the named .NET type. Only an empty value of type
        /// "String" becomes DBNull. An empty value of a numeric, Boolean or DateTime type reaches
        /// its Parse call and throws FormatException, which callers report as error 4.
        /// </summary>
        private object GetValues(string type, int stringByteSize, string sValue)
        {
            object retValue = null;
            if ((sValue != string.Empty) || (sValue == string.Empty && type != "String"))
            {
                switch (type)
                {
                    case "String":
                        if (sValue != string.Empty)
                        {
                            // The limit is one more than stringByteSize. With size 80, a
                            // 100-character value is cut to 81 characters, while shorter values
                            // pass unchanged.
                            int maxLength = stringByteSize + 1;
                            if (sValue.Length > maxLength)
                            {
                                sValue = sValue.Substring(0, maxLength);
                            }
                        }
                        retValue = sValue;
                        break;
                    case "DateTime":
                        // Expects the sortable "s" pattern yyyy-MM-ddTHH:mm:ss that createXmlValue
                        // writes; other layouts throw.
                        retValue = DateTime.ParseExact(sValue, "s", null);
                        break;
                    case "Boolean":
                        retValue = Boolean.Parse(sValue);
                        break;
                    case "SByte":
                        retValue = SByte.Parse(sValue);
                        break;
                    case "Int16":
                        retValue = Int16.Parse(sValue);
                        break;
                    case "Int32":
                        retValue = Int32.Parse(sValue);
                        break;
                    case "Int64":
                        retValue = Int64.Parse(sValue);
                        break;
                    case "Byte":
                        retValue = Byte.Parse(sValue);
                        break;
                    case "Decimal":
                        // decimal.Parse uses the current culture. A result with a fraction becomes
                        // Double and a whole number becomes Int64, so "4" gives 4L, while "4.25"
                        // under a dot-decimal culture gives 4.25.
                        decimal val = decimal.Parse(sValue);
                        //no digits after decimal?
                        if ((val % 1) != 0)
                        {
                            retValue = (Double)val;
                        }
                        else
                        {
                            retValue = (Int64)val;
                        }
                        break;
                    case "UInt16":
                        retValue = UInt16.Parse(sValue);
                        break;
                    case "UInt32":
                        retValue = UInt32.Parse(sValue);
                        break;
                    case "UInt64":
                        retValue = UInt64.Parse(sValue);
                        break;
                    case "Double":
                        retValue = Double.Parse(sValue.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                        break;
                    case "Single":
                        retValue = Single.Parse(sValue.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                        break;
                    case "Byte[]":
                        // The array always has exactly stringByteSize bytes: shorter data is
                        // zero-padded and longer data is cut. With size 4, "0A0B" gives 0A 0B 00
                        // 00.
                        retValue = new Byte[stringByteSize];
                        var data = ConvertByteString(sValue);
                        if (data.Length <= stringByteSize)
                        {
                            data.CopyTo((Byte[])retValue, 0);
                        }
                        else
                        {
                            Array.Copy(data, 0, (Byte[])retValue, 0, stringByteSize);
                        }
                        break;
                    default:
                        // Type names not listed, including the empty name used for unknown column
                        // types, return an empty byte array and drop the text.
                        retValue = new Byte[0];
                        break;
                }
            }
            else
            {
                retValue = DBNull.Value;
            }
            return retValue;
        }
        /// <summary>
        /// Converts a byte string (<byteString>ex. = FE-E1-DE-.. or FEE1DE..</byteString>) into a byte array
        /// </summary>
        /// <param name="value"></param>
        /// <returns>byte[]</returns>
        private byte[] ConvertByteString(string value)
        {
            // Spaces and dashes are removed, and each pair of hex digits becomes one byte. The
            // length is halved with integer division, so an odd trailing digit is ignored:
            // "FE-E1-D" gives FE E1. On an invalid pair the exception is swallowed, and the array
            // keeps the bytes converted so far, with zeros after them.
            byte[] arrData = null;
            try
            {
                char[] charArr = value.Replace(" ", "").Replace("-", "").ToCharArray();
                arrData = new byte[charArr.Length / 2];
                for (int i = 0, j = 0; j < arrData.Length; j++)
                {
                    arrData[j] = Convert.ToByte(charArr[i].ToString() + charArr[i + 1].ToString(), 16);
                    i = i + 2;
                }
            }
            catch { }
            return arrData;
        }
        /// <summary>
        /// Formats a value as XML attribute or element text; null gives an empty string. Double and
        /// Single are formatted in the current culture, then commas are turned into dots, so 1.5
        /// under a comma culture becomes "1.5". Boolean becomes lower-case "true" or "false",
        /// DateTime uses the "s" pattern, and byte arrays become continuous hex such as "0A0B".
        /// Other types use ToString.
        /// </summary>
        private string createXmlValue(Object objValue)
        {
            string sValue = string.Empty;
            if (objValue != null)
            {
                switch (objValue.GetType().Name)
                {
                    case "SByte":
                        sValue = ((SByte)objValue).ToString();
                        break;
                    case "Int16":
                        sValue = ((Int16)objValue).ToString();
                        break;
                    case "Int32":
                        sValue = ((Int32)objValue).ToString();
                        break;
                    case "Int64":
                        sValue = ((Int64)objValue).ToString();
                        break;
                    case "Byte":
                        sValue = ((Byte)objValue).ToString();
                        break;
                    case "UInt16":
                        sValue = ((UInt16)objValue).ToString();
                        break;
                    case "UInt32":
                        sValue = ((UInt32)objValue).ToString();
                        break;
                    case "UInt64":
                        sValue = ((UInt64)objValue).ToString();
                        break;
                    case "Double":
                        sValue = ((Double)objValue).ToString().Replace(",", ".");
                        break;
                    case "Single":
                        sValue = ((Single)objValue).ToString().Replace(",", ".");
                        break;
                    case "String":
                        sValue = (String)objValue;
                        break;
                    case "Byte[]":
                        sValue = BitConverter.ToString((Byte[])objValue).Replace("-", "");
                        break;
                    case "Boolean":
                        sValue = ((Boolean)objValue).ToString().ToLower();
                        break;
                    case "DateTime":
                        sValue = ((DateTime)objValue).ToString("s");
                        break;
                    default:
                        sValue = objValue.ToString();
                        break;
                }
            }
            return sValue;
        }
        /// <summary>
        /// Normalises a value taken from INSERT text, typed by the .NET type name from the table
        /// schema; empty text gives an empty string. Integers are parsed and re-printed, so "007"
        /// becomes "7". Type names not listed, such as the unsigned ones, keep the text as written.
        /// </summary>
        private string createXmlValue(string sType, string sValue)
        {
            string xmlValue = string.Empty;
            if (sValue != string.Empty)
            {
                switch (sType)
                {
                    case "Int64":
                        xmlValue = Int64.Parse(sValue).ToString();
                        break;
                    case "Int32":
                        xmlValue = Int32.Parse(sValue).ToString();
                        break;
                    case "Int16":
                        xmlValue = Int16.Parse(sValue).ToString();
                        break;
                    case "Double":
                        xmlValue = Double.Parse(sValue.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)).ToString().Replace(",", ".");
                        break;
                    case "Single":
                        xmlValue = Single.Parse(sValue.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)).ToString().Replace(",", ".");
                        break;
                    case "String":
                        if (sValue.StartsWith("'"))
                        {
                            // A value starting with a quote loses its first and last characters,
                            // so "'abc'" becomes "abc"; quotes inside the value are kept.
                            xmlValue = sValue.Substring(1, sValue.Length - 2);
                        }
                        else
                        {
                            xmlValue = sValue;
                        }
                        break;
                    case "Byte[]":
                        // Byte arrays keep their hex text with quotes and spaces removed; dashes
                        // remain.
                        xmlValue = sValue.Replace("'", "").Replace(" ", "");
                        break;
                    case "Byte":
                        xmlValue = Byte.Parse(sValue).ToString();
                        break;
                    case "Boolean":
                        xmlValue = Boolean.Parse(sValue).ToString().ToLower();
                        break;
                    case "DateTime":
                        DateTime dateTime;
                        // The keyword CURRENT_TIMESTAMP takes the local time at insert. Other text
                        // is parsed in the current culture, with surrounding quotes removed first.
                        // The result is always stored in the "s" pattern.
                        if(sValue == "CURRENT_TIMESTAMP")
                        {
                            dateTime = DateTime.Now;
                        }
                        else if (sValue.StartsWith("'"))
                        {
                            dateTime = DateTime.Parse(sValue.Substring(1, sValue.Length -2));
                        }
                        else
                        {
                            dateTime = DateTime.Parse(sValue);
                        }
                        xmlValue = dateTime.ToString("s");
                        break;
                    default:
                        xmlValue = sValue;
                        break;
                }
            }
            return xmlValue;
        }
        /// <summary>
        /// Raises the status event with this connector as sender; nothing happens when no handler
        /// is attached.
        /// </summary>
        private void OnDBTypeExtensionStatus(DBTypeExtensionStatusType status, string msg, string additionalInfo)
        {
            if (this.DBTypeExtensionStatus != null)
            {
                this.DBTypeExtensionStatus(this, new DBTypeExtensionStatusEventArgs(status, msg, additionalInfo));
            }
        }

        #endregion

        #region ITcDBSrvConnector

        /// <summary>
        /// Sets an existing PLC settings configuration to use it, settings changes are not allowed
        /// </summary>
        public DBTypeSettings Settings { get => _Settings; set { this._Settings = value; this.connStrBuilder.ResetEntries(_Settings); } }

        /// <summary>
        /// Write database according to write mode
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="writeMode"></param>
        /// <param name="columnList"></param>
        /// <param name="valueList"></param>
        /// <param name="schema"></param>
        public void FB_PLCDBWrite(string tableName, WriteMode writeMode, List<string> columnList, List<Object> valueList, DataSchema schema)
        {
            // Appends or updates one row. For Append, Update and both ring-buffer modes, a
            // non-empty table gets a copy of its last row with the ID one higher. In Update mode
            // the Timestamp and Value of every row whose Name matches are rewritten first, and the
            // copy is added only when none matched. An empty table and every other write mode
            // build a row from the column list instead. Each successful call saves the whole
            // document.
            try
            {
                XmlNode newNode = null;

                //First Execute select statement on table
                if ((writeMode == WriteMode.Append) || (writeMode == WriteMode.Update) || (writeMode == WriteMode.TimeBasedRingbuffer) || (writeMode == WriteMode.CountBasedRingbuffer))
                {
                    // The column names are compared case-sensitively. When the table already has
                    // rows and Timestamp, Name or Value is absent, its index is -1, and reading
                    // valueList[-1] below throws, which is reported as error 4.
                    Int32 indexTime = columnList.FindIndex(s => string.Compare(s, "Timestamp", false) == 0);
                    Int32 indexName = columnList.FindIndex(s => string.Compare(s, "Name", false) == 0);
                    Int32 indexValue = columnList.FindIndex(s => string.Compare(s, "Value", false) == 0);

                    // row[last()] is the last row element in document order; its ID plus one
                    // becomes the ID of an appended row.
                    XmlNode nodeLast = Conn.SelectSingleNode(string.Format("/{0}/{1}/row[last()]", Settings.GetSetting<string>("Connection_Database"), tableName));
                    if (nodeLast != null)
                    {
                        bool updated = false;
                        if (writeMode == WriteMode.Update)
                        {
                            // Only rows that have a Name attribute are candidates, and every one
                            // with a matching name is updated, not just the first.
                            XmlNodeList nodes = Conn.SelectNodes(string.Format("/{0}/{1}/row[@Name]", Settings.GetSetting<string>("Connection_Database"), tableName));
                            if (nodes != null)
                            {
                                for (int i = 0; i < nodes.Count; i++)
                                {
                                    if (nodes[i].Attributes["Name"].Value != (string)valueList[indexName])
                                    {
                                        continue;
                                    }
                                    // Timestamps are written in the "s" pattern, which
                                    // RingBuffer_Time parses back.
                                    nodes[i].Attributes["Timestamp"].Value = ((DateTime)valueList[indexTime]).ToString("s");
                                    nodes[i].Attributes["Value"].Value = createXmlValue(valueList[indexValue]);
                                    updated = true;
                                }
                            }
                        }
                        // Update appends the row when no row has its name (WriteMode.Update of the contract).
                        if (!updated)
                        {
                            // Example: a last row with ID "41" gives a new row with ID "42". A
                            // non-numeric ID throws and is reported as error 4.
                            Int32 id = Int32.Parse(nodeLast.Attributes["ID"].Value);

                            // The shallow clone copies all of the last row's attributes but no
                            // children. Columns other than the four set here therefore keep the
                            // previous row's values.
                            newNode = nodeLast.CloneNode(false);
                            newNode.Attributes["ID"].Value = (id+1).ToString();
                            newNode.Attributes["Timestamp"].Value = ((DateTime)valueList[indexTime]).ToString("s");
                            newNode.Attributes["Name"].Value = (string)valueList[indexName];
                            newNode.Attributes["Value"].Value = createXmlValue(valueList[indexValue]);
                            Conn.SelectSingleNode(string.Format("/{0}/{1}", Settings.GetSetting<string>("Connection_Database"), tableName)).InsertAfter(newNode, nodeLast);
                        }
                        Conn.Save(Settings.GetSetting<string>("Connection_Server"));
                        // Returning here skips the general insert below.
                        return;
                    }
                    else
                    {
                        // The first row of a table gets ID 1. The ID is inserted into the caller's
                        // own lists, so they are changed after the call.
                        columnList.Insert(0, "ID");
                        valueList.Insert(0, 1L);
                    }
                }

                //Construct insert statement
                    newNode = Conn.CreateElement("row");
                    // With a loaded XSD, the row gets one attribute per schema column, in schema
                    // order, matched case-insensitively to the column list. Columns without a
                    // value get an empty attribute, and values whose column is not in the schema
                    // are dropped. Without an XSD, the attributes follow the column list as given.
                    if (Schema != null)
                    {
                        if (schema == null)
                        {
                            schema = getTableSchema(XMLDataBase.TableColumnTypes(this.Schema, tableName), null);
                        }
                        bool found = false;
                        foreach (DataSchemaItem item in schema)
                        {
                            found = false;
                            for (int i = 0; i < columnList.Count; i++)
                            {
                                if (item.ColumnName.ToUpper() == columnList[i].ToUpper())
                                {
                                    newNode.Attributes.Append(Conn.CreateAttribute(item.ColumnName)).Value = createXmlValue(valueList[i]);
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                newNode.Attributes.Append(Conn.CreateAttribute(item.ColumnName));
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < columnList.Count; i++)
                        {
                            newNode.Attributes.Append(Conn.CreateAttribute(columnList[i])).Value = createXmlValue(valueList[i]);
                        }
                    }

                //Execute SQL insert command
                Conn.SelectSingleNode(string.Format("/{0}/{1}", Settings.GetSetting<string>("Connection_Database"), tableName)).AppendChild(newNode);
                // Every write rewrites the whole file at Connection_Server; a table element that
                // does not exist makes the AppendChild above fail, which is reported as error 4.
                Conn.Save(Settings.GetSetting<string>("Connection_Server"));
            }
            catch (Exception ex)
            {
                throw new DBTypeException(4, "XML", "[Syntax Error]" + ex.Message, ex);
            }
        }
        /// <summary>
        /// Read database
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnList"></param>
        /// <param name="orderBy"></param>
        /// <param name="orderType"></param>
        /// <param name="filter"></param>
        /// <param name="schema"></param>
        /// <param name="data"></param>
        /// <param name="rowCount"></param>
        public void FB_PLCDBRead(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter, out DataSchema schema, out List<Object[]> data, out UInt32 rowCount)
        {
            // Reads the rows of one table, filtered by an XPath predicate built from filter and
            // optionally sorted by one column. When no row matches, schema and data stay null and
            // rowCount is 0, so callers must check for null rather than for an empty list.
            rowCount = 0;
            schema = null;
            data = null;
            try
            {
                string condition = string.Empty;
                if (filter != null)
                {
                    if (filter.Count > 0)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("[");
                        // Example: a single filter Name EQ "a" gives the predicate [@Name = "a"],
                        // and two such filters give [(@Name = "a" or @Name = "b")].
                        CreateCondition("", filter, sb);
                        sb.Append("]");
                        condition = sb.ToString();
                    }
                }
                // The predicate is appended directly after row, so an empty or null filter selects
                // every row of the table.
                XmlNodeList nodes = Conn.SelectNodes(string.Format("/{0}/{1}/row{2}", Settings.GetSetting<string>("Connection_Database"), tableName, condition));

                if (nodes != null && nodes.Count > 0)
                {
                    List<XmlAttributeCollection> nodeList = new List<XmlAttributeCollection>();
                    foreach (XmlNode node in nodes)
                    {
                        nodeList.Add(node.Attributes);
                    }

                    XmlAttributeValueComparer xmlValueComparer = new XmlAttributeValueComparer();
                    // The sort type is taken from the read schema. An orderBy column missing from
                    // columnList leaves the type empty, every comparison returns 0, and no
                    // ordering by that column takes place. Any orderType other than DESC, in any
                    // case, sorts ascending.
                    xmlValueComparer.SortAttributeName = orderBy;

                    // Built from columnList, so the schema follows the requested order and is cut
                    // short at the first requested name the XSD does not know.
                    schema = getTableSchema(XMLDataBase.TableColumnTypes(this.Schema, tableName), columnList.ToArray());
                    if (!string.IsNullOrEmpty(orderBy))
                    {
                        foreach (DataSchemaItem item in schema)
                        {
                            if (item.ColumnName.ToUpper() == xmlValueComparer.SortAttributeName.ToUpper())
                            {
                                xmlValueComparer.SortAttributeType = item.TypeName;
                                break;
                            }
                        }
                        nodeList.Sort(xmlValueComparer.Compare);
                        if (orderType.ToUpper() == "DESC")
                        {
                            nodeList.Reverse();
                        }
                    }
                    data = new List<Object[]>();
                    for (int i = 0; i < nodeList.Count; i++)
                    {
                        List<Object> row = new List<Object>();
                        // Columns follow columnList order and match attribute names
                        // case-insensitively. A row lacking an attribute gives a shorter value
                        // array.
                        foreach (string name in columnList)
                        {
                            foreach (XmlAttribute attr in nodeList[i])
                            {
                                if (name.ToUpper() == attr.Name.ToUpper())
                                {
                                    row.Add(GetValues_DBSchemaType(XMLDataBase.TableColumnTypeByName(this.Schema, tableName, attr.Name), attr.Value));
                                }
                            }
                        }
                        data.Add(row.ToArray());
                    }
                    rowCount = Convert.ToUInt32(nodeList.Count);
                }
            }
            catch (Exception ex)
            {
                throw new DBTypeException(4, "XML", "[Syntax Error]" + ex.Message, ex);
            }
        }
        /// <summary>
        /// Create a new table
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="nameSpace">namespace of the table</param>
        /// <param name="paraList"></param>
        public void FB_PLCDBCreate_Table(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            // Before the table is created, string-type parameters get a length of
            // Helper_MaxStringLength - 1 and Image parameters get Helper_MaxByteArrayLength,
            // overriding what the caller set. The caller's parameter objects are changed in place.
            for (int i = 0; i < paraList.Count; i++)
            {
                if (paraList[i].TypeID == (int)ColumnType.NText || paraList[i].TypeID == (int)ColumnType.Text_WStr)
                {
                    paraList[i].ValueLength = Settings.GetSetting<int>("Helper_MaxStringLength") - 1;
                }
                if (paraList[i].TypeID == (int)ColumnType.Image)
                {
                    paraList[i].ValueLength = Settings.GetSetting<int>("Helper_MaxByteArrayLength");
                }
            }
            this.CreateTable(tableName, nameSpace, paraList);
        }
        /// <summary>
        /// Create a new database
        /// </summary>
        /// <param name="connectionString">Database server url</param>
        /// <param name="databaseName"></param>
        public void FB_PLCDBCreate_Database(string connectionString, string databaseName)
        {
            this.CreateDatabase(connectionString, databaseName);
        }
        /// <summary>
        /// Execute database command
        /// </summary>
        /// <param name="sExpression">Command</param>
        /// <param name="paraList">Command parameters</param>
        /// <param name="schema">Request schema</param>
        /// <param name="data">Request data</param>
        /// <param name="rowCount">Number of data rows</param>
        public void FB_PLCDBCmd(string sExpression, PLCDBCmdParameterList paraList, out DataSchema schema, out List<Object[]> data, out UInt32 rowCount)
        {
            // Runs a PLC command. Text starting with one of 15 XPath prefixes is executed directly
            // on the document. The prefixes combine plain, _SEL, _UPD, _ADD or _DEL with <ATTR>,
            // <TAG> or <SUBTAG>, followed by "#". Anything else goes to ExecuteQuery as SQL, with
            // the parameters mapped to column type IDs. The prefix check ignores case and leading
            // whitespace.
            rowCount = 0;
            data = null;
            schema = null;
            if(!sExpression.TrimStart().ToUpper().StartsWith("XPATH<ATTR>#") && !sExpression.TrimStart().ToUpper().StartsWith("XPATH_SEL<ATTR>#") &&
                !sExpression.TrimStart().ToUpper().StartsWith("XPATH_UPD<ATTR>#") && !sExpression.TrimStart().ToUpper().StartsWith("XPATH_ADD<ATTR>#") &&
                !sExpression.TrimStart().ToUpper().StartsWith("XPATH_DEL<ATTR>#") && !sExpression.TrimStart().ToUpper().StartsWith("XPATH<TAG>#") &&
                !sExpression.TrimStart().ToUpper().StartsWith("XPATH_SEL<TAG>#") && !sExpression.TrimStart().ToUpper().StartsWith("XPATH_UPD<TAG>#") &&
                !sExpression.TrimStart().ToUpper().StartsWith("XPATH_ADD<TAG>#") && !sExpression.TrimStart().ToUpper().StartsWith("XPATH_DEL<TAG>#") &&
                !sExpression.TrimStart().ToUpper().StartsWith("XPATH<SUBTAG>#") && !sExpression.TrimStart().ToUpper().StartsWith("XPATH_SEL<SUBTAG>#") &&
                !sExpression.TrimStart().ToUpper().StartsWith("XPATH_UPD<SUBTAG>#") && !sExpression.TrimStart().ToUpper().StartsWith("XPATH_ADD<SUBTAG>#") &&
                !sExpression.TrimStart().ToUpper().StartsWith("XPATH_DEL<SUBTAG>#"))
            {
                List<SQLCommandParameter> paraSqlList = new List<SQLCommandParameter>();
                foreach (PLCDBCmdParameterItem item in paraList)
                {
                    // A parameter type not listed keeps type ID 0. In ExecuteQuery, the chosen ID
                    // decides whether the value is substituted with quotes.
                    Int32 type = 0;
                    switch (item.ParameterType)
                    {
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Boolean:
                            type = (int)ColumnType.Bit;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Byte:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.SByte:
                            type = (int)ColumnType.TinyInt;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int16:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt16:
                            type = (int)ColumnType.SmallInt;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int32:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt32:
                            type = (int)ColumnType.Integer;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Int64:
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.UInt64:
                            type = (int)ColumnType.BigInt;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.DateTime:
                            type = (int)ColumnType.DateTime;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Float32:
                            type = (int)ColumnType.Real;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Double64:
                            type = (int)ColumnType.Float;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.String:
                            type = (int)ColumnType.NVarChar;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.ByteArray:
                            type = (int)ColumnType.VarBinary;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.WString:
                            type = (int)ColumnType.VarChar_WStr;
                            break;
                        case PLCDBCmdParameterItem.PLCDBCmdParameterType.Money:
                            type = (int)ColumnType.Money;
                            break;
                        default:
                            break;
                    }
                    paraSqlList.Add(new SQLCommandParameter(item.ParameterName, type, item.ParameterValue, (Int32)item.ParameterSize));
                }
                this.ExecuteQuery(sExpression, paraSqlList, out schema, out data, out rowCount);
            }
            else
            {
                //evaluate and execute ...
                try
                {
                    // XMLXPath splits the command into the XPath expression, the result kind
                    // (attribute, tag or subtag) and the execute kind.
                    XMLXPath cmdXPath = new XMLXPath(sExpression.TrimStart());

                    // Prefixes in the expression resolve through the manager built at Connect,
                    // including "default" for the default namespace.
                    XmlNodeList nodes = Conn.SelectNodes(cmdXPath.XPath, this.NamespaceManager);

                    if (nodes != null)
                    {
                        switch (cmdXPath.Type)
                        {
                            case XMLXPath.E_XPathResultType.eXPath_ATTR:
                                switch (cmdXPath.ExecuteType)
                                {
                                    case XMLXPath.E_XPathExecuteType.eInsert:
                                        if (nodes.Count > 0)
                                        {
                                            // Attribute insert: one new element, named by
                                            // XMLTAGName or "Node" when that is empty, gets one
                                            // attribute per parameter and is appended to the first
                                            // matched node only. For example, parameters ID=5 and
                                            // Name="x" give <Node ID="5" Name="x"/>.
                                            XmlNode newNode = Conn.CreateElement((string.IsNullOrEmpty(paraList.XMLTAGName))? "Node" : paraList.XMLTAGName);
                                            foreach (PLCDBCmdParameterItem item in paraList)
                                            {
                                                newNode.Attributes.Append(Conn.CreateAttribute(item.ParameterName)).Value = createXmlValue(item.ParameterValue);
                                            }
                                            nodes[0].AppendChild(newNode);
                                        }
                                        break;
                                    case XMLXPath.E_XPathExecuteType.eUpdate:
                                        // Attribute update: on every matched node, each existing
                                        // attribute whose name matches a parameter
                                        // case-insensitively takes that parameter's value.
                                        // Parameters without a matching attribute add nothing.
                                        for (Int32 i = 0; i < nodes.Count; i++)
                                        {
                                            foreach (XmlAttribute attr in nodes[i].Attributes)
                                            {
                                                PLCDBCmdParameterItem foundItem = paraList.Find(para => para.ParameterName.ToUpper() == attr.Name.ToUpper());
                                                if (foundItem != null)
                                                {
                                                    attr.Value = createXmlValue(foundItem.ParameterValue);
                                                }
                                            }
                                        }
                                        break;
                                    case XMLXPath.E_XPathExecuteType.eSelect:
                                        // Attribute select: the columns are fixed from the first
                                        // node. They are either every attribute that node carries
                                        // or, when parameters are given, the parameter names with
                                        // their types and sizes. Later nodes are read by those
                                        // names. A missing attribute is converted from empty text,
                                        // which gives DBNull for strings and throws for numeric
                                        // types.
                                        schema = new DataSchema();
                                        for (int i = 0; i < nodes.Count; i++)
                                        {
                                            List<Object> row = new List<Object>();
                                            // Validating against the loaded schemas fills in
                                            // SchemaInfo, so valid attributes can be typed from
                                            // the XSD. With a null handler, a validation error
                                            // throws and is reported as error 4.
                                            if (this.Conn.Schemas.Count > 0) { this.Conn.Validate(null, nodes[i]); }
                                            if (i == 0)
                                            {
                                                if (paraList.Count == 0)
                                                {
                                                    foreach (XmlAttribute attr in nodes[0].Attributes)
                                                    {
                                                        if (attr.SchemaInfo.Validity == XmlSchemaValidity.Valid)
                                                        {
                                                            schema.Add(this.CreateSchemaItem(attr.Name, attr.SchemaInfo));
                                                        }
                                                        else
                                                        {
                                                            // An attribute the XSD does not cover is typed as
                                                            // String with length Helper_MaxStringLength - 1.
                                                            schema.Add(new DataSchemaItem(attr.Name, "String", Settings.GetSetting<int>("Helper_MaxStringLength") - 1, 0, false, null, ColumnType.NVarChar));
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    foreach (var item in paraList)
                                                    {
                                                        schema.Add(new DataSchemaItem(item.ParameterName, PLCDBCmdParameterItem.ParseCmdParameterType(item.ParameterType), (Int32)item.ParameterSize, 0, false, null, ColumnType.Undefined));
                                                    }
                                                }
                                                data = new List<Object[]>();
                                            }
                                            foreach (DataSchemaItem item in schema)
                                            {
                                                XmlNode Attr = nodes[i].Attributes.GetNamedItem(item.ColumnName);
                                                if (Attr != null)
                                                {
                                                    row.Add(GetValues(item.TypeName, item.Length, Attr.Value));
                                                }
                                                else
                                                {
                                                    row.Add(GetValues(item.TypeName, item.Length, string.Empty));
                                                }
                                            }
                                            // Rows without values, which occur when the schema is
                                            // empty, are skipped.
                                            if (row.Count > 0)
                                            {
                                                data.Add(row.ToArray());
                                            }
                                        }
                                        break;
                                    case XMLXPath.E_XPathExecuteType.eDelete:
                                        for (Int32 i = 0; i < nodes.Count; i++)
                                        {
                                            for (Int32 j = 0; j < nodes[i].Attributes.Count; j++)
                                            {
                                                if(paraList.Find(para => para.ParameterName.ToUpper() == nodes[i].Attributes[j].Name.ToUpper()) != null)
                                                {
                                                    // Attribute delete: attributes named by a parameter
                                                    // are removed from each matched node. j is
                                                    // decremented after RemoveAt because the later
                                                    // attributes shift down one index. With attributes
                                                    // A, B, C and a parameter B, B is removed at index
                                                    // 1, and the loop continues with C at index 1.
                                                    nodes[i].Attributes.RemoveAt(j--);
                                                }
                                            }
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case XMLXPath.E_XPathResultType.eXPath_TAG:
                                switch (cmdXPath.ExecuteType)
                                {
                                    case XMLXPath.E_XPathExecuteType.eInsert:                                       
                                        // Tag insert: every matched node receives one new child
                                        // element per parameter, holding that parameter's value as
                                        // text. Two matched nodes and three parameters therefore
                                        // add six elements.
                                        if (paraList.Count > 0)
                                        {
                                            for (Int32 i = 0; i < nodes.Count; i++)
                                            {
                                                foreach (PLCDBCmdParameterItem item in paraList)
                                                {
                                                    XmlNode newNode = Conn.CreateElement((string.IsNullOrEmpty(paraList.XMLTAGName)) ? "Node" : paraList.XMLTAGName);
                                                    newNode.InnerText = createXmlValue(item.ParameterValue);
                                                    nodes[i].AppendChild(newNode);
                                                }
                                            }
                                        }
                                        break;
                                    case XMLXPath.E_XPathExecuteType.eUpdate:                                       
                                        // Tag update: the whole content of every matched node is
                                        // replaced by the first parameter's value; further
                                        // parameters are not used.
                                        if (paraList.Count > 0)
                                        {
                                            for (Int32 i = 0; i < nodes.Count; i++)
                                            {
                                                nodes[i].InnerText = createXmlValue(paraList[0].ParameterValue);
                                            }
                                        }
                                        break;
                                    case XMLXPath.E_XPathExecuteType.eSelect:                                       
                                        // Tag select: one column named after the first node. It is
                                        // typed from the XSD when that node is valid, otherwise
                                        // from the single parameter, or as String when there are
                                        // no parameters. With two or more parameters and an
                                        // invalid first node, no column is created.
                                        schema = new DataSchema();
                                        for (int i = 0; i < nodes.Count; i++)
                                        {
                                            List<Object> row = new List<Object>();
                                            if (this.Conn.Schemas.Count > 0) { this.Conn.Validate(null, nodes[i]); }
                                            if (i == 0)
                                            {
                                                if (nodes[0].SchemaInfo.Validity == XmlSchemaValidity.Valid)
                                                {
                                                    schema.Add(this.CreateSchemaItem(nodes[0].Name, nodes[0].SchemaInfo));
                                                }
                                                else
                                                {
                                                    if (paraList.Count == 1)
                                                    {
                                                        schema.Add(new DataSchemaItem(nodes[0].Name, PLCDBCmdParameterItem.ParseCmdParameterType(paraList[0].ParameterType), (Int32)paraList[0].ParameterSize, 0, false, null, ColumnType.Undefined));
                                                    }
                                                    else
                                                    {
                                                        if (paraList.Count == 0)
                                                        {
                                                            schema.Add(new DataSchemaItem(nodes[0].Name, "String", Settings.GetSetting<int>("Helper_MaxStringLength") - 1, 0, false, null, ColumnType.NVarChar));
                                                        }
                                                    }
                                                }
                                                data = new List<Object[]>();
                                            }
                                            // Each node's value is typed from its own schema
                                            // information when valid. Otherwise the same parameter
                                            // rule applies, and with two or more parameters no
                                            // value is added, so the row is skipped.
                                            if (nodes[i].SchemaInfo.Validity == XmlSchemaValidity.Valid)
                                            {
                                                row.Add(this.GetValues_SchemaInfo(nodes[i].InnerText, nodes[i].SchemaInfo));
                                            }
                                            else
                                            {
                                                if (paraList.Count == 1)
                                                {
                                                    row.Add(this.GetValues(PLCDBCmdParameterItem.ParseCmdParameterType(paraList[0].ParameterType), (Int32)paraList[0].ParameterSize, nodes[i].InnerText));
                                                }
                                                else
                                                {
                                                    if (paraList.Count == 0)
                                                    {
                                                        row.Add(this.GetValues("String", Settings.GetSetting<int>("Helper_MaxStringLength") - 1, nodes[i].InnerText));
                                                    }
                                                }
                                            }
                                            if (row.Count > 0)
                                            {
                                                data.Add(row.ToArray());
                                            }
                                        }
                                        break;
                                    case XMLXPath.E_XPathExecuteType.eDelete:
                                        // Tag delete removes each matched node, with all its
                                        // content, from its parent.
                                        for (Int32 i = 0; i < nodes.Count; i++)
                                        {
                                            nodes[i].ParentNode.RemoveChild(nodes[i]);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case XMLXPath.E_XPathResultType.eXPath_SUBTAG:
                                switch (cmdXPath.ExecuteType)
                                {
                                    case XMLXPath.E_XPathExecuteType.eInsert:
                                        // Subtag insert: one new element named by XMLTAGName, or
                                        // "Node" when that is empty, gets a child element per
                                        // parameter with the value as text. It is appended to the
                                        // first matched node only, for example
                                        // <Node><ID>5</ID><Name>x</Name></Node>.
                                        if (nodes.Count > 0)
                                        {
                                            XmlNode newNode = Conn.CreateElement((string.IsNullOrEmpty(paraList.XMLTAGName)) ? "Node" : paraList.XMLTAGName);
                                            foreach (PLCDBCmdParameterItem item in paraList)
                                            {
                                                newNode.AppendChild(Conn.CreateElement(item.ParameterName)).InnerText = createXmlValue(item.ParameterValue);
                                            }
                                            nodes[0].AppendChild(newNode);
                                        }
                                        break;
                                    case XMLXPath.E_XPathExecuteType.eUpdate:
                                        // Subtag update: child elements whose name matches a
                                        // parameter case-insensitively get that parameter's value
                                        // as text; other children stay unchanged.
                                        for (Int32 i = 0; i < nodes.Count; i++)
                                        {
                                            foreach (XmlNode childNode in nodes[i].ChildNodes)
                                            {
                                                PLCDBCmdParameterItem foundItem = paraList.Find(para => para.ParameterName.ToUpper() == childNode.Name.ToUpper());
                                                if(foundItem != null)
                                                {
                                                    childNode.InnerText = createXmlValue(foundItem.ParameterValue);
                                                }                                                
                                            }
                                        }
                                        break;
                                    case XMLXPath.E_XPathExecuteType.eSelect:
                                        // Subtag select: the columns come from the first node's
                                        // child elements. A valid child is typed from the XSD, an
                                        // invalid one from the parameter of the same name, or as
                                        // String but only when no parameters were given. Children
                                        // matching none of these are left out.
                                        schema = new DataSchema();
                                        for (int i = 0; i < nodes.Count; i++)
                                        {
                                            if (this.Conn.Schemas.Count > 0) { this.Conn.Validate(null, nodes[i]); }
                                            List<Object> row = new List<Object>();
                                            if (i == 0)
                                            {
                                                foreach (XmlNode child in nodes[0].ChildNodes)
                                                {
                                                    if (child.SchemaInfo.Validity == XmlSchemaValidity.Valid)
                                                    {
                                                        schema.Add(this.CreateSchemaItem(child.Name, child.SchemaInfo));
                                                    }
                                                    else
                                                    {
                                                        PLCDBCmdParameterItem foundItem = paraList.Find(para => para.ParameterName.ToUpper() == child.Name.ToUpper());
                                                        if(foundItem != null)
                                                        {
                                                            schema.Add(new DataSchemaItem(child.Name, PLCDBCmdParameterItem.ParseCmdParameterType(foundItem.ParameterType), (Int32)foundItem.ParameterSize, 0, false, null, ColumnType.Undefined));
                                                        }
                                                        else
                                                        {
                                                            if(paraList.Count == 0)
                                                            {
                                                                schema.Add(new DataSchemaItem(child.Name, "String", Settings.GetSetting<int>("Helper_MaxStringLength") - 1, 0, false, null, ColumnType.NVarChar));
                                                            }
                                                        }
                                                    }
                                                }
                                                data = new List<Object[]>();
                                            }
                                            // Values are added in each node's own child order and
                                            // only for children whose name is a column. A node
                                            // whose children are ordered differently from the
                                            // first node's therefore gives its values in a
                                            // different column order.
                                            for (int j = 0; j < nodes[i].ChildNodes.Count; j++)
                                            {
                                                XmlNode subN = nodes[i].ChildNodes[j];
                                                if (schema.Exists(s => s.ColumnName.ToUpper() == subN.Name.ToUpper()))
                                                {
                                                    DataSchemaItem item = schema.Find(s => s.ColumnName.ToUpper() == subN.Name.ToUpper());
                                                    row.Add(GetValues(item.TypeName, item.Length, subN.InnerText));
                                                }
                                            }
                                            if (row.Count > 0)
                                            {
                                                data.Add(row.ToArray());
                                            }
                                        }
                                        break;
                                    case XMLXPath.E_XPathExecuteType.eDelete:
                                        for (Int32 i = 0; i < nodes.Count; i++)
                                        {
                                            for (Int32 j = 0; j < nodes[i].ChildNodes.Count; j++)
                                            {
                                                if (paraList.Find(para => para.ParameterName.ToUpper() == nodes[i].ChildNodes[j].Name.ToUpper()) != null)
                                                {
                                                    // Subtag delete removes child elements named by a
                                                    // parameter. j is decremented after each removal
                                                    // because the following children shift down by one.
                                                    nodes[i].RemoveChild(nodes[i].ChildNodes[j--]);
                                                }
                                            }
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    // Every non-select command saves the whole document, even when nothing
                    // matched. For a select where no node matched, data stays null and rowCount is
                    // 0, while schema is an empty schema rather than null.
                    if (cmdXPath.ExecuteType != XMLXPath.E_XPathExecuteType.eSelect)
                    {
                        Conn.Save(Settings.GetSetting<string>("Connection_Server"));
                    }
                    else if (data != null)
                    {
                        rowCount = Convert.ToUInt32(data.Count);
                    }
                    else
                    {
                        rowCount = 0;
                    }
                }
                catch (Exception ex)
                {
                    throw new DBTypeException(4, "XML", "[Syntax Error]" + ex.Message, ex);
                }
            }
        }

        #endregion

        #region ITCDBSrvConnector

        /// <summary>
        /// Is the connection open or closed? (PLC State)
        /// </summary>
        public bool ConnectionOpen { get => State == ConnectionState.Open; }

        /// <summary>
        /// Call database connect
        /// </summary>
        /// <param name="connectionString"></param>
        public void FB_SQLConnection_Open(string connectionString, int CommandTimeout)
        {
            this.Connect(connectionString, CommandTimeout);
        }
        /// <summary>
        /// Call database disconnect
        /// </summary>
        public void FB_SQLConnection_Close()
        {
            this.Disconnect();
        }
        /// <summary>
        /// Call database query
        /// </summary>
        /// <param name="sqlCmd"></param>
        public void FB_SQLCommand(string sqlCmd)
        {
            DataSchema schema = null;
            List<Object[]> data = null;
            UInt32 rowCount = 0;
            this.FB_SQLCommand(sqlCmd, out schema, out data, out rowCount);
        }
        /// <summary>
        /// Call database query
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <param name="schema"></param>
        /// <param name="data"></param>
        /// <param name="rowCount"></param>
        public void FB_SQLCommand(string sqlCmd, out DataSchema schema, out List<Object[]> data, out UInt32 rowCount)
        {
            // XPath commands arriving here run with an empty parameter list, so attribute, tag and
            // subtag selects type every column from the XSD or as String. SQL commands arriving
            // here run without placeholder substitution.
            if (!sqlCmd.TrimStart().ToUpper().StartsWith("XPATH<ATTR>#") && !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH_SEL<ATTR>#") &&
                !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH_UPD<ATTR>#") && !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH_ADD<ATTR>#") &&
                !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH_DEL<ATTR>#") && !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH<TAG>#") &&
                !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH_SEL<TAG>#") && !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH_UPD<TAG>#") &&
                !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH_ADD<TAG>#") && !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH_DEL<TAG>#") &&
                !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH<SUBTAG>#") && !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH_SEL<SUBTAG>#") &&
                !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH_UPD<SUBTAG>#") && !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH_ADD<SUBTAG>#") &&
                !sqlCmd.TrimStart().ToUpper().StartsWith("XPATH_DEL<SUBTAG>#"))
            {
                this.ExecuteQuery(sqlCmd, null, out schema, out data, out rowCount);
            }
            else
            {
                PLCDBCmdParameterList paraList = new PLCDBCmdParameterList();
                this.FB_PLCDBCmd(sqlCmd, paraList, out schema, out data, out rowCount);
            }
        }
        /// <summary>
        /// Call database stored procedure
        /// </summary>
        /// <param name="procedureName"></param>
        /// <param name="paraList"></param>
        /// <param name="dbNullAllowed"></param>
        /// <param name="paraValueList"></param>
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList)
        {
            DataSchema schema = null;
            List<Object[]> data = null;
            UInt32 rowCount = 0;
            this.ExecuteStoredProcedure(procedureName, paraList, false, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }
        /// <summary>
        /// Call database stored procedure
        /// </summary>
        /// <param name="procedureName"></param>
        /// <param name="paraList"></param>
        /// <param name="dbNullAllowed"></param>
        /// <param name="paraValueList"></param>
        /// <param name="schema"></param>
        /// <param name="data"></param>
        /// <param name="rowCount"></param>
        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed, out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<Object[]> data, out UInt32 rowCount)
        {
            this.ExecuteStoredProcedure(procedureName, paraList, true, dbNullAllowed, out paraValueList, out schema, out data, out rowCount);
        }
        /// <summary>
        /// NoSQL queries are not supported by the XML database
        /// </summary>
        public void FB_NoSQLExecuteQuery(byte[] byteStream)
        {
            throw new NotSupportedException();
        }
        public void FB_NoSQLExecuteQuery(byte[] byteStream, out DataSchema schema, out List<Object[]> data, out UInt32 rowCount)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// RIGN BUFFER: on Time span
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="timespan"></param>
        public void RingBuffer_Time(string tableName, TimeSpan timespan)
        {
            // Deletes rows whose Timestamp is earlier than now minus timespan, using local time,
            // or UTC when Helper_TimestampMode is 1. With a timespan of one hour, a row stamped 90
            // minutes ago is removed and one stamped 30 minutes ago is kept. The document is saved
            // whenever the table has rows, even if none were removed.
            try
            {
                XmlNodeList nodes = Conn.SelectNodes(string.Format("/{0}/{1}/row", Settings.GetSetting<string>("Connection_Database"), tableName));

                if (nodes != null && nodes.Count > 0)
                {
                    DateTime dtConstraint = DateTime.Now.Subtract(timespan);
                    if (Settings.GetSetting<Int32>("Helper_TimestampMode") == 1)
                    {
                        /*use utc time*/
                        dtConstraint = DateTime.UtcNow.Subtract(timespan);
                    }
                    for (Int32 i = 0; i < nodes.Count; i++)
                    {
                        // Timestamps are parsed with DateTime.Parse in the current culture. An
                        // unparsable or absent Timestamp throws and is reported as error 4.
                        if (DateTime.Compare(DateTime.Parse(nodes[i].Attributes["Timestamp"].Value), dtConstraint) == -1)
                        {
                            Conn.SelectSingleNode(string.Format("/{0}/{1}", Settings.GetSetting<string>("Connection_Database"), tableName)).RemoveChild(nodes[i]);
                        }
                    }
                    Conn.Save(Settings.GetSetting<string>("Connection_Server"));
                }
            }
            catch (Exception ex)
            {
                throw new DBTypeException(4, "XML", "[Syntax Error]" + ex.Message, ex);
            }
        }
        /// <summary>
        /// RIGN BUFFER: on count
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="ringBuffPara"></param>
        public void RingBuffer_Count(string tableName, UInt32 ringBuffPara)
        {
            // Keeps only rows whose ID lies within ringBuffPara of the highest ID, and acts only
            // when the table holds more rows than that. With IDs 1 to 10 and a limit of 3, maxID
            // is 10 and rows with IDs up to 7 are removed, keeping 8, 9 and 10. Gaps in the IDs
            // can leave fewer rows: IDs 1, 5, 9 with a limit of 2 keep only 9.
            try
            {
                XmlNodeList nodes = Conn.SelectNodes(string.Format("/{0}/{1}/row", Settings.GetSetting<string>("Connection_Database"), tableName));

                if (nodes != null && nodes.Count > 0)
                {
                    if (nodes.Count > ringBuffPara)
                    {
                        Int64 maxID = 0;
                        for (Int32 i = 0; i < nodes.Count; i++)
                        {
                            // The highest ID is found by scanning every row, not by position, so
                            // the row order in the file does not matter.
                            maxID = Math.Max(Int64.Parse(nodes[i].Attributes["ID"].Value), maxID);
                        }
                        for (Int32 i = 0; i < nodes.Count; i++)
                        {
                            if (Int64.Parse(nodes[i].Attributes["ID"].Value) <= maxID - ringBuffPara)
                            {
                                Conn.SelectSingleNode(string.Format("/{0}/{1}", Settings.GetSetting<string>("Connection_Database"), tableName)).RemoveChild(nodes[i]);
                            }
                        }
                        Conn.Save(Settings.GetSetting<string>("Connection_Server"));
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DBTypeException(4, "XML", "[Syntax Error]" + ex.Message, ex);
            }
        }
        /// <summary>
        /// Checks the variable for wide string strings.
        /// </summary>
        /// <param name="schema">Current variable schema</param>
        /// <param name="withSizeCheck"></param>
        /// <param name="MaxStringLength">Maximum wide string length</param>
        public void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
        }

        #endregion

        #region Helper

        private void CreateCondition(string begin, List<SQLConditionParameter> conditions, StringBuilder sb)
        {
            bool first = true;
            bool addBracket = conditions.Count > 1 || conditions.Any(c => c.SQLConditions.Any());

            if (!string.IsNullOrEmpty(begin))
            {
                sb.Append(begin);
            }

            if (addBracket)
            {
                sb.Append("(");
            }
            foreach (SQLConditionParameter condition in conditions)
            {
                if (first) { first = false; } else { sb.Append(" or "); }
                sb.Append(string.Format("@{0}", condition.Name));
                // An operator not listed appends nothing.
                switch (condition.Operator)
                {
                    case SQLConditionParameter.ConditionOperator.GT:
                        sb.Append(" > "); break;
                    case SQLConditionParameter.ConditionOperator.LT:
                        sb.Append(" < "); break;
                    case SQLConditionParameter.ConditionOperator.EQ:
                        sb.Append(" = "); break;
                    case SQLConditionParameter.ConditionOperator.GE:
                        sb.Append(" >= "); break;
                    case SQLConditionParameter.ConditionOperator.LE:
                        sb.Append(" <= "); break;
                    case SQLConditionParameter.ConditionOperator.Like:
                        //XPath 1.0 has no LIKE operator, the value is compared as equal
                        sb.Append(" = "); break;
                }
                // Type IDs in the first and third groups are written as quoted XPath literals, and
                // the second group is written bare as a number. Any other ID appends no value at
                // all.
                switch (condition.TypeID)
                {
                    case 0:
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                        sb.Append(XPathLiteral(Convert.ToString(condition.Value))); break;
                    case 5:
                    case 6:
                    case 7:
                        // The value's ToString follows the current culture, so a comma decimal
                        // separator is turned into the dot XPath expects: 2,5 becomes 2.5.
                        sb.Append(string.Format("{0}", condition.Value.ToString().Replace(",", "."))); break;
                    case 8:
                    case 9:
                    case 10:
                    case 12:
                    case 15:
                    case 16:
                    case 17:
                        sb.Append(XPathLiteral(Convert.ToString(condition.Value))); break;
                    case 18:
                        break;
                    case 19:
                        break;
                    case 20:
                        break;
                    case 21:
                        break;
                }
                if (condition.SQLConditions.Count > 0)
                {
                    this.CreateCondition(" and ", condition.SQLConditions, sb);
                }
            }
            if (addBracket)
            {
                sb.Append(")");
            }
        }
        /// <summary>
        /// Quotes a value as an XPath string literal
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string XPathLiteral(string value)
        {
            // XPath 1.0 string literals have no escape character, so the delimiter is chosen to
            // avoid the quotes in the value: abc gives "abc", and a"b gives 'a"b'. A value with
            // both kinds is split around each double quote and joined with concat, so a"b'c gives
            // concat("a", '"', "b'c").
            if (value.IndexOf('"') == -1)
            {
                return "\"" + value + "\"";
            }
            if (value.IndexOf('\'') == -1)
            {
                return "'" + value + "'";
            }
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }
        /// <summary>
        /// Created xml schema info
        /// </summary>
        /// <param name="columnName"></param>
        /// <param name="schemaInfo"></param>
        /// <returns></returns>
        private DataSchemaItem CreateSchemaItem(string columnName, IXmlSchemaInfo schemaInfo)
        {
            // Describes a column from its XSD type. The type name is the .NET value type. For a
            // restriction type, the first maxLength facet gives the length, with 255 when no facet
            // parses; other types get length 0. GetValues_SchemaInfo uses the same facet rule when
            // converting values.
            DataSchemaItem item = new DataSchemaItem();
            item.ColumnName = columnName;
            item.TypeName = schemaInfo.SchemaType.Datatype.ValueType.Name;
            item.Decimalplaces = 0;
            item.IsReadOnly = false;
            item.DriverType = null;
            item.Length = 0;
            item.DependentSchemaItems = new DataSchema();
            if (schemaInfo.SchemaType.DerivedBy == XmlSchemaDerivationMethod.Restriction)
            {
                string maxStrSize = "";
                if (((XmlSchemaSimpleTypeRestriction)((System.Xml.Schema.XmlSchemaSimpleType)schemaInfo.SchemaType).Content).Facets.Count > 0)
                {
                    foreach (XmlSchemaObject obj in ((XmlSchemaSimpleTypeRestriction)((System.Xml.Schema.XmlSchemaSimpleType)schemaInfo.SchemaType).Content).Facets)
                    {
                        if (obj is XmlSchemaMaxLengthFacet)
                        {
                            maxStrSize = ((XmlSchemaMaxLengthFacet)obj).Value;
                            break;
                        }
                    }
                }

                try
                {
                    item.Length = int.Parse(maxStrSize);
                }
                catch
                {
                    item.Length = 255;
                }
            }
            return item;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases everything the connector holds, including the Settings object that was assigned
        /// to it from outside, so that object must not be used after this call. ClassNames and the
        /// type list become null.
        /// </summary>
        public void Dispose()
        {
            this.Disconnect();
            this.NotificationCts?.Dispose();
            ((IDisposable)this.ConnectionStringBuilder)?.Dispose();
            this.Settings?.Dispose();
            this.ClassNames = null;
            this.XMLColumnTypes = null;
        }

        #endregion

        public override string ToString()
        {
            return this.Name;
        }
    }
}
