/*
 * Connects to a CRM web service, caches its entity metadata, and moves records between that
 * service and DataTable grids. It reads a view or a whole entity into a table of strings, writes
 * edited tables back as creates or updates, changes record states, and queues bulk deletions.
 * Login runs createServices and then retrieveMetaData on a dedicated thread, and the Metadata
 * dictionary it fills is needed by GetQueries, GetRecords, uploads and state changes, so callers
 * must wait for Finished with Error false. Reads turn property values into text through
 * MapValueToString, and uploads parse that same text back through MapStringToProperties. Uploads
 * and state changes run on the thread pool and report through two events and the Status, Error,
 * ErrorCounter and Finished properties, which the caller polls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Threading;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Query;
using Microsoft.Crm.Sdk;
using MiviLin.CRM;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.Globalization;

namespace MiviLin.CRMUpdater.CRM
{
    /// <summary>
    /// Holds one connection's credentials, service proxies and cached metadata; one instance serves
    /// reads, uploads, state changes and deletions, and its background runs all write to the same
    /// status properties.
    /// </summary>
    public class Updator
    {
        #region EventHandlers

        /// <summary>
        /// Raised from toCrm once for each failing cell, and from changeStateInCrm once for each
        /// row whose request fails to build or execute; state changes always pass column 1. It
        /// fires on a thread-pool thread, so handlers that touch controls must marshal to the UI
        /// thread.
        /// </summary>
        public event EventHandler<UpdaterErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Copying the delegate to a local first means a handler removed between the null check and
        /// the call cannot turn the invocation into a null call.
        /// </summary>
        public void OnError(Exception ex, int rowindex, int colindex)
        {
            EventHandler<UpdaterErrorEventArgs> handler = ErrorOccurred;
            if (handler != null)
            {
                handler(this, new UpdaterErrorEventArgs(ex, rowindex, colindex));
            }
        }

        /// <summary>
        /// Carries the row's index in the source DataTable and a null message on success or the
        /// error text on failure. Uploads raise it only for rows that reached the service; state
        /// changes also raise it for rows whose request could not be built.
        /// </summary>
        public event EventHandler<RowUploadCompletedEventArgs> RowUploadCompleted;

        public void OnRowUploadCompleted(int rowindex, string errorMessage)
        {
            EventHandler<RowUploadCompletedEventArgs> handler = RowUploadCompleted;
            if (handler != null)
            {
                handler(this, new RowUploadCompletedEventArgs(rowindex, errorMessage));
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Last exception caught by createServices, an upload or a state change; it is overwritten
        /// but never cleared, so it may come from an earlier run.
        /// </summary>
        public Exception Exception { get; private set; }
        public string Url { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }
        public string Domain { get; private set; }
        public AuthenticationType AuthenticationType { get; private set; }
        public string Instance { get; private set; }
        public List<string> Entities
        {
            get 
            {
                // Needs Metadata, which is null until retrieveMetaData succeeds, so this only
                // works after a successful Login.
                return Metadata.Keys.ToList();
            }
        }
        /// <summary>
        /// Null until createServices has run; every service call in this class goes through it.
        /// </summary>
        public CrmServiceWrapper Service { get; private set; }
        public MetadataService MetaDataService { get; private set; }
        /// <summary>
        /// Starts at -1 after construction and after GetRecords, and at 0 when an upload or state
        /// change begins. During an upload it counts rows skipped for bad cells plus rows still
        /// failing after all retries; during a state change it counts rows whose request failed to
        /// build or run.
        /// </summary>
        public int ErrorCounter { get; private set; }
        /// <summary>
        /// Polled progress text: stage names during login, "Processing ..." per uploaded row, or
        /// the error message after a failed login step.
        /// </summary>
        public string Status { get; private set; }
        /// <summary>
        /// Set true by any failure; retrieveMetaData resets it on success, and toCrm recomputes it
        /// from ErrorCounter before its uploads begin.
        /// </summary>
        public bool Error { get; private set; }
        /// <summary>
        /// Set true at the end of startThread, toCrm and changeStateInCrm whether or not they
        /// failed, so pollers must also read Error.
        /// </summary>
        public bool Finished { get; private set; }
        /// <summary>
        /// Entity metadata including attributes, keyed by logical name; any lookup with an entity
        /// name not in it throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, EntityMetadata> Metadata { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Unpacks a Connection into the main constructor; the Authentication value travels as an
        /// int.
        /// </summary>
        public Updator(Connection conn)
            : this (conn.Server, conn.UserName, conn.Password, conn.Domain, conn.Authentication, conn.Instance)
        {
        }

        /// <summary>
        /// The int auth is cast straight to AuthenticationType, so the caller's number must follow
        /// that enum's numbering. Nothing connects here; Login does that.
        /// </summary>
        public Updator(string url, string username, string password, string domain, int auth, string instance)
        {
            Url = url;
            UserName = username;
            Password = password;
            Domain = domain;
            AuthenticationType = (AuthenticationType)auth;
            Instance = instance;

            ErrorCounter = -1;
        }

        #endregion

        #region Thread

        /// <summary>
        /// Thread started by Login, kept so that Abort can stop it.
        /// </summary>
        private Thread m_thread = null;

        /// <summary>
        /// Returns at once; the caller polls Finished, Error and Status. A second call starts
        /// another thread and replaces the reference Abort uses.
        /// </summary>
        public void Login()
        {
            m_thread = new Thread(new ThreadStart(startThread));
            m_thread.Start();
        }

        /// <summary>
        /// Only touches the login thread; uploads and state changes run on the thread pool and are
        /// not stopped here.
        /// </summary>
        public void Abort()
        {
            if (m_thread != null && (m_thread.IsAlive || !Finished))
                m_thread.Abort();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Makes two service queries, system views then user views, each filtered to the entity's
        /// type code, then merges and sorts them by name. Duplicate names stay as separate items.
        /// </summary>
        public List<QueryItem> GetQueries(string entity)
        {
            List<QueryItem> savedQueries = new List<QueryItem>();
            
            /*
             * Getting SavedQueries
             */
            savedQueries.AddRange(retrieveQueryCollection(QueryType.savedquery, entity).BusinessEntities.Cast<savedquery>().Select(b => new QueryItem(b.name, b.fetchxml, b.layoutxml)));

            /*
             * Getting User Queries
             */
            savedQueries.AddRange(retrieveQueryCollection(QueryType.userquery, entity).BusinessEntities.Cast<userquery>().Select(b => new QueryItem(b.name, b.fetchxml, b.layoutxml)));

            return savedQueries.OrderBy(e => e.SavedQueryName).ToList<QueryItem>();
        }
        /// <summary>
        /// Fills a DataTable of strings for the entity: from a view's fetchxml and layout when item
        /// is given, otherwise all columns. It pages until every matching record is read. Any
        /// failure shows a message box on the calling thread and returns null, so callers must
        /// check for null.
        /// </summary>
        public DataTable GetRecords(QueryItem item, string entity)
        {
            ErrorCounter = -1;
            try
            {
                DataTable dt = new DataTable();

                RetrieveMultipleRequest request;

                if (item != null)
                {
                    /*
                     * Retrieving an existing SavedQuery or UserQuery
                     */
                    FetchXmlToQueryExpressionResponse response = (FetchXmlToQueryExpressionResponse)Service.Execute(new FetchXmlToQueryExpressionRequest { FetchXml = item.SavedQueryXml });

                    /*
                     * Making sure query is for right entity
                     */
                    response.Query.EntityName = entity;

                    // The converted query returns DynamicEntity objects, whose Properties can be
                    // matched to column names by name.
                    request = new RetrieveMultipleRequest
                    {
                        Query = response.Query,
                        ReturnDynamicEntities = true
                    };

                    /*
                     * Getting PrimaryKey of savedquery
                     */
                    object[] pks = ((ColumnSet)response.Query.ColumnSet).Attributes.ToArray();
                    // The primary key becomes the first column only if the view's column set
                    // includes it. A table built from a view without it has no key column, so
                    // uploadRow creates new records instead of updating.
                    string primaryKey = Convert.ToString(pks.FirstOrDefault(a => a.ToString() == Metadata[entity].PrimaryKey));

                    if (!string.IsNullOrEmpty(primaryKey))
                        dt.Columns.Add(primaryKey);

                    /*
                     * Getting layoutxml columns
                     */
                    XDocument doc = XDocument.Parse(item.LayOutXml);
                    // Cells without a name attribute are dropped; the remaining names give the
                    // grid columns in layout order.
                    List<string> layoutColumns = doc.Descendants("cell")
                        .ToList()
                        .Where(e => (e.Attribute("name") != null))
                        .Select(e => e.Attribute("name").Value).ToList();

                    // The Contains check stops the primary key from being added a second time when
                    // the layout lists it too, since DataTable rejects duplicate column names.
                    dt.Columns.AddRange(layoutColumns.Where(a => !dt.Columns.Contains(a)).Select(a => new DataColumn(a)).ToArray());
                }
                else
                {
                    // With no view, the query asks for all columns and the grid gets one column
                    // for each attribute in the cached metadata.
                    request = new RetrieveMultipleRequest { ReturnDynamicEntities = true, Query = new QueryExpression { ColumnSet = new AllColumns(), EntityName = entity } };

                    /*
                     * Getting columns
                     */
                    AttributeMetadata[] columns = Metadata[entity].Attributes;
                    // Column order follows the order of the metadata attributes.
                    dt.Columns.AddRange(columns.Where(a=>!dt.Columns.Contains(a.LogicalName)).Select(a=>new DataColumn(a.LogicalName)).ToArray());
                }

                BusinessEntityCollection col;
                // count starts at 5000 so the loop runs at least once. After each page it holds
                // the number of records returned, and the loop repeats only while that is a
                // nonzero multiple of 5000. Example: pages of 5000, 5000 and 1200 take three
                // requests; an exact total of 5000 takes a second request that returns 0 and ends
                // the loop.
                int count = 5000;
                int page = 0;
                // Snapshot of column names, used below to find each property's cell index.
                List<string> dataColumns = dt.Columns.Cast<DataColumn>().Select(a => a.ColumnName).ToList();
                for (string pagingCookie = ""; count % 5000 == 0 && count != 0; )
                {
                    ((QueryExpression)request.Query).PageInfo = new PagingInfo{ PagingCookie = pagingCookie, Count = 5000, PageNumber = ++page};

                    col = ((RetrieveMultipleResponse)Service.Execute(request)).BusinessEntityCollection;
                    count = col.BusinessEntities.Count;
                    col.BusinessEntities.OfType<DynamicEntity>().ToList().ForEach(
                        delegate(DynamicEntity de)
                        {
                            // One slot for each column; slots for properties the record did not
                            // return stay null.
                            object[] items = new object[dataColumns.Count];
                            
                            // Only properties with a matching column are converted.
                            // MapPropertyToString returns the column index together with the text,
                            // so each value lands in its own slot whatever the property order.
                            de.Properties.Where(prop => dataColumns.Contains(prop.Name)).Select(prop => MapPropertyToString(prop, dataColumns.IndexOf(prop.Name))).ToList().ForEach(
                                pair => { items[pair.Key] = pair.Value; }
                            );

                            dt.Rows.Add(items);
                        });

                    // Saved for the next loop pass, which sends it with the next page number.
                    pagingCookie = col.PagingCookie;
                }

                return dt;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }
        /// <summary>
        /// Sets ErrorCounter and Finished before queuing, so a caller polling right after this
        /// returns already sees an unfinished run.
        /// </summary>
        public void UploadToCrm(DataTable table, string entity)
        {
            ErrorCounter = 0;
            Finished = false;

            // WaitCallback takes a single object, so the table and entity name travel in an array
            // that toCrm unpacks in the same order.
            ThreadPool.QueueUserWorkItem(new WaitCallback(toCrm), new object[] { table, entity});
        }
        /// <summary>
        /// Order matters: retrieveMetaData uses MetaDataService, which createServices sets.
        /// Finished is set even after a failure, so the outcome is in Error and Status.
        /// </summary>
        private void startThread()
        {
            createServices();
            if (!Error)
                retrieveMetaData();

            if (!Error)
                Status = "Initialization completed";

            Finished = true;
        }
        /// <summary>
        /// Builds the service proxies, then sends a WhoAmI request so that bad credentials or a bad
        /// URL fail here and not on the first real call.
        /// </summary>
        private void createServices()
        {
            Status = "Creating Services ... ";
            try
            {
                Service = new CrmServiceWrapper(UserName, Password, Domain, Url, Instance, "crm.dynamics.com", AuthenticationType);
                MetaDataService = Service.MetaDataService;
                Service.Execute(new WhoAmIRequest()); // Check if connection went well
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                // A SOAP fault's Detail text is preferred over its Message; the plain Message is
                // used when Detail is missing.
                Status = ((ex.Detail != null) ? ex.Detail.InnerText : ex.Message);
                Exception = ex;
                Error = true;

            }
            catch (Exception ex)
            {
                Exception = ex;
                Status = ex.Message;
                Error = true;
            }
        }
        /// <summary>
        /// Loads every entity with its attributes in one request and indexes it by logical name. On
        /// failure Metadata keeps its previous value, which is null after a first login.
        /// </summary>
        private void retrieveMetaData()
        {
            Status = "Getting Entities ... ";
            try
            {
                RetrieveAllEntitiesRequest searchMetaDataRequest = new RetrieveAllEntitiesRequest();
                searchMetaDataRequest.MetadataItems = MetadataItems.IncludeAttributes;

                RetrieveAllEntitiesResponse searchMetadataResponse = (RetrieveAllEntitiesResponse)MetaDataService.Execute(searchMetaDataRequest);

                Metadata = searchMetadataResponse.CrmMetadata.Cast<EntityMetadata>().ToDictionary(a => a.LogicalName, a => a);

                Error = false;
            }
            catch (Exception ex)
            {
                Status = ex.Message;
                Error = true;
            }


        }
        /// <summary>
        /// The member names are used as text: as the queried entity name and, with "id" appended,
        /// as a column name. Renaming them changes the queries.
        /// </summary>
        private enum QueryType {savedquery, userquery};
        /// <summary>
        /// Runs the expression from getQueryExpression and returns the matching views as business
        /// entities.
        /// </summary>
        private BusinessEntityCollection retrieveQueryCollection(QueryType type, string entity)
        {
            return Service.RetrieveMultiple(getQueryExpression(type, entity));
        }
        /// <summary>
        /// Selects name, the view's id column, fetchxml and layoutxml, and keeps only views whose
        /// returned type code matches the entity, whose querytype is 0 and whose fetchxml is
        /// present.
        /// </summary>
        private QueryBase getQueryExpression(QueryType type, string entity)
        {
            ColumnSet cols = new ColumnSet();
            cols.AddColumns("name", type.ToString() + "id", "fetchxml", "layoutxml");

            FilterExpression filter = new FilterExpression { FilterOperator = LogicalOperator.And };
            // Needs the entity in Metadata; the type code ties each view to that entity.
            filter.Conditions.Add(new ConditionExpression { AttributeName = "returnedtypecode", Operator = ConditionOperator.Equal, Values = new object[] { Metadata[entity].ObjectTypeCode.Value } });
            filter.Conditions.Add(new ConditionExpression { AttributeName = "querytype", Operator = ConditionOperator.Equal, Values = new object[] { 0 } });
            // Views without fetchxml are excluded because GetRecords has to convert the fetchxml
            // to run a view.
            filter.Conditions.Add(new ConditionExpression { AttributeName = "fetchxml", Operator = ConditionOperator.NotNull });

            QueryExpression query = new QueryExpression();
            query.EntityName = type.ToString();
            query.ColumnSet = cols;
            query.Criteria = filter;

            return query;
        }

        /// <summary>
        /// Runs on a thread-pool thread. It first turns every non-empty row into a DynamicEntity,
        /// reporting and skipping rows with bad cells, then uploads the remaining entities one by
        /// one with retries.
        /// </summary>
        private void toCrm(object o)
        {
            ErrorCounter = 0;
            Status = "";
            Finished = false;

            // Unpacks the array queued by UploadToCrm: table first, entity name second.
            object[] array = (object[])o;
            DataTable table = (DataTable)array[0];
            string entity = (string)array[1];

            /*
             * Create dictionary for entities. 
             * In dictionary we save entity and the rownumber, so we can repopulate datagridview  
             */
            Dictionary<DynamicEntity, int> entities = new Dictionary<DynamicEntity, int>();
            // Fetched once outside the row loop; the entity must be in Metadata.
            AttributeMetadata[] attributes = Metadata[entity].Attributes;
            // A row is processed only if at least one cell is neither DBNull nor empty after
            // carriage returns are removed; fully blank rows are passed over without being counted
            // as errors.
            for (int r = 0; r < table.Rows.Count; r++)
            {
                /*
                 * Checking if row has any values in columns. If so. process otherwise skip row.
                 */
                if (!table.Rows[r].ItemArray.All(i => (i.GetType() == typeof(DBNull) || string.IsNullOrEmpty(i.ToString().Replace("\r", "")))))
                {
                    /*
                     * Fill row with values.
                     */
                    DynamicEntity rowEntity = new DynamicEntity(entity);
                    // Any failing cell marks the whole row as skipped, but the column loop keeps
                    // going so every bad cell in the row is reported.
                    bool skip = false;

                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        try
                        {
                            // DBNull becomes an empty string, which each converter treats as "no
                            // value".
                            string value = ((table.Rows[r][i].GetType() == typeof(DBNull)) ? null : table.Rows[r][i].ToString()) ?? "";
                            // Header and logical name are compared after carriage returns are
                            // stripped; columns with no matching attribute are ignored.
                            AttributeMetadata att = attributes.SingleOrDefault(a => a.LogicalName == table.Columns[i].ToString().Replace("\r", ""));

                            if (att != null)
                            {
                                // Memo attributes use the String converter. The change is written
                                // into the cached metadata entry, so it holds for later rows and
                                // later calls.
                                if (att.AttributeType.Value.ToString() == "Memo")
                                    att.AttributeType.Value = AttributeType.String;

                                // Virtual attributes are left out of the entity.
                                if (att.AttributeType.Value.ToString() != "Virtual")
                                {
                                    // The converter is picked by attribute type name; a type with
                                    // no entry throws KeyNotFoundException, which the catch below
                                    // reports before skipping the row. Example: a Picklist cell
                                    // "abc" fails in Convert.ToInt32 and is reported the same way.
                                    Property prop = MapStringToProperties[att.AttributeType.Value.ToString()](value.Replace("\r", ""));

                                    // A null property means the converter leaves the field out
                                    // (empty Owner, PrimaryKey or Key cells), so the request omits
                                    // it instead of clearing it.
                                    if (prop != null)
                                    {
                                        // The property takes its name from the column header, so
                                        // headers must be attribute logical names.
                                        prop.Name = table.Columns[i].ToString().Replace("\r", "");
                                        rowEntity.Properties.Add(prop);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Reports the cell by row and column index; ErrorCounter is raised
                            // once per row below, not once per cell.
                            Exception = ex;
                            OnError(ex, r, i);
                            skip = true;
                        }
                    }
                    
                    // Each built entity is mapped to its row index so that completion events can
                    // point back to the right grid row.
                    if (skip == false)
                        entities.Add(rowEntity, r);
                    else
                        ErrorCounter++;
                }
            }


            /*
             * Upload rows to CRM
             */
            Error = ErrorCounter > 0;

            // Rows are uploaded one at a time on this pool thread, each with up to 10 attempts.
            entities.ToList().ForEach(row => uploadRow(row, 10));

            // Reached after every queued row has either succeeded or used up its attempts.
            Finished = true;
        }
        /// <summary>
        /// Retries uploadRow until it succeeds or retryCount attempts have failed, waiting one
        /// second after each failed attempt except the last. Example with 10: two failures and then
        /// a success means two waits and one success event; ten failures mean nine waits and one
        /// failure event.
        /// </summary>
        private void uploadRow(KeyValuePair<DynamicEntity, int> row, int retryCount)
        {
            while (retryCount > 0)
            {
                try
                {
                    uploadRow(row);
                    retryCount = 0;
                }
                catch (Exception ex)
                {
                    retryCount--;
                    // Only the last failure is reported; earlier failures are retried without a
                    // report.
                    if (retryCount == 0)
                    {
                        // For SOAP faults the Detail text is reported when present, as in
                        // createServices.
                        if (ex is System.Web.Services.Protocols.SoapException)
                        {
                            System.Web.Services.Protocols.SoapException soxe = (System.Web.Services.Protocols.SoapException)ex;
                            this.Exception = soxe;
                            OnRowUploadCompleted(row.Value, (soxe.Detail != null) ? soxe.Detail.InnerText : soxe.Message);
                            this.ErrorCounter++;
                            this.Error = true;
                        }
                        else
                        {
                            this.Exception = ex;
                            OnRowUploadCompleted(row.Value, ex.Message);
                            this.ErrorCounter++;
                            this.Error = true;
                        }
                    }
                    else
                        Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// A row carrying a KeyProperty updates that record; a row without one creates a new
        /// record. Exceptions pass to the retry wrapper, and the success event fires only after the
        /// service call returns.
        /// </summary>
        private void uploadRow(KeyValuePair<DynamicEntity, int> row)
        {
            if (row.Key.Properties.Any(p => p.GetType() == typeof(KeyProperty)))
            {
                // Status shows the entity name and the key's GUID for the record being updated.
                Status = "Processing " + row.Key.Name + " " + ((KeyProperty)row.Key.Properties.First(p => p.GetType() == typeof(KeyProperty))).Value.Value;
                Service.Update(row.Key);
            }
            else
            {
                Status = "Processing " + row.Key.Name + " [NEW ENTITY]";
                Service.Create(row.Key);
            }
            OnRowUploadCompleted(row.Value, null);
        }

        /// <summary>
        /// Turns one returned property into its grid text and pairs it with the column index it
        /// belongs in. A null property gives an empty string.
        /// </summary>
        private static readonly Func<Property, int, KeyValuePair<int, string>> MapPropertyToString = (prop, i) =>
        {
            if (prop == null)
                return new KeyValuePair<int, string>(i, "");

            // Every SDK property type exposes a Value; reading it by reflection lets one function
            // serve all of them.
            PropertyInfo pi = prop.GetType().GetProperty("Value");
            // The runtime type name of the value, such as "CrmNumber" or "Lookup", selects the
            // converter.
            var name = pi.GetValue(prop, null).GetType().Name;
            string val;
            try
            {
                // A type with no entry throws KeyNotFoundException, and the catch falls back to
                // the value's own ToString; errors inside a converter take the same fallback.
                val = MapValueToString[name](prop, pi);
            }
            catch
            {
                val = pi.GetValue(prop, null).ToString();
            }
            return new KeyValuePair<int, string>(i, val);
        };
        /// <summary>
        /// Same conversion as MapPropertyToString, but its second argument is the property name,
        /// and it returns "(name,TypeName,value)" for use inside party-list text.
        /// </summary>
        private static readonly Func<Property, string, string> MapPartyPropertyToString = (prop, i) =>
        {
            if (prop == null)
                return "";

            PropertyInfo pi = prop.GetType().GetProperty("Value");
            var name = pi.GetValue(prop, null).GetType().Name;
            string val;
            try
            {
                val = MapValueToString[name](prop, pi);
            }
            catch
            {
                val = pi.GetValue(prop, null).ToString();
            }
            // When prop.ToString() gives the namespaced type name, removing the prefix leaves, for
            // example, "LookupProperty"; a lookup named partyid then becomes
            // "(partyid,LookupProperty,systemuser,<guid>)".
            return string.Format("({0},{1},{2})", i, prop.ToString().Replace("Microsoft.Crm.Sdk.", ""), val);
        };
        /// <summary>
        /// Text forms are chosen so MapStringToProperties can parse them back: booleans as "1" or
        /// "0", picklists, statuses and numbers as integers, and references as "type,guid". Money,
        /// float and decimal text loses trailing zeros only when it contains the current culture's
        /// decimal separator, so "12.5000" becomes "12.5" and "100" stays unchanged.
        /// </summary>
        private static readonly IDictionary<string, Func<Property, PropertyInfo, string>> MapValueToString =
            new Dictionary<string, Func<Property, PropertyInfo, string>>()
            {
                {typeof(string).Name, (prop, pi) => (string)pi.GetValue(prop, null)},
                {typeof(Key).Name, (prop, pi) => {return ((Key)pi.GetValue(prop, null)).Value.ToString();}},
                {typeof(Guid).Name, (prop, pi) => {return ((Guid)pi.GetValue(prop, null)).ToString();}},
                {typeof(DateTime).Name, (prop, pi) => {return((DateTime)pi.GetValue(prop, null)).ToString(CultureInfo.InvariantCulture);}},
                {typeof(CrmDateTime).Name, (prop, pi) => {string date = "";
                                                          var dateValue = (CrmDateTime)pi.GetValue(prop, null);
                                                          // modifiedon keeps the raw CrmDateTime string; other
                                                          // dates use UserTime formatted by the current
                                                          // culture.
                                                          if (prop.Name == "modifiedon")
                                                              date = dateValue.Value;
                                                          else if (dateValue != null)
                                                              date = dateValue.UserTime.ToString();
                                                              return date; }},
                {typeof(CrmBoolean).Name, (prop, pi) => {return ((CrmBoolean)pi.GetValue(prop, null)).Value == true ? "1" : "0";}},
                {typeof(Picklist).Name, (prop, pi) => {return ((Picklist)pi.GetValue(prop, null)).Value.ToString();}},
                {typeof(Status).Name, (prop, pi) => {return ((Status)pi.GetValue(prop, null)).Value.ToString();}},
                {typeof(CrmNumber).Name, (prop, pi) => {return ((CrmNumber)pi.GetValue(prop, null)).Value.ToString();}},
                {typeof(CrmMoney).Name, (prop, pi) => {var value = ((CrmMoney)pi.GetValue(prop, null)).Value.ToString(); return (value != null && value.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))?value.TrimEnd('0'):value; }},
                {typeof(CrmFloat).Name, (prop, pi) => {var value = ((CrmFloat)pi.GetValue(prop, null)).Value.ToString(); return (value != null && value.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))?value.TrimEnd('0'):value; }},
                {typeof(CrmDecimal).Name, (prop, pi) => {var value = ((CrmDecimal)pi.GetValue(prop, null)).Value.ToString(); return (value != null && value.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))?value.TrimEnd('0'):value; }},
                
                {typeof(Owner).Name, (prop, pi) => {var value = (Owner)pi.GetValue(prop, null);
                                                    // "type,guid", which the Owner, Lookup and Customer
                                                    // parsers split again at the first comma.
                                                    return value.type + "," + value.Value; }},
                {typeof(Lookup).Name, (prop, pi) => {var value = (Lookup)pi.GetValue(prop, null);
                                                    return value.type + "," + value.Value; }},
                {typeof(Customer).Name, (prop, pi) => {var value = (Customer)pi.GetValue(prop, null);
                                                    return value.type + "," + value.Value; }},
                {typeof(DynamicEntity[]).Name, (prop, pi) => {var entities = (DynamicEntity[])pi.GetValue(prop, null);
                                                            // A party list becomes "entity{(...)(...)};" for
                                                            // each party, all concatenated in one string.
                                                            System.Text.StringBuilder sb = new System.Text.StringBuilder();
                                                            entities.ToList().ForEach(
                                                                        delegate(DynamicEntity e) 
                                                                        {
                                                                            sb.Append(e.Name + "{");
                                                                            // Each property of a party is written with its own
                                                                            // name as the first field.
                                                                            e.Properties.ToList().ForEach(delegate(Property p) { sb.Append(MapPartyPropertyToString(p, p.Name)); });
                                                                            sb.Append("};");
                                                                        }
                                                                    );
                                                            return sb.ToString(); }}
            };

        // OnSetStates
        public void ChangeStateInCrm(DataTable table, string entityName)
        {
            // Like UploadToCrm, resets the counters before queuing changeStateInCrm on the thread
            // pool and returns at once.
            ErrorCounter = 0;
            Finished = false;

            ThreadPool.QueueUserWorkItem(new WaitCallback(changeStateInCrm), new object[] { table, entityName });
        }
        /// <summary>
        /// Builds one SetState request per table row and then executes the built ones in row order,
        /// reporting each row's outcome by its index.
        /// </summary>
        private void changeStateInCrm(object o)
        {
            object[] array = (object[])o;

            // The order of table and entity name matches the array built by ChangeStateInCrm.
            DataTable table = array[0] as DataTable;
            string entityName = array[1] as string;

            // Holds one entry for each row, a request or null, so that list positions match row
            // indexes.
            var toExecute = new List<Microsoft.Crm.SdkTypeProxy.Request>();

            table.Rows.Cast<DataRow>().ToList().ForEach(dr => 
            { 
                // Fails for entities missing from GetRequestByEntity, missing columns, unparseable
                // GUIDs, unknown state names or non-integer status codes.
                try{ toExecute.Add(GetRequestByEntity[entityName](dr)); }
                catch (Exception ex)
                {
                    this.Exception = ex;
                    // toExecute.Count equals the current row index, because exactly one entry is
                    // added for each row processed so far.
                    OnError(ex, toExecute.Count, 1);
                    OnRowUploadCompleted(toExecute.Count, ex.Message);
                    // A null placeholder keeps the following rows at their correct indexes.
                    toExecute.Add(null);
                    ErrorCounter++;
                    Error = true;
                }
            });

            // The index is captured before filtering, so rows keep their table positions. Example:
            // [req0, null, req2] executes rows 0 and 2, and row 1 is not sent.
            var requestList = toExecute.Select((req, r) => new{ r, req}).Where(a => a.req != null).ToList();
            requestList.ForEach(
                    a =>
                    {
                        try
                        {
                            // Requests run one at a time; a failure is reported and the rest still
                            // run.
                            Service.Execute(a.req);
                            OnRowUploadCompleted(a.r, null);
                        }
                        catch (System.Web.Services.Protocols.SoapException ex)
                        {
                            this.Exception = ex;
                            OnError(ex, a.r, 1);
                            OnRowUploadCompleted(a.r, (ex.Detail != null) ? ex.Detail.InnerText : ex.Message);
                            ErrorCounter++;
                            Error = true;
                        }
                        catch (Exception ex)
                        {
                            this.Exception = ex;
                            OnError(ex, a.r, 1);
                            OnRowUploadCompleted(a.r, ex.Message);
                            ErrorCounter++;
                            Error = true;
                        }
                    }
                );

            // Set after every request has been attempted.
            Finished = true;
        }

        /// <summary>
        /// Maps an entity logical name to a builder of its SetState request from a DataRow. Each
        /// builder reads the id column, the statecode (parsed by Enum.Parse, so either a member
        /// name or its numeric text) and the statuscode (parsed as an int). Entities not listed
        /// here cannot have their state changed.
        /// </summary>
        private static Dictionary<string, Func<DataRow, Microsoft.Crm.SdkTypeProxy.Request>> GetRequestByEntity = new Dictionary<string, Func<DataRow, Microsoft.Crm.SdkTypeProxy.Request>>
            {
                {
                    "letter",
                    (dr) => {
                        // Activity types such as letter read their id from the "activityid"
                        // column, not from a column named after the entity.
                        return new SetStateLetterRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            LetterState = (LetterState)Enum.Parse(typeof(LetterState), dr["statecode"].ToString()),
                            LetterStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "account",
                    (dr) => {
                        // Non-activity entities read their id from a column named after the entity
                        // with "id" appended.
                        return new SetStateAccountRequest
                        {
                            EntityId = new Guid(dr["accountid"].ToString()),
                            AccountState = (AccountState)Enum.Parse(typeof(AccountState), dr["statecode"].ToString()),
                            AccountStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "appointment",
                    (dr) => {
                        return new SetStateAppointmentRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            AppointmentState = (AppointmentState)Enum.Parse(typeof(AppointmentState), dr["statecode"].ToString()),
                            AppointmentStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "businessunit",
                    (dr) => {
                        return new SetStateBusinessUnitRequest
                        {
                            EntityId = new Guid(dr["businessunitid"].ToString()),
                            BusinessUnitState = (BusinessUnitState)Enum.Parse(typeof(BusinessUnitState), dr["statecode"].ToString()),
                            BusinessUnitStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "campaign",
                    (dr) => {
                        return new SetStateCampaignRequest
                        {
                            EntityId = new Guid(dr["campaignid"].ToString()),
                            CampaignState = (CampaignState)Enum.Parse(typeof(CampaignState), dr["statecode"].ToString()),
                            CampaignStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "campaignactivity",
                    (dr) => {
                        return new SetStateCampaignActivityRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            CampaignActivityState = (CampaignActivityState)Enum.Parse(typeof(CampaignActivityState), dr["statecode"].ToString()),
                            CampaignActivityStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "campaignresponse",
                    (dr) => {
                        return new SetStateCampaignResponseRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            CampaignResponseState = (CampaignResponseState)Enum.Parse(typeof(CampaignResponseState), dr["statecode"].ToString()),
                            CampaignResponseStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "contact",
                    (dr) => {
                        return new SetStateContactRequest
                        {
                            EntityId = new Guid(dr["contactid"].ToString()),
                            ContactState = (ContactState)Enum.Parse(typeof(ContactState), dr["statecode"].ToString()),
                            ContactStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "contract",
                    (dr) => {
                        return new SetStateContractRequest
                        {
                            EntityId = new Guid(dr["contractid"].ToString()),
                            ContractState = (ContractState)Enum.Parse(typeof(ContractState), dr["statecode"].ToString()),
                            ContractStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "contractdetail",
                    (dr) => {
                        return new SetStateContractDetailRequest
                        {
                            EntityId = new Guid(dr["contractdetailid"].ToString()),
                            ContractDetailState = (ContractDetailState)Enum.Parse(typeof(ContractDetailState), dr["statecode"].ToString()),
                            ContractDetailStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "discounttype",
                    (dr) => {
                        return new SetStateDiscountTypeRequest
                        {
                            EntityId = new Guid(dr["discounttypeid"].ToString()),
                            DiscountTypeState = (DiscountTypeState)Enum.Parse(typeof(DiscountTypeState), dr["statecode"].ToString()),
                            DiscountTypeStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "email",
                    (dr) => {
                        return new SetStateEmailRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            EmailState = (EmailState)Enum.Parse(typeof(EmailState), dr["statecode"].ToString()),
                            EmailStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "fax",
                    (dr) => {
                        return new SetStateFaxRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            FaxState = (FaxState)Enum.Parse(typeof(FaxState), dr["statecode"].ToString()),
                            FaxStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "incident",
                    (dr) => {
                        return new SetStateIncidentRequest
                        {
                            EntityId = new Guid(dr["incidentid"].ToString()),
                            IncidentState = (IncidentState)Enum.Parse(typeof(IncidentState), dr["statecode"].ToString()),
                            IncidentStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "incidentresolution",
                    (dr) => {
                        return new SetStateIncidentResolutionRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            IncidentResolutionState = (IncidentResolutionState)Enum.Parse(typeof(IncidentResolutionState), dr["statecode"].ToString()),
                            IncidentResolutionStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "invoice",
                    (dr) => {
                        return new SetStateInvoiceRequest
                        {
                            EntityId = new Guid(dr["invoiceid"].ToString()),
                            InvoiceState = (InvoiceState)Enum.Parse(typeof(InvoiceState), dr["statecode"].ToString()),
                            InvoiceStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "kbarticle",
                    (dr) => {
                        return new SetStateKbArticleRequest
                        {
                            EntityId = new Guid(dr["kbarticleid"].ToString()),
                            KbArticleState = (KbArticleState)Enum.Parse(typeof(KbArticleState), dr["statecode"].ToString()),
                            KbArticleStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "lead",
                    (dr) => {
                        return new SetStateLeadRequest
                        {
                            EntityId = new Guid(dr["leadid"].ToString()),
                            LeadState = (LeadState)Enum.Parse(typeof(LeadState), dr["statecode"].ToString()),
                            LeadStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "list",
                    (dr) => {
                        return new SetStateListRequest
                        {
                            EntityId = new Guid(dr["listid"].ToString()),
                            ListState = (ListState)Enum.Parse(typeof(ListState), dr["statecode"].ToString()),
                            ListStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "mailmergetemplate",
                    (dr) => {
                        return new SetStateMailMergeTemplateRequest
                        {
                            EntityId = new Guid(dr["mailmergetemplateid"].ToString()),
                            MailMergeTemplateState = (MailMergeTemplateState)Enum.Parse(typeof(MailMergeTemplateState), dr["statecode"].ToString()),
                            MailMergeTemplateStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "opportunity",
                    (dr) => {
                        return new SetStateOpportunityRequest
                        {
                            EntityId = new Guid(dr["opportunityid"].ToString()),
                            OpportunityState = (OpportunityState)Enum.Parse(typeof(OpportunityState), dr["statecode"].ToString()),
                            OpportunityStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "opportunityclose",
                    (dr) => {
                        return new SetStateOpportunityCloseRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            OpportunityCloseState = (OpportunityCloseState)Enum.Parse(typeof(OpportunityCloseState), dr["statecode"].ToString()),
                            OpportunityCloseStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "orderclose",
                    (dr) => {
                        return new SetStateOrderCloseRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            OrderCloseState = (OrderCloseState)Enum.Parse(typeof(OrderCloseState), dr["statecode"].ToString()),
                            OrderCloseStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "phonecall",
                    (dr) => {
                        return new SetStatePhoneCallRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            PhoneCallState = (PhoneCallState)Enum.Parse(typeof(PhoneCallState), dr["statecode"].ToString()),
                            PhoneCallStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "pricelevel",
                    (dr) => {
                        return new SetStatePriceLevelRequest
                        {
                            EntityId = new Guid(dr["pricelevelid"].ToString()),
                            PriceLevelState = (PriceLevelState)Enum.Parse(typeof(PriceLevelState), dr["statecode"].ToString()),
                            PriceLevelStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "product",
                    (dr) => {
                        return new SetStateProductRequest
                        {
                            EntityId = new Guid(dr["productid"].ToString()),
                            ProductState = (ProductState)Enum.Parse(typeof(ProductState), dr["statecode"].ToString()),
                            ProductStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "quote",
                    (dr) => {
                        return new SetStateQuoteRequest
                        {
                            EntityId = new Guid(dr["quoteid"].ToString()),
                            QuoteState = (QuoteState)Enum.Parse(typeof(QuoteState), dr["statecode"].ToString()),
                            QuoteStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "quoteclose",
                    (dr) => {
                        return new SetStateQuoteCloseRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            QuoteCloseState = (QuoteCloseState)Enum.Parse(typeof(QuoteCloseState), dr["statecode"].ToString()),
                            QuoteCloseStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "relationshiprole",
                    (dr) => {
                        return new SetStateRelationshipRoleRequest
                        {
                            EntityId = new Guid(dr["relationshiproleid"].ToString()),
                            RelationshipRoleState = (RelationshipRoleState)Enum.Parse(typeof(RelationshipRoleState), dr["statecode"].ToString()),
                            RelationshipRoleStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "salesorder",
                    (dr) => {
                        return new SetStateSalesOrderRequest
                        {
                            EntityId = new Guid(dr["salesorderid"].ToString()),
                            SalesOrderState = (SalesOrderState)Enum.Parse(typeof(SalesOrderState), dr["statecode"].ToString()),
                            SalesOrderStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "sdkmessageprocessingstep",
                    (dr) => {
                        return new SetStateSdkMessageProcessingStepRequest
                        {
                            EntityId = new Guid(dr["sdkmessageprocessingstepid"].ToString()),
                            SdkMessageProcessingStepState = (SdkMessageProcessingStepState)Enum.Parse(typeof(SdkMessageProcessingStepState), dr["statecode"].ToString()),
                            SdkMessageProcessingStepStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "serviceappointment",
                    (dr) => {
                        return new SetStateServiceAppointmentRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            ServiceAppointmentState = (ServiceAppointmentState)Enum.Parse(typeof(ServiceAppointmentState), dr["statecode"].ToString()),
                            ServiceAppointmentStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "systemuser",
                    (dr) => {
                        return new SetStateSystemUserRequest
                        {
                            EntityId = new Guid(dr["systemuserid"].ToString()),
                            SystemUserState = (SystemUserState)Enum.Parse(typeof(SystemUserState), dr["statecode"].ToString()),
                            SystemUserStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "task",
                    (dr) => {
                        return new SetStateTaskRequest
                        {
                            EntityId = new Guid(dr["activityid"].ToString()),
                            TaskState = (TaskState)Enum.Parse(typeof(TaskState), dr["statecode"].ToString()),
                            TaskStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "transactioncurrency",
                    (dr) => {
                        return new SetStateTransactionCurrencyRequest
                        {
                            EntityId = new Guid(dr["transactioncurrencyid"].ToString()),
                            TransactionCurrencyState = (TransactionCurrencyState)Enum.Parse(typeof(TransactionCurrencyState), dr["statecode"].ToString()),
                            TransactionCurrencyStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "userquery",
                    (dr) => {
                        return new SetStateUserQueryRequest
                        {
                            EntityId = new Guid(dr["userqueryid"].ToString()),
                            UserQueryState = (UserQueryState)Enum.Parse(typeof(UserQueryState), dr["statecode"].ToString()),
                            UserQueryStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                },
                {
                    "workflow",
                    (dr) => {
                        return new SetStateWorkflowRequest
                        {
                            EntityId = new Guid(dr["workflowid"].ToString()),
                            WorkflowState = (WorkflowState)Enum.Parse(typeof(WorkflowState), dr["statecode"].ToString()),
                            WorkflowStatus = int.Parse(dr["statuscode"].ToString())
                        };
                    }
                }
            };

        /// <summary>
        /// Maps an attribute type name to a parser from grid text to an SDK property. Party-list
        /// text looks entries up by property type name with "Property" and "Crm" removed. An empty
        /// string either gives null, which leaves the field out, or a property flagged IsNull,
        /// which clears it.
        /// </summary>
        private static Dictionary<string, Func<string, Property>> MapStringToProperties = new Dictionary<string, Func<string, Property>>
            {
                {"Owner",   (string val) => { 
                                                // Splits at the first comma into type and GUID:
                                                // "systemuser,<guid>" gives type "systemuser". Text
                                                // with no comma makes Substring throw, and the row
                                                // is reported and skipped.
                                                return string.IsNullOrEmpty(val) ? null : new OwnerProperty { 
                                                    Value = new Owner(val.Substring(0, val.IndexOf(',')), new Guid(val.Substring(val.IndexOf(',') + 1))) 
                                                };
                                            } 
                },
                {"Status",  (string val) => { 
                                    // Empty text gives a null status; other text must convert to
                                    // an int in the current culture.
                                    if ( !string.IsNullOrEmpty(val))
                                        return new StatusProperty { 
                                                      Value = new Status { 
                                                          Value = Convert.ToInt32(val), 
                                                          IsNull = false, 
                                                          IsNullSpecified = true
                                                      }
                                                  }; 
                                    else
                                        return new StatusProperty { 
                                                      Value = new Status { 
                                                          IsNull = true, 
                                                          IsNullSpecified = true
                                                      }
                                                  }; 
                                            } 
                },
                {"Picklist",(string val) => { 
                                    // Same rule as Status: empty means null, anything else must be
                                    // an integer option value.
                                    if ( !string.IsNullOrEmpty(val))
                                        return new PicklistProperty { 
                                                      Value = new Picklist { 
                                                          Value = Convert.ToInt32(val), 
                                                          IsNull = false, 
                                                          IsNullSpecified = true
                                                      }
                                                  }; 
                                    else
                                        return new PicklistProperty { 
                                                      Value = new Picklist { 
                                                          IsNull = true, 
                                                          IsNullSpecified = true
                                                      }
                                                  }; 
                                            } 
                },
                {"UniqueIdentifier",(string val) => { 
                                                // Empty text gives a default UniqueIdentifier;
                                                // otherwise the text must parse as a GUID.
                                                return new UniqueIdentifierProperty { 
                                                    Value = (string.IsNullOrEmpty(val)) ? new UniqueIdentifier() : new UniqueIdentifier(new Guid(val))
                                                };
                                            } 
                },
                {"String",  (string val) => { 
                                                // The text is sent as it is; empty text stays an
                                                // empty string and is not flagged IsNull.
                                                return new StringProperty { 
                                                    Value = val
                                                };
                                            } 
                },
                {"State",  (string val) => { 
                                                // The state is sent as raw text.
                                                return new StateProperty { 
                                                    Value = val
                                                };
                                            } 
                },
                {"Lookup",  (string val) => { 
                                    // Non-empty text splits into "type,guid" as Owner does; empty
                                    // text gives a lookup flagged IsNull, which clears the
                                    // reference.
                                    if ( !string.IsNullOrEmpty(val))
                                        return new LookupProperty { 
                                            Value = new Lookup(val.Substring(0, val.IndexOf(',')), new Guid(val.Substring(val.IndexOf(',') + 1))) 
                                        };
                                    else
                                        return new LookupProperty { 
                                            Value = new Lookup{ 
                                                IsNull = true,
                                                IsNullSpecified = true
                                            } 
                                        };
                                            } 
                },
                {"PrimaryKey", (string val) => { 
                                                // An empty key returns null, so the row has no
                                                // KeyProperty and uploadRow creates a record; a GUID
                                                // makes uploadRow update that record.
                                                return string.IsNullOrEmpty(val) ? null : new KeyProperty { 
                                                    Value = new Key(new Guid(val))
                                                };
                                            } 
                },
                {"Key", (string val) => { 
                                                // Same parse as PrimaryKey.
                                                return string.IsNullOrEmpty(val) ? null : new KeyProperty { 
                                                    Value = new Key(new Guid(val))
                                                };
                                            } 
                },
                {"Customer",(string val) => { 
                                                 // Same "type,guid" parse as Lookup, with an IsNull
                                                 // customer for empty text.
                                                 return new CustomerProperty { 
                                                    Value = string.IsNullOrEmpty(val) ? new Customer { IsNull = true, IsNullSpecified = true } : new Customer(val.Substring(0, val.IndexOf(',')), new Guid(val.Substring(val.IndexOf(',') + 1)))
                                                 };
                                             } 
                },
                {"Number",  (string val) => { 
                                                // "0" is a placeholder for empty text; the value is
                                                // flagged IsNull.
                                                return new CrmNumberProperty { 
                                                    Value = new CrmNumber(Convert.ToInt32((string.IsNullOrEmpty(val))?"0":val))
                                                        {
                                                            IsNull = string.IsNullOrEmpty(val),
                                                            IsNullSpecified = true
                                                        }
                                                };
                                            } 
                },
                {"Integer",  (string val) => { 
                                                // Same parse as Number.
                                                return new CrmNumberProperty { 
                                                    Value = new CrmNumber(Convert.ToInt32((string.IsNullOrEmpty(val))?"0":val))
                                                        {
                                                            IsNull = string.IsNullOrEmpty(val),
                                                            IsNullSpecified = true
                                                        }
                                                };
                                            } 
                },
                {"Money",   (string val) => { 
                                                // Convert.ToDecimal follows the current culture, so
                                                // "12,5" parses as twelve and a half only where the
                                                // comma is the decimal separator.
                                                return new CrmMoneyProperty { 
                                                    Value = new CrmMoney(Convert.ToDecimal((string.IsNullOrEmpty(val))?"0":val))
                                                        {
                                                            IsNull = string.IsNullOrEmpty(val),
                                                            IsNullSpecified = true
                                                        }
                                                };
                                            } 
                },
                {"Decimal",   (string val) => { 
                                                // Same culture-dependent parse as Money.
                                                return new CrmDecimalProperty { 
                                                    Value = new CrmDecimal(Convert.ToDecimal((string.IsNullOrEmpty(val))?"0":val))
                                                        {
                                                            IsNull = string.IsNullOrEmpty(val),
                                                            IsNullSpecified = true
                                                        }
                                                };
                                            } 
                },
                {"Float",   (string val) => { 
                                                return new CrmFloatProperty { 
                                                    Value = new CrmFloat(Convert.ToDouble((string.IsNullOrEmpty(val))?"0":val))
                                                        {
                                                            IsNull = string.IsNullOrEmpty(val),
                                                            IsNullSpecified = true
                                                        }
                                                };
                                            } 
                },
                {"DateTime",(string val) => {       if (!string.IsNullOrEmpty(val))
                                                        return new CrmDateTimeProperty
                                                        {
                                                            Value = new CrmDateTime(val)
                                                                {
                                                                    IsNull = false,
                                                                    IsNullSpecified = true
                                                                }
                                                        };
                                                    else
                                                        return new CrmDateTimeProperty
                                                        {
                                                            Value = new CrmDateTime()
                                                            {
                                                                IsNull = true,
                                                                IsNullSpecified = true
                                                            }
                                                        };
                                            } 
                },
                {"Boolean", (string val) => { 
                                                // "1" is true and any other text false; empty text
                                                // is flagged IsNull, matching the "1"/"0" text
                                                // produced on read.
                                                return new CrmBooleanProperty { 
                                                    Value = new CrmBoolean(val == "1")
                                                        {
                                                            IsNull = string.IsNullOrEmpty(val),
                                                            IsNullSpecified = true
                                                        }
                                                };
                                            } 
                },
                {"PartyList",(string val) => {
                                                // Parses the text written by the DynamicEntity[]
                                                // entry of MapValueToString back into an array of
                                                // party entities.
                                                Property prop;
                                                // Empty text gives a party-list property with no
                                                // parties.
                                                if (string.IsNullOrEmpty(val))
                                                    prop = new DynamicEntityArrayProperty();
                                                else
                                                {
                                                    // Each ';'-separated piece is one party, such as
                                                    // "activityparty{(partyid,LookupProperty,systemuser,<guid>)}".
                                                    string[] entities = val.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                                                    DynamicEntity[] des = entities.ToList().Select(s => 
                                                        {
                                                            // The entity name is the text before the first '{'.
                                                            DynamicEntity de = new DynamicEntity(s.Substring(0, s.IndexOf("{")));
                                                            // Splitting on parentheses and dropping the lone "}"
                                                            // pieces leaves one "name,Type,value" string for
                                                            // each property.
                                                            string[] properties = s.Substring(s.IndexOf("{") + 1).Split(new char[] {'(', ')'}, StringSplitOptions.RemoveEmptyEntries).ToList().Where(p => p != "}").ToArray();
                                                            Property[] pts = properties.Select(p => {
                                                                string[] ps = p.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);
                                                                // A four-part split comes from a value that itself
                                                                // held a comma, so parts 2 and 3 are joined again.
                                                                // Example:
                                                                // "partyid,LookupProperty,systemuser,<guid>" passes
                                                                // "systemuser,<guid>" to the Lookup parser.
                                                                string str = ps[2] + ((ps.Length == 4) ? "," + ps[3] : "");
                                                                // Reducing the type name gives the dictionary key:
                                                                // "LookupProperty" becomes "Lookup" and
                                                                // "CrmNumberProperty" becomes "Number".
                                                                Property pt = MapStringToProperties[ps[1].Replace("Property","").Replace("Crm","")](str);
                                                                // The parsed property takes the name from the first
                                                                // field.
                                                                pt.Name = ps[0];
                                                                return pt;
                                                            }).ToArray();
                                                            de.Properties.AddRange(pts);
                                                            return de;
                                                        }).ToArray();

                                                        // The parties are wrapped into one property value.
                                                        prop = new DynamicEntityArrayProperty { Value = des };
                                                }
                                                return prop;
                                            } 
                }
            };

        public void DeleteFromCrm(QueryItem query, string entityName)
        {
            // Runs on the calling thread and asks for confirmation first. Exceptions from the
            // service calls are not caught here and go to the caller.
            DialogResult result = MessageBox.Show("This will create a new Bulk deletion job. Are you sure you want to continue?", "Bulk Deletion job", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
            if (result == DialogResult.Yes)
            {
                // Sends a WhoAmI call so that a broken connection fails before the job is built.
                Service.Execute(new WhoAmIRequest()); // Check if connection went well

                QueryExpression qe;
                if (query != null)
                {
                    // The view's query is used as converted; unlike GetRecords, entityName is not
                    // forced onto it and only appears in the job name.
                    qe = ((FetchXmlToQueryExpressionResponse)Service.Execute(new FetchXmlToQueryExpressionRequest { FetchXml = query.SavedQueryXml })).Query;
                }
                else
                {
                    // With no view, every record of the entity is targeted.
                    qe = new QueryExpression(entityName) {
                        Distinct = false,
                        ColumnSet = new AllColumns()
                    };
                }

                // The job name is "Bulk Deletion - " followed by the entity name, a space and the
                // view name when one is given, then " - " and the time in yyyyMMdd hhmmss, where
                // hh is the 12-hour clock. The start time is the local time now in sortable "s"
                // format, with no recurrence, email or recipients.
                var delete = new BulkDeleteRequest {JobName = string.Format("Bulk Deletion - {1} - {0:yyyyMMdd hhmmss}", DateTime.Now, entityName + ((query==null)?"":" "+query.SavedQueryName)), 
                                                                QuerySet=new QueryBase[]{qe},
                                                                StartDateTime = new CrmDateTime(DateTime.Now.ToString("s")),
                                                                RecurrencePattern = string.Empty,
                                                                SendEmailNotification = false,
                                                                ToRecipients = new Guid[0],
                                                                CCRecipients = new Guid[0]
                                                            };
                // Submits the job request; this method does not track the job after that.
                Service.Execute(delete);
            }
        }
        #endregion
    }
}
