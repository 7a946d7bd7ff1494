/*
 * Groups a saved query's name with its query XML and layout XML, all set together by the single
 * constructor.
 */
namespace MiviLin.CRMUpdater.CRM
{
    public class QueryItem
    {
        public string SavedQueryName { get; set; }
        public string SavedQueryXml { get; set; }
        public string LayOutXml { get; set; }
        
        public QueryItem(string savedQName, string savedQXml, string layoutXml)
        {
            SavedQueryName = savedQName;
            SavedQueryXml = savedQXml;
            LayOutXml = layoutXml;
        }
    }
}
