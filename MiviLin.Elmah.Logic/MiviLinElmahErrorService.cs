/*
 * Turns ELMAH error XML into stored ELMAH_Error rows and reports on them for dashboards, all
 * through the LINQ to SQL context held by Provider. SaveError parses the XML, matches it against
 * stored XPath filter rules to set its level, type and applied-rule list, and then inserts it
 * through Save. Most report methods start from GetAllCodeErrorsHigherThenLevel0After, which keeps
 * Code errors with a level above zero that are not tagged with the bots rule. They then group the
 * rows by application, message or URL and sort each result by count, largest first. The health and
 * top-application reports query the table directly over a time window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Elmah;
using MiviLin.Elmah.Data;
using System.IO;

namespace MiviLin.Elmah.Logic
{
    using System.Data.Linq;

    /// <summary>
    /// Error service for ELMAH_Error rows; every query goes through Provider.Context.
    /// </summary>
    public class MiviLinElmahErrorService : ElmahService<ELMAH_Error>
    {
        #region Constructors

        public MiviLinElmahErrorService()
        {
        }

        /// <param name="provider">
        /// The provider.
        /// </param>
        public MiviLinElmahErrorService(ElmahDataProvider provider)
        {
            Provider = provider;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Both ends of the one-year window come from DateTime.Now. Distinct runs in the query, so
        /// each application name is returned once.
        /// </summary>
        public IList<string> GetApplicationsLastYear()
        {
            return Provider.Context.ELMAH_Errors.Where(error => error.HappeningTime >= DateTime.Now.AddYears(-1) && (error.HappeningTime <= DateTime.Now))
                .Select(error => error.ApplicationName)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Counts qualifying errors per application since dateTime. With authenticated set, only
        /// errors with a non-empty UserName are counted; otherwise only those whose UserName is
        /// empty.
        /// </summary>
        public IDictionary<string, int> GetApplicationErrorCount(DateTime dateTime, bool authenticated)
        {
            var errorGroup = GetAllCodeErrorsHigherThenLevel0After(dateTime);

            errorGroup = authenticated ? errorGroup.Where(error => error.UserName != "") : errorGroup.Where(error => error.UserName == "");

            // ToList pulls the filtered rows into memory before grouping, so the grouping and
            // ordering happen in memory.
            return errorGroup.ToList()
                .GroupBy(
                    error => error.ApplicationName)
                .OrderByDescending(pair => pair.Count())
                .ToDictionary(pair => pair.Key, pair => pair.Count());
        }

        /// <summary>
        /// Same as GetApplicationMessageErrorCount with no application filter, so errors from every
        /// application are counted.
        /// </summary>
        public IDictionary<ELMAH_Error, int> GetMessageErrorCounts(DateTime dateTime)
        {

            return this.GetApplicationMessageErrorCount(dateTime, null);
        }

        /// <summary>
        /// A null or empty application matches every application.
        /// </summary>
        public IDictionary<ELMAH_Error, int> GetApplicationMessageErrorCount(DateTime dateTime, string application)
        {
            var errorsInTimeFrame = GetAllCodeErrorsHigherThenLevel0After(dateTime)
                .Where(error => string.IsNullOrEmpty(application) || error.ApplicationName == application);

            // One group per distinct message, with the number of errors carrying it.
            var groupedErrors = errorsInTimeFrame.GroupBy(error => error.ErrorMessage)
                .Select(errorGroup => new KeyValuePair<string, int>(errorGroup.Key, errorGroup.Count()));

            var errors = new Dictionary<ELMAH_Error, int>();
            // Each message is represented by its most recent error, which becomes the dictionary
            // key. That latest row is fetched by a separate query for each message.
            foreach (var pair in groupedErrors)
            {
                errors.Add(errorsInTimeFrame.Where(error => error.ErrorMessage == pair.Key).OrderByDescending(error => error.HappeningTime).First(), pair.Value);
            }
            return errors.OrderByDescending(pair => pair.Value).ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        public IDictionary<string, int> GetErrorCountGroupedByApplication(DateTime dateTime)
        {
            var errorsInTimeFrame = GetAllCodeErrorsHigherThenLevel0After(dateTime).GroupBy(error => error.ApplicationName).Select(errorGroup => new KeyValuePair<string, int>(errorGroup.Key, errorGroup.Count()));

            return errorsInTimeFrame.ToList().OrderByDescending(pair => pair.Value).ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// ToList is needed because the URL is read by walking each row's AllXml in memory. Rows
        /// are grouped by application plus the string attribute of the value under the
        /// serverVariables item named URL. Errors without that item get a null URL and group
        /// together per application. Each UrlErrorCount carries the group's newest error, its URL
        /// and its count.
        /// </summary>
        public IList<UrlErrorCount> GetUrlErrorCountsForMessagesGroupedByUrl(DateTime dateTime)
        {
            return GetAllCodeErrorsHigherThenLevel0After(dateTime)
                .ToList()
                .GroupBy(error => new { Application = error.ApplicationName, Url = (string)error.AllXml.DescendantsAndSelf("error").Descendants("serverVariables").Descendants("item").Where(el => el.Attribute("name") != null && el.Attribute("name").Value == "URL").Descendants("value").Attributes("string").FirstOrDefault() })
                .Select(errorGroup => new UrlErrorCount(errorGroup.OrderByDescending(error => error.HappeningTime).FirstOrDefault(), errorGroup.Key.Url, errorGroup.Count()))
                .OrderByDescending(urlErrorCount => urlErrorCount.ErrorCount).ToList();
        }

        /// <summary>
        /// The default window is the last 24 hours, ending now.
        /// </summary>
        public IDictionary<string, double> GetApplicationsHealth()
        {
            DateTime now = DateTime.Now;

            return this.GetApplicationsHealth(now.AddDays(-1), now);
        }

        public IDictionary<string, double> GetApplicationsHealth(TimeSpan duration)
        {
            return this.GetApplicationsHealth(DateTime.Now.Subtract(duration), DateTime.Now);
        }

        public IDictionary<string, double> GetApplicationsHealth(TimeSpan duration, DateTime end)
        {
            return this.GetApplicationsHealth(end.Subtract(duration), end);
        }

        /// <summary>
        /// The window excludes start and includes end, and only errors with a level above zero
        /// count. Only four columns are fetched before grouping in memory.
        /// </summary>
        public IDictionary<string, double> GetApplicationsHealth(DateTime start, DateTime end)
        {
            var errors = this.Provider.Context.ELMAH_Errors
                .Where(error => error.HappeningTime > start &&
                                error.HappeningTime <= end)
                .Where(error => error.ErrorLevel > 0)
                .Select(error => new { error.HappeningTime, error.ApplicationName, error.ErrorMessage, error.ErrorLevel }).ToList();

            var applications = errors.GroupBy(error => error.ApplicationName)
                                        .Select(errorGroup => new
                                        {
                                            ApplicationName = errorGroup.Key,
                                            ErrorCount = errorGroup.Count(),
                                            AverageErrorLevel = errorGroup.Select(e => e.ErrorLevel).Average(),
                                            DistinctApplicationErrorCount = errorGroup.Select(error => error.ErrorMessage).Distinct().Count()
                                        });

            // Score is errors per hour, times one plus a tenth of the distinct message count,
            // times the average level. Example: 24 errors in 24 hours with 3 distinct messages and
            // an average level of 2 gives 1 × 1.3 × 2 = 2.6. Applications with no errors in the
            // window are absent, not zero.
            return applications.ToDictionary(application => application.ApplicationName, application => (application.ErrorCount / (end - start).TotalHours) * (1 + (application.DistinctApplicationErrorCount / 10.0)) * application.AverageErrorLevel);
        }

        public IDictionary<string, int> GetTopApplications()
        {
            return GetTopApplications(DateTime.Now);
        }

        /// <summary>
        /// Counts errors with a level above zero per application over the 24 hours ending at end,
        /// excluding the start instant.
        /// </summary>
        public IDictionary<string, int> GetTopApplications(DateTime end)
        {
            var start = end.AddDays(-1);

            var query = from error in Provider.Context.ELMAH_Errors
                        where error.HappeningTime > start && error.HappeningTime <= end
                        where error.ErrorLevel > 0
                        group error by error.ApplicationName
                            into @group
                            select new { Application = @group.Key, Errors = @group.Count() };

            var groups = query.ToList();
            // Returns null rather than an empty dictionary when nothing matched, so callers must
            // check for null.
            if (groups.FirstOrDefault() == null)
            {
                return null;
            }

            return groups.OrderByDescending(group => group.Errors).ToDictionary(group => group.Application, group => group.Errors);
        }

        public IList<MiviLinElmahErrorFacade> GetLast100Errors()
        {
            // Sorted newest first and projected into MiviLinElmahErrorFacade; Take(100) then
            // limits the result to the 100 most recent.
            var query = from error in Provider.Context.ELMAH_Errors.OrderByDescending(error => error.HappeningTime)
                        select new MiviLinElmahErrorFacade(
                                   error.ErrorId,
                                   error.HappeningTime,
                                   error.HostName,
                                   error.ApplicationName,
                                   error.ErrorMessage,
                                   error.ErrorType,
                                   error.ErrorLevel,
                                   error.UserName,
                                   error.AppliedRules);

            return query.Take(100).ToList();
        }

        public SearchRecordCollection SearchErrors(ErrorSearchFilter searchFilter, int startRowIndex, int maximumRows)
        {
            return SearchErrors(searchFilter, null, startRowIndex, maximumRows);
        }

        /// <summary>
        /// Paging and filtering are done by the filter's GetSearchView. A null end is passed
        /// through unchanged.
        /// </summary>
        public SearchRecordCollection SearchErrors(ErrorSearchFilter searchFilter, DateTime? end, int startRowIndex, int maximumRows)
        {
            return searchFilter.GetSearchView(this.Provider.Context.ELMAH_Errors, end, startRowIndex, maximumRows);
        }

        public LogStatus SaveError(string errorXml, Guid errorId)
        {
            if (errorXml == null)
            {
                throw new ArgumentNullException("errorXml");
            }

            // CheckCharacters is off so that the reader does not reject characters that are
            // invalid in XML.
            var settings = new XmlReaderSettings { CheckCharacters = false };
            XmlReader reader = XmlReader.Create(new StringReader(errorXml), settings);

            // ELMAH's Error.FromXml fills the fields that are copied into the entity below. Parse
            // errors here propagate to the caller and are not turned into LogStatus.Failed.
            var parsedError = new Error();
            parsedError.FromXml(reader);


            var error = new ELMAH_Error
            {
                ErrorId = errorId,
                AllXml = XElement.Parse(errorXml),
                ApplicationName = parsedError.ApplicationName,
                ErrorMessage = parsedError.Message,
                HostName = parsedError.HostName,
                ExceptionType = parsedError.Type,
                Source = parsedError.Source,
                UserName = parsedError.User,
                StatusCode = parsedError.StatusCode,
                HappeningTime = parsedError.Time
            };

            // Set error level and extension based on Error Filter
            var rules = this.GetAppliedRules(error);

            // An error that matches no rule gets level 5 and type Code, and AppliedRules stays
            // unset.
            if (rules.Count() == 0)
            {
                error.ErrorLevel = 5;
                error.ErrorType = ErrorSearchFilter.ErrorTypeEnum.Code.ToString();
            }
            else
            {
                // The lowest level among the matched rules wins. The type is Infrastructure if any
                // matched rule is Infrastructure. AppliedRules records each rule as Name-Level
                // joined by semicolons, e.g. "A-1;B-3".
                error.ErrorLevel = rules.Min(rule => rule.Level);
                error.ErrorType = rules.Any(rule => rule.Type == ErrorSearchFilter.ErrorTypeEnum.Infrastructure.ToString()) ? ErrorSearchFilter.ErrorTypeEnum.Infrastructure.ToString() : ErrorSearchFilter.ErrorTypeEnum.Code.ToString();
                error.AppliedRules = string.Join(";", rules.Select(rule => string.Format("{0}-{1}", rule.Name, rule.Level)).ToArray());
            }

            LogStatus status;
            // Any exception from Save is logged and reported as LogStatus.Failed instead of being
            // thrown.
            try
            {
                status = this.Save(error);
            }
            catch (Exception e)
            {
                status = this.FailedSaveError(e);
            }

            return status;
        }
        #endregion Methods

        #region Private Functions

        private LogStatus FailedSaveError(Exception e)
        {
            this.Log.Error("Failed on exception save: " + e);
            return LogStatus.Failed;
        }

        /// <summary>
        /// Every stored XPath is loaded and run against the error's XML, and those selecting at
        /// least one element count as matches. Matches are joined through ErrorFilterRuleXPathMaps
        /// to their ErrorFilterRules. A rule linked to several matching XPaths appears once per
        /// match.
        /// </summary>
        private IEnumerable<ErrorFilterRule> GetAppliedRules(ELMAH_Error error)
        {
            _logger.Debug("Getting Applied rules");

            var doc = XDocument.Parse(error.AllXml.ToString());
            var filterRules =
                from xpath in this.Provider.Context.XPaths.ToList()
                where doc.XPathSelectElements(xpath.XPathString).Count() != 0
                select xpath;

            // In the end this gets us the list of ErrorFilterRules that match the error applied
            var appliedFilterResults = from xpath in filterRules.ToList()
                                       join errXPathMap in this.Provider.Context.ErrorFilterRuleXPathMaps on xpath.Id equals errXPathMap.XPathId
                                       join errorFilterRule in this.Provider.Context.ErrorFilterRules on errXPathMap.ErrorFilterRuleId equals errorFilterRule.Id
                                       select errorFilterRule;
            return appliedFilterResults;
        }

        /// <summary>
        /// The start time is inclusive. Rows are excluded if their AppliedRules contains the
        /// Constants.RuleNameBots text, if their level is zero or lower, or if their type is not
        /// Code.
        /// </summary>
        private IQueryable<ELMAH_Error> GetAllCodeErrorsHigherThenLevel0After(DateTime dateTime)
        {
            return Provider.Context.ELMAH_Errors.Where(error => error.HappeningTime >= dateTime && error.ErrorLevel > 0
                                                                && (error.AppliedRules == null || error.AppliedRules != null &&
                                                                !error.AppliedRules.Contains(Constants.RuleNameBots)) && error.ErrorType == ErrorSearchFilter.ErrorTypeEnum.Code.ToString());
        }

        /// <summary>
        /// The existence check stops a second insert of the same error, which is then reported as
        /// AlreadyLogged. SubmitChanges runs in both branches, so any other pending changes on the
        /// context are submitted too.
        /// </summary>
        public LogStatus Save(ELMAH_Error error)
        {
            LogStatus status;
            if (!Provider.Context.ELMAH_Errors.Contains(error))
            {
                Provider.Context.ELMAH_Errors.InsertOnSubmit(error);
                status = LogStatus.Succeed;
            }
            else
            {
                status = LogStatus.AlreadyLogged;
            }

            Provider.Context.SubmitChanges();
            return status;
        }

        #endregion Private Functions
    }
}
