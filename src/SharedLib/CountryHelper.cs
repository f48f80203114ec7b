using System;
using System.Collections.Generic;
using System.Globalization;

namespace SourceTreeShared
{
    public class CountryHelper
    {
        /// <summary>
        /// Returns a dictionary of all available countries (name => isocode)
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetCountries()
        {
            CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);
            // The capacity is an upper bound. Many cultures share one region, and later ones
            // rewrite the same English name with the same code.
            var countries = new Dictionary<string, string>(cultures.Length);

            foreach (CultureInfo ci in cultures)
            {
                try
                {
                    // RegionInfo throws ArgumentException for some cultures; those are skipped.
                    RegionInfo ri = new RegionInfo(ci.LCID);
                    countries[ri.EnglishName] = ri.TwoLetterISORegionName;
                }
                catch (Exception)
                {
                    // Some cultures cannot use RegionInfo, so just ignore them
                }
            }
            return countries;
        }

        /// <summary>
        /// Return the current country as an ISO code, or null when the current culture has no region
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentCountryCode()
        {
            try
            {
                RegionInfo ri = new RegionInfo(CultureInfo.CurrentCulture.LCID);
                // The code is two upper-case letters, for example "GB".
                return ri.TwoLetterISORegionName;
            }
            catch (ArgumentException)
            {
                // Invariant, neutral and some custom cultures cannot use RegionInfo
                return null;
            }
        }
    }
}
