/*
 * Supplies country rules with a single currency: every currency getter returns the same fixed
 * value whatever date is passed. Invoice numbers are formatted with dashes, and messages report
 * unfiscalized counts with an optional error text. TaxValidate checks a thirteen-digit number
 * against a weighted mod-11 check digit, while UserTaxValidate accepts any input.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries
{
    public class FBIHCountrySettings : CountrySettingsBase
    {
        public FBIHCountrySettings()
        {
            this.Code = "FBIH";
            this.Valuta = "KM";
            this.SecondaryValute = "KM";
            this.ValutaISO4217 = "BAM";
            this.NumericalValutaISO4217 = "977";
        }

        /// <summary>
        /// Dash-separated in invoice, location, ordinal order; for example, 15, 2, 1 gives 15-2-1.
        /// </summary>
        public override string FormatInvoiceNumber(string invoiceNumber, string locationLabel, string posOrdinal)
        {
            return string.Format("{0}-{1}-{2}", invoiceNumber, locationLabel, posOrdinal);
        }

        /// <summary>
        /// Appends the fiscalization error only when it is not null; an empty string still adds the
        /// label.
        /// </summary>
        public override string GetLastErrorPosMessage(int unfiscalizedCount, string fiscalizationErrorMessage)
        {
            var message = string.Format($"Postoje {unfiscalizedCount} nefiskalizirana računa.");
            if (fiscalizationErrorMessage != null)
            {
                message += " Greška: " + fiscalizationErrorMessage;
            }

            return message;
        }

        public override string GetNumericalValuteISO4217(DateTime? accuntingDate = null)
        {
            return NumericalValutaISO4217;
        }

        public override string GetSecondaryValute(DateTime? accuntingDate = null)
        {
            return Valuta;
        }

        /// <summary>
        /// No tips message for this country, so callers get an empty string.
        /// </summary>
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
        /// Parses three slash-separated parts after a colon or period and a space, and returns the
        /// first. For example, 'Log: 15/2/1, total' gives 15; no match gives an empty string.
        /// </summary>
        public override string InvoiceNumberFromRegex(string logDescription)
        {
            string pattern = @".*[:.]+ (.*)/(.*)/(.*), .*";
            string result = "";

            var matches = Regex.Match(logDescription, pattern);
            if (matches.Success)
            {
                result = matches.Groups[1].Value;
            }
            return result;
        }

        //Mathematical expression
        public override bool TaxValidate(string taxNumber, bool DoNotValidate = false)
        {
            if (DoNotValidate)
                return true;


            if (string.IsNullOrEmpty(taxNumber) || !Regex.IsMatch(taxNumber, @"^\d{13}$"))
            {
                return false;
            }

            var digits = taxNumber.Substring(0, 12).ToCharArray().Select(c => Convert.ToInt32(c.ToString())).ToList();
            int sum = 0;

            // Pairs digit i with digit i+6 and weights each pair from 7 down to 2. For
            // 123456123456 the sum is 14+24+30+32+30+24 = 154.
            for (int i = 0; i < 6; i++)
            {
                sum += (digits[i] + digits[i + 6]) * (7 - i);
            }

            // 154 % 11 is 0, so lastDigit is 11, which maps to 0, and 1234561234560 validates. A
            // result of 10 has no valid digit and is rejected.
            var lastDigit = 11 - (sum % 11);

            if (lastDigit == 10)
            {
                return false;
            }
            else if (lastDigit == 11)
            {
                lastDigit = 0;
            }
            return taxNumber[12].ToString() == lastDigit.ToString();
        }

        public override bool UserTaxValidate(string userTaxNumber)
        {
            return true;
        }
    }
}
