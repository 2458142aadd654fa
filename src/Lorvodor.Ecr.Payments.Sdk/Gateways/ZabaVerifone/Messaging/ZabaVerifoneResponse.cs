/*
 * Holds one reply from a ZabaVerifone terminal as eighteen string properties and turns it into the
 * SDK's PaymentGatewayTransaction. ToPaymentGatewayTransaction copies identifiers across directly
 * and divides amounts given in minor units by 100. It reads the application identifier from the
 * EMV TLV data and splits the DCC and informational fields on semicolons. It then maps the
 * informational transaction type, the return code and the data entry flag onto SDK enums, and
 * stores the whole response as JSON in CardExtraInfo. The conversion throws when the informational
 * field names a transaction type other than "1" or "6".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone.Messaging
{
    public class ZabaVerifoneResponse : IZabaVerifoneResponse
    {
        public ZabaVerifoneResponse()
        {

        }

        /// <summary>
        /// Ordinals 1 to 18 number the fields in sequence; every property keeps raw text, and all
        /// parsing and conversion happens in ToPaymentGatewayTransaction.
        /// </summary>
        [EcrField(Ordinal = 1)]
        public String CardNumber { get; set; }

        [EcrField(Ordinal = 2)]
        public String CardName { get; set; }

        [EcrField(Ordinal = 3)]
        public string CardExpiryDate { get; set; }

        [EcrField(Ordinal = 4)]
        public String DataEntryFlag { get; set; }

        [EcrField(Ordinal = 5)]
        public String TransactionAmount { get; set; }

        [EcrField(Ordinal = 6)]
        public String TransactionNumber { get; set; }

        [EcrField(Ordinal = 7)]
        public String CardholderName { get; set; }

        [EcrField(Ordinal = 8)]
        public String TransactionDateAndTime { get; set; }

        [EcrField(Ordinal = 9)]
        public String AuthorisationCode { get; set; }

        [EcrField(Ordinal = 10)]
        public String ReturnCodeRCOrStatusCode { get; set; }

        [EcrField(Ordinal = 11)]
        public String TerminalNumber { get; set; }

        [EcrField(Ordinal = 12)]
        public String MerchantNumber { get; set; }

        [EcrField(Ordinal = 13)]
        public String DenyText { get; set; }

        [EcrField(Ordinal = 14)]
        public String EMVData { get; set; }

        [EcrField(Ordinal = 15)]
        public string DCCData { get; set; }

        [EcrField(Ordinal = 16)]
        public string InformationalField { get; set; }

        [EcrField(Ordinal = 17)]
        public string RetrievalReferenceNumber { get; set; }

        [EcrField(Ordinal = 18)]
        public string CardIssuerData { get; set; }

        /// <summary>
        /// The logger may be null, because each use is guarded, but pos is dereferenced for its Id,
        /// so a null pos throws.
        /// </summary>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, Int32 TerminalId, EcrSdkLogFactory logger)
        {
            if (logger != null)
            {
                logger.Invoke(EcrSdkLogLevel.Debug, "ZabaVerifoneResponse.ToPaymentGatewayTransaction", null, null);
            }

            PaymentGatewayTransaction paymentGatewayTransaction = new PaymentGatewayTransaction()
            {
                AuthorizationProvider = PaymentGatewayType.ZabaVerifone,
                CardId = this.CardNumber
            };

            var kvPair = new KeyValuePair<String, String>();
            String[] cardNameParts = null;

            // CardName is read as "key=value" and only the trimmed value part is kept, so "CARD =
            // X" gives CardCompanyName "X". When there is no '=' or either side is empty, kvPair
            // stays default with a null Value, so CardCompanyName becomes an empty string. Text
            // after a second '=' is ignored.
            if (!StringExtensions.IsNullOrEmpty(this.CardName))
                cardNameParts = CardName.Split('=');

            if (cardNameParts != null && cardNameParts.Length >= 2 && !StringExtensions.IsNullOrEmpty(cardNameParts[0]) && !StringExtensions.IsNullOrEmpty(cardNameParts[1]))
                kvPair = new KeyValuePair<String, String>(cardNameParts[0].Trim(), cardNameParts[1].Trim());

            paymentGatewayTransaction.CardCompanyName = StringExtensions.IsNullOrEmpty(kvPair.Value) ? String.Empty : kvPair.Value;

            paymentGatewayTransaction.CardExpiration = this.CardExpiryDate;
            paymentGatewayTransaction.PosId = pos.Id;
            paymentGatewayTransaction.TerminalId = TerminalId;
            paymentGatewayTransaction.PaymentGatewayDeviceId = this.TerminalNumber;

            // The same terminal transaction number fills both TransactionId and
            // TransactionNumberString.
            paymentGatewayTransaction.TransactionId = this.TransactionNumber;
            paymentGatewayTransaction.TransactionNumberString = this.TransactionNumber;

            paymentGatewayTransaction.AccountingPeriod = this.RetrievalReferenceNumber;

            try
            {
                // EMV parsing sits inside the try block so that malformed TLV data is only logged
                // and leaves AID unset instead of failing the whole conversion. Tag 9F06
                // (Application Identifier) is preferred, and tag 84 (Dedicated File Name) is the
                // fallback.
                var tlvList = StringExtensions.IsNullOrEmpty(this.EMVData) ? null : Lorvodor.Ecr.Payments.Sdk.Helpers.Tlv.ParseTlv(this.EMVData);
                if (tlvList != null && tlvList.Count > 0)
                {
                    var tlvAid = tlvList.FirstOrDefault(x => x.HexTag == "9F06");
                    if (tlvAid == null)
                    {
                        tlvAid = tlvList.FirstOrDefault(x => x.HexTag == "84");
                    }

                    if (tlvAid != null)
                    {
                        paymentGatewayTransaction.AID = tlvAid.HexValue;
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Invoke(EcrSdkLogLevel.Error, String.Format("Unable to parse response EMV data: {0}\n Exception: {1}", this.EMVData, ex.Message), null, null);
                }
            }

            paymentGatewayTransaction.ActId = this.MerchantNumber;
            // The amount arrives in minor units, so "12550" becomes 125.50. Decimal.Parse is not
            // guarded here, so non-numeric text throws out of this method.
            if (!String.IsNullOrEmpty(this.TransactionAmount))
            {
                paymentGatewayTransaction.Amount = Decimal.Parse(this.TransactionAmount) / 100.00M;
            }

            paymentGatewayTransaction.AuthorizationCode = this.AuthorisationCode;

            DateTime outDateTime;
            // The expected format is ten digits: a two-digit year, then month, day, hour and
            // minute. If parsing fails, DateTime is left at whatever PaymentGatewayTransaction
            // initialises it to.
            if (DateTime.TryParseExact(this.TransactionDateAndTime, "yyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out outDateTime))
                paymentGatewayTransaction.DateTime = outDateTime;

            // Every public property of this response, including the card number, is written into
            // CardExtraInfo as JSON.
            paymentGatewayTransaction.CardExtraInfo = Newtonsoft.Json.JsonConvert.SerializeObject(this);

            // TransactionResultInfo becomes the constant name that ReflectionHelper finds in
            // ResponseCode for this code, then a pipe, then the raw code.
            var returnCodeResult = ReflectionHelper.FindConstantName<String>(typeof(ResponseCode), this.ReturnCodeRCOrStatusCode);
            paymentGatewayTransaction.TransactionResultInfo = String.Format("{0}|{1}", returnCodeResult, this.ReturnCodeRCOrStatusCode);

            paymentGatewayTransaction.TransactionDisclaimer = this.DenyText;

            if(logger != null)
            {
                logger.Invoke(EcrSdkLogLevel.Debug, paymentGatewayTransaction.TransactionDisclaimer, null, null);
            }

            string preferredCurrencyShortName = String.Empty;
            string preferredCurrencyAmount = String.Empty;
            string preferredCurrencyRateNumerator = String.Empty;
            string preferredCurrencyRateDenominator = String.Empty;

            if (!StringExtensions.IsNullOrEmpty(this.DCCData))
            {
                // DCC data needs at least five semicolon-separated parts. Part 0 is skipped; parts
                // 1 to 4 are the currency short name, the amount in minor units, and the rate
                // numerator and denominator. With fewer parts, all four values stay empty.
                string[] dccDataArray = this.DCCData.Split(';');

                if (dccDataArray != null && dccDataArray.Count() >= 5)
                {
                    preferredCurrencyShortName = dccDataArray[1];
                    preferredCurrencyAmount = dccDataArray[2];
                    preferredCurrencyRateNumerator = dccDataArray[3];
                    preferredCurrencyRateDenominator = dccDataArray[4];
                }
            }

            decimal preferredCurrencyAmountDecimal = decimal.Zero;
            // The DCC values are applied only when the amount parses; for "x;EUR;1000;a;b"
            // DccAmount is 10.00 and DccExchangeRate is "a|b". The chosen currency's short name is
            // inserted into the cardholder note.
            if (!StringExtensions.IsNullOrEmpty(preferredCurrencyAmount) && decimal.TryParse(preferredCurrencyAmount, out preferredCurrencyAmountDecimal))
            {
                paymentGatewayTransaction.DccAmount = preferredCurrencyAmountDecimal / 100;
                paymentGatewayTransaction.DccExchangeRate = String.Format("{0}|{1}", preferredCurrencyRateNumerator, preferredCurrencyRateDenominator);

                paymentGatewayTransaction.DccNote = String.Format("I have been offered to be charged in HRK or in EUR. I choose to be charged in {0} and my decision is final." +
                         "\nI have chosen to use currency coversion process provided by Zagrebačka banka." +
                         "\nExchange rate provided by Zagrebačka banka includes all applicable fees in accordance with the banks tariff.",
                         preferredCurrencyShortName);
            }


            // Only the first semicolon-separated item is used. When InformationalField is null or
            // empty, the type stays an empty string and falls to the throwing default below.
            var informationalFieldTransactionType = String.Empty;
            if (!StringExtensions.IsNullOrEmpty(this.InformationalField))
            {
                string[] informationalFieldArray = this.InformationalField.Split(';');

                if (informationalFieldArray != null && informationalFieldArray.Count() > 0)
                {
                    informationalFieldTransactionType = informationalFieldArray[0];
                }
            }

            // "1" maps to Sale and "6" to Storno. Any other value throws NotSupportedException
            // after most fields have already been filled, so the caller receives no transaction.
            switch (informationalFieldTransactionType)
            {
                case "1":
                    paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
                    break;
                case "6":
                    paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
                    break;
                default:
                    throw new NotSupportedException(String.Format("Unsupported transaction type: {0}", informationalFieldTransactionType));
            }

            // Codes other than Approved and CanceledByUser, including a null code, all become
            // AuthorizationFailed.
            switch(this.ReturnCodeRCOrStatusCode)
            {
                case ResponseCode.Approved:
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.Success;
                    break;
                case ResponseCode.CanceledByUser:
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.CanceledByUser;
                    break;
                default:
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    break;
            }

            // The first character is the card data entry method, and a second character of '@'
            // means a signature is required. A flag shorter than two characters leaves the method
            // as '\0', so no CardDataSource is set and RequiresSignature keeps its default.
            Char dataRequestMethod = '\0';
            // Data Entry Flag is combined from two pieces of data
            if (DataEntryFlag != null && DataEntryFlag.Length >= 2)
            {
                dataRequestMethod = DataEntryFlag[0];
                paymentGatewayTransaction.RequiresSignature = DataEntryFlag[1].Equals('@');
            }

            // Letters P, T, D and C map to contactless, keyboard, magnetic stripe and smart card.
            // Any other letter leaves CardDataSource at its default value.
            if (dataRequestMethod.Equals('P'))
            {
                paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.Contactless;
            }
            else if (dataRequestMethod.Equals('T'))
            {
                paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.Keyboard;
            }
            else if (dataRequestMethod.Equals('D'))
            {
                paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.MagneticStripe;
            }
            else if (dataRequestMethod.Equals('C'))
            {
                paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.SmartCard;
            }

            return paymentGatewayTransaction;
        }
    }
}
