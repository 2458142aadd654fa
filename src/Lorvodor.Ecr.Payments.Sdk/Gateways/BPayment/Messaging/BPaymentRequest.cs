/*
 * Outgoing request message whose fields are laid out by EcrField ordinals 1 to 24. The constructor
 * needs a country code; it fills the fixed header defaults and takes the currency from that
 * country's settings. Callers then set the sequence number, transaction type, amount and any
 * optional fields before the message is built.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging
{
    public class BPaymentRequest
    {
        public BPaymentRequest(string countryCode)
        {
            Identifier = "00";
            TerminalID = "00";
            SourceID = "00";
            // The currency is the country's numeric ISO 4217 code, so it follows the country
            // passed in unless a caller later overwrites AmountCurrency through its public setter.
            AmountCurrency = CountrySettingsFactory.GetCountrySettings(countryCode).GetNumericalValuteISO4217();
            AmountExponent = "+2";
            PrinterFlag = "0";
            CashierID = "00";
        }

        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; private set; }
        
        [EcrField(Ordinal = 2, Length = 2, UseFieldSeparator = false)]
        public string TerminalID { get; set; }
        
        [EcrField(Ordinal = 3, Length = 2, UseFieldSeparator = false)]
        public string SourceID { get; set; }

        /// <summary>
        /// Declared with left padding to four characters using '0', so a sequence number of "7" is
        /// meant to go out as "0007".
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
        /// FieldSeparatorMultiplier is 2 here, 4 on AmountCurrency and 3 on AuthorizationCode,
        /// while the other separated fields keep the default.
        /// </summary>
        [EcrField(Ordinal = 9, FieldSeparatorMultiplier = 2)]
        public string TransactionAmount1 { get; set; }
        
        [EcrField(Ordinal = 10)]
        public string AmountExponent { get; set; }
        
        [EcrField(Ordinal = 11, FieldSeparatorMultiplier = 4)]
        public string AmountCurrency { get; set; }
        
        [EcrField(Ordinal = 12, FieldSeparatorMultiplier = 3)]
        public string AuthorizationCode { get; set; }
        
        [EcrField(Ordinal = 13)]
        public string InputLabel { get; set; }
        
        [EcrField(Ordinal = 14)]
        public string InsurancePolicyNumber { get; set; }
        
        [EcrField(Ordinal = 15)]
        public string InstallmentsNumber { get; set; }
        
        /// <summary>
        /// The minimum and maximum input lengths are two-character fields written without
        /// separators. They are followed by a one-character mask flag and a two-character language
        /// ID.
        /// </summary>
        [EcrField(Ordinal = 16, UseFieldSeparator = false, Length = 2)]
        public string MinimumInputLength { get; set; }
        
        [EcrField(Ordinal = 17, UseFieldSeparator = false, Length = 2)]
        public string MaximumInputLength { get; set; }
        
        [EcrField(Ordinal = 18, Length = 1)]
        public string MaskInputData { get; set; }
        
        [EcrField(Ordinal = 19, Length = 2)]
        public string LanguageID { get; set; }
        
        [EcrField(Ordinal = 20, Length = 1000)]
        public string PrintData { get; set; }
        
        [EcrField(Ordinal = 21, Length = 10)]
        public string CashierID2 { get; set; }
        
        [EcrField(Ordinal = 22, Length = 12)]
        public string TransactionAmount2 { get; set; }
        
        [EcrField(Ordinal = 23, Length = 600)]
        public string PayservicesData { get; set; }

        [EcrField(Ordinal = 24, Length = 16)]
        public string TransactionActivationCode { get; set; }
    }
}
