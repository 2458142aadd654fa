using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Messaging;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging
{
    /// <summary>
    /// Response message from a BPayment terminal. Each property maps to a wire field through its
    /// EcrField ordinal. Ordinals 1–9 are fixed-width with no field separator. From ordinal 10 on,
    /// fields are separator-delimited, and some use a separator multiplier.
    /// </summary>
    public class BPaymentResponse : IBPaymentResponse
    {
        public BPaymentResponse()
        {
            // Default message identifier for this response type. A parsed incoming message may
            // overwrite it.
            Identifier = "10";
        }

        /// <summary>
        /// FH – message identifier ASCII striu
        /// </summary>
        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
        public string Identifier { get; set; }

        /// <summary>
        /// Terminal ID AN7 max striu
        /// </summary>
        [EcrField(Ordinal = 2, Length = 2, UseFieldSeparator = false)]
        public string TerminalID { get; set; }

        /// <summary>
        /// Source ID, this identifies the source of the message. AN3 max striu
        /// </summary>
        [EcrField(Ordinal = 3, Length = 2, UseFieldSeparator = false)]
        public string SourceID { get; set; }

        /// <summary>
        /// Sequential number provided by the POS or the default (when ECR ID = 0000).
        /// Response should contain the same entry as the request. an4
        /// </summary>
        [EcrField(Ordinal = 4, Length = 4, UseFieldSeparator = false)]
        public string SequentialNumber { get; set; }

        /// <summary>
        /// Provided by the POS. AN2 01 Sale
        /// </summary>
        [EcrField(Ordinal = 5, Length = 2, UseFieldSeparator = false)]
        public string TransactionType { get; set; }

        /// <summary>
        /// Provided by the POS.  Shows the status of the transaction. Transaction flow outline describes the flag meaning in more detail. AN2 
        /// </summary>
        [EcrField(Ordinal = 6, Length = 2, UseFieldSeparator = false)]
        public string TransactionFlag { get; set; }

        /// <summary>
        /// Returned by the Host. AN6
        /// </summary>
        [EcrField(Ordinal = 7, Length = 6, UseFieldSeparator = false)]
        public string TransactionNumber { get; set; }

        /// <summary>
        /// Sent by the Host. AN4
        /// </summary>
        [EcrField(Ordinal = 8, Length = 4, UseFieldSeparator = false)]
        public string BatchNumber { get; set; }

        /// <summary>
        /// Format ‘YYMMDD’ in string returned from the Host. AN6
        /// </summary>
        [EcrField(Ordinal = 9, Length = 6, UseFieldSeparator = false)]
        public string TransactionDate { get; set; }

        /// <summary>
        /// Format ‘hhmmss’ in string returned from the Host.AN6
        /// </summary>
        [EcrField(Ordinal = 10, Length = 6)]
        public string TransactionTime { get; set; }

        /// <summary>
        /// ID – Must be always displayed
        /// Transaction amount – Must be always displayed
        /// 
        /// Shows approved amount from Host
        ///  AN,12
        /// </summary>
        [EcrField(Ordinal = 11, FieldSeparatorMultiplier = 2)]
        public string TransactionAmount1 { get; set; }

        /// <summary>
        /// The currency exponent (number of decimal). AN 1 2 …
        /// </summary>
        [EcrField(Ordinal = 12)]
        public string AmountExponent { get; set; }

        /// <summary>
        /// ISO 4217 AN3
        /// </summary>
        [EcrField(Ordinal = 13)]
        public string AmountCurrency { get; set; }

        /// <summary>
        /// The terminal shall record the type of card data capture M Mag Stripe (includes Manual & Proximity) C Chip/Contactless Smart Card or (must be implemented) K Keyboard S Mag Stripe (backup of chip) AN,1
        /// </summary>
        [EcrField(Ordinal = 14)]
        public string CardDataSource { get; set; }

        /// <summary>
        /// Card number
        /// </summary>
        [EcrField(Ordinal = 15)]
        [JsonIgnore]
        public string CardNumber { get; set; }

        /// <summary>
        /// Expiration Date YYMM format
        /// 
        /// Masked card number. Always displayed on the terminal.
        /// AN,20
        /// </summary>
        [EcrField(Ordinal = 16, FieldSeparatorMultiplier = 3)]
        [JsonIgnore]
        public string ExpirationDate { get; set; }

        /// <summary>
        /// .Authorization code
        /// 
        /// Additional service Id or Cashback amount
        /// Cashback amount in inquiry card balance for types loyalty cards (inquiry card balance returns balance for 1st and 2nd account into OutBalance2 field) 
        /// AN,12
        /// </summary>
        [EcrField(Ordinal = 17)]
        public string AuthorizationCode { get; set; }

        /// <summary>
        /// Terminal ID AN,8
        /// </summary>
        [EcrField(Ordinal = 18)]
        public string TIDNumber { get; set; }

        /// <summary>
        /// .Merchant ID AN,15
        /// </summary>
        [EcrField(Ordinal = 19)]
        public string MIDNumber { get; set; }

        /// <summary>
        /// .Card issuer company description
        /// 
        /// Loyalty card additional field 1.
        /// AN,75
        /// </summary>
        [EcrField(Ordinal = 20, FieldSeparatorMultiplier = 7)]
        public string CompanyName { get; set; }
        /// <summary>
        /// ..Final response. Last line must be “Transaction Approved” or “Transaction Failed”.
        /// 
        /// Loyalty card additional field 2
        /// also to display when FullResponseCode is 0.
        /// AN,75
        /// </summary>
        [EcrField(Ordinal = 21, FieldSeparatorMultiplier = 2)]
        public string DisplayMessage { get; set; }

        /// <summary>
        /// .Date and time of card captured in format ‘YYMMDDHHmmss’. AN,12
        /// </summary>
        [EcrField(Ordinal = 22)]
        public string InputDate { get; set; }

        /// <summary>
        /// Chip card data. Binary in hex (can include ‘FS’ separated subfields)
        /// 
        /// Provides data to be printed on receipt. Section 8.3 explains more.
        /// AN
        /// </summary>
        [EcrField(Ordinal = 23)]
        public string EMVData { get; set; }

        /// <summary>
        /// 0 – Printing of signature line is required
        /// 1 – Merchant should NOT print a signature line. There is no need for signature.
        /// (in case of EMV or NFC Card Data Source chip/contactless collects PIN or AID declares “no cvm”).
        /// </summary>
        [EcrField(Ordinal = 24)]
        public string SignatureLinePrintFlag { get; set; }

        [EcrField(Ordinal = 25)]
        public string SettlementBatchStatusInfo { get; set; }

        /// <summary>
        /// Boolean, indicated if POS asked SPDH messages for
        /// 
        /// printing.
        /// 0 - POS expects no printing and partial information
        /// 
        /// (TransactionAmount, ForAmount and FullResponse has
        /// 
        /// less data in this case).
        /// 1 - POS expects complete information and printing
        /// AN,1
        /// </summary>
        [EcrField(Ordinal = 26)]
        public string MoreMessagesFlag { get; set; }

        /// <summary>
        /// AN,2
        /// </summary>
        [EcrField(Ordinal = 27)]
        public string InstallmentsNumber { get; set; }

        /// <summary>
        /// Full host reponse code.
        /// AN,3
        /// 
        /// The POS is not provided with this ID. The POS must use the TransactionFlag to determine the relevant operation. This is vital on storno, pre authorization or settlement to know the context for displaying.
        /// AN,2       
        /// </summary>
        [EcrField(Ordinal = 28)]
        public string FullResponseCode { get; set; }

        /// <summary>
        /// Translated host response code(if host responds with full response).
        /// Already translated in matching language.
        /// AN
        /// 
        /// Has to be ID of message that POS should display to customer
        /// according to specific language chosen automatically or manually.
        /// AN75
        /// </summary>
        [EcrField(Ordinal = 29)]
        public string TransactionStatus { get; set; }

        /// <summary>
        /// Separated by FS:
        /// 
        ///           i. <Number of Credits 1>
        ///          ii. <Sum Credits 1>
        ///         iii. <Number of Debits 1>
        ///          iv. <Sum Debits 1>
        ///           v. <Number of TIPS Credits 1>
        ///          vi. <Sum TIPS Credits 1>
        ///         vii. <Number of Cashback 1>
        ///        viii. <Sum Cashback 1>
        ///          ix. <Number of Cancelations 1>
        ///           x. <Sum Cancelations 1>
        /// 
        /// AN187
        /// </summary>
        [EcrField(Ordinal = 30)]
        public string SPDHTerminalTotals { get; set; }

        /// <summary>
        /// Separated by FS:
        /// 
        ///           i. <Number of Credits 1>
        ///          ii. <Sum Credits 1>
        ///         iii. <Number of Debits 1>
        ///          iv. <Sum Debits 1>
        ///           v. <Number of TIPS Credits 1>
        ///          vi. <Sum TIPS Credits 1>
        ///         vii. <Number of Cashback 1>
        ///        viii. <Sum Cashback 1>
        ///          ix. <Number of Cancelations 1>
        ///           x. <Sum Cancelations 1>
        /// 
        /// AN187
        /// </summary>
        [EcrField(Ordinal = 31)]
        public string SPDHHostTotals { get; set; }

        /// <summary>
        /// Shall be returned if is requested with last element of command
        ///  
        /// AN16
        /// </summary>
        [EcrField(Ordinal = 32)]
        [JsonIgnore]
        public string PINBlock { get; set; }

        /// <summary>
        /// Card holder name. Loyalty card additional field 2
        /// 
        /// Shall be returned if specific service type response expects it
        /// (Balance inquiry)
        /// AN,75
        /// </summary>
        [EcrField(Ordinal = 33)]
        public string CardHolderName { get; set; }

        /// <summary>
        /// Retrieval Reference Number
        /// AN,12
        /// </summary>
        [EcrField(Ordinal = 34)]
        public string RRN { get; set; }

        /// <summary>
        /// Flag about PIN usage during payment
        /// 0 – pin was not entered
        /// 1 – pin was entered and is OK
        /// 2 – pin was entered and is not OK
        /// 
        /// Shall be returned if specific service type response expects it
        /// (pin change, cashin response)
        /// 
        /// Returns one of card existing balances.Key for return value is
        /// BalanceCurrencyCode. 
        /// AN,12
        /// </summary>
        [EcrField(Ordinal = 35)]
        public string PINFlag { get; set; }

        /// <summary>
        /// Shall be returned if specific service type response expects it
        /// (Purchase Cashback). Contains cashback amount
        /// AN,12
        /// </summary>
        [EcrField(Ordinal = 36)]
        public string TransactionAmount2 { get; set; }

        /// <summary>
        /// Shall be returned if specific service type response expects it
        /// For Debit how many
        /// AN,600
        /// </summary>
        [EcrField(Ordinal = 37)]
        public string PayservicesData { get; set; }

        /// <summary>
        /// Shall be returned if specific service type response expects it
        /// For Debit how many
        /// AN,600
        /// </summary>
        [EcrField(Ordinal = 38)]
        public string AvailableBalance { get; set; }


        /// <summary>
        /// Online/Offline/EMV 8A offline denial
        /// AN,600
        /// </summary>
        [EcrField(Ordinal = 39)]
        public string OfflineCryptogram { get; set; }

        /// <summary>
        /// Data for loyalty
        /// AN,500
        /// </summary>
        [EcrField(Ordinal = 40)]
        public string LoyaltyData { get; set; }

        /// <summary>
        /// Formatted string that will contain complete text that need printing.
        /// </summary>
        [EcrField(Ordinal = 41)]
        public string FormattedTextToPrint { get; set; }

        /// <summary>
        /// Converts the response to a PaymentGatewayTransaction.
        /// </summary>
        /// <returns>PaymentGatewayTransaction created from this response</returns>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int terminalId, EcrSdkLogFactory logFactory = null)
        {
            // Marks entry into the mapping so that later log lines in this method can be tied to
            // it.
            logFactory?.Invoke(EcrSdkLogLevel.Information, $"{nameof(BPaymentResponse)}.{nameof(ToPaymentGatewayTransaction)}");
            
            // Map BPaymentResponse properties to a generic, bank-independent PaymentGatewayTransaction
            var transaction = new PaymentGatewayTransaction()
            {
                AuthorizationProvider = PaymentGatewayType.BPayment,
                TransactionId = this.TransactionNumber,
                TransactionSequence = this.SequentialNumber,
                AuthorizationCode = this.AuthorizationCode,
                TransactionNumberString = this.RRN,
                CardId = this.CardNumber,
                CardCompanyName = this.CompanyName.Trim(),
                CardExpiration = this.ExpirationDate,
                ActId = this.MIDNumber,
                PaymentGatewayDeviceId = this.TIDNumber,
                PosId = pos.Id,
                TerminalId = terminalId,
                AccountingPeriod = this.BatchNumber,
                CardExtraInfo = JsonConvert.SerializeObject(this)
            };

            // An empty or null amount leaves Amount at its default instead of failing. A non-empty
            // value that is not numeric makes decimal.Parse throw out of this method, because the
            // call is not caught.
            if (!string.IsNullOrEmpty(this.TransactionAmount1))
            {
                // The amount arrives in minor units with two decimals, so "000000001250" becomes
                // 12.50.
                transaction.Amount = decimal.Parse(this.TransactionAmount1) / 100.00m;
            }

            // AID extraction from the EMV TLV data is best effort. Any parse failure is only
            // logged, and the transaction is still returned with AID unset.
            if (!string.IsNullOrEmpty(this.EMVData))
            {
                // tag '9F06'
                try
                {
                    var tlvList = Tlv.ParseTlv(this.EMVData);
                    // Tag 9F06 (terminal application identifier) is preferred. Tag 84 (dedicated
                    // file name) is the fallback. If neither is present, AID stays unset.
                    var tlvAid = tlvList.FirstOrDefault(x => x.HexTag == "9F06") ?? tlvList.FirstOrDefault(x => x.HexTag == "84");
                    if (tlvAid != null)
                        transaction.AID = tlvAid.HexValue;
                }
                catch (Exception ex)
                {
                    // The exception is logged and not rethrown, so bad EMV data never blocks the
                    // payment mapping.
                    logFactory?.Invoke(EcrSdkLogLevel.Error, $"Error parsing EMV Data: {ex}", ex);
                }
            }

            // Date and time are joined with a single space to match the "yyMMdd HHmmss" pattern.
            // If either part is missing or malformed, parsing fails quietly and DateTime keeps its
            // default. The two-digit year is resolved by the invariant culture's calendar.
            if (DateTime.TryParseExact(this.TransactionDate + " " + this.TransactionTime, @"yyMMdd HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tdate))
            {
                transaction.DateTime = tdate;
            }

            // Translate transaction flags into something plain text
            var flagName = ReflectionHelper.FindConstantName<string>(typeof(TransactionFlags), TransactionFlag);
            // The result info always has four pipe-separated parts in this fixed order: flag
            // constant name, raw flag, status text, host response code. Empty parts still keep
            // their separators.
            transaction.TransactionResultInfo = $"{flagName}|{TransactionFlag}|{TransactionStatus}|{FullResponseCode}";
            transaction.TransactionDisclaimer = DisplayMessage;

            // This JSON copy is taken after all the fields above are filled. CardNumber,
            // ExpirationDate and PINBlock are left out of it by their JsonIgnore attributes.
            transaction.CardExtraInfo = JsonConvert.SerializeObject(this);

            // The display message is logged as well, because it carries the terminal's final
            // approved or failed text.
            logFactory?.Invoke(EcrSdkLogLevel.Information, transaction.TransactionDisclaimer);
                        
            // Only "01" (sale) and "10" (storno) are mapped. Any other code, or null, leaves
            // TransactionType at its default.
            switch (this.TransactionType)
            {
                case "01":
                    // sale
                    transaction.TransactionType = PaymentGatewayTransactionType.Sale;
                    break;
                case "10":
                    // storno/cancel
                    transaction.TransactionType = PaymentGatewayTransactionType.Storno;
                    break;
            }

            // Flags "01" and "02" count as success. Every other value, including null or empty, is
            // reported as AuthorizationFailed.
            switch (this.TransactionFlag)
            {
                case "02":
                case "01":
                    transaction.TransactionResult = PaymentGatewayResultCode.Success;
                    break;
                default:
                    transaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    break;
            }
                                    
            // A null or unexpected flag compares unequal, so RequiresSignature is false unless the
            // flag exactly matches SignatureRequired.
            transaction.RequiresSignature = this.SignatureLinePrintFlag == SignatureLinePrintFlags.SignatureRequired;

            // The source codes are compared exactly and case-sensitively. Any code other than C,
            // K, M or S leaves CardDataSource at its default.
            if (this.CardDataSource == "C")
                transaction.CardDataSource = PaymentGatewayCardDataSource.Contactless;
            
            if (this.CardDataSource == "K")
                transaction.CardDataSource = PaymentGatewayCardDataSource.Keyboard;

            if (this.CardDataSource == "M")
                transaction.CardDataSource = PaymentGatewayCardDataSource.MagneticStripe;

            if (this.CardDataSource == "S")
                transaction.CardDataSource = PaymentGatewayCardDataSource.SmartCard;
            
            return transaction;
        }
    }
}
