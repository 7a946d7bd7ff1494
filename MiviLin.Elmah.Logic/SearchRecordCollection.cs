/*
 * Holds a list of search records together with a count that is passed in separately, not derived
 * from the list.
 */
using System.Collections.Generic;

namespace MiviLin.Elmah.Logic
{
    public class SearchRecordCollection
    {
        public int Count { get; private set; }
        public IList<SearchRecord> SearchRecords { get; private set; }
        public SearchRecordCollection(IList<SearchRecord> records, int count)
        {
            SearchRecords = records;
            Count = count;
        }
    }
}
