/*
 * Holds one error's details in properties that only this class can set. The constructor copies the
 * inputs one to one and then calls SetUserInfo, which works out the user label and category from
 * the user name and the rules text.
 */
using System;
using System.Linq;

namespace MiviLin.Elmah.Logic
{
    public class MiviLinElmahErrorFacade
    {

        public MiviLinElmahErrorFacade(Guid id, DateTime happeningTime, string hostName, 
                                        string applicationName, string errorMessage, 
                                        string errorType, int errorLevel,
                                        string userName, string appliedRules)
        {
            Id = id;
            HappeningTime = happeningTime;
            HostName = hostName;
            ErrorType = errorType;
            ApplicationName = applicationName;
            ErrorMessage = errorMessage;
            ErrorLevel = errorLevel;
            SetUserInfo(userName, appliedRules);
        }

        public Guid Id { get; private set; }
        public DateTime HappeningTime { get; private set; }
        public string HostName { get; private set; }
        public string ApplicationName { get; private set; }
        public string ErrorMessage { get; private set; }
        public string ErrorType { get; private set; }
        public Int32 ErrorLevel { get; private set; }
        public UserTypeEnum UserType { get; private set; }
        public string UserInfo { get; private set; }

        /// <summary>
        /// Sets the baseline first: a null or empty name gives the anonymous label, and any other
        /// name is kept as given. Rule matches then overwrite that baseline.
        /// </summary>
        private void SetUserInfo(String user, String rules)
        {
            if (String.IsNullOrEmpty(user))
            {
                UserInfo = "Anonymous user";
                UserType = UserTypeEnum.Anonymous;
            }
            else
            {
                UserInfo = user;
                UserType = UserTypeEnum.Known;
            }

            if (!String.IsNullOrEmpty(rules))
            {
                // Contains is a plain substring test, so a rule name inside longer rules text
                // still matches.
                if (rules.Contains(Constants.RuleNameBots))
                {
                    UserInfo = Constants.RuleNameBots;
                    UserType = UserTypeEnum.Bot;
                }
                // This check runs after the bot check, so rules naming both end as InternalUser.
                if (rules.Contains(Constants.RuleInternalUser))
                {
                    UserInfo = Constants.RuleInternalUser;
                    UserType = UserTypeEnum.InternalUser;
                }
            }

        }
        /// <summary>
        /// The values are explicit, and InternalUser being zero also makes it the enum's default.
        /// </summary>
        public enum UserTypeEnum
        {
            InternalUser = 0,
            Anonymous = 1,
            Known = 2,
            Bot = 3
        }
    }
}
