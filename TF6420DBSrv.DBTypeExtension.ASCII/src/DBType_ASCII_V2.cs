using System;
using System.Globalization;
using System.Linq;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.ASCII
{
    /// <summary>
    /// ASCII database in the newer format (Connection_ASCIIFormat 2). As the old format, but the
    /// first line of the file names the columns, each as Name:ColumnType or Name:ColumnType:Length
    /// joined by the separator, e.g. "ID:BigInt;Timestamp:DateTime;Name:NVarChar:80;Value:Float",
    /// so a table can hold any columns. CreateTable writes that line from its parameters; a file
    /// without it takes the columns of the first write. A stored ID column that a write does not
    /// give gets the next number; without one, a row's ID is its line number.
    /// </summary>
    public class DBType_ASCII_V2 : DBType_ASCII_V1
    {
        protected override int HeaderLines
        {
            get { return 1; }
        }

        protected override DataSchema FileColumns(string firstLine)
        {
            if (string.IsNullOrEmpty(firstLine))
                return null;

            DataSchema columns = new DataSchema();
            foreach (string column in firstLine.Split(Separator))
            {
                string[] parts = column.Split(':');
                ColumnType type = (parts.Length > 1) ? (ColumnType)Enum.Parse(typeof(ColumnType), parts[1], true) : ColumnType.NVarChar;
                int length = (parts.Length > 2) ? int.Parse(parts[2], CultureInfo.InvariantCulture) : 0;
                columns.Add(CreateSchemaItem(parts[0], type, length));
            }
            return columns;
        }

        protected override string CreateHeader(DataSchema columns)
        {
            return string.Join(Separator, columns.Select(c =>
                (c.TypeName == "String" || c.TypeName == "Byte[]") && c.Length > 0
                    ? string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", c.ColumnName, c.TcDBSrvColumnType, c.Length)
                    : string.Format(CultureInfo.InvariantCulture, "{0}:{1}", c.ColumnName, c.TcDBSrvColumnType)));
        }
    }
}
