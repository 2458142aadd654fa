/*
 * Slovak ("SK") settings using EUR. Invoice numbers are formatted as location-POS-invoice, and the
 * invoice part is read back from the third dash group of log text. Both tax checks accept any
 * value, the currency getters ignore the accounting date, and requesting the unfiscalized-tips
 * message throws.
 */
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries
{
    public class SKCountrySettings : CountrySettingsBase
    {
        public SKCountrySettings()
        {
            this.Code = "SK";
            this.Valuta = "EUR";
            this.ValutaISO4217 = "EUR";
            this.NumericalValutaISO4217 = "978";
        }
        /// <summary>
        /// Dash-joined in the order location, POS, invoice, so ("15", "L1", "2") gives "L1-2-15".
        /// </summary>
        public override string FormatInvoiceNumber(string invoiceNumber, string locationLabel, string posOrdinal)
        {
            return string.Format("{0}-{1}-{2}", locationLabel, posOrdinal, invoiceNumber);
        }

        /// <summary>
        /// The error message argument is not used; only the count appears.
        /// </summary>
        public override string GetLastErrorPosMessage(int unfiscalizedCount, string fiscalizationErrorMessage)
        {
            return string.Format("Postoje {0} nefiskalizirana računa. Naknadna fiskalizacija u tijeku.", unfiscalizedCount);
        }

        public override string GetNumericalValuteISO4217(DateTime? accuntingDate = default)
        {
            return NumericalValutaISO4217;
        }

        /// <summary>
        /// SecondaryValute is never set here, so the primary Valuta is returned.
        /// </summary>
        public override string GetSecondaryValute(DateTime? accuntingDate = default)
        {
            return Valuta;
        }

        /// <summary>
        /// Throws NotSupportedException on every call.
        /// </summary>
        public override string GetUnfiscalizedTipsMessage(int unfiscalizedCount)
        {
            throw new NotSupportedException();
        }

        public override string GetValute(DateTime? accuntingDate = default)
        {
            return Valuta;
        }

        public override string GetValuteISO4217(DateTime? accuntingDate = default)
        {
            return ValutaISO4217;
        }

        /// <summary>
        /// Group 3 holds the invoice part, so "Invoice: L1-2-15, paid" gives "15". Returns "" when
        /// there is no match, and a null argument makes Regex.Match throw.
        /// </summary>
        public override string InvoiceNumberFromRegex(string logDescription)
        {
            var elementRegex = @".*[:.]+ (.*)-(.*)-(.*), .*";
            string resultValue = "";

            var match = System.Text.RegularExpressions.Regex.Match(logDescription, elementRegex);

            if (match.Success)
            {
                resultValue = match.Groups[3].Value;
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
        /// Accepts every value, including null.
        /// </summary>
        public override bool UserTaxValidate(string userTaxNumber)
        {
            return true;
        }
    }
}
