/*
 * Builds a fixed, in-memory list of area codes in which every entry shares one CountryId. Each
 * call returns a new list, so a caller may change it without affecting other callers. The 40 codes
 * are strings with no leading zero, in ascending numeric order and all different. The one-digit
 * codes are 2, 3, 4 and 9, and every two-digit code starts with 1, 5, 6, 7 or 8. So no code is a
 * prefix of another, and a prefix match against this list finds at most one entry.
 */
using System;
using System.Collections.Generic;

namespace MiviLin.CRM.Plugins.PhonenumberCleanupInstaller
{
    partial class AreaCode
    {
        /// <summary>
        /// The telephone zones of Belgium; CountryId is Belgium's Id in Country.Load().
        /// </summary>
        public static List<AreaCode> Load()
        {
            // One Guid value is reused so that every entry carries exactly the same CountryId. The
            // Guid constructor throws FormatException if this literal is malformed, before any
            // entry is built.
            var belgium = new Guid("E0885886-3AB9-4B91-9EDB-75B9BE65AEF6");
            // The list is created fresh on each call rather than cached, so changes a caller makes
            // to the result never reach later calls.
            var tempAreaCodes = new List<AreaCode>();

            // The one-digit codes come first. Codes are compared as text, so "2" stays distinct
            // from a two-digit code such as "20" if one is added later.
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Brussel", Areacode = "2" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Antwerpen", Areacode = "3" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Liège", Areacode = "4" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Gent", Areacode = "9" });
            // The two-digit codes start here. Each is kept in numeric order, so the list stays
            // sorted when read top to bottom.
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Wavre", Areacode = "10" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Hasselt", Areacode = "11" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Tongeren", Areacode = "12" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Diest", Areacode = "13" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Turnhout", Areacode = "14" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Mechelen", Areacode = "15" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Leuven", Areacode = "16" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Waremme", Areacode = "19" });
            // Codes 50 to 59 are a contiguous run, one city per code.
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Brugge", Areacode = "50" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Roeselare", Areacode = "51" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Dendermonde", Areacode = "52" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Aalst", Areacode = "53" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Ninove", Areacode = "54" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Ronse", Areacode = "55" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Kortrijk", Areacode = "56" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Ieper", Areacode = "57" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Veurne", Areacode = "58" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Oostende", Areacode = "59" });
            // In the 60s, 62 and 66 are absent, so those numbers match no entry.
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Chimay", Areacode = "60" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Libramont", Areacode = "61" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Arlon", Areacode = "63" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "La Louvière", Areacode = "64" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Mons", Areacode = "65" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Nivelles", Areacode = "67" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Ath", Areacode = "68" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Tournai", Areacode = "69" });
            // Charleroi is the only code in the 70s.
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Charleroi", Areacode = "71" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Stavelot", Areacode = "80" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Namur", Areacode = "81" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Dinant", Areacode = "82" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Ciney", Areacode = "83" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Marche-en-Famenne", Areacode = "84" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Huy", Areacode = "85" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Durbuy", Areacode = "86" });
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Verviers", Areacode = "87" });
            // Genk's 89 is the highest code, and 88 is absent from the 80s run.
            tempAreaCodes.Add(new AreaCode { CountryId = belgium, Name = "Genk", Areacode = "89" });

            // Returns all 40 entries. A caller that needs the shared country can read it from any
            // element, because each element has the same CountryId.
            return tempAreaCodes;
        }
    }
}
