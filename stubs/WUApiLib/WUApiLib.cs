// Stand-in de WUApiLib, la bibliothèque de types COM de l'agent Windows Update (service Windows) :
// seuls les membres qu'appelle GetConfPC. La session elle-même vient de COM, que Mono ne fournit pas.
using System;

namespace WUApiLib
{
    public interface UpdateSession
    {
        void CreateUpdateSearcher();

        IUpdateHistoryEntryCollection QueryHistory(string criteria, int startIndex, int count);
    }

    public interface IUpdateHistoryEntryCollection
    {
        int Count { get; }

        IUpdateHistoryEntry this[int index] { get; }
    }

    public interface IUpdateHistoryEntry
    {
        string Title { get; }

        DateTime Date { get; }
    }
}
