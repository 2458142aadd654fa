/*
 * Maps country codes to settings instances and hands back the matching instance, throwing for
 * unknown codes.
 */
using System;
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries
{
    public class CountrySettingsFactory
    {
        /// <summary>
        /// Each instance is built once when the class initializes and shared by all callers, so
        /// setting a property on a returned object changes it for every later lookup too.
        /// </summary>
        private static Dictionary<string, CountrySettingsBase> Settings { get; set; } = new Dictionary<string, CountrySettingsBase>
        {
            { "HR", new CroatiaCountrySettings() },
            { "FBIH", new FBIHCountrySettings() },
            { "SLO", new SLOCountrySettings() },
            { "CG", new CGCountrySettings() },
            { "SYVAFEN", new SyvafenCountrySettings() },
            { "CZ", new CZCountrySettings() },
            { "SK", new SKCountrySettings() }
        };

        /// <summary>
        /// Matching is case-sensitive, so "cz" fails while "CZ" works. An unknown code throws a
        /// plain Exception, and a null code makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static CountrySettingsBase GetCountrySettings(string countryCode)
        {
            if (!Settings.ContainsKey(countryCode))
            {
                throw new Exception("Country code is not supported");
            }

            return Settings[countryCode];
        }
    }
}
