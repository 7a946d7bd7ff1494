/*
 * Checks how the PhonenumberCleanup plugin rewrites a contact's telephone1 into "+country (area)
 * groups". The helpers put countries and area codes in the store, and Clean runs the plugin on a
 * Create and returns the rewritten number. The cases show that the longest matching country prefix
 * and area code are chosen, that unknown prefixes fall back to 32, that an empty field stays empty
 * and that short numbers are rejected.
 */
using System;
using Microsoft.Crm.Sdk;
using Mivilin.CRM.Plugins.PhonenumberCleanup;
using Xunit;

namespace MiviLin.Tests.Crm
{
    [Collection("CRM stand-in")]
    public class PhonenumberCleanupTests : CrmTestData
    {
        static Guid Country(string prefix)
        {
            // Each country gets the name "country " plus its prefix, and the returned id is what
            // area codes link to.
            return Store("new_country", new StringProperty("new_name", "country " + prefix), new StringProperty("new_telephoneprefix", prefix));
        }

        static void AreaCode(Guid countryId, string areaCode)
        {
            Store("new_areacode", new StringProperty("new_areacode", areaCode), new LookupProperty("new_countryid", new Lookup("new_country", countryId)));
        }

        static string Clean(string number)
        {
            return (string)Run(new PhonenumberCleanup(), "Create", "contact", new StringProperty("telephone1", number)).Properties["telephone1"];
        }

        [Fact]
        public void CreateContactFormatsPhoneWithCountryAndAreaCode()
        {
            AreaCode(Country("32"), "9");

            Assert.Equal("+32 (9) 123.45.67", Clean("0032 9 123 45 67"));
            // A national number with a leading 0 gets the same result as the international form,
            // so 32 is used when no country prefix is given.
            Assert.Equal("+32 (9) 123.45.67", Clean("09 123 45 67"));
        }

        [Fact]
        public void LongestCountryPrefixAndAreaCodeWin()
        {
            Country("32");
            Country("3");
            Country("35");
            Guid luxembourg = Country("352");
            AreaCode(luxembourg, "2");
            AreaCode(luxembourg, "26");
            AreaCode(Country("31"), "26");

            // The prefixes 3, 35 and 352 all match "00352", and 352 wins. Area codes 2 and 26 both
            // match, and 26 wins. Country 31's "26" plays no part, because area codes only count
            // for the chosen country.
            Assert.Equal("+352 (26) 12.34.56", Clean("00352 26 12 34 56"));
        }

        [Fact]
        public void UnknownPrefixFallsBackTo32WithoutAreaCode()
        {
            AreaCode(Country("32"), "9");

            // No country 44 is stored, so 32 is used. The whole remainder "442079460000" is then
            // split into pairs with no area code, because area code 9 belongs to 32 and does not
            // match.
            Assert.Equal("+32 44.20.79.46.00.00", Clean("0044 20 7946 0000"));
        }

        [Fact]
        public void ClearedPhoneFieldStaysEmpty()
        {
            // On Update, a cleared (null) number comes back as an empty string instead of raising
            // the validation error below.
            Assert.Equal("", Run(new PhonenumberCleanup(), "Update", "contact", new StringProperty("telephone1", null)).Properties["telephone1"]);
        }

        [Fact]
        public void TooShortNumberIsInvalid()
        {
            Country("32");

            // Five digits is too few for a valid number, so the plugin throws and the contact is
            // not saved.
            InvalidPluginExecutionException e = Assert.Throws<InvalidPluginExecutionException>(() => Clean("12345"));
            Assert.Contains("phonenumber is not valid", e.Message);
        }
    }
}
