/*
 * Card payment gateway for the TrilixNfc provider, plugged into the SDK through
 * PaymentGatewayBase. Authorize turns the requested amount into an integer, hands it to the NFCDll
 * payment object, and maps the string reply into a SaveOrderResult and a PaymentGatewayTransaction
 * on the response. CancelTransaction contacts no device: it builds a negated Storno record linked
 * to the original transaction and reports success. Both methods catch every exception, log it and
 * return a response with Success false instead of throwing. All other overrides throw
 * NotImplementedException.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using NFCDll;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.TrilixNfc
{
    public class TrilixNfcPaymentGateway : PaymentGatewayBase
    {
        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.TrilixNfc;

        /// <summary>
        /// Both arguments go unchanged to the base class; this gateway keeps no state of its own.
        /// </summary>
        public TrilixNfcPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
            
        }

        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            // Multiplier that turns the amount into an integer for the device; an amount of 12.34
            // becomes 1234.
            var hrvBillConverter = 100;

            #region read input
            var response = new AuthorizeResponse { Request = request };

            try
            {
                // The device configuration, POS and order are dereferenced further down, so a null
                // one throws and is reported through the generic catch at the end.
                var deviceConfig = request.DeviceConfiguration;
                var pos = request.POS;
                var order = request.Order;
                var saveOrderResult = new SaveOrderResult();

                var saleAmount = request.AuthorizeAmount;
                var posCustomConfigurations = request.PosCustomConfigurations;

                // The product is nullable, so a null AuthorizeAmount throws here and ends in the
                // generic catch with Success false. The cast truncates toward zero, so 12.345
                // gives 1234.5 and then 1234.
                var amountInteger = (int)(saleAmount * hrvBillConverter).Value;
                var terminalId = deviceConfig.TerminalId;
                var ecrSequenceNumberInCurrentTerminalSession = request.EcrSequentialNumber;
                #endregion read input

                #region trilix nfc payment
                var nfcPayment = new TrilixNFCPayment();
                // Reply kept when pay throws, so the failure message and the approval check below
                // both see a non-approval.
                var responseInternal = "NE";
                PaymentGatewayTransaction trx = null;
                try
                {
                    // Only a reply exactly equal to "DA" counts as approval below; any other
                    // string, including other casing, is treated as a failure.
                    responseInternal = nfcPayment.pay(amountInteger);
                }
                catch(Exception ex)
                {
                    // Device exceptions are logged at information level and swallowed; the check
                    // below then records the same failure again, since responseInternal still
                    // holds "NE".
                    LogInformation($"TrilixNfc.Authorize: {ex}");

                    saveOrderResult.Failed = true;
                    saveOrderResult.ErrorMessage = string.Format(@"Autorizacija nije uspjela. ({0})", responseInternal);
                    saveOrderResult.PaymentGatewayResultCode = (int)PaymentGatewayResultCode.AuthorizationFailed;
                }
                #endregion trilix nfc payment

                // A null reply also fails this check but then throws on ToLower while the
                // transaction is mapped, ending in the generic catch.
                if (responseInternal != "DA")
                {
                    saveOrderResult.Failed = true;
                    saveOrderResult.ErrorMessage = string.Format(@"Autorizacija nije uspjela. ({0})", responseInternal);
                    saveOrderResult.PaymentGatewayResultCode = (int)PaymentGatewayResultCode.AuthorizationFailed;
                }
                else
                {
                    saveOrderResult.PaymentGatewayResultCode = (int)PaymentGatewayResultCode.Success;
                }

                #region map result data
                // The record is built for approvals and refusals alike, so a declined payment
                // still returns a transaction with TransactionResult AuthorizationFailed.
                // order.PaymentMethod must be non-null, as its Id fills both payment method
                // fields.
                trx = new PaymentGatewayTransaction
                {
                    DateTime = DateTime.Now,
                    Amount = saleAmount.Value,
                    TransactionResultInfo = responseInternal.ToLower() == "da" ? "ODOBRENO" : "ODBIJENO",
                    AuthorizationProvider = PaymentGatewayType.TrilixNfc,
                    TransactionResult = saveOrderResult.Failed ? PaymentGatewayResultCode.AuthorizationFailed : PaymentGatewayResultCode.Success,
                    TransactionType = PaymentGatewayTransactionType.Sale,
                    UserId = request.User != null ? request.User.Id : (int?)null,
                    PaymentMethodId = order.PaymentMethod.Id,
                    SelectedPaymentMethodId = order.PaymentMethod.Id,
                    PosId = pos.Id,
                    CardCompanyName = "EasyPass",
                    AccountingDate = request.AccountingDate,
                    TerminalId = terminalId
                };
                #endregion map result data

                response.PaymentGatewayTransaction = trx;
                // The sequence number is echoed back unchanged; this gateway does not advance it.
                response.CurrentEcrSequentialNumber = ecrSequenceNumberInCurrentTerminalSession;
                response.SaveOrderResult = saveOrderResult;
                // A declined card gives Success false with the response's own ErrorMessage unset;
                // the message is only in SaveOrderResult.
                response.Success = !saveOrderResult.Failed;
            }
            catch (EcrSdkException ecrSdkException)
            {
                // PaymentGatewayTransaction and SaveOrderResult stay unset here, because they are
                // assigned only at the end of the try block.
                response.Success = false;
                response.ErrorMessage = ecrSdkException.Message;

                LogError(ecrSdkException.Message, ecrSdkException);
            }
            catch (Exception exception)
            {
                response.Success = false;
                response.ErrorMessage = exception.Message;

                LogError(exception.Message, exception);
            }
            
            return response;
        }

        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            var response = new CancelTransactionResponse { Request = request };

            try
            {
                // read input
                var transaction = request.Transaction;
                
                // The original transaction becomes a Storno record with its amount negated (25.00
                // becomes -25.00), linked by TransactionGuid, marked Success and carrying a fixed
                // disclaimer text. A null Transaction or POS throws and is reported through the
                // catches below.
                var accountingDate = request.AccountingDate;
                var pos = request.POS;
                var userId = request.UserId;
                var terminalId = request.TerminalId;
                var ecrSequenceNumberInCurrentTerminalSession = request.EcrSequentialNumber;

                // map
                var transactionRequest = new PaymentGatewayTransaction
                {
                    AccountingDate = accountingDate,
                    TransactionResult = PaymentGatewayResultCode.Success,
                    TransactionType = PaymentGatewayTransactionType.Storno,
                    Amount = transaction.Amount * -1,
                    PosId = pos.Id,
                    UserId = userId,
                    TerminalId = terminalId,
                    LinkedTransaction = transaction.TransactionGuid,
                    CardCompanyName = "EasyPass",
                    TransactionDisclaimer = "Storno je potrebno *RUČNO*\nprovesti kroz EasyPass sustav",
                };

                // map result data
                response.PaymentGatewayTransaction = transactionRequest;
                response.CurrentEcrSequentialNumber = ecrSequenceNumberInCurrentTerminalSession;
                // Once the record is built, the result is always success, since no external call
                // is made.
                response.Success = true;
            }
            catch (EcrSdkException ecrSdkException)
            {
                response.Success = false;
                response.ErrorMessage = ecrSdkException.Message;

                LogError(ecrSdkException.Message, ecrSdkException);
            }
            catch (Exception exception)
            {
                response.Success = false;
                response.ErrorMessage = exception.Message;

                LogError(exception.Message, exception);
            }

            return response;
        }
        
        /// <summary>
        /// This gateway does not support the operation; the exception is not wrapped in a failure
        /// response, so callers must handle it themselves.
        /// </summary>
        public override CardStatusResponse CardStatus(CardStatusRequest request)
        {
            throw new NotImplementedException();
        }

        public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
        {
            throw new NotImplementedException();
        }

        public override CashoutResponse Cashout(CashoutRequest request)
        {
            throw new NotImplementedException();
        }

        public override TopUpResponse TopUp(TopUpRequest request)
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

        /// <summary>
        /// ExecuteCommand and GetCommandList both throw, so this gateway offers no commands.
        /// </summary>
        public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
        {
            throw new NotImplementedException();
        }

        public override PaymentGatewayCommand[] GetCommandList()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Card activation is likewise unsupported and throws.
        /// </summary>
        public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
        {
            throw new NotImplementedException();
        }
    }
}
