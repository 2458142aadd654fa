 using System;
 using System.Collections.Generic;
 using System.Globalization;
 using System.Linq;
 using Lorvodor.Ecr.Payments.Sdk.Attributes;
 using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Models;

 namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging
 {
     /// <summary>
     /// Response to a request message, the Identifier = “10”
     /// Max 702 Bytes
     /// </summary>
     /// <remarks>
     /// Imported from Jaldavan Zalsatec's EFT 1.0 Protocol specification
     /// </remarks>
     public class JaldavanZalsatecResponseB : IJaldavanZalsatecResponse
     {
         /// <summary>
         /// Presets Identifier to "10". JaldavanZalsatecResponseA uses the same identifier, so the
         /// identifier alone does not tell the two layouts apart.
         /// </summary>
         public JaldavanZalsatecResponseB()
         {
             Identifier = "10";
         }

         /// <summary>
         /// Identifier, min=max=length=2
         /// </summary>
         [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
         public String Identifier { get; set; }

         /// <summary>
         /// Terminal Identificator, min=max=length=2
         /// </summary>
         [EcrField(Ordinal = 2, Length = 2, UseFieldSeparator = false)]
         public String TerminalID { get; set; }

         /// <summary>
         /// Source Identificator, min=max=length=2
         /// </summary>
         [EcrField(Ordinal = 3, Length = 2, UseFieldSeparator = false)]
         public String SourceID { get; set; }

         /// <summary>
         /// Free field provided from source, min=max=length=4
         /// </summary>
         [EcrField(Ordinal = 4, Length = 4, UseFieldSeparator = false)]
         public String SequentialNumber { get; set; }

         /// <summary>
         /// Transaction type, min=max=length=2
         /// </summary>
         [EcrField(Ordinal = 5, Length = 2, UseFieldSeparator = false)]
         public String TransactionType { get; set; }

         /// <summary>
         /// Transaction flag, min=max=length=2
         /// </summary>
         [EcrField(Ordinal = 6, Length = 2, UseFieldSeparator = false)]
         public String TransactionFlag { get; set; }

         /// <summary>
         /// Transaction number, max=6
         /// </summary>
         [EcrField(Ordinal = 7, Length = 6, UseFieldSeparator = false)]
         public String TransactionNumber { get; set; }

         /// <summary>
         /// Batch number, min=max=length=4
         /// </summary>
         [EcrField(Ordinal = 8, Length = 4, UseFieldSeparator = false)]
         public String BatchNumber { get; set; }

         /// <summary>
         /// Date from terminal, min=max=length=6
         /// </summary>
         [EcrField(Ordinal = 9, Length = 6, UseFieldSeparator = false)]
         public String TransactionDate { get; set; }

         /// <summary>
         /// Time from terminal, min=max=length=6
         /// </summary>
         [EcrField(Ordinal = 10, Length = 6)]
         public String TransactionTime { get; set; }

         /// <summary>
         /// PIN Block
         /// </summary>
         [EcrField(Ordinal = 11)]
         [JsonIgnore]
         public String PINBlock { get; set; }

         /// <summary>
         /// Transaction amount 1 in ECR default currency
         /// </summary>
         [EcrField(Ordinal = 12)]
         public String TransactionAmount1 { get; set; }

         /// <summary>
         /// Transaction amount 2 in terminal default currency
         /// </summary>
         [EcrField(Ordinal = 13)]
         public String TransactionAmount2 { get; set; }

         /// <summary>
         /// Numericaly ISO 4217 currency exponent
         /// </summary>
         [EcrField(Ordinal = 14)]
         public String AmountExponent { get; set; }

         /// <summary>
         /// Numericaly  ISO 4217 currency
         /// </summary>
         [EcrField(Ordinal = 15)]
         public String AmountCurrency { get; set; }

         /// <summary>
         /// Card data source
         /// </summary>
         [EcrField(Ordinal = 16)]
         public String CardDataSource { get; set; }

         /// <summary>
         /// Card number
         /// </summary>
         [EcrField(Ordinal = 17)]
         [JsonIgnore]
         public String CardNumber { get; set; }

         /// <summary>
         /// Card expiration date
         /// </summary>
         [EcrField(Ordinal = 18)]
         public String ExpirationDate { get; set; }

         /// <summary>
         /// ISO2 card data
         /// </summary>
         [EcrField(Ordinal = 19)]
         [JsonIgnore]
         public String ISO2_CardData { get; set; }

         /// <summary>
         /// ISO1 & ISO3 card data
         /// </summary>
         [EcrField(Ordinal = 20)]
         [JsonIgnore]
         public String ISO1_ISO3_CardData { get; set; }

         /// <summary>
         /// This field has no counterpart in JaldavanZalsatecResponseA. Together with PINBlock and
         /// AuthorizationInformation, it moves the later ordinals away from that layout.
         /// </summary>
         [EcrField(Ordinal = 21)]
         public String AuthorizationSourceCode { get; set; }

         /// <summary>
         /// Authorization code
         /// </summary>
         [EcrField(Ordinal = 22)]
         public String AuthorizationCode { get; set; }

         /// <summary>
         /// Authorization code data
         /// </summary>
         [EcrField(Ordinal = 23)]
         public String AuthorizationInformation { get; set; }

         /// <summary>
         /// TID number, 8 Bytes
         /// </summary>
         [EcrField(Ordinal = 24)]
         public String TIDNumber { get; set; }

         /// <summary>
         /// MID number,15 Bytes
         /// </summary>
         [EcrField(Ordinal = 25)]
         public String UIDNumber { get; set; }

         /// <summary>
         /// Card brand
         /// </summary>
         [EcrField(Ordinal = 26)]
         public String CompanyName { get; set; }

         /// <summary>
         /// Transaction type human readable name
         /// </summary>
         [EcrField(Ordinal = 27)]
         public String TransactionTypeText { get; set; }

         /// <summary>
         /// Currency symbol in case of user member card
         /// </summary>
         [EcrField(Ordinal = 28)]
         public String CurrencySymbol { get; set; }

         /// <summary>
         /// Merchant name on slip
         /// </summary>
         [EcrField(Ordinal = 29)]
         public String MerchantName { get; set; }

         /// <summary>
         /// Merchant address on slip
         /// </summary>
         [EcrField(Ordinal = 30)]
         public String MerchantAddress { get; set; }

         /// <summary>
         /// Debit/credit messages on slip
         /// </summary>
         [EcrField(Ordinal = 31)]
         public String DebitCreditMessage { get; set; }

         /// <summary>
         /// Footer label
         /// </summary>
         [EcrField(Ordinal = 32)]
         public String Footer { get; set; }

         /// <summary>
         /// Display message
         /// </summary>
         [EcrField(Ordinal = 33)]
         public String DisplayMessage { get; set; }

         /// <summary>
         /// Hot List number for HOT card
         /// </summary>
         [EcrField(Ordinal = 34)]
         public String HotListNumber { get; set; }

         /// <summary>
         /// Visa Ticket ISO Response code
         /// </summary>
         [EcrField(Ordinal = 35)]
         public String VisaTicketISOResponseCode { get; set; }

         /// <summary>
         /// TVR value
         /// </summary>
         [EcrField(Ordinal = 36)]
         public String TVR { get; set; }

         /// <summary>
         /// TSI value
         /// </summary>
         [EcrField(Ordinal = 37)]
         public String TSI { get; set; }

         /// <summary>
         /// ARPC (cryptogram) value
         /// </summary>
         [EcrField(Ordinal = 38)]
         public String ARPC { get; set; }

         /// <summary>
         /// 00 – it is not the script. It is about the additional data for transaction
         /// When it is script, then it is number of script (01-99)
         /// </summary>
         [EcrField(Ordinal = 39)]
         public String NumberOfScripts { get; set; }

         /// <summary>
         /// Authentication status
         /// </summary>
         [EcrField(Ordinal = 40)]
         public String AuthStatus { get; set; }

         /// <summary>
         /// AID – card AID used for transaction
         /// </summary>
         [EcrField(Ordinal = 41)]
         public String AID { get; set; }

         /// <summary>
         /// Application Label – Application label
         /// </summary>
         [EcrField(Ordinal = 42)]
         public String AppLabel { get; set; }

         /// <summary>
         /// Signature required (yes=1 or no= 0)
         /// </summary>
         [EcrField(Ordinal = 43)]
         public String SignatureRequired { get; set; }

         /// <summary>
         /// CVM Results – information from the card
         /// </summary>
         [EcrField(Ordinal = 44)]
         public String CVMResults { get; set; }

         /// <summary>
         /// ATC - information from the card
         /// </summary>
         [EcrField(Ordinal = 45)]
         public String ATC { get; set; }

         /// <summary>
         /// Vehicle or Driver’s Code - read from the card application
         /// </summary>
         [EcrField(Ordinal = 46)]
         public String VehicleOrDriverCode { get; set; }

         /// <summary>
         /// Vehicle’s mileage - read from the card application
         /// </summary>
         [EcrField(Ordinal = 47)]
         public String Mileage { get; set; }

         /// <summary>
         /// Various fields – read from the card
         /// </summary>
         [EcrField(Ordinal = 48)]
         public String AdditionalInformation { get; set; }

         /// <summary>
         /// Status code – information that is currently embedded in the card service code
         /// </summary>
         [EcrField(Ordinal = 49)]
         public String StatusCode { get; set; }

        /// <summary>
        /// Maps this response onto a PaymentGatewayTransaction. Compared with
        /// JaldavanZalsatecResponseA, it also fills the device id, batch, AID, signature flag and
        /// card data source, and it reports flag "50" as a cancel by the user. An unmapped
        /// transaction type throws NotSupportedException after the other fields are set.
        /// </summary>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int TerminalId)
        {
            PaymentGatewayTransaction paymentGatewayTransaction = new PaymentGatewayTransaction();
            paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType.JaldavanZalsatec;
            paymentGatewayTransaction.CardId = CardNumber;
            // Trim removes padding around the card brand. A null CompanyName throws
            // NullReferenceException here, and the whole mapping fails.
            paymentGatewayTransaction.CardCompanyName = CompanyName.Trim();
            paymentGatewayTransaction.CardExpiration = ExpirationDate;
            paymentGatewayTransaction.PosId = pos.Id;
            paymentGatewayTransaction.TerminalId = TerminalId;
            // TerminalId above is the caller's value, while the message's own TerminalID goes to
            // PaymentGatewayDeviceId. The two names differ only in case.
            paymentGatewayTransaction.PaymentGatewayDeviceId = TerminalID;
            paymentGatewayTransaction.TransactionNumberString = TransactionNumber;
            // The batch number is stored as the accounting period.
            paymentGatewayTransaction.AccountingPeriod = BatchNumber;
            paymentGatewayTransaction.AID = AID;
            paymentGatewayTransaction.TransactionSequence = SequentialNumber;
            // UIDNumber, documented as the MID, is stored as ActId.
            paymentGatewayTransaction.ActId = UIDNumber;
            // A null or empty amount leaves Amount at its default. Any other non-numeric text
            // makes decimal.Parse throw.
            if (!String.IsNullOrEmpty(TransactionAmount1))
            {
                // The amount arrives in hundredths, so "001250" becomes 12.50. AmountExponent is
                // not read.
                paymentGatewayTransaction.Amount = decimal.Parse(TransactionAmount1) / 100;
            }
            paymentGatewayTransaction.AuthorizationCode = AuthorizationCode;
            DateTime dt;
            // If the date or time is missing or malformed, DateTime stays unset and nothing
            // throws.
            if (DateTime.TryParseExact(this.TransactionDate + " " + this.TransactionTime, "yyMMdd HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                paymentGatewayTransaction.DateTime = dt;
            // Serialized after all fields are parsed. JsonIgnore excludes PINBlock, CardNumber and
            // the track data, while ExpirationDate is included in this layout.
            paymentGatewayTransaction.CardExtraInfo = JsonConvert.SerializeObject(this);
            string resultInfo = ReflectionHelper.FindConstantName<string>(typeof(TransactionFlags), TransactionFlag);
            // Stored as "name|flag|ISO response code". A null response code leaves the last part
            // empty: flag "05" with no code gives "name|05|".
            paymentGatewayTransaction.TransactionResultInfo = String.Format("{0}|{1}|{2}", resultInfo, TransactionFlag, VisaTicketISOResponseCode);
            paymentGatewayTransaction.TransactionDisclaimer = DisplayMessage;

            // Only "01" (sale) and "10" (storno) are accepted. Any other value, including null or
            // padded text, throws.
            switch (TransactionType)
            {
                case "01":
                    paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
                    break;

                case "10":
                    paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
                    break;

                default:
                    throw new NotSupportedException("Unsupported transaction type: " + TransactionType);
            }

            // Flags "01" and "02" mean success, and "50" means a cancel by the user. Any other
            // flag is reported as AuthorizationFailed.
            switch (TransactionFlag)
            {
                case "02":
                case "01":
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.Success;
                    break;
                case "50":
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.CanceledByUser;
                    break;
                default:
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    break;
            }
            // This is an exact string comparison with SignatureRequiredFlags.IsSignatureRequired.
            // A null or differently padded value gives false.
            paymentGatewayTransaction.RequiresSignature = SignatureRequired == SignatureRequiredFlags.IsSignatureRequired;
            // The source codes are single letters: C contactless, K keyed, M magnetic stripe, S
            // smart card. The comparison is case-sensitive. Any other value, including null,
            // leaves CardDataSource at its default.
            if (CardDataSource == "C")
            {
                paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.Contactless;
            }
            else
            {
                if (CardDataSource == "K")
                {
                    paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.Keyboard;
                }
                else
                {
                    if (CardDataSource == "M")
                    {
                        paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.MagneticStripe;
                    }
                    else
                    {
                        if (CardDataSource == "S")
                        {
                            paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.SmartCard;
                        }
                    }
                }
            }
            return paymentGatewayTransaction;
        }
    }
 }
