/*
 * Pairs a URL with its error count and one ELMAH_Error, whose application name and id the daily
 * report uses.
 */
using MiviLin.Elmah.Data;

namespace MiviLin.Elmah.Logic
{
    public class UrlErrorCount
    {
        public ELMAH_Error Error { get; private set; }
        public string Url { get; private set; }
        public int ErrorCount { get; private set; }

        public UrlErrorCount(ELMAH_Error error, string url, int errorCount)
        {
            Error = error;
            Url = url;
            ErrorCount = errorCount;
        }
    }
}
