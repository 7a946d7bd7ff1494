using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.Collections;

using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.Sdk.Query;

namespace Mivilin.CRM.Plugins.PhonenumberCleanup
{
    /// <summary>
    /// Rewrites the phone fields of the target record into "+prefix (area) digits" form. It looks
    /// the prefix up in new_country records and the area code in new_areacode records.
    /// </summary>
    public class PhonenumberCleanup : IPlugin
    {

        #region Members

        /// <summary>
        /// Only properties with these names are rewritten; names the entity doesn't carry are left
        /// alone.
        /// </summary>
        private List<string> m_phoneNumberFields = new List<string> { "address1_telephone1", "address1_telephone2", "address1_telephone3", "address1_fax",
                                                                      "address2_telephone1", "address2_telephone2", "address2_telephone3", "address2_fax",
                                                                      "telephone1", "telephone2", "telephone3", "fax", "assistantphone", "managerphone", "mobilephone", "pager",
                                                                      "billto_telephone", "shipto_telephone" , "billto_fax", "shipto_fax"};
        /// <summary>
        /// Thread-static so that concurrent calls on the one cached instance each keep the service
        /// their own thread created at stage 10.
        /// </summary>
        [ThreadStatic]
        private static ICrmService m_service;
        #endregion



        #region IPlugin Members

        /// <summary>
        /// Executes the plug-in.
        /// </summary>
        /// <param name="context">The execution context. For a reference to this parameter see: http://msdn.microsoft.com/en-us/library/microsoft.crm.sdk.iplugincontext.aspx </param>
        /// <remarks>
        /// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
        /// The plug-in's Execute method should be written to be stateless as the constructor
        /// is not called for every invocation of the plug-in. Also, multiple system threads
        /// could execute the plug-in at the same time. All per invocation state information
        /// is stored in the context. This means that you should not use global variables in plug-ins.
        /// </remarks>
        public void Execute(IPluginExecutionContext context)
        {
            DynamicEntity entity = null;
            try
            {
                // Any other shape of target leaves entity null and ends in the exception below.
                if (context.InputParameters.Properties.Contains("target") &&
                        context.InputParameters.Properties["target"] is DynamicEntity)
                {
                    entity = context.InputParameters.Properties["target"] as DynamicEntity;
                }

                if (entity == null)
                {
                    throw new NullReferenceException("target");
                }

                // Only stage 10 does any work; every other stage returns without change.
                if (context.Stage == 10) //pre-validation
                {
                    // Must be set before convertPhoneNumbers, since every lookup goes through
                    // m_service.
                    m_service = context.CreateCrmService(true);
                    convertPhoneNumbers(entity);
                }

            }
            catch (Exception e)
            {
                // Every failure, an invalid number included, surfaces as
                // InvalidPluginExecutionException, so the save is rejected.
                throw new InvalidPluginExecutionException("An error occurred in the PhoneNumberCleanup plug-in. " + e, e);
            }
        }

        private void convertPhoneNumbers(DynamicEntity entity)
        {
            // Snapshot the matching properties so they can be replaced while looping. A listed
            // field that is not a StringProperty fails the cast and aborts the save.
            var props = entity.Properties.Where(prop => m_phoneNumberFields.Contains(prop.Name)).ToList();
            props.ForEach(prop => entity.Properties[prop.Name] = cleanPhoneNumber(((StringProperty)prop).Value));
        }

        /// <summary>
        /// Valid means empty, or 8 to 15 digits after dropping non-digits and a leading "00".
        /// Example: "0032 2 123 45 67" gives "3221234567", 10 digits, valid.
        /// </summary>
        private bool validatePhoneNumber(string sourceNumber)
        {
            var phonenumber = Regex.Replace(sourceNumber.Trim(), "[^0-9]+", "");
            if (phonenumber == "") return true; // empty string is valid
            if (phonenumber.StartsWith("00")) phonenumber = phonenumber.Substring(2);
            return (phonenumber.Length >= 8 && phonenumber.Length <= 15);
        }

