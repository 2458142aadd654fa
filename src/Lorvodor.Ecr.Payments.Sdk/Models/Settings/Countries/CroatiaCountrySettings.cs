/*
 * Supplies country rules for a market whose currency labels and codes switch at a cutoff built
 * into each getter. The accounting date, or today when none is given, decides whether the primary
 * or secondary values come back. Invoice numbers are written and parsed in a slash-separated
 * layout, and the messages report unfiscalized counts. TaxValidate runs an iterative check-digit
 * calculation over eleven digits, which UserTaxValidate reuses.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries
{
    public class CroatiaCountrySettings : CountrySettingsBase
    {
        public CroatiaCountrySettings()
        {
            this.Code = "HR";
            this.Valuta = "kn";
            this.SecondaryValute = "EUR";
            this.ValutaEuro = "€";
            this.ValutaISO4217 = "HRK";
            this.SecondaryValutaISO4217 = "EUR";
            this.NumericalValutaISO4217 = "191";
            this.NumericalSecondaryValutaISO4217 = "978";
        }

        /// <summary>
        /// Joins invoice number, location and POS ordinal with slashes; for example, 212421, 1, 2
        /// gives 212421/1/2.
        /// </summary>
        public override string FormatInvoiceNumber(string invoiceNumber, string locationLabel, string posOrdinal)
        {
            return string.Format("{0}/{1}/{2}", invoiceNumber, locationLabel, posOrdinal);
        }

        /// <summary>
        /// Only the count goes into the text; the fiscalization error message argument is not used.
        /// </summary>
        public override string GetLastErrorPosMessage(int unfiscalizedCount, string fiscalizationErrorMessage)
        {
            return string.Format($"Postoje {unfiscalizedCount} nefiskalizirana računa. Naknadna fiskalizacija u tijeku.");
        }

        /// <summary>
        /// A null date falls back to today, so the result for null changes once the clock passes
        /// the cutoff. On or after the cutoff the secondary numeric code is returned, and before it
        /// the primary one. Only the date part is compared, so any time on the cutoff day counts as
        /// on it.
        /// </summary>
        public override string GetNumericalValuteISO4217(DateTime? accuntingDate = null)
        {
            DateTime euSeamlessDate = new DateTime(2023, 1, 1);

            string result = string.Empty;
            if (accuntingDate != null && accuntingDate.Value.Date >= euSeamlessDate.Date)
            {
                result = NumericalSecondaryValutaISO4217;
            }
            else if (accuntingDate == null)
            {
                if (DateTime.Now.Date >= euSeamlessDate.Date)
                    result = NumericalSecondaryValutaISO4217;
                else
                    result = NumericalValutaISO4217;
            }
            else
            {
                result = NumericalValutaISO4217;
            }
            return result;
        }

        /// <summary>
        /// Uses the same date test as the other getters but returns Valuta on or after the cutoff
        /// and SecondaryValute before it, the reverse of GetValute.
        /// </summary>
        public override string GetSecondaryValute(DateTime? accuntingDate = null)
        {
            DateTime euSeamlessDate = new DateTime(2023, 1, 1);

            string result = string.Empty;
            if (accuntingDate != null && accuntingDate.Value.Date >= euSeamlessDate.Date)
            {
                result = this.Valuta;
            }
            else if (accuntingDate == null)
            {
                if (DateTime.Now.Date >= euSeamlessDate.Date)
                    result = this.Valuta;
                else
                    result = this.SecondaryValute;
            }
            else
            {
                result = this.SecondaryValute;
            }
            return result;
        }

        public override string GetUnfiscalizedTipsMessage(int unfiscalizedCount)
        {
            return string.Format($"Postoje {unfiscalizedCount} nefiskalizirane napojnice. Naknadna fiskalizacija u tijeku.");
        }

        /// <summary>
        /// Returns SecondaryValute on or after the cutoff and Valuta before it; GetValuteISO4217
        /// makes the same choice between the letter codes.
        /// </summary>
        public override string GetValute(DateTime? accuntingDate = null)
        {
            DateTime euSeamlessDate = new DateTime(2023, 1, 1);

            string result = string.Empty;
            if (accuntingDate != null && accuntingDate.Value.Date >= euSeamlessDate.Date)
            {
                result = this.SecondaryValute;
            }
            else if (accuntingDate == null)
            {
                if (DateTime.Now.Date >= euSeamlessDate.Date)
                    result = this.SecondaryValute;
                else
                    result = this.Valuta;
            }
            else
            {
                result = this.Valuta;
            }
            return result;
        }

        public override string GetValuteISO4217(DateTime? accuntingDate = null)
        {
            DateTime euSeamlessDate = new DateTime(2023, 1, 1);

            string result = string.Empty;
            if (accuntingDate != null && accuntingDate.Value.Date >= euSeamlessDate.Date)
            {
                result = this.SecondaryValutaISO4217;
            }
            else if (accuntingDate == null)
            {
                if (DateTime.Now.Date >= euSeamlessDate.Date)
                    result = this.SecondaryValutaISO4217;
                else
                    result = this.ValutaISO4217;
            }
            else
            {
                result = this.ValutaISO4217;
            }
            return result;
        }

        /// <summary>
        /// Reads a log line of the form text, a colon or period, a space, three slash-separated
        /// parts, then a comma and a space. Group 1 is returned, so 'Log: 212421/1/2, total' gives
        /// 212421. A line that does not match yields an empty string.
        /// </summary>
        public override string InvoiceNumberFromRegex(string logDescription)
        {
            //CROATIA FORMAT => 212421/1/2
            string pattern = @".*[:.]+ (.*)/(.*)/(.*), .*";
            string result = "";

            var matches = Regex.Match(logDescription, pattern);
            if (matches.Success)
            {
                result = matches.Groups[1].Value;
            }

            return result;
        }

        public override bool TaxValidate(string taxNumber, bool DoNotValidate = false)
        {
            if (DoNotValidate)
                return true;

            // Rejects null, empty and anything other than exactly eleven digits before any digit
            // arithmetic runs; the first ten digits feed the calculation and the eleventh is the
            // check digit.
            if (string.IsNullOrEmpty(taxNumber) || !Regex.IsMatch(taxNumber, @"^\d{11}$"))
            {
                return false;
            }

            var digits = taxNumber.Substring(0, 10).ToCharArray().Select(c => Convert.ToInt32(c.ToString())).ToList();

            var y = 10;
            // Carries a running value y that starts at 10. Each step adds a digit, reduces mod 10
            // with 0 mapped to 10, doubles, and reduces mod 11. For 1234567890, y goes 2, 8, 2, 1,
            // 1, 3, 9, 3, 4, 8.
            for (int i = 0; i < digits.Count(); i++)
            {
                int x = digits[i] + y;
                y = ((x % 10 == 0 ? 10 : x % 10) * 2) % 11;
            }

            int Validation;
            // Maps the final y to the expected check digit: 1 gives 0, otherwise 11 - y. So y = 8
            // gives 3, and 12345678903 validates.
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
            return Validation.ToString() == taxNumber[10].ToString();
        }

        public override bool UserTaxValidate(string userTaxNumber)
        {
            return TaxValidate(userTaxNumber);
        }
    }
}
