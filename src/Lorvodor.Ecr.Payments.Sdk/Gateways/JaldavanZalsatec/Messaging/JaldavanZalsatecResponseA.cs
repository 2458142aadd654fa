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
     /// Max 564 Bytes
     /// </summary>
     /// <remarks>
     /// Imported from Jaldavan Zalsatec's EFT 1.0 Protocol specification
     /// </remarks>
     public class JaldavanZalsatecResponseA : IJaldavanZalsatecResponse
     {
         public JaldavanZalsatecResponseA()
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
         /// Transaction amount 1 in ECR default currency
         /// </summary>
         [EcrField(Ordinal = 11)]
         public String TransactionAmount1 { get; set; }

         /// <summary>
         /// Transaction amount 2 in terminal default currency
         /// </summary>
         [EcrField(Ordinal = 12)]
         public String TransactionAmount2 { get; set; }

         /// <summary>
         /// Numericaly ISO 4217 currency exponent
         /// </summary>
         [EcrField(Ordinal = 13)]
         public String AmountExponent { get; set; }

         /// <summary>
         /// Numericaly  ISO 4217 currency
         /// </summary>
         [EcrField(Ordinal = 14)]
         public String AmountCurrency { get; set; }

         /// <summary>
         /// Card data source
         /// </summary>
         [EcrField(Ordinal = 15)]
         public String CardDataSource { get; set; }

         /// <summary>
         /// Card number
         /// </summary>
         [EcrField(Ordinal = 16)]
         [JsonIgnore]
         public String CardNumber { get; set; }

         /// <summary>
         /// Card expiration date
         /// </summary>
         [EcrField(Ordinal = 17)]
         [JsonIgnore]
         public String ExpirationDate { get; set; }

         /// <summary>
         /// ISO2 card data
         /// </summary>
         [EcrField(Ordinal = 18)]
         [JsonIgnore]
         public String ISO2_CardData { get; set; }

         /// <summary>
         /// ISO1 & ISO3 card data
         /// </summary>
         [EcrField(Ordinal = 19)]
         [JsonIgnore]
         public String ISO1_ISO3_CardData { get; set; }

         /// <summary>
         /// Authorization code
         /// </summary>
         [EcrField(Ordinal = 20)]
         public String AuthorizationCode { get; set; }

         /// <summary>
         /// TID number, 8 Bytes
         /// </summary>
         [EcrField(Ordinal = 21)]
         public String TIDNumber { get; set; }

         /// <summary>
         /// MID number,15 Bytes
         /// </summary>
         [EcrField(Ordinal = 22)]
         public String UIDNumber { get; set; }

         /// <summary>
         /// Card brand
         /// </summary>
         [EcrField(Ordinal = 23)]
         public String CompanyName { get; set; }

         /// <summary>
         /// Transaction type human readable name
         /// </summary>
         [EcrField(Ordinal = 24)]
         public String TransactionTypeText { get; set; }

         /// <summary>
         /// Currency symbol in case of user member card
         /// </summary>
         [EcrField(Ordinal = 25)]
         public String CurrencySymbol { get; set; }

         /// <summary>
         /// Merchant name on slip
         /// </summary>
         [EcrField(Ordinal = 26)]
         public String MerchantName { get; set; }

         /// <summary>
         /// Merchant address on slip
         /// </summary>
         [EcrField(Ordinal = 27)]
         public String MerchantAddress { get; set; }

         /// <summary>
         /// Debit/credit messages on slip
         /// </summary>
         [EcrField(Ordinal = 28)]
         public String DebitCreditMessage { get; set; }

         /// <summary>
         /// Footer label
         /// </summary>
         [EcrField(Ordinal = 29)]
         public String Footer { get; set; }

         /// <summary>
         /// Display message
         /// </summary>
         [EcrField(Ordinal = 30)]
         public String DisplayMessage { get; set; }

         /// <summary>
         /// Hot List number for HOT card
         /// </summary>
         [EcrField(Ordinal = 31)]
         public String HotListNumber { get; set; }

         /// <summary>
         /// Wrapper response for binary value E9
         /// </summary>
         [EcrField(Ordinal = 32)]
         public String Commission { get; set; }

        /// <summary>
        /// Maps this response onto a PaymentGatewayTransaction. Fields are copied as received,
        /// except the amount, the date and the result. A transaction type other than "01" or "10"
        /// throws NotSupportedException after the other fields are filled, so the caller gets no
        /// transaction back.
        /// </summary>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int TerminalId)
        {
            PaymentGatewayTransaction paymentGatewayTransaction = new PaymentGatewayTransaction();
            paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType.JaldavanZalsatec;
            // Here the number and sequence go to TransactionId and EcrSequence.
            // JaldavanZalsatecResponseB puts the same fields in TransactionNumberString and
            // TransactionSequence.
            paymentGatewayTransaction.TransactionId = TransactionNumber;
            paymentGatewayTransaction.EcrSequence = SequentialNumber;
            // A null or empty amount leaves Amount at its default. Any other non-numeric text
            // makes decimal.Parse throw.
            if (!String.IsNullOrEmpty(TransactionAmount1))
            {
                // The amount arrives in hundredths, so "001250" becomes 12.50. The divisor is
                // fixed at 100, and AmountExponent is not read.
                paymentGatewayTransaction.Amount = decimal.Parse(TransactionAmount1) / 100;
            }
            paymentGatewayTransaction.AuthorizationCode = AuthorizationCode;
            paymentGatewayTransaction.CardId = CardNumber;
            paymentGatewayTransaction.CardCompanyName = CompanyName;
            paymentGatewayTransaction.CardExpiration = ExpirationDate;
            // pos must not be null.
            paymentGatewayTransaction.PosId = pos.Id;
            // The caller's TerminalId is stored here, not the two-character TerminalID field of
            // the message.
            paymentGatewayTransaction.TerminalId = TerminalId;
            // CardExtraInfo holds this response as JSON. Properties marked JsonIgnore are left
            // out: the card number, expiry date and track data.
            paymentGatewayTransaction.CardExtraInfo = JsonConvert.SerializeObject(this);
            DateTime dt;
            // Date and time are joined with a space to match the format, so time "143005" reads as
            // 14:30:05. If either part is missing or malformed, DateTime is left unset and nothing
            // throws.
            if (DateTime.TryParseExact(this.TransactionDate + " " + this.TransactionTime, "yyMMdd HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                paymentGatewayTransaction.DateTime = dt;
            // Looks up the name of the TransactionFlags constant whose value equals the flag. The
            // result is stored as "name|flag".
            string resultInfo = ReflectionHelper.FindConstantName<string>(typeof(TransactionFlags), TransactionFlag);
            paymentGatewayTransaction.TransactionResultInfo = String.Format("{0}|{1}", resultInfo, TransactionFlag);
            paymentGatewayTransaction.TransactionDisclaimer = DisplayMessage;
            paymentGatewayTransaction.CardExtraInfo = JsonConvert.SerializeObject(this);

            // Only sale ("01") and storno ("10") are mapped. The switch compares the raw code, so
            // a padded or null value falls to the default and throws.
            switch (this.TransactionType)
            {
                case "01":
                    paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
                    break;

                case "10":
                    paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
                    break;

                default:
                    throw new NotSupportedException("Unsupported transaction type: " + this.TransactionType);
            }

            // Flags "01" and "02" count as success. Every other flag, including null, is reported
            // as AuthorizationFailed, and the raw flag stays visible in TransactionResultInfo.
            switch (TransactionFlag)
            {
                case "02":
                case "01":
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.Success;
                    break;

                default:
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    break;
            }
            return paymentGatewayTransaction;
        }
    }
 }
