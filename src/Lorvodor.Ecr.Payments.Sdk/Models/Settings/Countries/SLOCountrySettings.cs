/*
 * Supplies single-currency country rules: every currency getter ignores the date and returns the
 * fixed value. Invoice numbers are written as location-ordinal-invoice with dashes and are parsed
 * back by taking the third dash-separated part of a log line. TaxValidate checks eight digits
 * against a weighted mod-11 check digit, and UserTaxValidate applies the same check.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries
{
    public class SLOCountrySettings : CountrySettingsBase
    {
        public SLOCountrySettings()
        {
            this.Code = "SLO";
            this.Valuta = "EUR";
            this.ValutaISO4217 = "EUR";
            this.NumericalValutaISO4217 = "978";
        }

        /// <summary>
        /// Location and POS ordinal come first; for example, invoice 28122 at 1, 1 gives 1-1-28122.
        /// </summary>
        public override string FormatInvoiceNumber(string invoiceNumber, string locationLabel, string posOrdinal)
        {
            return string.Format("{0}-{1}-{2}", locationLabel, posOrdinal, invoiceNumber);
        }

        public override string GetLastErrorPosMessage(int unfiscalizedCount, string fiscalizationErrorMessage)
        {
            return string.Format($"Postoje {unfiscalizedCount} nefiskalizirana računa. Naknadna fiskalizacija u tijeku.");
        }

        public override string GetNumericalValuteISO4217(DateTime? accuntingDate = null)
        {
            return NumericalValutaISO4217;
        }

        public override string GetSecondaryValute(DateTime? accuntingDate = null)
        {
            return Valuta;
        }

        public override string GetUnfiscalizedTipsMessage(int unfiscalizedCount)
        {
            return string.Empty;
        }

        public override string GetValute(DateTime? accuntingDate = null)
        {
            return Valuta;
        }

        public override string GetValuteISO4217(DateTime? accuntingDate = null)
        {
            return ValutaISO4217;
        }

        /// <summary>
        /// Returns group 3, the invoice part of the layout FormatInvoiceNumber writes. For example,
        /// 'Log: 1-1-28122, total' gives 28122; no match gives an empty string.
        /// </summary>
        public override string InvoiceNumberFromRegex(string logDescription)
        {
            //SLO FORMAT  =>  1-1-28122
            string pattern = @".*[:.]+ (.*)-(.*)-(.*), .*";
            string result = "";

            var matches = Regex.Match(logDescription, pattern);
            if (matches.Success)
            {
                result = matches.Groups[3].Value;
            }

            return result;
        }

        //Mathematical expression
        public override bool TaxValidate(string taxNumber, bool DoNotValidate = false)
        {
            // With DoNotValidate set, any input, null included, returns true.
            if (DoNotValidate)
                return true;

            if (string.IsNullOrEmpty(taxNumber) || !Regex.IsMatch(taxNumber, @"^\d{8}$"))
            {
                return false;
            }

            var digits = taxNumber.Substring(0, 7).ToCharArray().Select(c => Convert.ToInt32(c.ToString())).ToList();
            var y = 10;
            var sum = 0;
            for (int i = 0; i < digits.Count(); i++)
            {
                // Weights the first seven digits from 8 down to 2. For 1234567 the sum is
                // 8+14+18+20+20+18+14 = 112.
                sum += digits[i] * (8 - i);
            }

            // 112 % 11 is 2, so the expected digit is 11 - 2 = 9 and 12345679 validates. A
            // remainder of 1 expects 0, and a remainder of 0 expects 1.
            y = sum % 11;
            int Validation;
            if (y == 0)
            {
                Validation = 1;
            }
            else if (y == 1)
            {
                Validation = 0;
            }
            else
            {
                Validation = (11 - y);
            }

            return Validation.ToString() == taxNumber[7].ToString();
        }

        public override bool UserTaxValidate(string userTaxNumber)
        {
            return TaxValidate(userTaxNumber);
        }
    }
}
