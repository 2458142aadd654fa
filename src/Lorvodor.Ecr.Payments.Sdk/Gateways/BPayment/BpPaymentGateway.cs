/*
 * Runs card sales and cancellations on a BPayment terminal over a serial port. It builds a
 * BPaymentRequest, sends it through BPaymentSerialDevice and maps the reply to a
 * PaymentGatewayTransaction. Each public entry point validates the request first, then opens the
 * device inside a using block so the port is disposed on every exit. Any exception is caught and
 * becomes Success = false with the exception's message, so callers read the response and nothing
 * is rethrown. Only Authorize and CancelTransaction do work; the other overrides throw
 * NotImplementedException.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using System;
using System.Threading;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment
{
    public class BpPaymentGateway : PaymentGatewayBase
    {
        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.BPayment;

        public BpPaymentGateway(string countryCode, bool isDebugMode)
            : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// Unpacks the request, validates it, then hands the sale to the private Authorize
        /// overload. If AuthorizeAmount has no value, .Value throws, and that exception ends up in
        /// ErrorMessage like any other failure.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            var response = new AuthorizeResponse()
            {
                Request = request
            };

            try
            {
                LogInformation("BPayment.Authorize");

                var pos = request.POS;
                var saveOrderResult = new SaveOrderResult();
                var authorizeAmount = request.AuthorizeAmount;
                var deviceConfiguration = request.DeviceConfiguration;
                var user = request.User;
                var currentEcrSequentialNumber = request.EcrSequentialNumber;

                // Validation runs before any device is opened, so a missing DeviceConfiguration or
                // a bad sequential number never reaches the port.
                ValidateRequest(request);

                var paymentGatewayTransaction = Authorize(authorizeAmount.Value,
                      pos,
                      user.Id,
                      request.EcrSequentialNumber,
                      deviceConfiguration,
                      request.AccountingDate,
                      this.CountryCode,
                      this.IsDebugMode,
                      request.ExtraInfo);

                // The transaction result enum is stored as its integer value, and Success is then
                // taken from SaveOrderResult.Failed instead of being set to true directly.
                saveOrderResult.PaymentGatewayResultCode = (int)paymentGatewayTransaction.TransactionResult;

                response.CurrentEcrSequentialNumber = currentEcrSequentialNumber;
                response.PaymentGatewayTransaction = paymentGatewayTransaction;
                response.SaveOrderResult = saveOrderResult;
                response.Success = !saveOrderResult.Failed;

            }
            catch (EcrSdkException mbEx)
            {
                response.Success = false;
                response.ErrorMessage = mbEx.Message;
                LogError(mbEx.Message, mbEx);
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
        /// Sends a type "10" request for an earlier transaction and records the reply as a Storno.
        /// Unlike a sale, it makes a single send attempt with no retry.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            var response = new CancelTransactionResponse()
            {
                Request = request
            };

            try
            {
                LogInformation("BPayment.CancelTransaction");

                ValidateRequest(request);

                var deviceConfiguration = request.DeviceConfiguration;
                var currentEcrSequentialNumber = request.EcrSequentialNumber;

                using (var bPaymentSerialDevice = new BPaymentSerialDevice(deviceConfiguration.SerialConfiguration.ComPort, this.IsDebugMode))
                {
                    bPaymentSerialDevice.Open();

                    var dtRequestSentOn = DateTime.Now;

                    object result = null;
                    var bPaymentRequest = new BPaymentRequest(CountryCode)
                    {
                        SequentialNumber = $"{request.EcrSequentialNumber}",
                        TransactionType = "10",
                        TransactionAmount1 = ((int)(request.Transaction.Amount * 100)).ToString(),
                        TransactionNumber = request.Transaction.TransactionId,
                    };

                    string cmdResponse = null;
                    result = bPaymentSerialDevice.SendRequest(bPaymentRequest, out cmdResponse);
                    // A null result means the device gave no usable reply. The text returned in
                    // cmdResponse becomes the exception message.
                    if (result == null)
                    {
                        throw new EcrSdkException(cmdResponse);
                    }

                    // The cast assumes SendRequest returned an IBPaymentResponse. Any other type
                    // throws InvalidCastException, which the generic catch handles.
                    var paymentGatewayTransaction = ((IBPaymentResponse)result).ToPaymentGatewayTransaction(request.POS, deviceConfiguration.TerminalId, this.Logger);
                    paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
                    // If the terminal's reply carried no device id, the configured DeviceId is
                    // used instead.
                    if (string.IsNullOrEmpty(paymentGatewayTransaction.PaymentGatewayDeviceId))
                    {
                        paymentGatewayTransaction.PaymentGatewayDeviceId = deviceConfiguration.DeviceId;
                    }

                    paymentGatewayTransaction.LinkedTransaction = request.Transaction.TransactionGuid;
                    // The cancellation is stored with the opposite sign of the original amount
                    // (25.00 becomes -25.00) and is linked to the original through its
                    // TransactionGuid.
                    paymentGatewayTransaction.Amount = request.Transaction.Amount * -1;
                    paymentGatewayTransaction.UserId = request.UserId;
                    paymentGatewayTransaction.AccountingDate = request.AccountingDate;

                    response.CurrentEcrSequentialNumber = currentEcrSequentialNumber;
                    response.PaymentGatewayTransaction = paymentGatewayTransaction;
                    response.Success = true;
                }
            }
            catch (EcrSdkException mbEx)
            {
                response.Success = false;
                response.ErrorMessage = mbEx.Message;
                LogError(mbEx.Message, mbEx);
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
        /// Performs one sale on the device and returns the mapped transaction. Failures are thrown,
        /// not returned, so the public Authorize catches them and turns them into the response.
        /// </summary>
        private PaymentGatewayTransaction Authorize(decimal amount,
            POS pos,
            int userId,
            int sequentialNumber,
            PaymentGatewayDeviceConfiguration configuration,
            DateTime accoutingDate,
            string countryCode,
            bool isDebugMode,
            PaymentGatewayExtraInfo extraInfo = null)
        {
            using (var bPaymentSerialDevice = new BPaymentSerialDevice(configuration.SerialConfiguration.ComPort, isDebugMode, Logger))
            {
                bPaymentSerialDevice.Open();

                var dtRequestSentOn = DateTime.Now;

                object result = null;
                var bPaymentRequest = new BPaymentRequest(countryCode)
                {
                    SequentialNumber = $"{sequentialNumber}",
                    TransactionType = "01",
                    TransactionAmount1 = ((int)(amount * 100)).ToString()
                };

                string cmdResponse = null;
                // The attempt counter starts at 1 and is incremented before the check, so the
                // request is sent at most four times. After failures 1 to 3 the code waits 5
                // seconds, logs and reopens the port; the fourth failure makes attempt equal 5 and
                // throws.
                int attempt = 1;
                while (true)
                {
                    try
                    {
                        result = bPaymentSerialDevice.SendRequest(bPaymentRequest, out cmdResponse);
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (++attempt == 5)
                        {
                            // The message asks the operator to compare the last transaction on the
                            // register with the one on the terminal. A failed exchange does not
                            // show whether the terminal already charged the card.
                            throw new EcrSdkException("Došlo je do greške u komunikaciji. Usporedite zadnju transakciju na blagajni sa onom na POS terminalu");
                        }

                        Thread.Sleep(5000);
                        LogError($"Retry {attempt} - {ex}", ex);
                        // Errors from ReOpen are swallowed, so the next SendRequest attempt
                        // decides whether the port can still be used.
                        try
                        {
                            bPaymentSerialDevice.ReOpen();
                        }
                        catch
                        {
                        }
                    }
                }
                

                if (result == null)
                {
                    throw new EcrSdkException(cmdResponse);
                }

                var paymentGatewayTransaction = ((IBPaymentResponse)result).ToPaymentGatewayTransaction(pos, configuration.TerminalId, this.Logger);
                paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;


                if (string.IsNullOrEmpty(paymentGatewayTransaction.PaymentGatewayDeviceId))
                {
                    paymentGatewayTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
                }

                // The requested amount is written over whatever amount was mapped from the device
                // reply.
                paymentGatewayTransaction.Amount = amount;
                paymentGatewayTransaction.UserId = userId;
                paymentGatewayTransaction.AccountingDate = accoutingDate;

                return paymentGatewayTransaction;
            }
        }

        /// <summary>
        /// Checks that a device configuration is present before the sequential number is checked.
        /// Without it, the later access to SerialConfiguration would fail with a less useful error.
        /// </summary>
        private void ValidateRequest(AuthorizeRequest request)
        {
            if (request.DeviceConfiguration == null)
            {
                throw new EcrSdkException("Niti jedan ECR uređaj nije pridružen terminalu");
            }

            var accountingDate = request.AccountingDate;
            ValidateSequentialNumber(request.EcrSequentialNumber);
        }

        /// <summary>
        /// A cancellation request is checked only for its sequential number. Its
        /// DeviceConfiguration is not checked here, so a null one fails later when the port is
        /// opened.
        /// </summary>
        private void ValidateRequest(CancelTransactionRequest request)
        {
            ValidateSequentialNumber(request.EcrSequentialNumber);
        }



        #region NO PERIPHERAL/FLEETONE

        /// <summary>
        /// Each override in this region throws NotImplementedException, so callers must use this
        /// gateway only for Authorize and CancelTransaction.
        /// </summary>
        public override CardStatusResponse CardStatus(CardStatusRequest request)
        {
            throw new System.NotImplementedException();
        }

        public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
        {
            throw new System.NotImplementedException();
        }

        public override CashoutResponse Cashout(CashoutRequest request)
        {
            throw new System.NotImplementedException();
        }

        public override TopUpResponse TopUp(TopUpRequest request)
        {
            throw new System.NotImplementedException();
        }

        public override InitializeResponse Initialize(InitializeRequest request)
        {
            throw new System.NotImplementedException();
        }

        public override CloseDayResponse CloseDay(CloseDayRequest request)
        {
            throw new System.NotImplementedException();
        }

        public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
        {
            throw new System.NotImplementedException();
        }

        public override PaymentGatewayCommand[] GetCommandList()
        {
            throw new System.NotImplementedException();
        }

        public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
        {
            throw new System.NotImplementedException();
        }

        #endregion
    }
}
