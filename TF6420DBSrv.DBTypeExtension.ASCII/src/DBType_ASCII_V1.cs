/*
 * Keeps a table as a text file, one line per row with its fields joined by the separator, and
 * reads or rewrites the whole file under one lock shared by every instance. Connect only stores
 * the path, and each operation opens the file itself. FB_PLCDBWrite appends a line or, for an
 * update by Name, rewrites the file. FB_PLCDBRead parses every line with the column types from
 * FileColumns, adds a line-number ID when the file stores none, then filters, orders and projects
 * the rows. The ring buffer methods share TrimRows, and HeaderLines, FileColumns and CreateHeader
 * are virtual, so a derived class can change the layout while the row handling stays the same.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ASCII
{
    /// <summary>
    /// ASCII database in the old format (Connection_ASCIIFormat 1). The file named by the
    /// connection string is the table: one line a row, the fields Timestamp, Name and Value joined
    /// by Connection_ASCIISeparator (";" when empty), no header line. A row's ID is its line
    /// number. Connection_ASCIIDBValueType gives the type of Value: 2 (Bytes) a hex byte stream,
    /// 0 (None) and 1 (Double) a double. Table names are not stored.
    /// Timestamps are written as "yyyy-MM-dd HH:mm:ss.fff", numbers in the invariant culture,
    /// byte arrays as hex digits. What a text file cannot do (SQL, stored procedures, bulk,
    /// NoSQL) throws NotSupportedException.
    /// </summary>
    public class DBType_ASCII_V1
    {
        /// <summary>
        /// One lock for all handlers of the process, so that two connections to the same file do
        /// not write at the same time.
        /// </summary>
        protected static readonly object fileLock = new object();
        /// <summary>
        /// Every read and write uses this encoding, so files are written as UTF-8 without a byte
        /// order mark.
        /// </summary>
        private static readonly Encoding fileEncoding = new UTF8Encoding(false);
        /// <summary>
        /// Millisecond precision; ParseValue reads these timestamps back with DateTime.Parse in the
        /// invariant culture.
        /// </summary>
        private const string cTimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Path of the table file; null while disconnected, which is what State reports.
        /// </summary>
        private string fileName;

        public event EventHandler<DBTypeExtensionStatusEventArgs> DBTypeExtensionStatus;
        public event EventHandler<QueryDataNotificationEventArgs> QueryDataNotification;
        public event EventHandler<QueryStatusNotificationEventArgs> QueryStatusNotification;

        /// <summary>
        /// Supplies Connection_ASCIISeparator, Connection_ASCIIDBValueType, Helper_TimestampMode
        /// and the default lengths; Separator and FileColumns read it on every file access, so it
        /// must be set before the first one.
        /// </summary>
        public DBTypeSettings Settings { get; set; }

        #region Connection

        /// <summary>
        /// The connection string is the file path. The file itself may not exist yet, its folder
        /// must.
        /// </summary>
        public void Connect(string connectionString, int cmdTimeout)
        {
            // The empty check runs first because GetFullPath would throw on an empty path;
            // GetFullPath resolves a relative path against the current directory, so a bare file
            // name checks the current folder.
            if (string.IsNullOrEmpty(connectionString) || !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(connectionString))))
            {
                throw new DBTypeException(2, "ASCII", string.Format("[ASCII file could not be opened][Folder of \"{0}\" does not exist]", connectionString), null);
            }
            // Nothing is opened here; each operation opens the file itself, so other writers may
            // change it between calls.
            fileName = connectionString;
        }

        public void Disconnect()
        {
            // No handle is held, so dropping the path is all there is to close.
            fileName = null;
        }

        public ConnectionState State
        {
            get
            {
                return (fileName != null) ? ConnectionState.Open : ConnectionState.Closed;
            }
        }

        #endregion

        #region Table access

        /// <summary>
        /// The readable columns of the file; ID comes first when the file does not store it.
        /// </summary>
        public DataSchema GetTableSchema(string tableName)
        {
            try
            {
                // For this format FileColumns ignores the line, so the schema is always ID,
                // Timestamp, Name and Value, even when the file does not exist; ID comes from
                // ReadableColumns because the fixed columns lack it.
                return ReadableColumns(FileColumns(FirstLine()));
            }
            catch (Exception ex)
            {
                // Code 3; the message is the bracketed text followed directly by the inner
                // message.
                throw new DBTypeException(3, "ASCII", "[Table schema could not be read]" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates the file with its header (if the format has one) when it does not exist or is
        /// empty. An existing table is left as it is.
        /// </summary>
        public void CreateTable(string tableName, string nameSpace, List<SQLCommandParameter> paraList)
        {
            try
            {
                // The existence check and the write sit under one lock, so two instances cannot
                // both create the file.
                lock (fileLock)
                {
                    // An empty file counts as new, so a format with a header gets one written even
                    // if the file was already created.
                    if (!File.Exists(fileName) || new FileInfo(fileName).Length == 0)
                    {
                        DataSchema columns = new DataSchema();
                        foreach (SQLCommandParameter para in paraList)
                        {
                            // TypeID is taken as a ColumnType; a ValueLength of 0 takes the
                            // default maximum length in CreateSchemaItem.
                            columns.Add(CreateSchemaItem(para.Name, (ColumnType)para.TypeID, para.ValueLength));
                        }
                        string header = CreateHeader(columns);
                        // The old format has no header, so this writes an empty file; WriteAllText
                        // replaces any content.
                        File.WriteAllText(fileName, (header != null) ? header + Environment.NewLine : string.Empty, fileEncoding);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DBTypeException(5, "ASCII", "Table could not be created: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates the (empty) file named by the connection string and its folder.
        /// </summary>
        public void CreateDatabase(string connectionString, string databaseName)
        {
            try
            {
                lock (fileLock)
                {
                    // CreateDirectory also creates missing parent folders and does nothing when
                    // the folder exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(connectionString)));
                    // An existing file keeps its rows.
                    if (!File.Exists(connectionString))
                    {
                        File.WriteAllText(connectionString, string.Empty, fileEncoding);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DBTypeException(1, "ASCII", "Database could not be created: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Appends one row. WriteMode.Update replaces the row with the same Name instead, if there
        /// is one. A file without a header takes the written columns and the types of their values.
        /// </summary>
        public void FB_PLCDBWrite(string tableName, WriteMode writeMode, List<string> columnList, List<object> valueList, DataSchema schema)
        {
            try
            {
                lock (fileLock)
                {
                    string header = null;
                    // For the old format this is never null, so header stays null; the branch
                    // below is for formats whose FileColumns returns null when the file defines no
                    // columns yet.
                    DataSchema columns = FileColumns(FirstLine());
                    if (columns == null)
                    {
                        columns = new DataSchema();
                        for (int i = 0; i < columnList.Count; i++)
                        {
                            // Column types follow the runtime types of the values through
                            // ColumnTypeOf; length 0 takes the default maximum lengths.
                            columns.Add(CreateSchemaItem(columnList[i], ColumnTypeOf(valueList[i]), 0));
                        }
                        header = CreateHeader(columns);
                    }
                    // A written ID is allowed even when the file has no ID column; it is then
                    // dropped, because the loop below fills only file columns.
                    foreach (string col in columnList)
                    {
                        if (FindColumn(columns, col) < 0 && string.Compare(col, "ID", true) != 0)
                        {
                            throw new DBTypeException(6, "ASCII", string.Format("Column \"{0}\" is not part of the table", col), null);
                        }
                    }

                    // lines stays null unless the update search reads the file; the ID step then
                    // reads it on demand.
                    List<string> lines = null;
                    int rowIndex = -1;
                    int nameColumn = FindColumn(columns, "Name");
                    int nameValue = columnList.FindIndex(s => string.Compare(s, "Name", true) == 0);
                    // An update needs Name both in the file and among the written values;
                    // otherwise, e.g. an update without a Name value, the row is appended as new.
                    if (writeMode == WriteMode.Update && nameColumn >= 0 && nameValue >= 0)
                    {
                        lines = ReadLines();
                        // The name is formatted as it was written, so the search is a plain
                        // case-sensitive string equality, while column names match without case.
                        string name = FormatValue(valueList[nameValue]);
                        // The search starts after the header lines, with Math.Min keeping that
                        // start inside a file shorter than its header; with duplicate names only
                        // the first matching row is replaced.
                        rowIndex = lines.FindIndex(Math.Min(HeaderLines, lines.Count), l => SplitLine(l, columns.Count)[nameColumn] == name);
                    }

                    // An update starts from the old fields, so columns not written keep their
                    // values; a new row starts with all fields null.
                    string[] fields = (rowIndex >= 0) ? SplitLine(lines[rowIndex], columns.Count) : new string[columns.Count];
                    for (int c = 0; c < columns.Count; c++)
                    {
                        // Column names match without case; if a name is written twice, the first
                        // value wins.
                        int i = columnList.FindIndex(s => string.Compare(s, columns[c].ColumnName, true) == 0);
                        if (i >= 0)
                        {
                            fields[c] = FormatValue(valueList[i]);
                        }
                        else if (rowIndex < 0 && string.Compare(columns[c].ColumnName, "ID", true) == 0)
                        {
                            // Only for a new row in a file that stores an ID column: the largest
                            // parseable ID plus one, e.g. IDs 1, 2 and 7 give 8 and a file without
                            // rows gives 1.
                            fields[c] = NextID(lines ?? ReadLines(), c, columns.Count).ToString(CultureInfo.InvariantCulture);
                        }
                        else if (fields[c] == null)
                        {
                            // Unwritten fields of a new row are empty, which ParseValue reads as
                            // DBNull, or as an empty string for a String column.
                            fields[c] = string.Empty;
                        }
                    }
                    // Fields are joined without quoting; reading splits on the same separator.
                    string line = string.Join(Separator, fields);

                    if (rowIndex >= 0)
                    {
                        lines[rowIndex] = line;
                        // An update rewrites the whole file with all other lines unchanged.
                        File.WriteAllLines(fileName, lines, fileEncoding);
                    }
                    else
                    {
                        // A header built above is appended in the same write, before the first
                        // row.
                        File.AppendAllText(fileName, ((header != null) ? header + Environment.NewLine : string.Empty) + line + Environment.NewLine, fileEncoding);
                    }
                }
            }
            catch (DBTypeException)
            {
                // Own errors, such as code 6 for an unknown column, pass through instead of being
                // wrapped as code 4.
                throw;
            }
            catch (Exception ex)
            {
                throw new DBTypeException(4, "ASCII", "[Write failed]" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads the rows that match the filter (the conditions of a list are or-ed, the
        /// SQLConditions of a condition and-ed with it), ordered by orderBy.
        /// </summary>
        public void FB_PLCDBRead(string tableName, List<string> columnList, string orderBy, string orderType, List<SQLConditionParameter> filter, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            try
            {
                List<string> lines;
                // The lock covers only reading; parsing and filtering work on the copy, so writers
                // do not wait for them.
                lock (fileLock)
                {
                    lines = ReadLines();
                }
                // An empty file passes null; the fallback to an empty schema lets a format without
                // columns read as ID alone.
                DataSchema fileColumns = FileColumns((lines.Count > 0) ? lines[0] : null) ?? new DataSchema();
                DataSchema columns = ReadableColumns(fileColumns);
                // 1 when ReadableColumns put ID in front, else 0; file column c lands at row index
                // c + idOffset.
                int idOffset = columns.Count - fileColumns.Count;

                List<object[]> rows = new List<object[]>();
                for (int l = HeaderLines; l < lines.Count; l++)
                {
                    string[] fields = SplitLine(lines[l], fileColumns.Count);
                    object[] row = new object[columns.Count];
                    if (idOffset > 0)
                    {
                        // ID is the 1-based row position after the header lines, e.g. with
                        // HeaderLines 0 the line at index 4 gets ID 5; it follows the file, not
                        // the filter, so rows removed by a ring buffer shift the IDs of later
                        // rows.
                        row[0] = (Int64)(l - HeaderLines + 1);
                    }
                    for (int c = 0; c < fileColumns.Count; c++)
                    {
                        // Fields missing from a short line are null after SplitLine and read as
                        // DBNull; a field that does not parse throws and fails the whole read as
                        // code 4.
                        row[c + idOffset] = ParseValue(fileColumns[c], fields[c]);
                    }
                    // The filter sees all readable columns before projection, so it may name
                    // columns that are not in columnList.
                    if (filter == null || filter.Count == 0 || Match(filter, columns, row))
                    {
                        rows.Add(row);
                    }
                }

                if (!string.IsNullOrEmpty(orderBy))
                {
                    int order = ColumnIndex(columns, orderBy);
                    // Only "DESC" in any case sorts descending. DBNull maps to null, which
                    // Comparer<object>.Default sorts before every value; OrderBy is stable, so
                    // ties keep file order.
                    rows = ((orderType != null && orderType.ToUpper() == "DESC")
                        ? rows.OrderByDescending(r => (r[order] is DBNull) ? null : r[order], Comparer<object>.Default)
                        : rows.OrderBy(r => (r[order] is DBNull) ? null : r[order], Comparer<object>.Default)).ToList();
                }

                List<int> selected = new List<int>();
                // An empty or null list selects every readable column, ID included.
                if (columnList == null || columnList.Count == 0)
                {
                    selected.AddRange(Enumerable.Range(0, columns.Count));
                }
                else
                {
                    foreach (string col in columnList)
                    {
                        // Columns may repeat or come in any order; an unknown name throws code 6.
                        selected.Add(ColumnIndex(columns, col));
                    }
                }

                schema = new DataSchema();
                schema.AddRange(selected.Select(i => columns[i]));
                data = rows.Select(r => selected.Select(i => r[i]).ToArray()).ToList();
                // The count of rows left after the filter.
                rowCount = Convert.ToUInt32(data.Count);
            }
            catch (DBTypeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new DBTypeException(4, "ASCII", "[Read failed]" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Removes the rows whose Timestamp is older than the time span.
        /// </summary>
        public void RingBuffer_Time(string tableName, TimeSpan timespan)
        {
            // Helper_TimestampMode 1 measures the limit in UTC, any other value in local time;
            // parsed timestamps carry no zone and are compared by clock value alone.
            DateTime dtConstraint = (Settings.GetSetting<int>("Helper_TimestampMode") == 1) ? DateTime.UtcNow.Subtract(timespan) : DateTime.Now.Subtract(timespan);
            TrimRows((columns, rows) =>
            {
                int timeColumn = FindColumn(columns, "Timestamp");
                // Without a Timestamp column nothing is removed; a row whose timestamp field is
                // empty is kept. With a one-hour span at 12:00, rows stamped before 11:00 go, and
                // an unparseable timestamp fails the call.
                return (timeColumn < 0) ? rows
                    : rows.Where(l => !(ParseValue(columns[timeColumn], SplitLine(l, columns.Count)[timeColumn]) is DateTime time) || time >= dtConstraint).ToList();
            });
        }

        /// <summary>
        /// Keeps the last ringBuffPara rows.
        /// </summary>
        public void RingBuffer_Count(string tableName, uint ringBuffPara)
        {
            // E.g. 10 rows and ringBuffPara 3 skip 7 and keep the last 3; 0 empties the table, and
            // a value above the row count keeps all, since Math.Max stops the skip from going
            // negative.
            TrimRows((columns, rows) => rows.Skip((int)Math.Max(0L, rows.Count - (long)ringBuffPara)).ToList());
        }

        /// <summary>
        /// Strings are stored as UTF-8, so wide strings need no change.
        /// </summary>
        public void WStringSupport(DataSchema schema, bool withSizeCheck, int MaxStringLength)
        {
        }

        #endregion

        #region Not supported by a text file

        public DataSchema GetCommandSchema(string sqlCmd)
        {
            throw new NotSupportedException();
        }

        public DataSchema GetSPTableSchema(string procedureName, List<SQLStoredProcedureParameter> paraList)
        {
            throw new NotSupportedException();
        }

        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList)
        {
            throw new NotSupportedException();
        }

        public void ExecuteQuery(string sqlCmd, List<SQLCommandParameter> paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            throw new NotSupportedException();
        }

        public void ExecuteQuery_Notification(object statusNotification, object dataNotification, uint sampleCount, uint cycleTime_ms, string sqlCmd)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No notification can run, so there is nothing to stop.
        /// </summary>
        public void ExecuteQuery_NotificationStop()
        {
        }

        public void ExecuteQuery_Bulk(string connectionString, string tableName, DataTable data, int timeout, int batchSize, int notifyAfter)
        {
            throw new NotSupportedException();
        }

        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList)
        {
            throw new NotSupportedException();
        }

        public void ExecuteStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, out List<ParameterValueInfo> paraValueList,
            out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            throw new NotSupportedException();
        }

        public void FB_PLCDBCmd(string sExpression, PLCDBCmdParameterList paraList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            throw new NotSupportedException();
        }

        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed,
            out List<ParameterValueInfo> paraValueList)
        {
            throw new NotSupportedException();
        }

        public void FB_SQLStoredProcedure(string procedureName, List<SQLStoredProcedureParameter> paraList, bool dbNullAllowed,
            out List<ParameterValueInfo> paraValueList, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            throw new NotSupportedException();
        }

        public void FB_NoSQLExecuteQuery(byte[] byteStream)
        {
            throw new NotSupportedException();
        }

        public void FB_NoSQLExecuteQuery(byte[] byteStream, out DataSchema schema, out List<object[]> data, out uint rowCount)
        {
            throw new NotSupportedException();
        }

        #endregion

        public void Dispose()
        {
            // Only drops the path, as Disconnect does.
            Disconnect();
        }

        #region File format

        /// <summary>
        /// Number of lines before the first row.
        /// </summary>
        protected virtual int HeaderLines
        {
            // The first line of the old format is already a row; the read, the ID count, the
            // update search and TrimRows all skip this many lines.
            get { return 0; }
        }

        /// <summary>
        /// The columns stored in the file, in file order; null when the file defines none yet.
        /// The old format has the fixed columns Timestamp, Name and Value, Name as long as in the
        /// standard table (80), so rows read into the standard record of the controller.
        /// </summary>
        protected virtual DataSchema FileColumns(string firstLine)
        {
            // The first line is not used: the columns are fixed, and none of them is ID, so
            // readers get a line-number ID.
            DataSchema columns = new DataSchema();
            columns.Add(CreateSchemaItem("Timestamp", ColumnType.DateTime, 0));
            columns.Add(CreateSchemaItem("Name", ColumnType.NVarChar, 80));
            // The setting is read on every call, so changing Connection_ASCIIDBValueType changes
            // how existing lines are parsed: 2 reads Value as hex bytes, every other value as a
            // double.
            columns.Add(CreateSchemaItem("Value", (Settings.GetSetting<int>("Connection_ASCIIDBValueType") == 2) ? ColumnType.VarBinary : ColumnType.Float, 0));
            return columns;
        }

        /// <summary>
        /// The header line for the given columns; the old format has none.
        /// </summary>
        protected virtual string CreateHeader(DataSchema columns)
        {
            // Null means no header line, so CreateTable and FB_PLCDBWrite write rows only.
            return null;
        }

        protected string Separator
        {
            get
            {
                // Read on each use, so a changed setting applies to the next line written or read.
                string separator = Settings.GetSetting("Connection_ASCIISeparator");
                return string.IsNullOrEmpty(separator) ? ";" : separator;
            }
        }

        protected DataSchemaItem CreateSchemaItem(string name, ColumnType type, int length)
        {
            // The type name chosen here is what ParseValue switches on; Money and Float both
            // become Double, and any type not listed, e.g. NVarChar, becomes String.
            switch (type)
            {
                case ColumnType.BigInt:
                    return new DataSchemaItem(name, "Int64", 8, 0, false, null, type);
                case ColumnType.Integer:
                    return new DataSchemaItem(name, "Int32", 4, 0, false, null, type);
                case ColumnType.SmallInt:
                    return new DataSchemaItem(name, "Int16", 2, 0, false, null, type);
                case ColumnType.TinyInt:
                    return new DataSchemaItem(name, "Byte", 1, 0, false, null, type);
                case ColumnType.Bit:
                    return new DataSchemaItem(name, "Boolean", 1, 0, false, null, type);
                case ColumnType.Money:
                case ColumnType.Float:
                    return new DataSchemaItem(name, "Double", 8, 10, false, null, type);
                case ColumnType.Real:
                    return new DataSchemaItem(name, "Single", 4, 10, false, null, type);
                case ColumnType.DateTime:
                    return new DataSchemaItem(name, "DateTime", 4, 0, false, null, type);
                case ColumnType.Image:
                case ColumnType.Binary:
                case ColumnType.VarBinary:
                    // A length of 0 or less takes the default from the settings, e.g. the fixed
                    // Value column of type 2 gets Helper_MaxByteArrayLength.
                    return new DataSchemaItem(name, "Byte[]", (length > 0) ? length : Settings.GetSetting<int>("Helper_MaxByteArrayLength"), 0, false, null, type);
                default:
                    return new DataSchemaItem(name, "String", (length > 0) ? length : Settings.GetSetting<int>("Helper_MaxStringLength"), 0, false, null, type);
            }
        }

        private static ColumnType ColumnTypeOf(object value)
        {
            // Maps a value to a column type wide enough for its type: ushort to Integer, uint and
            // ulong to BigInt, decimal to Float, and anything unlisted, strings included, to
            // NVarChar.
            switch (value)
            {
                case bool _:
                    return ColumnType.Bit;
                case byte _:
                    return ColumnType.TinyInt;
                case sbyte _:
                case short _:
                    return ColumnType.SmallInt;
                case ushort _:
                case int _:
                    return ColumnType.Integer;
                case uint _:
                case long _:
                case ulong _:
                    return ColumnType.BigInt;
                case float _:
                    return ColumnType.Real;
                case double _:
                case decimal _:
                    return ColumnType.Float;
                case DateTime _:
                    return ColumnType.DateTime;
                case byte[] _:
                    return ColumnType.VarBinary;
                default:
                    return ColumnType.NVarChar;
            }
        }

        private static string FormatValue(object value)
        {
            // Null and DBNull both become an empty field.
            if (value == null || value is DBNull)
                return string.Empty;
            if (value is DateTime)
                return ((DateTime)value).ToString(cTimestampFormat, CultureInfo.InvariantCulture);
            // Two upper-case hex digits per byte, e.g. bytes 0x0A and 0xFF give "0AFF".
            if (value is byte[])
                return Convert.ToHexString((byte[])value);
            // The invariant culture always writes '.' as decimal point, e.g. 1.5 as "1.5",
            // matching the invariant parsing in ParseValue; bool is not IFormattable and falls
            // through to ToString, giving "True" or "False".
            if (value is IFormattable)
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        private static object ParseValue(DataSchemaItem column, string text)
        {
            // Empty text is DBNull for every type but String, where an empty field stays an empty
            // string.
            if (string.IsNullOrEmpty(text) && column.TypeName != "String")
                return DBNull.Value;
            switch (column.TypeName)
            {
                case "Int64":
                    return Int64.Parse(text, CultureInfo.InvariantCulture);
                case "Int32":
                    return Int32.Parse(text, CultureInfo.InvariantCulture);
                case "Int16":
                    return Int16.Parse(text, CultureInfo.InvariantCulture);
                case "Byte":
                    return Byte.Parse(text, CultureInfo.InvariantCulture);
                case "Boolean":
                    // Accepts the "True" and "False" that FormatValue writes, in any case.
                    return Boolean.Parse(text);
                case "Double":
                    return Double.Parse(text, CultureInfo.InvariantCulture);
                case "Single":
                    return Single.Parse(text, CultureInfo.InvariantCulture);
                case "DateTime":
                    return DateTime.Parse(text, CultureInfo.InvariantCulture);
                case "Byte[]":
                    // Reads the hex written by FormatValue; an odd length or a non-hex digit
                    // throws.
                    return Convert.FromHexString(text);
                default:
                    // A field missing from a short line is null here and reads as an empty string.
                    return text ?? string.Empty;
            }
        }

        private DataSchema ReadableColumns(DataSchema fileColumns)
        {
            DataSchema columns = new DataSchema();
            // ID is put in front only when the file stores none; a file with its own ID column
            // keeps it at its file position.
            if (fileColumns == null || FindColumn(fileColumns, "ID") < 0)
            {
                columns.Add(CreateSchemaItem("ID", ColumnType.BigInt, 0));
            }
            if (fileColumns != null)
            {
                columns.AddRange(fileColumns);
            }
            return columns;
        }

        private static int FindColumn(DataSchema columns, string name)
        {
            // Case-insensitive; the first matching column wins, and -1 means not found.
            return columns.FindIndex(c => string.Compare(c.ColumnName, name, true) == 0);
        }

        private static int ColumnIndex(DataSchema columns, string name)
        {
            int index = FindColumn(columns, name);
            if (index < 0)
            {
                throw new DBTypeException(6, "ASCII", string.Format("Column \"{0}\" is not part of the table", name), null);
            }
            return index;
        }

        private string[] SplitLine(string line, int count)
        {
            // The string overload splits on the whole separator, so a separator of several
            // characters is one delimiter.
            string[] fields = line.Split(Separator);
            // Padding with nulls up to count lets callers index every column of a short line;
            // extra fields are kept.
            Array.Resize(ref fields, Math.Max(count, fields.Length));
            return fields;
        }

        private string FirstLine()
        {
            // ReadLines is lazy, so only the first line is read; a missing or empty file gives
            // null.
            return File.Exists(fileName) ? File.ReadLines(fileName, fileEncoding).FirstOrDefault() : null;
        }

        private List<string> ReadLines()
        {
            // The whole file is held in memory; a missing file reads as no lines.
            return File.Exists(fileName) ? File.ReadAllLines(fileName, fileEncoding).ToList() : new List<string>();
        }

        private Int64 NextID(List<string> lines, int idColumn, int count)
        {
            Int64 id = 0;
            for (int l = HeaderLines; l < lines.Count; l++)
            {
                // Fields that are not integers, such as empty ones, are skipped and do not count.
                if (Int64.TryParse(SplitLine(lines[l], count)[idColumn], NumberStyles.Integer, CultureInfo.InvariantCulture, out Int64 rowId))
                {
                    id = Math.Max(id, rowId);
                }
            }
            return id + 1;
        }

        /// <summary>
        /// A list is or-ed and each nested list and-ed with its condition, e.g. [A with nested C,
        /// D; then B] matches when (A and (C or D)) or B; every Name must be a readable column or
        /// ColumnIndex throws code 6.
        /// </summary>
        private bool Match(List<SQLConditionParameter> conditions, DataSchema columns, object[] row)
        {
            foreach (SQLConditionParameter condition in conditions)
            {
                if (Compare(row[ColumnIndex(columns, condition.Name)], condition) && (condition.SQLConditions.Count == 0 || Match(condition.SQLConditions, columns, row)))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Compare(object value, SQLConditionParameter condition)
        {
            // A DBNull field or a null condition value never matches, whatever the operator.
            if (value is DBNull || condition.Value == null)
                return false;
            if (condition.Operator == SQLConditionParameter.ConditionOperator.Like)
            {
                // % becomes any run of characters and _ one character, other regex characters are
                // escaped and the pattern anchored; e.g. "Temp%" matches "Temp1" but not "temp1",
                // since the match is case-sensitive on the formatted value.
                string pattern = "^" + Regex.Escape(Convert.ToString(condition.Value, CultureInfo.InvariantCulture)).Replace("%", ".*").Replace("_", ".") + "$";
                return Regex.IsMatch(FormatValue(value), pattern);
            }
            // Byte arrays compare as hex text; other values convert the condition value to the
            // field's type first, e.g. "5" to Double 5 for Value, and a failed conversion throws,
            // failing the read as code 4.
            int cmp = (value is byte[])
                ? string.CompareOrdinal(FormatValue(value), Convert.ToString(condition.Value, CultureInfo.InvariantCulture))
                : ((IComparable)value).CompareTo(Convert.ChangeType(condition.Value, value.GetType(), CultureInfo.InvariantCulture));
            // Every operator other than GT, LT, LE and GE, Like aside, tests equality.
            switch (condition.Operator)
            {
                case SQLConditionParameter.ConditionOperator.GT:
                    return cmp > 0;
                case SQLConditionParameter.ConditionOperator.LT:
                    return cmp < 0;
                case SQLConditionParameter.ConditionOperator.LE:
                    return cmp <= 0;
                case SQLConditionParameter.ConditionOperator.GE:
                    return cmp >= 0;
                default:
                    return cmp == 0;
            }
        }

        /// <summary>
        /// Rewrites the file with the rows the function keeps; the function gets the file columns
        /// and the row lines.
        /// </summary>
        private void TrimRows(Func<DataSchema, List<string>, List<string>> keep)
        {
            try
            {
                lock (fileLock)
                {
                    List<string> lines = ReadLines();
                    DataSchema columns = FileColumns((lines.Count > 0) ? lines[0] : null);
                    // Nothing to trim without columns or without rows after the header.
                    if (columns == null || lines.Count <= HeaderLines)
                        return;
                    List<string> rows = lines.Skip(HeaderLines).ToList();
                    List<string> kept = keep(columns, rows);
                    // The file is rewritten only when rows were dropped, keeping the header lines
                    // in front.
                    if (kept.Count != rows.Count)
                    {
                        File.WriteAllLines(fileName, lines.Take(HeaderLines).Concat(kept), fileEncoding);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a parse error inside keep, is reported as code 4.
                throw new DBTypeException(4, "ASCII", "[Ring buffer failed]" + ex.Message, ex);
            }
        }

        #endregion
    }
}
