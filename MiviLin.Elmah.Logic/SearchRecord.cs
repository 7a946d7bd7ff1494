/*
 * Holds one grouped search result: a key, a count, the matching errors, and how long ago the most
 * recent error happened.
 */
using System;
using System.Collections.Generic;

namespace MiviLin.Elmah.Logic
{
    public class SearchRecord
    {
        public string Key { get; private set; }
        public int Count { get; private set; }
        public TimeSpan MostRecent { get; private set; }
        public IEnumerable<MiviLinElmahErrorFacade> Errors { get; private set; }
        public SearchRecord(string key, IEnumerable<MiviLinElmahErrorFacade> errors, int count, Nullable<DateTime> mostRecent)
        {
            Errors = errors;
            Key = key;
            // When mostRecent is null, MostRecent stays TimeSpan.Zero; otherwise it is measured
            // against the local clock at construction.
            if (mostRecent.HasValue)
            {
                MostRecent = DateTime.Now - mostRecent.Value;
            }
            Count = count;
        }
    }
}
