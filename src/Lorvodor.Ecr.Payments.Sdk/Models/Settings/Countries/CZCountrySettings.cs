/*
 * Czech ("CZ") settings using Kč/CZK. Invoice numbers are formatted as location-POS-invoice, and
 * the invoice part is read back from the third dash group of log text. Tax numbers must be eight
 * digits whose last digit matches a weighted mod-11 check digit, and user tax numbers go through
 * the same check. The currency getters ignore the accounting date, and requesting the
 * unfiscalized-tips message throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries
{
    public class CZCountrySettings : CountrySettingsBase
    {
        public CZCountrySettings()
        {
            this.Code = "CZ";
            this.Valuta = "Kč";
            this.ValutaISO4217 = "CZK";
            this.NumericalValutaISO4217 = "203";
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
        /// No SecondaryValute is set for this country, so the primary Valuta is returned.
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
        /// Takes group 3, the invoice part in the location-POS-invoice format. For example,
        /// "Invoice: L1-2-15, paid" gives "15". Returns "" when there is no match.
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
        /// The eight-digit check must pass first, because the steps below index positions 0 to 7
        /// and parse each character as a digit.
        /// </summary>
        public override bool TaxValidate(string taxNumber, bool DoNotValidate = false)
        {
            if (DoNotValidate) return true;
            // The tax number needs to have exactly 8 numbers
            if (string.IsNullOrEmpty(taxNumber) || !Regex.IsMatch(taxNumber, @"^\d{8}$"))
            {
                return false;
            }
            // Only the first seven digits are weighted; the eighth is the check digit.
            List<int> elements = taxNumber.Substring(0, 7).ToCharArray().Select(c => Convert.ToInt32(c.ToString())).ToList();
            int modulus = 10;
            int base_sum = 0;

            // The weights run from 8 down to 2. For 2559605 the sum is 16+35+30+45+24+0+10 = 160.
            for (int i = 0; i < elements.Count(); i++)
                base_sum += elements[i] * (8 - i);

            // 160 % 11 = 6 in the example.
            modulus = base_sum % 11;

            int result;

            // Remainder 0 maps to 1 and remainder 1 maps to 0, so the result is always a single
            // digit. Otherwise it is 11 minus the remainder, giving 5 in the example.
            if (modulus == 0)
                result = 1;
            else if (modulus == 1)
                result = 0;
            else
                result = 11 - modulus;
            // Compares against the eighth character, so "25596055" passes and "25596054" fails.
            return result.ToString() == taxNumber[7].ToString();
        }

        /// <summary>
        /// Calls TaxValidate with DoNotValidate false, so the full checksum always applies.
        /// </summary>
        public override bool UserTaxValidate(string userTaxNumber)
        {
            return TaxValidate(userTaxNumber);
        }
    }
}
