/*
 * Maps a balance-write reply, identified by code "103", into a PaymentGatewayTransaction in the
 * same way as the balance reply, but with an extra CardPayload field and result codes taken from
 * ModifyBalanceResponseReturnCodes. The result is decided in stages. First the write is marked as
 * success or failure, then a slip message is looked up by code, and finally the user-cancel and
 * timeout codes override the failure result.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Messaging
{
    using Lorvodor.Ecr.Payments.Sdk.Attributes;
    using Lorvodor.Ecr.Payments.Sdk.Enums;
    using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Models;
    using Lorvodor.Ecr.Payments.Sdk.Models;
    using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
    using Newtonsoft.Json;
    using System;

    [EcrResponseIdentifier("103")]
    public class ModifyBalanceResponse
    {
        [EcrField(Ordinal = 1, Length = 3)]
        public string Identifier { get; set; }
        [EcrField(Ordinal = 2)]
        public string TerminalName { get; set; }
        [EcrField(Ordinal = 3)]
        public string WriteOperationResult { get; set; }
        [EcrField(Ordinal = 4)]
        public string CardNumber { get; set; }
        [EcrField(Ordinal = 5)]
        public string Balance { get; set; }
        [EcrField(Ordinal = 6)]
        public string EcrData { get; set; }
        [EcrField(Ordinal = 7)]
        public string Ledger { get; set; }
        [EcrField(Ordinal = 8)]
        public string CardPayload { get; set; }

        public PaymentGatewayTransaction ToPaymentGatewayTransaction()
        {
            var paymentGatewayTransaction = new PaymentGatewayTransaction();
            // CardPayload is carried only inside this JSON, and no other transaction field
            // receives it.
            paymentGatewayTransaction.ExtraInfo = JsonConvert.SerializeObject(this);
            paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType.LORVODOREpayOfflineCashless;
            paymentGatewayTransaction.CardId = this.CardNumber;
            paymentGatewayTransaction.CardCompanyName = "SolnenorEventCard";
            paymentGatewayTransaction.DateTime = DateTime.Now;
            paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.Contactless;
            if (!string.IsNullOrWhiteSpace(this.Balance))
            {
                // Uses the same minor-unit conversion: "500" becomes 5.00, and a blank value
                // leaves Balance unset.
                paymentGatewayTransaction.Balance = decimal.Parse(this.Balance) / 100M;
            }
            paymentGatewayTransaction.BrandID = this.EcrData;
            paymentGatewayTransaction.CardExtraInfo = this.Ledger;
            // Truncating the 24-character Base64 of a 16-byte GUID to 22 characters drops only the
            // padding, and the character replacements make the id URL-safe.
            var transactionId = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            transactionId = transactionId.Replace("/", "_").Replace("+", "-");
            var length = 22;
            paymentGatewayTransaction.TransactionId = transactionId.Substring(0, length);

            // Every code other than the success constant starts as AuthorizationFailed with the
            // disclaimer set. Later steps may refine the result but do not clear the disclaimer.
            if (this.WriteOperationResult == ModifyBalanceResponseReturnCodes.WRITE_SUCCESSFULLY_FINISHED)
            {
                paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.Success;
            }
            else
            {
                paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                paymentGatewayTransaction.TransactionDisclaimer = "ODBIJENO";
            }
            // The slip text is set for any code present in the message table, including the
            // success code if it is listed. Codes not in the table leave SlipText unset.
            if (ModifyBalanceResponseReturnCodes.ErrorCodeMessages.ContainsKey(this.WriteOperationResult))
            {
                paymentGatewayTransaction.SlipText = ModifyBalanceResponseReturnCodes.ErrorCodeMessages[this.WriteOperationResult];
            }

            // These checks run after the failure branch, so a cancel or timeout reply ends as
            // CanceledByUser or PaymentGatewayTimeout while keeping the disclaimer and slip text
            // set above.
            if (this.WriteOperationResult == ModifyBalanceResponseReturnCodes.USER_CANCEL)
            {
                paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.CanceledByUser;
            }
            else if (this.WriteOperationResult == ModifyBalanceResponseReturnCodes.TIMEOUT)
            {
                paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.PaymentGatewayTimeout;
            }

            return paymentGatewayTransaction;
        }
    }

}
