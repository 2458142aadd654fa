/*
 * Holds the terminal's transaction reply as ordered, EcrField-tagged string fields and converts it
 * into a PaymentGatewayTransaction. ToPaymentGatewayTransaction copies identifiers straight
 * across, turns amounts from minor units into decimals and parses the date and time. It also adds
 * currency conversion details when a DCC amount is present. It then maps the transaction type,
 * transaction flag, signature flag and card source codes onto the SDK's enums. The response itself
 * is serialized to JSON as extra card info, with the card number, expiry date and PIN block left
 * out through JsonIgnore.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging
{
    public class ZalsatecResponse
    {
        /// <summary>
        /// Identifier starts as 10; every other field stays null until it is set.
        /// </summary>
        public ZalsatecResponse()
        {
            this.Identifier = "10";
        }

        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; set; }
        
        [EcrField(Ordinal = 2, Length = 2, UseFieldSeparator = false)]
        public string TerminalID { get; set; }

        [EcrField(Ordinal = 3, Length = 2, UseFieldSeparator = false)]
        public string SourceID { get; set; }

        [EcrField(Ordinal = 4, Length = 4, UseFieldSeparator = false)]
        public string SequentialNumber { get; set; }

        [EcrField(Ordinal = 5, Length = 2, UseFieldSeparator = false)]
        public string TransactionType { get; set; }
        
        [EcrField(Ordinal = 6, Length = 2, UseFieldSeparator = false)]
        public string TransactionFlag { get; set; }

        [EcrField(Ordinal = 7, Length = 6, UseFieldSeparator = false)]
        public string TransactionNumber { get; set; }

        [EcrField(Ordinal = 8, Length = 4, UseFieldSeparator = false)]
        public string BatchNumber { get; set; }

        [EcrField(Ordinal = 9, Length = 6, UseFieldSeparator = false)]
        public string TransactionDate { get; set; }

        /// <summary>
        /// Unlike the fixed fields before it, this one leaves UseFieldSeparator at its attribute
        /// default.
        /// </summary>
        [EcrField(Ordinal = 10, Length = 6)]
        public string TransactionTime { get; set; }

        /// <summary>
        /// The multiplier of 2 matches the gap to ordinal 13. The same pairing holds for 17 to 20,
        /// 23 to 30 and 30 to 32, so keep each multiplier and the next ordinal in step.
        /// </summary>
        [EcrField(Ordinal = 11, FieldSeparatorMultiplier = 2)]
        public string TransactionAmount1 { get; set; }

        [EcrField(Ordinal = 13)]
        public string AmountExponent { get; set; }

        [EcrField(Ordinal = 14)]
        public string AmountCurrency { get; set; }

        [EcrField(Ordinal = 15)]
        public string CardDataSource { get; set; }

        /// <summary>
        /// JsonIgnore keeps the card number out of the CardExtraInfo JSON built in
        /// ToPaymentGatewayTransaction, though it is still copied into CardId.
        /// </summary>
        [EcrField(Ordinal = 16)]
        [JsonIgnore]
        public string CardNumber { get; set; }

        [EcrField(Ordinal = 17, FieldSeparatorMultiplier = 3)]
        [JsonIgnore]
        public string ExpirationDate { get; set; }

        [EcrField(Ordinal = 20)]
        public string AuthorizationCode { get; set; }

        [EcrField(Ordinal = 21)]
        public string TIDNumber { get; set; }

        [EcrField(Ordinal = 22)]
        public string MIDNumber { get; set; }

        [EcrField(Ordinal = 23, FieldSeparatorMultiplier = 7)]
        public string CompanyName { get; set; }

        [EcrField(Ordinal = 30, FieldSeparatorMultiplier = 2)]
        public string DisplayMessage { get; set; }

        [EcrField(Ordinal = 32)]
        public string InputData { get; set; }

        [EcrField(Ordinal = 33)]
        public string EMVData { get; set; }

        [EcrField(Ordinal = 34)]
        public string SignatureLinePrintFlag { get; set; }

        [EcrField(Ordinal = 35)]
        public string AcquiererName { get; set; }

        [EcrField(Ordinal = 40)]
        public string MoreMessagesFlag { get; set; }

        [EcrField(Ordinal = 41)]
        public string InstallmentsNumber { get; set; }

        [EcrField(Ordinal = 42)]
        public string FullReponseCode { get; set; }

        [EcrField(Ordinal = 43)]
        public string TransactionStatus { get; set; }

        [EcrField(Ordinal = 44)]
        public string SPDHTerminalTotals { get; set; }

        [EcrField(Ordinal = 45)]
        public string SPDHHostTotals { get; set; }

        /// <summary>
        /// Excluded from the CardExtraInfo JSON and never copied into the result.
        /// </summary>
        [EcrField(Ordinal = 46)]
        [JsonIgnore]
        public string PINBlock { get; set; }

        [EcrField(Ordinal = 47)]
        public string CardholderName { get; set; }

        [EcrField(Ordinal = 48)]
        public string RRN { get; set; }

        [EcrField(Ordinal = 49)]
        public string PINFlag { get; set; }

        [EcrField(Ordinal = 50)]
        public string TransactionAmount2 { get; set; }

        [EcrField(Ordinal = 51)]
        public string PayservicesData { get; set; }

        [EcrField(Ordinal = 52)]
        public string AvailableBalance { get; set; }

        [EcrField(Ordinal = 53)]
        public string OfflineCryptogram { get; set; }

        [EcrField(Ordinal = 54)]
        public string LoyaltyData { get; set; }

        [EcrField(Ordinal = 55)]
        public string FormattedTextToPrint { get; set; }

        [EcrField(Ordinal = 56)]
        public string DCCNumber { get; set; }

        [EcrField(Ordinal = 57)]
        public string DCCProvider { get; set; }

        [EcrField(Ordinal = 58)]
        public string DCCExchangeRate { get; set; }

        [EcrField(Ordinal = 59)]
        public string DCCExchangeRateDate { get; set; }
        
        [EcrField(Ordinal = 60)]
        public string DCCMarkUpPercent { get; set; }
        
        [EcrField(Ordinal = 61)]
        public string DCCAmount { get; set; }
        
        [EcrField(Ordinal = 62)]
        public string DCCDisclaimer { get; set; }
        
        [EcrField(Ordinal = 63)]
        public string DCCStatus { get; set; }
        
        [EcrField(Ordinal = 64)]
        public string DCCCurrencySymbol { get; set; }
        
        [EcrField(Ordinal = 65)]
        public string InstantPaymentReference { get; set; }
        
        [EcrField(Ordinal = 66)]
        public string PersonalVehicleCardData { get; set; }
        
        [EcrField(Ordinal = 67)]
        public string MifareCardType { get; set; }
        
        [EcrField(Ordinal = 68)]
        public string MifareCardUID { get; set; }
        
        [EcrField(Ordinal = 69)]
        public string F4GCode { get; set; }
        
        [EcrField(Ordinal = 70)]
        public string Radcom { get; set; }
        
        [EcrField(Ordinal = 71)]
        public string AcquirerID { get; set; }
        
        [EcrField(Ordinal = 72)]
        public string TransactionID { get; set; }
        
        [EcrField(Ordinal = 73)]
        public string CreditType { get; set; }
        
        [EcrField(Ordinal = 74)]
        public string InstallmentsDelay { get; set; }
        
        [EcrField(Ordinal = 75)]
        public string SPDHSequanceNumber { get; set; }

        /// <summary>
        /// logger may be null, in which case nothing is logged; pos must not be null. Missing or
        /// unparsable amounts, installments and date leave the matching result property unset, but
        /// an unknown TransactionType throws.
        /// </summary>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int terminalId, EcrSdkLogFactory logger)
        {
            if (logger != null)
                logger.Invoke(
                    EcrSdkLogLevel.Debug,
                    nameof(ZalsatecResponse) + "." + nameof(ToPaymentGatewayTransaction) );

            // CompanyName is trimmed without a null check, so a null CompanyName makes this
            // initializer throw NullReferenceException.
            var result = new PaymentGatewayTransaction()
            {
                CardId = CardNumber,//DINA-2 ostatak karticnog broja (zadnjih 2 cifre)
                CardCompanyName = CompanyName.Trim(),
                CardExpiration = ExpirationDate,
                PosId = pos.Id,
                TerminalId = terminalId,
                PaymentGatewayDeviceId = this.TerminalID,
                TransactionNumberString = this.TransactionNumber,
                AccountingPeriod = this.BatchNumber,
                TransactionSequence = this.SequentialNumber,
                ActId = this.MIDNumber,
            };

            // Amounts arrive as whole minor units, so 12345 becomes 123.45. If the text does not
            // parse, Amount is left unset rather than failing the conversion.
            if (!                   string.IsNullOrEmpty(TransactionAmount1))
            {
                decimal amount;
                if( decimal.TryParse(TransactionAmount1, out amount) )
                {
                    result.Amount = amount / (decimal)100;
                }
            }

            if (!                   string.IsNullOrEmpty(TransactionAmount2))
            {
                decimal tipAmount;
                if( decimal.TryParse(TransactionAmount2, out tipAmount) )
                {
                    result.TipAmount = tipAmount / (decimal)100;
                }
                // A tip that parses to zero, such as 000, is stored as null so the result shows no
                // tip at all.
                if (result.TipAmount == 0)
                    result.TipAmount = null;
            }

            if (!                   string.IsNullOrEmpty(InstallmentsNumber))
            {
                int installmentsNumber;
                // The TryParse result is ignored. Text that fails to parse leaves 0, which becomes
                // null just as an explicit 00 does, while 03 gives 3.
                int.TryParse(InstallmentsNumber, out installmentsNumber);
                result.InstallmentsNumber = installmentsNumber == 0 ? null : (int?)installmentsNumber;
            }

            result.AuthorizationCode = AuthorizationCode;

            DateTime transactionDateTime;
            // Date and time are joined with a space and read as yyMMdd HHmmss in the invariant
            // culture. If either part is missing or malformed, DateTime stays unset.
            if( DateTime.TryParseExact(
                TransactionDate + " " + TransactionTime,
                "yyMMdd HHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None,
                out transactionDateTime))
            {
                result.DateTime = transactionDateTime;
            }

            // This serializes the response, not the result, so its position relative to the later
            // assignments does not matter. The JsonIgnore fields are omitted.
            result.CardExtraInfo = JsonConvert.SerializeObject(this);

            //Add information about DCC
            if( !                   DCCAmount.IsNullOrEmpty())
            {
                decimal dccAmount;
                if( decimal.TryParse(DCCAmount, out dccAmount))
                {
                    result.DccAmount = (dccAmount / (decimal)100);
                    result.DccExchangeRate = DCCExchangeRate;
                    result.DccNote = DCCDisclaimer;
                    result.ForeignCurrency = this.DCCCurrencySymbol;
                }
            }
            
            // The constant name that ReflectionHelper.FindConstantName returns for this flag among
            // the TransactionFlags constants is joined to the raw flag with a pipe.
            var transactionResultInfo = ReflectionHelper.FindConstantName<string>(
                typeof(TransactionFlags),
                this.TransactionFlag);
            result.TransactionResultInfo = string.Format( "{0}|{1}", transactionResultInfo, this.TransactionFlag);
            
            // The display message becomes the disclaimer and is logged at debug level, giving a
            // second entry after the one written on entry.
            result.TransactionDisclaimer = string.Format("{0}", this.DisplayMessage);
            if (logger != null)
                logger.Invoke(
                    EcrSdkLogLevel.Debug,
                    result.TransactionDisclaimer );

            // Only 01 (sale) and 10 (storno) are accepted. Any other value, including null, throws
            // NotSupportedException and discards the partly built result.
            switch(this.TransactionType)
            {
                case ( "01" ) :    //Sale
                    result.TransactionType = PaymentGatewayTransactionType.Sale;
                    break;
                case ( "10"):
                    result.TransactionType = PaymentGatewayTransactionType.Storno;
                    break;
                default:
                    throw new NotSupportedException();
            }

            // Both approved flags map to Success and the cancel flag maps to CanceledByUser. Every
            // other flag, including null or an unknown code, counts as AuthorizationFailed.
            switch(this.TransactionFlag)
            {
                case ( TransactionFlags.ApprovedOffline ) :
                case ( TransactionFlags.ApprovedOnline ) :
                    result.TransactionResult = PaymentGatewayResultCode.Success;
                    break;


                case ( TransactionFlags.Canceled ) :
                    result.TransactionResult = PaymentGatewayResultCode.CanceledByUser;
                    break;

                default:
                    result.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    break;
            }   

            // SignatureRequired is the string 0, so only a flag of exactly 0 sets
            // RequiresSignature; 1, null or any other value gives false.
            result.RequiresSignature =
                this.SignatureLinePrintFlag == SignatureLinePrintFlags.SignatureRequired;

            // Single-letter source codes are matched case-sensitively: C is contactless, K
            // keyboard, M magnetic stripe and S smart card. Any other value, including null,
            // leaves CardDataSource at its default.
            if(this.CardDataSource == "C")
            {
                result.CardDataSource = PaymentGatewayCardDataSource.Contactless;
            }
            else if(this.CardDataSource == "K")
            {
                result.CardDataSource = PaymentGatewayCardDataSource.Keyboard;
            }
            else if(this.CardDataSource == "M")
            {
                result.CardDataSource = PaymentGatewayCardDataSource.MagneticStripe;
            }
            else if(this.CardDataSource == "S")
            {
                result.CardDataSource = PaymentGatewayCardDataSource.SmartCard;
            }

            return result;
        }
    }
}
