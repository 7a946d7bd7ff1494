using System;
using System.Collections.Generic;
using System.Linq;
using MiviLin.Elmah.Logic;
using Xunit;
using static MiviLin.Elmah.Logic.ErrorSearchFilter;
using static MiviLin.Tests.ElmahLogic.ElmahDatabase;

namespace MiviLin.Tests.ElmahLogic
{
    [Collection("ElmahDatabase")]
    public class ErrorSearchTests
    {
        private readonly Guid _anonymous;

        public ErrorSearchTests()
        {
            // xUnit makes a new instance for each test, so every test starts from a newly created
            // database.
            Create();
            _anonymous = Log("shop", "Object reference not set", "/cart.aspx", minutesAgo: 5);
            Log("shop", "Object reference not set", "/cart.aspx", user: "piet", minutesAgo: 4);
            Log("shop", "Timeout expired", "/pay.aspx", userAgent: Googlebot, minutesAgo: 3);
            Log("crm", "Timeout\r\nexpired", "/login.aspx", user: "jan", address: "192.168.1.20", minutesAgo: 2);
            Log("crm", "Old timeout", "/login.aspx", minutesAgo: 60 * 13);
        }

        private static SearchRecordCollection Search(ErrorSearchFilter filter)
        {
            // Page 0 with a page size of 50 holds every group these few errors can form.
            return new MiviLinElmahErrorService().SearchErrors(filter, 0, 50);
        }

        private static int Count(ErrorTypeEnum type = ErrorTypeEnum.All, ErrorLevelEnum level = ErrorLevelEnum.All,
            UserTypeEnum user = UserTypeEnum.All, string keyword = null, IList<string> applications = null,
            TimeFrameEnum timeFrame = TimeFrameEnum.Last12Hours)
        {
            SearchRecordCollection found = Search(new ErrorSearchFilter(applications, timeFrame, keyword, type, level, user, ResultViewGroup.ListView));
            // The list view always gives one group, even when nothing matches, and its Count must
            // agree with the number of errors it holds.
            Assert.Equal(1, found.Count);
            Assert.Equal(found.SearchRecords[0].Count, found.SearchRecords[0].Errors.Count());
            return found.SearchRecords[0].Count;
        }

        private static string Groups(ResultViewGroup group)
        {
            SearchRecordCollection found = Search(new ErrorSearchFilter { ViewGroup = group, TimeFrame = TimeFrameEnum.Last24Hours });
            // Line breaks in keys are shown as spaces, so a key can be read on one line of the
            // assertion.
            return found.Count + ":" + string.Join(",", found.SearchRecords.Select(r => r.Key.Replace("\r\n", " ") + "=" + r.Count + "/" + r.Errors.Count()));
        }

        [Fact]
        public void SearchErrors_GroupsByMessageTypeUrlAndList()
        {
            // The message with a line break and the message with a space stay two groups, although
            // both are printed here as "Timeout expired".
            Assert.Equal("4:Object reference not set=2/2,Timeout expired=1/1,Timeout expired=1/1,Old timeout=1/1", Groups(ResultViewGroup.ExceptionMessage));
            Assert.Equal("2:Code=4/4,Infrastructure=1/1", Groups(ResultViewGroup.ExceptionType));
            // Groups are keyed by application plus URL, for example "crm" plus "/login.aspx",
            // which gives 2 errors there.
            Assert.Equal("3:crm/login.aspx=2/2,shop/pay.aspx=1/1,shop/cart.aspx=2/2", Groups(ResultViewGroup.URL));
            SearchRecordCollection list = Search(new ErrorSearchFilter { TimeFrame = TimeFrameEnum.Last24Hours });
            Assert.Equal(5, list.SearchRecords[0].Count);
            // The list runs from newest to oldest: jan (2 minutes ago), the bot (3), piet (4), the
            // anonymous error (5) and the old error (13 hours).
            Assert.Equal("InternalUser Bot Known Anonymous Anonymous", string.Join(" ", list.SearchRecords[0].Errors.Select(e => e.UserType)));
            SearchRecordCollection page = new MiviLinElmahErrorService().SearchErrors(new ErrorSearchFilter { ViewGroup = ResultViewGroup.URL, TimeFrame = TimeFrameEnum.Last24Hours }, 1, 1);
            // With page 1 and a page size of 1, only the second group is returned, but Count still
            // reports all 3 groups.
            Assert.Equal("3:shop/pay.aspx", page.Count + ":" + page.SearchRecords.Single().Key);
        }

