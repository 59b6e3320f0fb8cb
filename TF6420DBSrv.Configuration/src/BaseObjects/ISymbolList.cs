/*
 * A list of symbols that is itself an identified, change-notifying configuration object, with a
 * read-only SymbolSize and a predicate search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    public interface ISymbolList : IList<ISymbol>, I_DBSrvObject, INotifyPropertyChanged
    {
        uint SymbolSize { get; }
        string Name { get; set; }
        ISymbol Find(Func<ISymbol, bool> predicate);
        void Copy(ISymbolList symList);
    }
}
