/*
 * Holds the 92 string fields of a transaction result tagged with identifier "010" and maps them
 * onto a PaymentGatewayTransaction. ToPaymentGatewayTransaction divides parsed amounts by 100 and
 * reads the date and time with a fixed pattern. It derives the result, card data source and
 * signature flag from code strings, and it gets the provider from the private
 * ResolvePaymentGatewayType. MerchantInfoString separately joins the merchant fields into
 * multi-line text. Fields marked JsonIgnore are left out of the JSON copy kept in CardExtraInfo.
 */
using System;
using System.Globalization;
using System.Text;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging
{
    using Lorvodor.Ecr.Payments.Sdk.Attributes;
    using Lorvodor.Ecr.Payments.Sdk.Enums;
    using Lorvodor.Ecr.Payments.Sdk.Helpers;
    using Lorvodor.Ecr.Payments.Sdk.Models;

    using Newtonsoft.Json;

    /// <summary>
    /// Ordinals run from 1 to 92 without gaps, one per property, and Identifier alone has a fixed
    /// length of 3.
    /// </summary>
    [EcrResponseIdentifier("010")]
    public class TransactionResponse
    {
        #region Fields 

        [EcrField(Ordinal = 1, Length = 3)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2)]	
        public string TerminalId { get; set; }

        [EcrField(Ordinal = 3)]	
        public string TransactionAmount1 { get; set; }

        [EcrField(Ordinal = 4)]	
        public string TransactionAmount2 { get; set; }

        [EcrField(Ordinal = 5)]	
        public string CurrencyCode { get; set; }

        [EcrField(Ordinal = 6)]	
        public string CurrencyLabel { get; set; }

        /// <summary>
        /// Ten properties carry JsonIgnore: PAN, PINBlock, Track2, Track1, EncryptedPAN,
        /// EncryptedPANKSN, PANToken, MerchantToken, TerminalAuthenticationToken and
        /// AcquirerPANToken. They are still read into this object but do not appear in
        /// CardExtraInfo. Of these, only PAN is copied to the transaction, as CardId.
        /// </summary>
        [EcrField(Ordinal = 7)]	
        [JsonIgnore]
        public string PAN { get; set; }

        [EcrField(Ordinal = 8)]	
        public string InvoiceNumber { get; set; }

        [EcrField(Ordinal = 9)]	
        public string CardExpirationDate { get; set; }

        [EcrField(Ordinal = 10)]	
        public string ApprovalCode { get; set; }

        [EcrField(Ordinal = 11)]	
        public string AuthorizationReturnCode { get; set; }

        [EcrField(Ordinal = 12)]	
        public string AuthorizationMessage { get; set; }

        /// <summary>
        /// Only the exact string "1" counts as approved; any other value, null included, leads to
        /// AuthorizationFailed and can trigger the fallback disclaimer.
        /// </summary>
        [EcrField(Ordinal = 13)]	
        public string TransactionStatus { get; set; }

        /// <summary>
        /// Read by ResolvePaymentGatewayType to choose the provider.
        /// </summary>
        [EcrField(Ordinal = 14)]	
        public string TransactionType { get; set; }

        [EcrField(Ordinal = 15)]	
        public string AuthorizationType { get; set; }

        [EcrField(Ordinal = 16)]	
        public string TransactionDate { get; set; }

        [EcrField(Ordinal = 17)]	
        public string TransactionTime { get; set; }

        [EcrField(Ordinal = 18)]	
        [JsonIgnore]
        public string PINBlock { get; set; }

        [EcrField(Ordinal = 19)]	
        public string CardName { get; set; }

        [EcrField(Ordinal = 20)]	
        public string LogicalID { get; set; }

        [EcrField(Ordinal = 21)]	
        [JsonIgnore]
        public string Track2 { get; set; }

        [EcrField(Ordinal = 22)]	
        [JsonIgnore]
        public string Track1 { get; set; }

        [EcrField(Ordinal = 23)]	
        public string BatchNumber { get; set; }

        [EcrField(Ordinal = 24)]	
        public string HostName { get; set; }

        [EcrField(Ordinal = 25)]	
        public string AuthorizationSequence { get; set; }

        [EcrField(Ordinal = 26)]	
        public string MerchantId { get; set; }

        [EcrField(Ordinal = 27)]	
        public string MerchantName { get; set; }

        [EcrField(Ordinal = 28)]	
        public string MerchantAddress1 { get; set; }

        [EcrField(Ordinal = 29)]	
        public string IsPINLocked { get; set; }

        [EcrField(Ordinal = 30)]	
        public string IsEMVTransaction { get; set; }

        [EcrField(Ordinal = 31)]	
        public string EMVAuthorizationApprovalCode { get; set; }

        [EcrField(Ordinal = 32)]	
        public string EMVApplicationidentifier { get; set; }

        [EcrField(Ordinal = 33)]	
        public string EMVCryptogram { get; set; }

        [EcrField(Ordinal = 34)]	
        public string EMVTerminalVerificationResult { get; set; }

        [EcrField(Ordinal = 35)]	
        public string EMV_CVM { get; set; }

        [EcrField(Ordinal = 36)]	
        public string CardholderVerificationMethod { get; set; }

        [EcrField(Ordinal = 37)]	
        public string EMVCryptoInfoData { get; set; }

        [EcrField(Ordinal = 38)]	
        public string EMVIssuerApplicationData { get; set; }

        [EcrField(Ordinal = 39)]	
        public string EMVUnpredictedNumber { get; set; }

        [EcrField(Ordinal = 40)]	
        public string EMVApplicationTransactionNumber { get; set; }

        [EcrField(Ordinal = 41)]	
        public string EMVTransactionType { get; set; }

        [EcrField(Ordinal = 42)]	
        public string EMVApplicationName { get; set; }

        [EcrField(Ordinal = 43)]	
        public string PINEventStatus { get; set; }

        [EcrField(Ordinal = 44)]	
        public string AdditionalCardInfo { get; set; }

        [EcrField(Ordinal = 45)]	
        public string EMV_TSI { get; set; }

        [EcrField(Ordinal = 46)]	
        public string ContactlessCardDeviceUsed { get; set; }

        [EcrField(Ordinal = 47)]	
        public string MerchantTitle { get; set; }

        [EcrField(Ordinal = 48)]	
        public string MerchantAddress2 { get; set; }

        [EcrField(Ordinal = 49)]	
        public string MerchantCity { get; set; }

        [EcrField(Ordinal = 50)]	
        public string MerchantZIP { get; set; }

        [EcrField(Ordinal = 51)]	
        public string MerchantCountry { get; set; }

        [EcrField(Ordinal = 52)]	
        public string MerchantPhone { get; set; }

        [EcrField(Ordinal = 53)]	
        public string CardIssuerMerchantId { get; set; }

        [EcrField(Ordinal = 54)]	
        public string PrintAuthorizationResult { get; set; }

        [EcrField(Ordinal = 55)]	
        public string AuthorizationResultCode { get; set; }
        
        [EcrField(Ordinal = 56)]	
        public string AuthorizationResultString { get; set; }

        [EcrField(Ordinal = 57)]	
        public string NumberOfInstalments { get; set; }

        [EcrField(Ordinal = 58)]	
        public string IsDCC { get; set; }

        [EcrField(Ordinal = 59)]	
        public string DccAmount { get; set; }

        [EcrField(Ordinal = 60)]	
        public string DccCurrencyCode { get; set; }

        [EcrField(Ordinal = 61)]	
        public string DccCurrencyLabel { get; set; }

        [EcrField(Ordinal = 62)]	
        public string DCCExchangeRate { get; set; }

        [EcrField(Ordinal = 63)]	
        public string DCCExchangeMargin { get; set; }

        [EcrField(Ordinal = 64)]	
        public string DCCTransactionReferenceNumber { get; set; }
        
        [EcrField(Ordinal = 65)]	
        public string TransactionLanguage { get; set; }

        [EcrField(Ordinal = 66)]	
        public string NFCAvailableOfflineSpendingAmountBalance { get; set; }

        [EcrField(Ordinal = 67)]	
        public string RBICAfield { get; set; }

        [EcrField(Ordinal = 68)]	
        public string AcquirerName { get; set; }

        [EcrField(Ordinal = 69)]	
        public string PaymentMethod { get; set; }

        [EcrField(Ordinal = 70)]	
        public string DCCAcquirer { get; set; }

        [EcrField(Ordinal = 71)]	
        public string GracePeriod { get; set; }

        [EcrField(Ordinal = 72)]	
        public string ReferenceNumber { get; set; }

        [EcrField(Ordinal = 73)]	
        public string CustomECRPayload { get; set; }

        [EcrField(Ordinal = 74)]	
        [JsonIgnore]
        public string EncryptedPAN { get; set; }
        
        [EcrField(Ordinal = 75)]	
        [JsonIgnore]
        public string EncryptedPANKSN { get; set; }

        [EcrField(Ordinal = 76)]	
        [JsonIgnore]
        public string PANToken { get; set; }
        
        [EcrField(Ordinal = 77)]
        public string AuthorizedCashbackAmount { get; set; }

        [EcrField(Ordinal = 78)]
        public string DCCPRovider { get; set; }

        [EcrField(Ordinal = 79)]
        public string DCCExchangeMarginPercent { get; set; }

        [EcrField(Ordinal = 80)]
        public string CardIssuer { get; set; }

        [EcrField(Ordinal = 81)]
        [JsonIgnore]
        public string MerchantToken { get; set; }

        [EcrField(Ordinal = 82)]
        [JsonIgnore]
        public string TerminalAuthenticationToken { get; set; }

        [EcrField(Ordinal = 83)]
        public string AccountBalance { get; set; }

        [EcrField(Ordinal = 84)]
        public string StoreId { get; set; }

        [EcrField(Ordinal = 85)]
        public string ReversalStatus { get; set; }

        [EcrField(Ordinal = 86)]
        [JsonIgnore]
        public string AcquirerPANToken { get; set; }

        [EcrField(Ordinal = 87)]
        public string TipAmount { get; set; }

        [EcrField(Ordinal = 88)]
        public string DiscountAmount { get; set; }

        /// <summary>
        /// Preferred over TransactionAmount1 for the transaction amount whenever it parses to a
        /// non-zero integer.
        /// </summary>
        [EcrField(Ordinal = 89)]
        public string AuthorizedAmount { get; set; }

        [EcrField(Ordinal = 90)]
        public string CardKind { get; set; }

        [EcrField(Ordinal = 91)]
        public string CardType { get; set; }

        [EcrField(Ordinal = 92)]
        public string CustomEcrResponseData { get; set; }

        #endregion

        /// <summary>
        /// Maps this response onto a new PaymentGatewayTransaction without changing the response.
        /// Most numeric fields are parsed with TryParse and fall back to 0 or null; DccAmount is
        /// the exception, parsed with decimal.Parse. The result and signature come from exact
        /// compares with "1", and the card data source from the IsTrue helper.
        /// </summary>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction()
        {
            // CardExtraInfo takes the JSON of this response without the JsonIgnore fields, and the
            // provider depends on TransactionType.
            var transaction = new PaymentGatewayTransaction
            {
                CardExtraInfo = JsonConvert.SerializeObject(this),
                AuthorizationProvider = this.ResolvePaymentGatewayType(),
                AuthorizationCode = this.ApprovalCode
            };

            if (!string.IsNullOrEmpty(DccAmount))
            {
                // decimal.Parse reads the text by the current culture and throws FormatException
                // on a non-numeric value, unlike the TryParse calls below; "12345" becomes 123.45.
                transaction.DccAmount = decimal.Parse(DccAmount) / 100;
            }

            transaction.TransactionId = this.InvoiceNumber;
            // PAN is copied here even though JsonIgnore keeps it out of CardExtraInfo.
            transaction.CardId = this.PAN;

            transaction.CardExpiration = this.CardExpirationDate;
            transaction.Currency = this.CurrencyLabel;

            transaction.TransactionDisclaimer = this.AuthorizationMessage;

            transaction.CardCompanyName = this.CardName;
            transaction.AID = this.EMVApplicationidentifier;
            transaction.AccountingPeriod = this.BatchNumber;
            transaction.AcquirerName = this.AcquirerName;
            transaction.IsDCC = this.IsDCC;
            transaction.ForeignCurrency = this.DccCurrencyLabel;
            transaction.DccExchangeRate = this.DCCExchangeRate;
            transaction.DCCStanNbr = this.DCCTransactionReferenceNumber;

            int authorizedAmount;
            // TryParse leaves 0 when the text is null, empty or not an integer, so a failed parse
            // reads the same as a zero amount.
            int.TryParse(this.AuthorizedAmount, out authorizedAmount);
            int transactionAmount1;
            int.TryParse(this.TransactionAmount1, out transactionAmount1);

            // AuthorizedAmount wins when non-zero; otherwise TransactionAmount1 is used. For
            // example, AuthorizedAmount "" and TransactionAmount1 "2550" give 25.50. The cast to
            // decimal comes before the division, so the fraction is kept instead of the integer
            // result 25.
            if (authorizedAmount != 0)
            {
                transaction.Amount = (decimal)authorizedAmount / 100;
            }
            else
            {
                transaction.Amount = (decimal)transactionAmount1 / 100;
            }
            int instalments;
            int.TryParse(this.NumberOfInstalments, out instalments);
            // Zero means no instalments, so both "0" and an unparsable value map to null; "6"
            // gives 6.
            transaction.InstallmentsNumber = instalments == 0 ? (int?)null : instalments;
            transaction.TransactionNumberString = ReferenceNumber;
            transaction.TransactionSequence = AuthorizationSequence;

            // SlipText is set only when the IsTrue helper accepts PrintAuthorizationResult;
            // otherwise it keeps the new object's value.
            if (PrintAuthorizationResult.IsTrue())
            {
                transaction.SlipText = AuthorizationResultString;
            }

            DateTime transactionDateTime;
            // Date and time are joined with one space and must match "yy/MM/dd HH:mm:ss" exactly.
            // With InvariantCulture, the slashes and colons are literal. A null part leaves a
            // stray leading or trailing space, so the parse fails.
            if (DateTime.TryParseExact(this.TransactionDate + " " + this.TransactionTime, "yy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out transactionDateTime))
            {
                transaction.DateTime = transactionDateTime;
            }
            else
            {
                // Any parse failure falls back to the local time at the moment of mapping, not the
                // terminal's time.
                transaction.DateTime = DateTime.Now;
            }

            if (TransactionStatus == "1")
            {
                transaction.TransactionResult = PaymentGatewayResultCode.Success;
            }
            else
            {
                transaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
            }

            // Checked in this order, so a response flagging both contactless and EMV counts as
            // Contactless, and one flagging neither counts as MagneticStripe.
            if (ContactlessCardDeviceUsed.IsTrue())
            {
                transaction.CardDataSource = PaymentGatewayCardDataSource.Contactless;
            }
            else if (IsEMVTransaction.IsTrue())
            {
                transaction.CardDataSource = PaymentGatewayCardDataSource.SmartCard;
            }
            else
            {
                transaction.CardDataSource = PaymentGatewayCardDataSource.MagneticStripe;
            }

            // Only "1" sets RequiresSignature; any other value leaves the property as the new
            // object has it.
            if (this.CardholderVerificationMethod == "1")
            {
                transaction.RequiresSignature = true;
            }

            // Runs after the result is set from TransactionStatus. A declined result with no
            // AuthorizationMessage gets the fixed text "ODBIJENO", while an approved one keeps an
            // empty disclaimer.
            if (String.IsNullOrEmpty(transaction.TransactionDisclaimer) && this.TransactionStatus != "1")
            {
                transaction.TransactionDisclaimer = "ODBIJENO";
            }

            int tipAmount;
            if (!string.IsNullOrEmpty(this.TipAmount) && int.TryParse(this.TipAmount, out tipAmount))
            {
                // Zero maps to null and "150" to 1.50; an unparsable value leaves TipAmount
                // untouched.
                transaction.TipAmount = tipAmount == 0 ? (decimal?)null : ((decimal)tipAmount / 100);
            }

            if (!string.IsNullOrEmpty(this.AccountBalance))
            {
                decimal accountBalance = 0;
                // Parsed as decimal by the current culture, so "12345" gives 123.45. A value that
                // fails to parse sets Balance to null, while an empty value skips the block and
                // leaves Balance as it was.
                if (decimal.TryParse(this.AccountBalance, out accountBalance))
                {
                    transaction.Balance = accountBalance / 100;
                }
                else
                {
                    transaction.Balance = null;
                }
            }

            return transaction;
        }

        /// <summary>
        /// Builds merchant text with one line per non-empty field, in this order: name, first
        /// address line, title, a combined second address/ZIP/city line, country and phone.
        /// </summary>
        public string MerchantInfoString()
        {
            StringBuilder merchantInfo = new StringBuilder();

            if (!string.IsNullOrEmpty(this.MerchantName))
            {
                merchantInfo.AppendLine(this.MerchantName);
            }

            if (!string.IsNullOrEmpty(this.MerchantAddress1))
            {
                merchantInfo.AppendLine(this.MerchantAddress1);
            }

            if (!string.IsNullOrEmpty(this.MerchantTitle))
            {
                merchantInfo.AppendLine(this.MerchantTitle);
            }

            var address = string.IsNullOrEmpty(this.MerchantAddress2) ? "" : this.MerchantAddress2 + ", ";
            // This line is always added; when all three parts are empty it holds just two spaces.
            // The ", " suffix plus the format's own space gives a double space: MerchantAddress2
            // "A", MerchantZIP "Z" and MerchantCity "C" give "A,  Z C".
            merchantInfo.AppendLine(string.Format("{0} {1} {2}", address, this.MerchantZIP, this.MerchantCity));

            if (!string.IsNullOrEmpty(this.MerchantCountry))
            {
                merchantInfo.AppendLine(this.MerchantCountry);
            }

            if (!string.IsNullOrEmpty(this.MerchantPhone))
            {
                merchantInfo.AppendLine(this.MerchantPhone);
            }
            return merchantInfo.ToString();
        }


        /// <summary>
        /// Returns LorvodorEpayOnlineCashless when TransactionType is exactly "16", "17", "18",
        /// "19", "22" or "23". Any other value, null included, gives LORVODOREpay; for example "20"
        /// gives LORVODOREpay.
        /// </summary>
        private PaymentGatewayType ResolvePaymentGatewayType()
        {
            PaymentGatewayType paymentType = PaymentGatewayType.LORVODOREpay;

            if (TransactionType == "18" ||
                TransactionType == "19" ||
                TransactionType == "17" ||
                TransactionType == "16" ||
                TransactionType == "22" ||
                TransactionType == "23")
            {
                paymentType = PaymentGatewayType.LorvodorEpayOnlineCashless;
            }
            return paymentType;
        }
    }
}