        [Fact]
        public void ErrorsWithoutAnUrl_AreGroupedUnderTheirApplication()
        {
            // An error logged without a URL has an empty URL part, so its key is the application
            // "shop" alone.
            Log("shop", "Background job failed", url: null, minutesAgo: 1);
            Assert.Equal("shop/cart.aspx=2,shop=1", string.Join(",", new MiviLinElmahErrorService()
                .GetUrlErrorCountsForMessagesGroupedByUrl(DateTime.Now.AddHours(-1)).Select(u => u.Error.ApplicationName + u.Url + "=" + u.ErrorCount)));
            Assert.Equal("4:shop=1/1,crm/login.aspx=2/2,shop/pay.aspx=1/1,shop/cart.aspx=2/2", Groups(ResultViewGroup.URL));
        }

        [Fact]
        public void Filter_SelectsByLevelTypeUserApplicationAndTimeFrame()
        {
            // The time frame changes 4 into 5. By type, the 12-hour errors split into 1
            // Infrastructure and 3 Code.
            Assert.Equal(new[] { 4, 5, 1, 1, 2, 1, 3 }, new[] { Count(), Count(timeFrame: TimeFrameEnum.Last24Hours),
                Count(level: ErrorLevelEnum.Level1), Count(level: ErrorLevelEnum.Level2), Count(level: ErrorLevelEnum.Level3),
                Count(ErrorTypeEnum.Infrastructure), Count(ErrorTypeEnum.Code) });
            // The user type counts add up to 6 for 4 errors, so one error can fall under more than
            // one user type.
            Assert.Equal(new[] { 2, 2, 1, 1 }, new[] { Count(user: UserTypeEnum.Anonymous), Count(user: UserTypeEnum.User),
                Count(user: UserTypeEnum.Webbots), Count(user: UserTypeEnum.HomeUser) });
            // Only jan's crm error is recent, because the other crm error is outside the 12 hours.
            Assert.Equal(1, Count(applications: new List<string> { "crm" }));
        }

        [Fact]
        public void Filter_KeywordMatchesMessageIdHostTypeAndUrl()
        {
            // Only the message written with a line break matches "Timeoutexpired", so the break is
            // dropped, not replaced by a space, before matching.
            Assert.Equal(1, Count(keyword: "Timeoutexpired"));
            // The id matches in upper case and in braces.
            Assert.Equal(1, Count(keyword: _anonymous.ToString("B").ToUpperInvariant()));
            Assert.Equal(4, Count(keyword: "web01"));
            Assert.Equal(4, Count(keyword: "InvalidOperation"));
            // Host and URL are matched as one joined string, so only the pay.aspx error matches.
            Assert.Equal(1, Count(keyword: "web01/pay.aspx"));
            Assert.Equal(0, Count(keyword: "nowhere"));
        }

        [Fact]
        public void ToQueryString_HoldsTheFilter()
        {
            ErrorSearchFilter filter = new ErrorSearchFilter(new List<string> { "shop", "crm" }, TimeFrameEnum.LastWeek, "a b&c",
                ErrorTypeEnum.Code, ErrorLevelEnum.Level2, UserTypeEnum.Webbots, ResultViewGroup.URL);
            // The application list writes allapp=false with the names joined by commas, and the
            // keyword is URL-encoded as "a+b%26c". The group written is the argument,
            // ExceptionMessage (gv=0), not the filter's URL view.
            Assert.Equal("allapp=false&app=shop,crm&el=2&et=2&gv=0&tf=3&ut=4&kw=a+b%26c", filter.ToQueryString(ResultViewGroup.ExceptionMessage));
            // A default filter writes allapp=true with no app list and an empty keyword, and the
            // ListView argument gives gv=3.
            Assert.Equal("allapp=true&el=7&et=3&gv=3&tf=1&ut=15&kw=", new ErrorSearchFilter().ToQueryString(ResultViewGroup.ListView));
        }
    }
}
