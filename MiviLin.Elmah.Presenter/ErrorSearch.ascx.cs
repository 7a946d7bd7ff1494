/*
 * Drives the error search form: it turns a query string or a saved profile filter into an
 * ErrorSearchFilter, shows that filter in the form's lists, reads the form back into a new filter
 * on search, and hands the filter to the Results view. On the first request OnInit builds the
 * filter and fills the controls, then OnLoad refreshes the results; on postbacks the button
 * handlers rebuild the filter from the controls instead. Filters live in the profile group
 * SearchFilters, under DefaultSearchFilter and numbered SearchFilterN slots, the first ten of
 * which are listed by name.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Profile;
using System.Web.UI.WebControls;
using MiviLin.Elmah.Logic;

namespace MiviLin.Elmah.Presenter
{
    public partial class ErrorSearch : System.Web.UI.UserControl
    {

        #region Protected Properties

        protected SearchRecordCollection SearchResults { get; private set; }

        /// <summary>
        /// Created on first read when nothing has been assigned, so a read never returns null;
        /// assigning null just yields a fresh default on the next read.
        /// </summary>
        protected ErrorSearchFilter SearchFilter
        {
            get { return _searchFilter ?? (_searchFilter = new ErrorSearchFilter()); }
            set { _searchFilter = value; }
        }

        #endregion

        #region Events

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Pressing Enter (key code 13, read from event.which or event.keyCode) in the keyword
            // box clicks the Search button by its client id and returns false so the keystroke's
            // default action is cancelled; any other key passes through. The handler is attached
            // on every load, postbacks included.
            Keyword.Attributes.Add("onkeydown",
                                   string.Format(
                                       @"if ((event.which && event.which == 13) ||(event.keyCode && event.keyCode == 13)){{document.getElementById('{0}').click();return false;}} else return true;",
                                       Search.ClientID));

            // Only the first request shows results here; on postbacks the button handlers call
            // SetSearchResults themselves.
            if (!Page.IsPostBack)
            {
                SetSearchResults();
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // The filter must exist before the lists are filled, since every AddTo method reads
            // SearchFilter to decide which items start selected. On postbacks the lists are not
            // refilled, so the controls keep their posted state.
            if (!Page.IsPostBack)
            {
                CreateSearchFilterFromQueryString();
                MapSavedSearchFilterToUI();
                MapFilterToUI();
            }
        }

        protected void Search_Click(object sender, EventArgs e)
        {
            var profile = Context.Profile.GetProfileGroup("SearchFilters");

            // When a validator fails, the results fall back to a fresh default filter and nothing
            // is written to the profile.
            if (!Page.IsValid)
            {
                SearchFilter = new ErrorSearchFilter();
                SetSearchResults();
                return;
            }

            MapUIToFilter();
            // A valid search is stored as the user's DefaultSearchFilter before the results
            // refresh.
            profile.SetPropertyValue("DefaultSearchFilter", SearchFilter);
            SetSearchResults();
        }

        protected void SaveFilter_Click(object sender, EventArgs e)
        {
            // The form is saved as the default first; only afterwards are the slot name and id set
            // on the filter.
            MapUIToFilter();
            Utility.SaveSearchFilter(Context, "DefaultSearchFilter", SearchFilter);

            // The sender must be a Button whose CommandArgument holds the slot number: argument
            // "3" reads the name from tbSearchFilterName3, sets Id 3 and saves under
            // SearchFilter3; a non-numeric argument makes int.Parse throw.
            var btn = sender as Button;
            SearchFilter.Name = (FindControl("tbSearchFilterName" + btn.CommandArgument) as TextBox).Text;
            SearchFilter.Id = int.Parse(btn.CommandArgument);

            Utility.SaveSearchFilter(Context, string.Format("SearchFilter{0}", SearchFilter.Id), SearchFilter);

            // Registered through ScriptManager so the confirmation alert also runs after a partial
            // postback.
            System.Web.UI.ScriptManager.RegisterStartupScript(Page, GetType(), "SaveFilterOk",
                                                              @"alert(""Search filter is saved!"");", true);

            SetSearchResults();
        }

        #endregion

        #region Helper methods

        private void SetSearchResults()
        {
            Results.SearchFilter = SearchFilter;
            Results.Refresh();
        }

        private void MapFilterToUI()
        {
            // Applications are bound from the service each time this runs; the other lists are
            // filled from fixed options, each item preselected to match SearchFilter.
            InitializeApplications();
            InitializeTimeFrames();
            Keyword.Text = SearchFilter.Keyword;
            InitializeResultViews();
            InitializeErrorLevels();
            InitializeErrorTypes();
            InitializeUserTypes();
        }

        private void MapUIToFilter()
        {
            // A new filter replaces the old one, so nothing outside these arguments, such as Name
            // or Id, is carried over; the list values are enum names, which ParseEnum turns back
            // into enum values.
            SearchFilter =
                new ErrorSearchFilter(
                    Applications.SelectedValues,
                    TimeFrames.SelectedValue.ParseEnum<ErrorSearchFilter.TimeFrameEnum>(),
                    Keyword.Text,
                    ErrorTypes.CombinedEnumValues<ErrorSearchFilter.ErrorTypeEnum>(),
                    ErrorLevels.CombinedEnumValues<ErrorSearchFilter.ErrorLevelEnum>(),
                    UserTypes.CombinedEnumValues<ErrorSearchFilter.UserTypeEnum>(),
                    ResultViews.SelectedValue.ParseEnum<ErrorSearchFilter.ResultViewGroup>());
        }

        private void MapSavedSearchFilterToUI()
        {
            var profile = Context.Profile.GetProfileGroup("SearchFilters");

            // Each slot from 1 to 10 needs a tbSearchFilterNameN text box and a SearchFilterN
            // profile entry holding an ErrorSearchFilter; if either is missing, the as-cast gives
            // null and the assignment throws a NullReferenceException.
            for (int i = 1; i <= 10; i++)
            {
                (FindControl(string.Format("tbSearchFilterName{0}", i)) as TextBox).Text =
                    (profile[string.Format("SearchFilter{0}", i)] as ErrorSearchFilter).Name;
            }
        }

        private void InitializeApplications()
        {
            var dataService = new MiviLinElmahErrorService();
            Applications.DataSource = dataService.GetApplicationsLastYear();
            Applications.DataBind();

            // AllApplications takes precedence over the Applications list: every item is selected.
            if (SearchFilter.AllApplications)
            {
                Applications.Items.Cast<ListItem>().ToList().ForEach(a => a.Selected = true);
            }
            else
            {
                // Names are matched against item text, and a name with no matching item, such as
                // an application absent from the last year, is skipped.
                SearchFilter.Applications.ToList().ForEach(a =>
                    {
                        var item = Applications.Items.FindByText(a);
                        if (item != null)
                        {
                            item.Selected = true;
                        }
                    });
            }
        }

        private void InitializeErrorLevels()
        {
            // Three options, each labelled with a pair of levels; the item value is the enum
            // member's name.
            AddToErrorLevels("Error Level: 0,1", ErrorSearchFilter.ErrorLevelEnum.Level1);
            AddToErrorLevels("Error Level: 2,3", ErrorSearchFilter.ErrorLevelEnum.Level2);
            AddToErrorLevels("Error Level: 4,5", ErrorSearchFilter.ErrorLevelEnum.Level3);
        }

        private void InitializeErrorTypes()
        {
            AddToErrorTypes(ErrorSearchFilter.ErrorTypeEnum.Infrastructure);
            AddToErrorTypes(ErrorSearchFilter.ErrorTypeEnum.Code);
        }

        private void InitializeUserTypes()
        {
            AddToUserTypes(ErrorSearchFilter.UserTypeEnum.Anonymous);
            AddToUserTypes(ErrorSearchFilter.UserTypeEnum.User);
            AddToUserTypes(ErrorSearchFilter.UserTypeEnum.Webbots);
            AddToUserTypes(ErrorSearchFilter.UserTypeEnum.HomeUser);
        }

        private void InitializeTimeFrames()
        {
            AddToTimeFrames("Last 12 hours", ErrorSearchFilter.TimeFrameEnum.Last12Hours);
            AddToTimeFrames("Last 24 hours", ErrorSearchFilter.TimeFrameEnum.Last24Hours);
            AddToTimeFrames("Last 48 hours", ErrorSearchFilter.TimeFrameEnum.Last48Hours);
            AddToTimeFrames("Last week", ErrorSearchFilter.TimeFrameEnum.LastWeek);
            AddToTimeFrames("Last month", ErrorSearchFilter.TimeFrameEnum.LastMonth);
            AddToTimeFrames("Last year", ErrorSearchFilter.TimeFrameEnum.LastYear);
        }

        private void InitializeResultViews()
        {
            AddToResultViews("Exception message", ErrorSearchFilter.ResultViewGroup.ExceptionMessage);
            AddToResultViews("Exception type", ErrorSearchFilter.ResultViewGroup.ExceptionType);
            AddToResultViews("Url", ErrorSearchFilter.ResultViewGroup.URL);
            AddToResultViews("List view", ErrorSearchFilter.ResultViewGroup.ListView);
        }

        private void AddToResultViews(string text, ErrorSearchFilter.ResultViewGroup resultViewGroup)
        {
            // Drop-down options are selected only on an exact match with the filter's value.
            AddToList(ResultViews, text, resultViewGroup.ToString(), SearchFilter.ViewGroup == resultViewGroup);
        }

        private void AddToTimeFrames(string text, ErrorSearchFilter.TimeFrameEnum timeFrame)
        {
            AddToList(TimeFrames, text, timeFrame.ToString(), SearchFilter.TimeFrame == timeFrame);
        }

        private void AddToErrorLevels(string text, ErrorSearchFilter.ErrorLevelEnum errorLevel)
        {
            // A flag option is checked when every bit of its value is also set in the filter, so a
            // combined filter value checks each option it contains.
            AddToList(ErrorLevels, text, errorLevel.ToString(), (SearchFilter.ErrorLevel & errorLevel) == errorLevel);
        }

        private void AddToErrorTypes(ErrorSearchFilter.ErrorTypeEnum errorType)
        {
            AddToList(ErrorTypes, errorType.ToString(), errorType.ToString(),
                      (SearchFilter.ErrorType & errorType) == errorType);
        }

        private void AddToUserTypes(ErrorSearchFilter.UserTypeEnum userType)
        {
            AddToList(UserTypes, userType.ToString(), userType.ToString(), (SearchFilter.UserType & userType) == userType);
        }

        private void AddToList(ListControl control, string text, string value, bool selected)
        {
            control.Items.Add(new ListItem(text, value) {Selected = selected});
        }

        /// <summary>
        /// Backing store for SearchFilter; null until the first read or assignment.
        /// </summary>
        private ErrorSearchFilter _searchFilter;

        private void CreateSearchFilterFromQueryString()
        {
            int searchFilterIndex;

            // A numeric saved-filter id takes precedence over every other parameter: an id of 3
            // loads profile slot SearchFilter3.
            if (!string.IsNullOrEmpty(Request.QueryString[ErrorSearchFilter.QUERY_STRING_SEARCHFILTER_ID]) &&
                int.TryParse(Request.QueryString[ErrorSearchFilter.QUERY_STRING_SEARCHFILTER_ID], out searchFilterIndex))
            {
                var newSearchFilter =
                    Utility.GetSearchFilter(Context, string.Format("SearchFilter{0}", searchFilterIndex));

                // A saved filter with no applications is treated as all applications, and it is
                // stored as the default before being used.
                if (newSearchFilter.Applications.Count == 0)
                {
                    newSearchFilter.AllApplications = true;
                }

                Utility.SaveSearchFilter(Context, "DefaultSearchFilter", newSearchFilter);

                SearchFilter = newSearchFilter;
            }
            else
            {
                // Without a saved id, each recognised parameter overrides one of the defaults
                // below; if none is present SearchFilter is left untouched.
                bool createSearchFilter = false;

                bool allApplications = false;
                string applications = string.Empty;
                var timeFrame = ErrorSearchFilter.TimeFrameEnum.LastWeek;
                var resultGroupView = ErrorSearchFilter.ResultViewGroup.ExceptionMessage;
                string keyword = string.Empty;

                var errorLevel = ErrorSearchFilter.ErrorLevelEnum.All;
                var errorType = ErrorSearchFilter.ErrorTypeEnum.All;
                var userType = ErrorSearchFilter.UserTypeEnum.All;

                // Only the value "true", in any letter case, turns on all applications.
                if (Request.QueryString[ErrorSearchFilter.QUERY_STRING_ALL_APPLICATION].IsNotNullOrEmpty() &&
                    Request.QueryString[ErrorSearchFilter.QUERY_STRING_ALL_APPLICATION].ToLower() == "true")
                {
                    allApplications = true;
                    createSearchFilter = true;
                }
                if (Request.QueryString[ErrorSearchFilter.QUERY_STRING_APPLICATION].IsNotNullOrEmpty())
                {
                    applications = Request.QueryString[ErrorSearchFilter.QUERY_STRING_APPLICATION];
                    createSearchFilter = true;
                }

                int newEnum;
                // Non-numeric values are ignored; Enum.ToObject does not check that the number
                // names a defined member, so 99 yields an undefined TimeFrameEnum value.
                if (Request.QueryString[ErrorSearchFilter.QUERY_STRING_TIME_FRAME].IsNotNullOrEmpty() && int.TryParse(Request.QueryString[ErrorSearchFilter.QUERY_STRING_TIME_FRAME], out newEnum))
                {
                    timeFrame = (ErrorSearchFilter.TimeFrameEnum) Enum.ToObject(typeof (ErrorSearchFilter.TimeFrameEnum),
                                                                                newEnum);
                    createSearchFilter = true;
                }

                if (Request.QueryString[ErrorSearchFilter.QUERY_STRING_GROUP_VIEW].IsNotNullOrEmpty() && int.TryParse(Request.QueryString[ErrorSearchFilter.QUERY_STRING_GROUP_VIEW], out newEnum))
                {
                    resultGroupView = newEnum.EnumToObject<ErrorSearchFilter.ResultViewGroup>();
                    createSearchFilter = true;
                }

                if (Request.QueryString[ErrorSearchFilter.QUERY_STRING_KEYWORD].IsNotNullOrEmpty())
                {
                    keyword = Request.QueryString[ErrorSearchFilter.QUERY_STRING_KEYWORD];
                    createSearchFilter = true;
                }

                if (Request.QueryString[ErrorSearchFilter.QUERY_STRING_ERROR_LEVEL].IsNotNullOrEmpty() && int.TryParse(Request.QueryString[ErrorSearchFilter.QUERY_STRING_ERROR_LEVEL], out newEnum))
                {
                    errorLevel = newEnum.EnumToObject<ErrorSearchFilter.ErrorLevelEnum>();
                    createSearchFilter = true;
                }

                if (Request.QueryString[ErrorSearchFilter.QUERY_STRING_ERROR_TYPE].IsNotNullOrEmpty() && int.TryParse(Request.QueryString[ErrorSearchFilter.QUERY_STRING_ERROR_TYPE], out newEnum))
                {
                    errorType = newEnum.EnumToObject<ErrorSearchFilter.ErrorTypeEnum>();
                    createSearchFilter = true;
                }

                if (Request.QueryString[ErrorSearchFilter.QUERY_STRING_USER_TYPE].IsNotNullOrEmpty() && int.TryParse(Request.QueryString[ErrorSearchFilter.QUERY_STRING_USER_TYPE], out newEnum))
                {
                    userType = newEnum.EnumToObject<ErrorSearchFilter.UserTypeEnum>();
                    createSearchFilter = true;
                }

                if (createSearchFilter)
                {
                    SearchFilter = new ErrorSearchFilter
                                       {
                                           AllApplications = allApplications,
                                           TimeFrame = timeFrame,
                                           ViewGroup = resultGroupView,
                                           Keyword = keyword,
                                           ErrorLevel = errorLevel,
                                           ErrorType = errorType,
                                           UserType = userType
                                       };

                    // Applications arrive comma-separated with empty entries dropped: "App1,,App2"
                    // adds App1 and App2. If the all-applications flag is also set,
                    // InitializeApplications still selects every item.
                    if (applications.IsNotNullOrEmpty())
                    {
                        var apps = applications.
                            Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries).ToList();

                        apps.ForEach(SearchFilter.Applications.Add);
                    }
                }
            }
        }

        #endregion

    }
}
