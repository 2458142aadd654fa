/*
 * Runs card sales and cancellations on an ePay payment device for a POS. Each operation opens a
 * device through EPayDeviceResolver, calls CheckStatus, sends a TransactionRequest and confirms
 * the returned invoice with the device. It then turns the reply into a PaymentGatewayTransaction
 * and stamps it with the POS, user, terminal and a new GUID. The device is disposed when its using
 * block ends. Exceptions become an unsuccessful response carrying the message instead of being
 * rethrown. Authorize and CancelTransaction do the work here, and GetCommandList returns an empty
 * array.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Lorvodor.Ecr.Payments.Sdk.Messaging;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay
{
    public class LorvodorEpayPaymentGateway : PaymentGatewayBase
    {
        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.LORVODOREpay;

        public LorvodorEpayPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// Wraps the private Authorize overload. A declined card transaction still returns Success
        /// = true, with SaveOrderResult.Failed set and the reason in ErrorMessage. Success is false
        /// only when an exception escapes, for example a missing device configuration or an
        /// unconfirmed transaction.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            var response = new AuthorizeResponse()
            {
                Request = request
            };

            try
            {
                LogInformation($"LorvodorEpay.{nameof(Authorize)}");

                var saveResult = new SaveOrderResult();
                var pos = request.POS;
                var item = request.Order;
                var amount = request.AuthorizeAmount;
                var customParams = request.PosCustomConfigurations;
                // The sequence number from the request is passed back unchanged in the response.
                int currentEcrSequentialNumber = request.EcrSequentialNumber;

                var configuration = request.DeviceConfiguration;
                if (configuration == null)
                    throw new Exception("Niti jedan ECR uređaj nije pridružen terminalu");

                var paymentGatewayTransaction = Authorize(amount.Value, pos, request.User.Id, request.AccountingDate, configuration, request.PosCustomConfigurations, request.ExtraInfo);

                // The result code is copied as an int before the check, so it is reported for both
                // successful and failed transactions.
                saveResult.PaymentGatewayResultCode = (int)paymentGatewayTransaction.TransactionResult;
                if (paymentGatewayTransaction.TransactionResult != PaymentGatewayResultCode.Success)
                {
                    LogInformation($"LorvodorEpay.{nameof(Authorize)}: transaction failed. Status: {saveResult.PaymentGatewayResultCode}, {nameof(paymentGatewayTransaction.TransactionDisclaimer)}: {paymentGatewayTransaction.TransactionDisclaimer}");
                    saveResult.Failed = true;
                    // Uses the device's disclaimer text first; when that is blank or whitespace,
                    // it falls back to the TransactionResultInfo summary.
                    saveResult.ErrorMessage = !string.IsNullOrWhiteSpace(paymentGatewayTransaction.TransactionDisclaimer)
                        ? paymentGatewayTransaction.TransactionDisclaimer
                        : paymentGatewayTransaction.TransactionResultInfo;
                }

                response.CurrentEcrSequentialNumber = currentEcrSequentialNumber;
                response.PaymentGatewayTransaction = paymentGatewayTransaction;
                response.SaveOrderResult = saveResult;
                response.Success = true;
            }
            catch (EcrSdkException ex)
            {
                // Both catch blocks handle errors the same way. The message goes into ErrorMessage
                // and the log, and the caller gets the response object instead of an exception.
                response.Success = false;
                response.ErrorMessage = ex.Message;

                LogError(ex.Message, ex);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;

                LogError(ex.Message, ex);
            }
            
            return response;
        }

        /// <summary>
        /// Reverses an earlier transaction. It sends a request with the original TransactionId as
        /// InvoiceNumber and the original amount in cents, then builds a Storno record linked to
        /// the original.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            var response = new CancelTransactionResponse()
            {
                Request = request
            };

            try
            {
                LogInformation($"LorvodorEpay.{nameof(CancelTransaction)}");

                var configuration = request.DeviceConfiguration;
                var originalTransaction = request.Transaction;
                int currentEcrSequentialNumber = request.EcrSequentialNumber;

                PaymentGatewayTransaction cancelTransactionResult = null;

                // This GUID goes to the device as CustomECRPayload and is later stored as
                // TransactionGuid, so the device exchange and the saved record share one key.
                var uniqueGuid = Guid.NewGuid();

                var saleTransaction = new PaymentGatewayTransaction();

                using (var epayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(configuration, request.PosCustomConfigurations, Logger, EventAggregator, this.IsDebugMode))
                {
                    epayDevice.CheckStatus();

                    var invoicingRequest = new TransactionRequest();
                    invoicingRequest.TerminalIdentifier = configuration.DeviceId;
                    invoicingRequest.TransactionIdentifier = "014";
                    invoicingRequest.InvoiceNumber = originalTransaction.TransactionId;
                    // Converts to whole cents by multiplying by 100 and casting to int, which
                    // truncates: 12.34 becomes "1234", and 12.345 also becomes "1234".
                    invoicingRequest.TransactionAmount1 = ((int)(originalTransaction.Amount * 100)).ToString();
                    invoicingRequest.TransactionAmount2 = "0";
                    invoicingRequest.CustomECRPayload = uniqueGuid.ToString();

                    object invoicingResponse = epayDevice.SendRequest(invoicingRequest);

                    if (invoicingResponse is TransactionResponse transactionResponse)
                    {
                        saleTransaction = transactionResponse.ToPaymentGatewayTransaction();

                        // The reply is converted before confirmation. If the device does not
                        // return a TransactionConfirmResponse, or returns ConfirmedFlag "0", the
                        // thrown exception discards that conversion and the response reports
                        // failure.
                        object transactionConfirmResponse = epayDevice.ConfirmTransaction(transactionResponse.InvoiceNumber, configuration.DeviceId);

                        if (transactionConfirmResponse is TransactionConfirmResponse)
                        {
                            if (((TransactionConfirmResponse)transactionConfirmResponse).ConfirmedFlag == "0")
                            {
                                throw new EcrSdkException("Nije moguće potvrditi transakciju.");
                            }
                        }
                        else
                        {
                            throw new EcrSdkException("Nije moguće potvrditi transakciju.");
                        }
                    }
                    else if (invoicingResponse is ErrorMessageResponse errorMessageResponse)
                    {
                        // An ErrorMessageResponse is converted without any confirmation step. A
                        // reply of any other type leaves saleTransaction as the empty instance
                        // created above, so it gets only the fields set below.
                        saleTransaction = errorMessageResponse.ToPaymentGatewayTransaction();
                    }
                    
                    saleTransaction.TransactionGuid = uniqueGuid;

                    // These assignments overwrite any values the conversion set for type, dates,
                    // device, user, terminal and POS.
                    saleTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
                    saleTransaction.AccountingDate = request.AccountingDate;
                    saleTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
                    saleTransaction.LinkedTransaction = originalTransaction.TransactionGuid;
                    // The stored amount is the original amount negated, for example 12.34 becomes
                    // -12.34, even though the device was sent the positive cents value.
                    saleTransaction.Amount = originalTransaction.Amount * -1;
                    saleTransaction.UserId = request.UserId;
                    saleTransaction.TerminalId = configuration.TerminalId;
                    saleTransaction.PosId = request.POS.Id;

                    cancelTransactionResult = saleTransaction;
                }

                response.CurrentEcrSequentialNumber = currentEcrSequentialNumber;
                response.PaymentGatewayTransaction = cancelTransactionResult;
                response.Success = true;
            }
            catch (EcrSdkException ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;

                LogError(ex.Message, ex);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;

                LogError(ex.Message, ex);
            }

            return response;
        }

        /// <summary>
        /// Runs the device exchange for a sale and returns the transaction. Unlike the public
        /// method, it lets exceptions propagate to its caller.
        /// </summary>
        private PaymentGatewayTransaction Authorize(decimal amount, POS pos, int UserID, DateTime accountingDate, PaymentGatewayDeviceConfiguration configuration, IEnumerable<PosCustomConfiguration> customConfigurations, PaymentGatewayExtraInfo extraInfo = null)
        {
            var uniqueGuid = Guid.NewGuid();

            var saleTransaction = new PaymentGatewayTransaction();

            using (var epayDevice = EPayDeviceResolver.GetEPayDeviceByInterfaceEnum(configuration, customConfigurations, Logger, EventAggregator, IsDebugMode))
            {
                epayDevice.CheckStatus();

                var saleRequest = new TransactionRequest();
                saleRequest.TerminalIdentifier = configuration.DeviceId;
                saleRequest.TransactionIdentifier = "010";
                // Uses the same truncating cents conversion as the cancel request, for example
                // 25.50 becomes "2550".
                saleRequest.TransactionAmount1 = ((int)(amount * 100)).ToString();
                // Restrictions is an empty string when extraInfo is null or has no restriction
                // value.
                saleRequest.Restrictions = !string.IsNullOrEmpty(extraInfo?.LorvodorEpayPaymentRestriction) ? extraInfo.LorvodorEpayPaymentRestriction : string.Empty;
                saleRequest.Tip = GetTipSetting(extraInfo);
                saleRequest.CustomECRPayload = uniqueGuid.ToString();

                object saleResponse = epayDevice.SendRequest(saleRequest);

                if (saleResponse is TransactionResponse)
                {
                    var response = (TransactionResponse)saleResponse;

                    // Confirms with the invoice number from the device reply before converting it.
                    // An unconfirmed sale throws, so no transaction is returned.
                    object transactionConfirmResponse = epayDevice.ConfirmTransaction(response.InvoiceNumber, saleRequest.TerminalIdentifier);

                    if(transactionConfirmResponse is TransactionConfirmResponse)
                    {
                        if (((TransactionConfirmResponse)transactionConfirmResponse).ConfirmedFlag == "0")
                        {
                            throw new Exception("Nije moguće potvrditi transakciju.");
                        }
                    }
                    else
                    {
                        throw new Exception("Nije moguće potvrditi transakciju.");
                    }

                    saleTransaction = response.ToPaymentGatewayTransaction();
                }
                else if(saleResponse is ErrorMessageResponse)
                {
                    saleTransaction = ((ErrorMessageResponse)saleResponse).ToPaymentGatewayTransaction();
                }

                // The fields below overwrite anything the conversion set, while the result code
                // from the reply is kept as converted.
                saleTransaction.TransactionGuid = uniqueGuid;
                saleTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
                saleTransaction.AccountingDate = accountingDate;
                saleTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
                saleTransaction.UserId = UserID;
                saleTransaction.TerminalId = configuration.TerminalId;
                saleTransaction.PosId = pos.Id;
            }

            return saleTransaction;
        }

        /// <summary>
        /// Builds the Tip field. A non-zero ForcedTipAmount takes priority and is sent in truncated
        /// cents, for example 1.50 becomes "150". Otherwise LorvodorEpayTipConfiguration is sent as
        /// is, and the fallback is "0".
        /// </summary>
        private string GetTipSetting(PaymentGatewayExtraInfo extraInfo)
        {
            if (extraInfo == null)
            {
                return "0";
            }

            // A forced tip of 0 counts as no forced tip and falls through to the tip
            // configuration.
            if (extraInfo.ForcedTipAmount.HasValue && extraInfo.ForcedTipAmount != 0)
            {
                var tipAmount = (int)(extraInfo.ForcedTipAmount.Value * 100);
                return $"{tipAmount}";
            }

            if (extraInfo.LorvodorEpayTipConfiguration != null)
            {
                return extraInfo.LorvodorEpayTipConfiguration;
            }

            return "0";
        }

        public override TopUpResponse TopUp(TopUpRequest request)
        {
            throw new NotImplementedException();
        }

        public override CashoutResponse Cashout(CashoutRequest request)
        {
            throw new NotImplementedException();
        }

        public override CardStatusResponse CardStatus(CardStatusRequest request)
        {
            throw new NotImplementedException();
        }

        public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
        {
            throw new NotImplementedException();
        }

        public override InitializeResponse Initialize(InitializeRequest request)
        {
            throw new NotImplementedException();
        }

        public override CloseDayResponse CloseDay(CloseDayRequest request)
        {
            throw new NotImplementedException();
        }

        public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
        {
            throw new NotImplementedException();
        }

        public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// No device commands are offered; callers get an empty array rather than null.
        /// </summary>
        public override PaymentGatewayCommand[] GetCommandList()
            => new PaymentGatewayCommand[0];
    }
}
