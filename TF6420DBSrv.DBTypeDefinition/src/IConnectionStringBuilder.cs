/*
 * Declares a builder that keeps connection string entries addressed by Key and produces the string
 * from them, while TryParse fills entries from an existing string. The Build overloads add
 * password masking, a helper separator switch and a separator character. EntryChanged passes the
 * affected entry in ConnStringEntryEventArgs.
 */
using System;
using System.Collections.Generic;

namespace TF6420DBSrv.DBTypeDefinition
{
    public interface IConnectionStringBuilder : IDisposable
    {
        event EventHandler<ConnStringEntryEventArgs> EntryChanged;
        event EventHandler EntryListChanged;
        int DBTypeID { get; }
        IEnumerable<IConnectionStringEntry> Entries { get; }
        string ConnectionString { get; }
        string Build(bool passwordVisible);
        string Build(bool passwordVisible, bool helperSeparator);
        string Build(bool passwordVisible, bool helperSeparator, char separator);
        IConnectionStringEntry AddEntry(ConnStringEntryType type, string key, string parameterName);
        IConnectionStringEntry AddEntry(ConnStringEntryType type, string key, string parameterName, string value);
        void AddEntry(IConnectionStringEntry entry);
        void AddEntryRange(ICollection<IConnectionStringEntry> entries);
        void RemoveEntry(string key);
        IConnectionStringEntry FindEntry(string key);
        /// <summary>
        /// Takes any number of types, e.g. FindEntrys(ConnStringEntryType.Password,
        /// ConnStringEntryType.Additional_Pwd).
        /// </summary>
        IEnumerable<IConnectionStringEntry> FindEntrys(params ConnStringEntryType[] types);
        bool ContainsEntry(string key);
        bool TryParse(string connectionString);
        void ResetEntries();
        void ResetEntries(DBTypeSettings settings);
        void Clear();
        string ToScript();
    }
}
