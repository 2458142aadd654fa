/*
 * Drives a card terminal over a serial port for card sales and cancellations. It turns SDK
 * requests into terminal messages and turns the terminal's replies into PaymentGatewayTransaction
 * records. Both public operations wrap their work in try/catch, so failures come back as a
 * response with Success false and an ErrorMessage rather than as a thrown exception. Authorize
 * checks the device configuration and sequential number, then hands off to a private overload that
 * opens the port, sends a type "00" request with the amount in cents and maps the reply.
 * CancelTransaction does the same exchange inline with type "07", pointing the terminal at the
 * original transaction's sequence and recording a negated, linked amount.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.PBZ.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.PBZ
{
    /// <summary>
    /// Each call opens and closes its own serial connection, so the instance holds no connection
    /// state between calls.
    /// </summary>
    public class PBZPaymentGateway : PaymentGatewayBase
    {
        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.PBZ;

        /// <summary>
        /// Country code and debug flag go straight to the base class, and the debug flag is later
        /// passed to each GenericSerialEcr.
        /// </summary>
        public PBZPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            // The response is created before the try block, so it can be returned carrying the
            // original request even when every later step fails.
            AuthorizeResponse response = new AuthorizeResponse { Request = request };
            try
            {
                LogInformation("PBZ.Authorize");

                POS pos = request.POS;

                SaveOrderResult saveOrderResult = new SaveOrderResult();
                decimal? amount = request.AuthorizeAmount;

                int EcrSequentialNumber = request.EcrSequentialNumber;

                PaymentGatewayDeviceConfiguration configuration = request.DeviceConfiguration;
                // A missing device configuration is reported as an EcrSdkException before
                // validation or any port access.
                if (configuration == null) throw new EcrSdkException("Niti jedan ECR uređaj nije pridružen terminalu");

                // Delegates to the base ValidateSequentialNumber, and whatever that throws lands
                // in the catch blocks below.
                ValidateRequest(request);

                // amount.Value throws InvalidOperationException when AuthorizeAmount is null, and
                // the general catch turns that into an error response.
                PaymentGatewayTransaction transaction = Authorize(amount.Value, pos, request.User.Id, request.EcrSequentialNumber, request.AccountingDate, configuration, request.ExtraInfo);

                // The terminal's TransactionResult enum is stored as its integer value, and
                // Success below is the negation of saveOrderResult.Failed after this copy.
                saveOrderResult.PaymentGatewayResultCode = (int)transaction.TransactionResult;

                response.PaymentGatewayTransaction = transaction;
                // The sequential number is echoed back unchanged, because this gateway does not
                // increment it.
                response.CurrentEcrSequentialNumber = EcrSequentialNumber;
                response.SaveOrderResult = saveOrderResult;
                response.Success = !saveOrderResult.Failed;

            }
            catch (EcrSdkException ex)
            {
                // Both catch blocks behave the same way: Success is set to false, the exception
                // message becomes ErrorMessage, and the exception is logged.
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

        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            CancelTransactionResponse response = new CancelTransactionResponse { Request = request };
            try
            {
                PaymentGatewayDeviceConfiguration configuration = request.DeviceConfiguration;
                PaymentGatewayTransaction transactionToCancel = request.Transaction;
                int EcrSequentialNumber = request.EcrSequentialNumber;

                ValidateRequest(request);

                PaymentGatewayTransaction transaction = null;

                // The port is opened for each cancellation and disposed at the end of the using
                // block, even when the reply is missing and an exception is thrown.
                using (GenericSerialEcr _Ecr = new GenericSerialEcr(configuration.SerialConfiguration.ComPort, IsDebugMode))
                {
                    _Ecr.Open();
                    DateTime dt = DateTime.Now;

                    // Type "07" targets the earlier transaction through InvoiceNumber, which
                    // carries its TransactionSequence; date and time come from the local clock in
                    // yyMMdd and HHmmss form.
                    var ecrResponse = _Ecr.SendRequest<EcrTransaction>(new EcrTransaction()
                    {
                        UniqueTransactionID = $"{request.EcrSequentialNumber}",
                        EcrId = $"{configuration.TerminalId}",
                        MessageType = "REQ",
                        TransactionType = "07",
                        TransactionDate = dt.ToString("yyMMdd"),
                        TransactionTime = dt.ToString("HHmmss"),
                        InvoiceNumber = transactionToCancel.TransactionSequence
                    }, out string _errorMessage);
                    // A null reply means SendRequest failed, and its out error message becomes the
                    // exception text and so the response's ErrorMessage.
                    if (ecrResponse == null) throw new Exception(_errorMessage);

                    DateTime accountingDate = request.AccountingDate;

                    transaction = ecrResponse.ToPaymentGatewayTransaction(accountingDate, request.POS, configuration.TerminalId, PaymentGatewayType, Logger);
                    transaction.PaymentGatewayDeviceId = configuration.DeviceId;
                    transaction.LinkedTransaction = transactionToCancel.TransactionGuid;
                    // The cancellation carries the original amount negated, e.g. 25.00 becomes
                    // -25.00, and LinkedTransaction points at the original's TransactionGuid.
                    transaction.Amount = transactionToCancel.Amount * -1;
                    transaction.UserId = request.UserId;
                }

                response.PaymentGatewayTransaction = transaction;
                response.CurrentEcrSequentialNumber = EcrSequentialNumber;
                // Success is set whenever the terminal answered, because the mapped transaction's
                // result is not checked here as it is in Authorize.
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
        /// Performs one sale exchange: it opens the port, sends the request and maps the reply,
        /// then overwrites the device id, amount and user with the caller's values.
        /// </summary>
        private PaymentGatewayTransaction Authorize(decimal amount, POS pos, int UserID, int sequentialNumber, DateTime accountingDate, PaymentGatewayDeviceConfiguration configuration, PaymentGatewayExtraInfo extraInfo = null)
        {
            using (GenericSerialEcr _Ecr = new GenericSerialEcr(configuration.SerialConfiguration.ComPort, IsDebugMode))
            {
                _Ecr.Open();

                DateTime dt = DateTime.Now;
                // The amount goes in minor units as an integer string, and the int cast drops
                // fractions of a cent, e.g. 12.345 gives "1234".
                var response = _Ecr.SendRequest<EcrTransaction>(new EcrTransaction()
                {
                    UniqueTransactionID = $"{sequentialNumber}",
                    EcrId = $"{configuration.TerminalId}",
                    MessageType = "REQ",
                    TransactionType = "00",
                    TransactionDate = dt.ToString("yyMMdd"),
                    TransactionTime = dt.ToString("HHmmss"),
                    TransactionAmount = ((int)(amount * 100)).ToString()
                }, out string _errorMessage);
                if (response == null) throw new Exception(_errorMessage);

                PaymentGatewayTransaction paymentGatewayTransaction = response.ToPaymentGatewayTransaction(accountingDate, pos, configuration.TerminalId, PaymentGatewayType, Logger);
                paymentGatewayTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
                // The recorded amount is the requested one, not a value read back from the
                // terminal reply.
                paymentGatewayTransaction.Amount = amount;
                paymentGatewayTransaction.UserId = UserID;

                return paymentGatewayTransaction;
            }

        }


        /// <summary>
        /// Both ValidateRequest overloads check only the ECR sequential number.
        /// </summary>
        private void ValidateRequest(AuthorizeRequest request)
        {
            ValidateSequentialNumber(request.EcrSequentialNumber);
        }

        private void ValidateRequest(CancelTransactionRequest request)
        {
            ValidateSequentialNumber(request.EcrSequentialNumber);
        }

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

        public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
        {
            throw new NotImplementedException();
        }

        public override PaymentGatewayCommand[] GetCommandList()
        {
            throw new NotImplementedException();
        }

        public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
        {
            throw new NotImplementedException();
        }
    }
}
