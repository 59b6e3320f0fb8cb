/*
 * Builds a list of AutologSymbol items from any symbol list, keeping its ID and converting each
 * Symbol through the explicit cast, so that the indexer and Find can cast results back.
 */
using System;
using TF6420DBSrv.Configuration.BaseObjects;

namespace TF6420DBSrv.Core.Server.Autolog;

public class AutoLogSymbolList : SymbolList
{
    public AutoLogSymbolList(ISymbolList symList)
    {
        ID = symList.ID;
        foreach (Symbol sym in symList)
        {
            Add((AutologSymbol)sym);
        }
    }

    public new AutologSymbol this[int index]
    {
        get => (AutologSymbol)base[index];
        set => base[index] = value;
    }

    public new AutologSymbol Find(Func<ISymbol, bool> predicate)
    {
        return (AutologSymbol)base.Find(predicate);
    }
}
