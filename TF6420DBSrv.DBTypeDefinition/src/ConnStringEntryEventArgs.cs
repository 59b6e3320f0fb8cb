/*
 * Carries the changed entry for IConnectionStringBuilder.EntryChanged handlers.
 */
using System;

namespace TF6420DBSrv.DBTypeDefinition
{
    public class ConnStringEntryEventArgs : EventArgs
    {
        public ConnStringEntryEventArgs(IConnectionStringEntry entry)
        {
            Entry = entry;
        }

        public IConnectionStringEntry Entry { get; private set; }
    }
}
