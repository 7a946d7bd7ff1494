/*
 * Static helpers for the presenter. Some map error facade values to image file names, built from
 * filter enum member names plus ".png". Others store and read named ErrorSearchFilter objects in
 * the visitor's profile group SearchFilters.
 */
using System.Web;
using MiviLin.Elmah.Logic;

namespace MiviLin.Elmah.Presenter
{
    public static class Utility
    {
        private const string SearchFiltersGroup = "SearchFilters";

        #region Images

        /// <summary>
        /// Maps the facade's user types onto the filter's image names; for example, InternalUser
        /// gives "HomeUser.png". Any value not listed, including values added to the enum later,
        /// falls through to Anonymous.
        /// </summary>
        public static string GetUserImageName(MiviLinElmahErrorFacade.UserTypeEnum userType)
        {
            switch (userType)
            {
                case MiviLinElmahErrorFacade.UserTypeEnum.InternalUser:
                    return ErrorSearchFilter.UserTypeEnum.HomeUser + ".png";
                case MiviLinElmahErrorFacade.UserTypeEnum.Known:
                    return ErrorSearchFilter.UserTypeEnum.User + ".png";
                case MiviLinElmahErrorFacade.UserTypeEnum.Bot:
                    return ErrorSearchFilter.UserTypeEnum.Webbots + ".png";
                default:
                    return ErrorSearchFilter.UserTypeEnum.Anonymous + ".png";
            }
        }

        /// <summary>
        /// The image of the error level group the search filter puts the level in (0,1 / 2,3 / 4,5).
        /// </summary>
        public static string GetErrorLevelImageName(int errorLevel)
        {
            // Worked cases: level 0 or 1, and any negative level, gives Level1.png; 2 or 3 gives
            // Level2.png; 4 and above gives Level3.png.
            if (errorLevel <= 1)
            {
                return ErrorSearchFilter.ErrorLevelEnum.Level1 + ".png";
            }

            return (errorLevel <= 3 ? ErrorSearchFilter.ErrorLevelEnum.Level2 : ErrorSearchFilter.ErrorLevelEnum.Level3) +
                   ".png";
        }

        public static string GetErrorTypeImageName(string errorType)
        {
            // The type string is used as it stands, so a null or empty type gives ".png".
            return errorType + ".png";
        }

        #endregion

        #region Search filters in the visitor's profile

        public static void SaveSearchFilter(HttpContext context, string name, ErrorSearchFilter searchFilter)
        {
            // The name must be a property declared in the SearchFilters profile group. The value
            // is saved to the profile store by the profile's save rules.
            context.Profile.GetProfileGroup(SearchFiltersGroup).SetPropertyValue(name, searchFilter);
        }

        public static ErrorSearchFilter GetSearchFilter(HttpContext context, string name)
        {
            // The as cast returns null when the stored value is empty or is not an
            // ErrorSearchFilter, so callers must handle null.
            return context.Profile.GetProfileGroup(SearchFiltersGroup).GetPropertyValue(name) as ErrorSearchFilter;
        }

        #endregion
    }
}
