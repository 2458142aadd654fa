/*
 * Settings for the "SYVAFEN" code, storing USD as the currency. Invoice numbers are
 * slash-formatted as invoice/location/POS, and the first group is read back from log text.
 * TaxValidate accepts everything, but every currency getter, the user tax check and the tips
 * message throw NotSupportedException.
 */
using System;
using System.Text.RegularExpressions;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries
{
    public class SyvafenCountrySettings : CountrySettingsBase
    {
        /// <summary>
        /// No numeric ISO code is assigned, so NumericalValutaISO4217 stays null.
        /// </summary>
        public SyvafenCountrySettings()
        {
            this.Code = "SYVAFEN";
            this.Valuta = "USD";
            this.ValutaISO4217 = "USD";
        }
        /// <summary>
        /// For example, ("15", "L1", "2") gives "15/L1/2".
        /// </summary>
        public override string FormatInvoiceNumber(string invoiceNumber, string locationLabel, string posOrdinal)
        {
            return string.Format("{0}/{1}/{2}", invoiceNumber, locationLabel, posOrdinal);
        }

        /// <summary>
        /// The error message argument is not used; only the count appears.
        /// </summary>
        public override string GetLastErrorPosMessage(int unfiscalizedCount, string fiscalizationErrorMessage)
        {
            return string.Format("There are {0} unfiscalized invoice. Repeat fiscalization in process.", unfiscalizedCount);
        }

        /// <summary>
        /// Throws on every call, even though the currency properties themselves are set.
        /// </summary>
        public override string GetNumericalValuteISO4217(DateTime? accuntingDate = default)
        {
            throw new NotSupportedException();
        }

        public override string GetSecondaryValute(DateTime? accuntingDate = default)
        {
            throw new NotSupportedException();
        }

        public override string GetUnfiscalizedTipsMessage(int unfiscalizedCount)
        {
            throw new NotSupportedException();
        }

        public override string GetValute(DateTime? accuntingDate = default)
        {
            throw new NotSupportedException();
        }

        public override string GetValuteISO4217(DateTime? accuntingDate = default)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Group 1 holds the invoice part, so "Invoice: 15/L1/2, paid" gives "15". Returns "" when
        /// there is no match.
        /// </summary>
        public override string InvoiceNumberFromRegex(string logDescription)
        {
            var elementRegex = @".*[:.]+ (.*)/(.*)/(.*), .*";
            string resultValue = "";

            var match = System.Text.RegularExpressions.Regex.Match(logDescription, elementRegex);

            if (match.Success)
            {
                resultValue = match.Groups[1].Value;
            }


            return resultValue;
        }

        /// <summary>
        /// Returns true for any input, ignoring DoNotValidate.
        /// </summary>
        public override bool TaxValidate(string taxNumber, bool DoNotValidate = false)
        {
            return true;
        }

        /// <summary>
        /// Throws on every call, unlike TaxValidate, which accepts every value.
        /// </summary>
        public override bool UserTaxValidate(string userTaxNumber)
        {
            throw new NotSupportedException();
        }
    }
}
