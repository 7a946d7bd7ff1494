/*
 * Holds the criteria of an error search and turns them into either a LINQ query over ELMAH_Error
 * rows or a URL query string. GetSearchView calls GetWherePredicate, which chains one Where per
 * criterion (time frame, level, type, user type, keyword, and applications when not all are
 * chosen), so a row must satisfy every criterion. Inside one flags criterion the selected bits are
 * ORed together through PredicateBuilder. The filtered query then goes to SearchViewFactory with
 * the view group and paging values, while ToQueryString writes the same criteria under the short
 * keys declared here.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using MiviLin.Elmah.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;

namespace MiviLin.Elmah.Logic
{
    [Serializable]
    public class ErrorSearchFilter
    {
        public ErrorSearchFilter(IList<string> applications, TimeFrameEnum timeFrame, string keyword, ErrorTypeEnum errorType, ErrorLevelEnum errorLevel, UserTypeEnum userType, ResultViewGroup viewGroup)
        {
            // A null or empty list means no application restriction; a non-empty list is stored as
            // the caller's own list object and AllApplications keeps its default of false.
            if (applications != null && applications.Count > 0)
                _applications = applications;
            else
                AllApplications = true;

            TimeFrame = timeFrame;
            Keyword = keyword;
            ErrorType = errorType;
            ErrorLevel = errorLevel;
            UserType = userType;
            ViewGroup = viewGroup;
        }

        /// <summary>
        /// Defaults select every type, level and user type over the last 24 hours across all
        /// applications, shown as a list.
        /// </summary>
        public ErrorSearchFilter()
        {
            TimeFrame = TimeFrameEnum.Last24Hours;
            ErrorType = ErrorTypeEnum.All;
            ErrorLevel = ErrorLevelEnum.All;
            UserType = UserTypeEnum.All;
            ViewGroup = ResultViewGroup.ListView;
            AllApplications = true;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public bool AllApplications { get; set; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly IList<string> _applications = new List<string>();

        /// <summary>
        /// Only the reference is read-only; callers can still add or remove names in the list.
        /// </summary>
        public IList<string> Applications { get { return _applications; } }

        public UserTypeEnum UserType { get; set; }

        public ErrorLevelEnum ErrorLevel { get; set; }

        public ErrorTypeEnum ErrorType { get; set; }

        public TimeFrameEnum TimeFrame { get; set; }

        public ResultViewGroup ViewGroup { get; set; }

        public string Keyword { get; set; }

        /// <summary>
        /// Keys used by ToQueryString; enum values are written under them as their integer values.
        /// </summary>
        public const string QUERY_STRING_ALL_APPLICATION = "allapp";
        public const string QUERY_STRING_APPLICATION = "app";
        public const string QUERY_STRING_TIME_FRAME = "tf";
        public const string QUERY_STRING_GROUP_VIEW = "gv";
        public const string QUERY_STRING_KEYWORD = "kw";
        public const string QUERY_STRING_ERROR_LEVEL = "el";
        public const string QUERY_STRING_ERROR_TYPE = "et";
        public const string QUERY_STRING_USER_TYPE = "ut";
        public const string QUERY_STRING_SEARCHFILTER_ID = "fsid";

        /// <summary>
        /// Not a flags enum: values run 0 to 5 in declaration order and reach the query string as
        /// those integers.
        /// </summary>
        public enum TimeFrameEnum
        {
            Last12Hours,

            Last24Hours,

            Last48Hours,

            LastWeek,

            LastMonth,

            LastYear
        }

        // What the user sees in the dropdox
        [Flags]
        public enum ErrorTypeEnum
        {
            Infrastructure = 1,
            Code = 2,
            /// <summary>
            /// All is the OR of both bits, so both checks in GetErrorTypeWhere pass.
            /// </summary>
            All = 3
        }

        // LogLevel set upon error
        [Flags]
        public enum ErrorLevelEnum
        {
            Level1 = 1, // DEBUG + INFO
            Level2 = 2, // WARN + ERROR
            Level3 = 4, // FATAL + ALWAYS
            /// <summary>
            /// All equals 7, so every check in GetErrorLevelWhere passes.
            /// </summary>
            All = 1 + 2 + 4
        }

        [Flags]
        public enum UserTypeEnum
        {
            Anonymous = 1,
            User = 2,

            Webbots = 4,

            HomeUser = 8,

            /// <summary>
            /// All equals 15, every bit set.
            /// </summary>
            All = Anonymous + User + Webbots + HomeUser
        }

        public enum ResultViewGroup
        {
            ExceptionMessage,

            ExceptionType,

            URL,

            ListView
        }

        internal SearchRecordCollection GetSearchView(IQueryable<ELMAH_Error> errors, int startRowIndex, int maximumRows)
        {
            // Uses the current local time as the end of the time window.
            return GetSearchView(errors, DateTime.Now, startRowIndex, maximumRows);
        }

        internal SearchRecordCollection GetSearchView(IQueryable<ELMAH_Error> errors, DateTime? end, int startRowIndex, int maximumRows)
        {
            // The query is only composed here; SearchViewFactory receives it and applies the view
            // group and paging.
            var factory = new SearchViewFactory(GetWherePredicate(errors, end));

            return factory.CreateSearchView(ViewGroup, startRowIndex, maximumRows);
        }

        public string ToQueryString(ResultViewGroup viewGroup)
        {
            var queryString = new StringBuilder();

            // The boolean is lowercased, giving "true" or "false".
            queryString.AppendFormat("{0}={1}", QUERY_STRING_ALL_APPLICATION, AllApplications.ToString().ToLower());

            if (!AllApplications)
                queryString.AppendFormat("&{0}={1}", QUERY_STRING_APPLICATION, String.Join(",", Applications.Select(app => HttpUtility.UrlEncode(app)).ToArray()));

            queryString.AppendFormat("&{0}={1}", QUERY_STRING_ERROR_LEVEL, (int)ErrorLevel);
            queryString.AppendFormat("&{0}={1}", QUERY_STRING_ERROR_TYPE, (int)ErrorType);
            // The viewGroup argument is written, not the ViewGroup property, so a caller can link
            // the same criteria to another view. Example: all apps, defaults, list view gives
            // "allapp=true&el=7&et=3&gv=3&tf=1&ut=15&kw=" followed by the encoded keyword.
            queryString.AppendFormat("&{0}={1}", QUERY_STRING_GROUP_VIEW, (int)viewGroup);
            queryString.AppendFormat("&{0}={1}", QUERY_STRING_TIME_FRAME, (int)TimeFrame);
            queryString.AppendFormat("&{0}={1}", QUERY_STRING_USER_TYPE, (int)UserType);
            queryString.AppendFormat("&{0}={1}", QUERY_STRING_KEYWORD, HttpUtility.UrlEncode(Keyword));
           
            // Take away FilterID, if existing, from QS, since new search needs to be performed and not filter retreived on ID.
            return queryString.ToString();
        }

        private IQueryable<ELMAH_Error> GetWherePredicate(IQueryable<ELMAH_Error> errorEntities, DateTime? end)
        {
            // Each Where adds a condition that must also hold, so the criteria combine as AND.
            var predicate = errorEntities
                                .Where(GetTimeFrameWhere(end))
                                .Where(GetErrorLevelWhere())
                                .Where(GetErrorTypeWhere())
                                .Where(GetUserTypeWhere())
                                .Where(GetKeywordWhere());

            // With AllApplications false and an empty Applications list, GetApplicationsWhere
            // returns its unchanged starting predicate.
            if (!AllApplications)
            {
                predicate = predicate.Where(GetApplicationsWhere());
            }

            return predicate;
        }

        private Expression<Func<ELMAH_Error, bool>> GetApplicationsWhere()
        {
            // Starts from the False seed so that each OR added below widens the match one
            // application at a time.
            var expression = PredicateBuilder.False<ELMAH_Error>();

            foreach (var application in Applications)
            {
                // A fresh local per iteration gives each lambda its own captured name instead of
                // the shared loop variable.
                var app = application;
                 
                // Build expression as 'or'
                expression = expression.Or(error => error.ApplicationName == app);
            }
            return expression;
        }

        private Expression<Func<ELMAH_Error, bool>> GetErrorTypeWhere()
        {
            var expression = PredicateBuilder.False<ELMAH_Error>();

            if ((ErrorType & ErrorTypeEnum.Code) == ErrorTypeEnum.Code)
            {
                // The stored ErrorType column is compared against the enum member's name text,
                // such as "Code".
                expression = expression.Or(error => error.ErrorType == ErrorTypeEnum.Code.ToString());
            }

            if ((ErrorType & ErrorTypeEnum.Infrastructure) == ErrorTypeEnum.Infrastructure)
            {
                expression = expression.Or(error => error.ErrorType == ErrorTypeEnum.Infrastructure.ToString());
            }

            if(expression == PredicateBuilder.False<ELMAH_Error>())
                expression = PredicateBuilder.True<ELMAH_Error>();

            return expression;
        }

        private Expression<Func<ELMAH_Error, bool>> GetUserTypeWhere()
        {
            var expression = PredicateBuilder.False<ELMAH_Error>();

            // Anonymous and User are told apart only by whether UserName is empty; selecting both
            // covers every row with a non-null UserName.
            if ((UserType & UserTypeEnum.Anonymous) == UserTypeEnum.Anonymous)
            {
                expression = expression.Or(error => error.UserName == string.Empty);
            }

            if ((UserType & UserTypeEnum.HomeUser) == UserTypeEnum.HomeUser)
            {
                    // HomeUser and Webbots match on rule names recorded in AppliedRules, so they
                    // overlap the Anonymous/User split rather than excluding it.
                    expression = expression.Or(error => error.AppliedRules.Contains(Constants.RuleInternalUser));
            }

            if ((UserType & UserTypeEnum.User) == UserTypeEnum.User)
            {
                expression = expression.Or(error => error.UserName != string.Empty);
            }

            if ((UserType & UserTypeEnum.Webbots) == UserTypeEnum.Webbots)
            {
                expression = expression.Or(error => error.AppliedRules.Contains(Constants.RuleNameBots));
            }


            if(expression == PredicateBuilder.False<ELMAH_Error>())
                expression = PredicateBuilder.True<ELMAH_Error>();

            return expression;
        }

        private Expression<Func<ELMAH_Error, bool>> GetErrorLevelWhere()
        {
            var expression = PredicateBuilder.False<ELMAH_Error>();

            // The stored level is compared as a number. Example: ErrorLevel = Level1|Level3 (5)
            // builds "level <= 1 OR level == 4 OR level == 5", skipping 2 and 3.
            if ((ErrorLevel & ErrorLevelEnum.Level1) == ErrorLevelEnum.Level1)
            {
                expression = expression.Or(error => error.ErrorLevel <= (int)ErrorLevelEnum.Level1);
            }

            if ((ErrorLevel & ErrorLevelEnum.Level2) == ErrorLevelEnum.Level2)
            {
                expression = expression.Or(error => error.ErrorLevel == (int)ErrorLevelEnum.Level2 || error.ErrorLevel == 3);
            }

            if ((ErrorLevel & ErrorLevelEnum.Level3) == ErrorLevelEnum.Level3)
            {
                expression = expression.Or(error => error.ErrorLevel == 4 || error.ErrorLevel == 5);
            }

            if(expression == PredicateBuilder.False<ELMAH_Error>())
                expression = PredicateBuilder.True<ELMAH_Error>();

            return expression;
        }

        private Expression<Func<ELMAH_Error, bool>> GetTimeFrameWhere(DateTime? end)
        {
            // A null end falls back to the current local time, as the first GetSearchView overload
            // does.
            if (!end.HasValue)
                end = DateTime.Now;

            DateTime start;

            // The default branch covers LastYear and any integer outside the declared members.
            switch (TimeFrame)
            {
                case TimeFrameEnum.Last12Hours:
                    start = end.Value.AddHours(-12);
                    break;
                case TimeFrameEnum.Last24Hours:
                    start = end.Value.AddDays(-1);
                    break;
                case TimeFrameEnum.Last48Hours:
                    start = end.Value.AddDays(-2);
                    break;
                case TimeFrameEnum.LastMonth:
                    // AddMonths moves by a calendar month, so the window length varies with the
                    // month.
                    start = end.Value.AddMonths(-1);
                    break;
                case TimeFrameEnum.LastWeek:
                    start = end.Value.AddDays(-7);
                    break;
                default:
                    start = end.Value.AddYears(-1);
                    break;
            }

            // Happening between selected timeframe
            return error => error.HappeningTime > start && error.HappeningTime <= end;
        }

        private Expression<Func<ELMAH_Error, bool>> GetKeywordWhere()
        {
            // With no keyword the criterion adds no restriction.
            if (string.IsNullOrEmpty(Keyword)) return PredicateBuilder.True<ELMAH_Error>();

            var expression = PredicateBuilder.True<ELMAH_Error>();

            // Any one of these alternatives is enough: message text with CR and LF removed, the
            // error id with braces stripped and compared case-insensitively, exact host name,
            // exception type, or both halves of a host/URL keyword inside the raw XML. Example:
            // "web01/orders/list" requires the XML to contain "orders/list" and "web01". Without a
            // slash, IndexOf gives -1, so the halves become the whole keyword and an empty prefix.
            expression = expression.And(error => 
                                            error.ErrorMessage.Replace("\r", "").Replace("\n", "").Contains(Keyword) 
                                            || Keyword.Replace("{", "").Replace("}", "").ToLower() 
                                               == error.ErrorId.ToString().ToLower() 
                                            || error.HostName == Keyword
                                            || error.ExceptionType.Contains(Keyword) 
                                            || (
                                                    //hostname/url
                                                    ((string)error.AllXml).Contains(Keyword.Substring(Keyword.IndexOf("/") >= 0 ? Keyword.IndexOf("/") + 1 : 0))
                                                    && ((string)error.AllXml).Contains(Keyword.Substring(0, Keyword.IndexOf("/") >= 0 ? Keyword.IndexOf("/") : 0))
                                               )
                            );

            return expression;
        }
    }
}