        //does only a "best-effort" cleanup
        private string cleanPhoneNumber(string sourceNumber)
        {
            // Null or empty returns "" without any query.
            if (string.IsNullOrEmpty(sourceNumber)) return "";
            if (!validatePhoneNumber(sourceNumber))
            {
                throw new ArgumentException("phonenumber is not valid");
            }

            var cleanNumber = Regex.Replace(sourceNumber.Trim(), "[^0-9]+", "");

            // Input with no digits at all, such as "-", passed validation as empty and comes back
            // as "".
            if (string.IsNullOrEmpty(cleanNumber))
                return "";

            // Validation guarantees at least 8 digits here, so the 1- to 5-digit prefixes in the
            // filter below never overrun. "32" is always fetched as well and serves as the
            // fallback; any other match wins, longest first.
            if (cleanNumber.StartsWith("00")) cleanNumber = cleanNumber.Substring(2);
            

            //Get Country (prefix)

            var criteriacountry = new FilterExpression
            {
                FilterOperator = LogicalOperator.Or,
                Conditions = 
                {
                    getEqualCondition("new_telephoneprefix", cleanNumber.Substring(0,1)),
                    getEqualCondition("new_telephoneprefix", cleanNumber.Substring(0,2)),
                    getEqualCondition("new_telephoneprefix", cleanNumber.Substring(0,3)),
                    getEqualCondition("new_telephoneprefix", cleanNumber.Substring(0,4)),
                    getEqualCondition("new_telephoneprefix", cleanNumber.Substring(0,5)),
                    getEqualCondition("new_telephoneprefix", "32") // ugly hack - this is the BE prefix, which "overlaps" with Bosnia in e.g. 324123456 for Wallonia & Brussels
                }
            };
            //Fetch countries (with prefix numbers)
            var countries = getMultipleEntities("new_country", criteriacountry);

            //pick the entity with the longest matching (prefix) string, as the match could be found with ambiguous searchstrings
            var country = countries.Where(c => c.Properties["new_telephoneprefix"].ToString() != "32")
                            .OrderByDescending(c => c.Properties["new_telephoneprefix"].ToString().Length)
                            .FirstOrDefault();
            // Single throws, aborting the save, unless exactly one "32" record exists. If the
            // digits don't start with "32", nothing is removed and only the trunk 0 is stripped
            // below. Example: "02 123 45 67", with no record for a prefix starting with "0",
            // becomes "+32 (2) 123.45.67".
            if (country == null) country = countries.Single(c => c.Properties["new_telephoneprefix"].ToString() == "32");

            // remove the prefix from the sourceNumber
            if (cleanNumber.StartsWith(country.Properties["new_telephoneprefix"].ToString()))
                cleanNumber = cleanNumber.Remove(0, country.Properties["new_telephoneprefix"].ToString().Length); // remove prefix

            //Get AreaCodes for the country
            var criteriaArea = new FilterExpression { FilterOperator = LogicalOperator.And };
            // Limits the area codes to those whose new_countryid lookup holds the chosen country's
            // id.
            criteriaArea.Conditions.Add(getEqualCondition("new_countryid", ((Key)country.Properties["new_countryid"]).Value));
            var areaCodes = getMultipleEntities("new_areacode", criteriaArea);

            // Check for trunk prefix (0); strip it if it's there
            if (cleanNumber.StartsWith("0")) cleanNumber = cleanNumber.Substring(1);

            // Check if the current string starts with any of the areacodes; pick the longest one if there are conflicts
            var areaCode = areaCodes.Where(a => cleanNumber.StartsWith(a.Properties["new_areacode"].ToString()))
                              .OrderByDescending(a => a.Properties["new_areacode"].ToString().Length)
                              .Select(a => a.Properties["new_areacode"].ToString())
                              .FirstOrDefault();

            // Remove the areacode from the string
            if (!string.IsNullOrEmpty(areaCode) && cleanNumber.StartsWith(areaCode)) cleanNumber = cleanNumber.Substring(areaCode.Length);
            
            // Example: prefix "32", area "2" and rest "1234567" give "+32 (2) 123.45.67"; without
            // an area code the result is "+32 " plus the dotted digits.
            return (string.IsNullOrEmpty(areaCode)) ? string.Format("+{0} {1}", country.Properties["new_telephoneprefix"], toDottedPhone(cleanNumber))
                                                    : string.Format("+{0} ({1}) {2}", country.Properties["new_telephoneprefix"], areaCode, toDottedPhone(cleanNumber));
        }

        /// <summary>
        /// The query runs once, here. The returned sequence only casts the already fetched records,
        /// so enumerating it twice, as the country lookup does, sends no second request.
        /// </summary>
        private IEnumerable<DynamicEntity> getMultipleEntities(string entityName, FilterExpression criteria)
        {
            var query = new RetrieveMultipleRequest
            {
                ReturnDynamicEntities = true,
                Query = new QueryExpression
                {
                    ColumnSet = new AllColumns(),
                    Criteria = criteria,
                    EntityName = entityName,
                    Distinct = true
                } 
            };

            var response = (RetrieveMultipleResponse)m_service.Execute(query);

            //Loop through instances in the RetrieveMultiple response
            return response.BusinessEntityCollection.BusinessEntities.Cast<DynamicEntity>();
        }

        private ConditionExpression getEqualCondition(string fieldName, object value)
        {
            return new ConditionExpression
            {
                AttributeName = fieldName,
                Operator = ConditionOperator.Equal,
                Values = new object[] { value }
            };
        }

        private string toDottedPhone(string s)
        {
            StringBuilder val = new StringBuilder();
            int i = s.Length;
            while (i > 3)
            {
                val.Insert(0, s.Substring(i - 2, 2) + ((i == s.Length) ? "" : "."));
                i -= 2;
            }
            // For inputs longer than three digits, i is now 2 or 3.
            val.Insert(0, s.Substring(0, i) + ".");
            return val.ToString();
        }


        #endregion
    }
}
