using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    public static class CurrencyConverter
    {
        private static readonly Dictionary<string, string> Tickers = new Dictionary<string, string>
        {
            { "191", "HRK" }, { "203", "CZK" }, { "840", "USD" }, { "977", "BAM" }, { "978", "EUR" }
        };

        /// <summary>
        /// Turns an ISO 4217 numeric currency code (e.g. "978") into its ticker ("EUR"); an unknown code is returned as it is.
        /// </summary>
        public static string ToTicker(string numericCode)
        {
            return Tickers.TryGetValue(numericCode.Trim(), out var ticker) ? ticker : numericCode;
        }
    }
}
