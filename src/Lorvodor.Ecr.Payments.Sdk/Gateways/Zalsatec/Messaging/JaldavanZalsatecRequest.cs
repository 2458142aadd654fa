/*
 * Describes a request message for the payment terminal as an ordered set of string fields. Each
 * field carries an EcrField attribute that gives its position and, for some fields, a fixed length
 * and padding. The constructor fills the header defaults and the country-dependent currency and
 * exponent. The caller sets the remaining properties, such as transaction type and amount, before
 * the object is written out by whatever reads those attributes.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging
{
    public class JaldavanZalsatecRequest
    {
        /// <summary>
        /// countryCode must be a code that CountrySettingsFactory can resolve. The currency becomes
        /// the ISO 4217 numeric code taken from those settings.
        /// </summary>
        public JaldavanZalsatecRequest(string countryCode)
        {
            this.Identifier = "00";
            this.TerminalID = "00";
            this.SourceID = "00";
            var countrySettings = Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries.CountrySettingsFactory.GetCountrySettings(countryCode);
            this.AmountCurrency = countrySettings.GetNumericalValuteISO4217();
            // The comparison is exact and case-sensitive. Only a settings object whose Code is
            // exactly SLO gets +0, and every other country gets +2.
            if(countrySettings.Code == "SLO")
            {
                this.AmountExponent = "+0";
            }
            else
            {
                this.AmountExponent = "+2";
            }
            this.PrinterFlag = "0";
            this.CashierID = "00";
        }

        /// <summary>
        /// The constructor fixes this at 00, and the private setter keeps callers from changing the
        /// message identifier.
        /// </summary>
        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; private set; }

        [EcrField(Ordinal = 2, Length = 2, UseFieldSeparator = false)]
        public string TerminalID { get; set; }

        [EcrField(Ordinal = 3, Length = 2, UseFieldSeparator = false)]
        public string SourceID { get; set; }

        /// <summary>
        /// This is the only field declared with left padding. Its attribute asks for '0' padding up
        /// to four characters, so the caller can pass an unpadded counter value.
        /// </summary>
        [EcrField(Ordinal = 4, Length = 4, UseFieldSeparator = false, PadLeft = true, LeftPaddingCharacter = '0')]
        public string SequentialNumber { get; set; }
        
        [EcrField(Ordinal = 5, Length = 2, UseFieldSeparator = false)]
        public string TransactionType { get; set; }

        [EcrField(Ordinal = 6, Length = 1, UseFieldSeparator = false)]
        public string PrinterFlag { get; set; }

        [EcrField(Ordinal = 7, Length = 2, UseFieldSeparator = false)]
        public string CashierID { get; set; }

        [EcrField(Ordinal = 8)]
        public string TransactionNumber { get; set; }

        /// <summary>
        /// The multiplier of 2 here matches the jump from ordinal 9 to the next used ordinal, 11.
        /// Likewise 4 matches the jump from 12 to 16, and 3 the jump from 16 to 19. Keep each
        /// multiplier and its ordinal gap in step when adding or moving fields.
        /// </summary>
        [EcrField(Ordinal = 9, FieldSeparatorMultiplier = 2)]
        public string TransactionAmount1 { get; set; }

        [EcrField(Ordinal = 11)]
        public string AmountExponent { get; set; }

        [EcrField(Ordinal = 12, FieldSeparatorMultiplier = 4)]
        public string AmountCurrency { get; set; }

        [EcrField(Ordinal = 16, FieldSeparatorMultiplier = 3)]
        public string AuthorizationCode { get; set; }

        [EcrField(Ordinal = 19)]
        public string InputLabel { get; set; }

        [EcrField(Ordinal = 20)]
        public string InsurancePolicyNumber { get; set; }

        [EcrField(Ordinal = 21)]
        public string InstallmentsNumber { get; set; }

        /// <summary>
        /// Unlike the fields around them, this field and the next are fixed two-character fields
        /// written with no separator.
        /// </summary>
        [EcrField(Ordinal = 22, Length = 2, UseFieldSeparator = false)]
        public string MinimumInputLength { get; set; }

        [EcrField(Ordinal = 23, Length = 2, UseFieldSeparator = false)]
        public string MaximimumInputLength { get; set; }

        [EcrField(Ordinal = 24)]
        public string MaskInputData { get; set; }

        [EcrField(Ordinal = 25)]
        public string LanguageID { get; set; }

        [EcrField(Ordinal = 26)]
        public string PrintData { get; set; }

        [EcrField(Ordinal = 27)]
        public string CashierID2 { get; set; }

        [EcrField(Ordinal = 28)]
        public string TransactionAmount2 { get; set; }

        [EcrField(Ordinal = 29)]
        public string PayservicesData { get; set; }

        [EcrField(Ordinal = 30)]
        public string TransactionActivationCode { get; set; }

        [EcrField(Ordinal = 31)]
        public string InstantPaymentReference { get; set; }

        [EcrField(Ordinal = 32)]
        public string QRCodeData { get; set; }

        [EcrField(Ordinal = 33)]
        public string SpecificProcessingFlag { get; set; }

        [EcrField(Ordinal = 34)]
        public string Radcom { get; set; }

        [EcrField(Ordinal = 35)]
        public string TransactionID { get; set; }

        [EcrField(Ordinal = 36)]
        public string RRN { get; set; }

        [EcrField(Ordinal = 37)]
        public string CreditType { get; set; }

        [EcrField(Ordinal = 38)]
        public string InstallmentsDelay { get; set; }
    }
}
