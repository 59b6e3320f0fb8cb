/*
 * Contract for a table entry with a table name, a failover table name, a standard or custom mode,
 * additional parameters and column definitions.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    public interface ITable : I_DBSrvObject, INotifyPropertyChanged
    {
        string Name { get; set; }
        string TableName { get; set; }
        string FailOverTableName { get; set; }
        E_TableMode TableMode { get; set; }
        List<AdditionalParameter> AdditionalSettings { get; set; }
        BindingList<IColumn> Columns { get; set; }
        /// <summary>
        /// ColumnList is a read-only list of strings, separate from the settable Columns
        /// BindingList.
        /// </summary>
        List<string> ColumnList { get; }
        void Copy(ITable tbl);
    }
}
