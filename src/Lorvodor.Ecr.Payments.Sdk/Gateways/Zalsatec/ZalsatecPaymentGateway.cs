/*
 * Runs card sales and cancellations against a Zalsatec payment device and reports each outcome as
 * a response object instead of letting exceptions escape. Authorize and CancelTransaction follow
 * the same path. They read the LRC setting from the POS custom configurations and resolve a device
 * for the configured interface. They open it, send one request with retries, and map the
 * ZalsatecResponse to a PaymentGatewayTransaction. When the device cannot be opened, a failed
 * transaction record is built and no request is sent. Every other operation throws
 * NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec
{
    /// <summary>
    /// Implements Payment Gateway for Zalsatec
    /// </summary>
    public class ZalsatecPaymentGateway : PaymentGatewayBase
    {
        /// <summary>
        /// Name of the PosCustomConfiguration entry that controls LRC verification. Both flows look
        /// it up, and a DecimalValue above zero (for example 1) disables verification, while 0, a
        /// null value or a missing entry keeps it on.
        /// </summary>
        private const string JaldavanDisableLRCVerificationKey = "Jaldavan.DisableLRCVerification";

        /// <summary>
        /// Constructor for Payment gateway zalsatec
        /// </summary>
        /// <param name="countryCode"></param>
        /// <param name="isDebugMode"></param>
        public ZalsatecPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// Method should return PaymentGatewayType equal to this gateway payment gateway type
        /// </summary>
        public override PaymentGatewayType PaymentGatewayType { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Performs standard payment
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            var response = new AuthorizeResponse
            {
                Request = request
            };

            // Every exception, whether EcrSdkException or any other type, is turned into Success =
            // false plus its message, so callers inspect the response rather than catching.
            try
            {
                LogInformation($"ZalsatecPaymentGateway.Authorize");

                // If the sequential number check throws, the catch blocks below produce the failed
                // response before any device is touched.
                ValidateRequest(request);

                var saveOrderResult = new SaveOrderResult();

                var pos = request.POS;
                var amount = request.AuthorizeAmount;
                var customConfigurations = request.PosCustomConfigurations;
                var ecrSequentialNumber = request.EcrSequentialNumber;
                var deviceConfiguration = request.DeviceConfiguration;

                // Without a device configuration there is nothing to resolve a device from, so the
                // call stops here with a fixed message that ends up in ErrorMessage.
                if (deviceConfiguration == null)
                {
                    throw new Exception("Niti jedan ECR uređaj nije pridružen terminalu");
                }

                // amount.Value throws InvalidOperationException when AuthorizeAmount is null, and
                // the generic catch below turns that into a failed response.
                var paymentResponse = Authorize(amount.Value, pos, request.User.Id, request.EcrSequentialNumber, request.AccountingDate, deviceConfiguration, customConfigurations, request.ExtraInfo);

                // The enum result is stored as its integer value. This covers both a device answer
                // and the AuthorizationFailed record built when the port could not be opened.
                saveOrderResult.PaymentGatewayResultCode = (int)paymentResponse.TransactionResult;

                response.CurrentEcrSequentialNumber = ecrSequentialNumber;
                response.PaymentGatewayTransaction = paymentResponse;
                response.SaveOrderResult = saveOrderResult;
                // Success follows saveOrderResult.Failed rather than being set to true directly.
                response.Success = !saveOrderResult.Failed;
            }
            catch (EcrSdkException ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError(ex.Message,ex);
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
        /// cancels an earlier sale transaction by sending the storno request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            var response = new CancelTransactionResponse
            {
                Request = request
            };

            try
            {
                ValidateRequest(request);

                var deviceConfiguration = request.DeviceConfiguration;
                var customConfigurations = request.PosCustomConfigurations;
                var transaction = request.Transaction;
                var ecrSequentialNumber = request.EcrSequentialNumber;

                // Same LRC lookup as in the private Authorize, so both flows honour one
                // configuration entry.
                var disableLRCVerification = false;
                var lrcCfg = customConfigurations.FirstOrDefault(x => x.Name == JaldavanDisableLRCVerificationKey);
                if (lrcCfg != null)
                    disableLRCVerification = lrcCfg.DecimalValue == null ? false : lrcCfg.DecimalValue.Value > 0;
                
                PaymentGatewayTransaction paymentGatewayTransaction = null;
                // The using block disposes the device on every exit, including the exception
                // thrown when no response arrives.
                using (ZalsatecDevice zalsatecDevice = ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum(deviceConfiguration, request.PosCustomConfigurations, disableLRCVerification, IsDebugMode, Logger, EventAggregator))
                {
                    try
                    {
                        zalsatecDevice.Open();
                    }
                    catch (Exception ex)
                    {
                        // A failed open is not rethrown. Instead a transaction record carrying the
                        // exception text and a negated amount is returned inside a response that
                        // still reports Success = true.
                        LogError("ZalsatecPaymentGateway.CancelTransaction.OpenPort ERROR: {0}", ex.ToString());
                        paymentGatewayTransaction = new PaymentGatewayTransaction()
                        {
                            AuthorizationProvider = PaymentGatewayType.JaldavanZalsatecV2,
                            TerminalId = deviceConfiguration.TerminalId,
                            TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                            TransactionDisclaimer = ex.Message,
                            TransactionResultInfo = ex.ToString(),
                            TransactionType = PaymentGatewayTransactionType.Sale,
                            PaymentGatewayDeviceId = deviceConfiguration.DeviceId,
                            Amount = transaction.Amount * -1,
                            UserId = request.UserId,
                            AccountingDate = request.AccountingDate,
                            DateTime = DateTime.Now,
                            PosId=request.POS.Id
                        };
                    }

                    // A non-null transaction here means the open failed, so nothing is sent to the
                    // device.
                    if (paymentGatewayTransaction == null)
                    {
                        string errorMessage = null;
                        // The device receives the original amount in minor units as a positive
                        // whole number, together with the original transaction number. For
                        // example, 25.00 becomes "2500", and 12.345 becomes 1234.5 and is
                        // truncated to "1234". A value outside the int range makes the cast throw
                        // OverflowException, which the outer catch handles.
                        var zalsatecResponse =
                            zalsatecDevice.SendRequestWithRetry(
                                    new JaldavanZalsatecRequest(CountryCode)
                                    {
                                        SequentialNumber = string.Format("{0}", request.EcrSequentialNumber),
                                        TransactionType = "10",
                                        TransactionAmount1 = ((int)(transaction.Amount * 100)).ToString(),
                                        TransactionNumber = transaction.TransactionNumberString
                                    }
                                , out errorMessage);
                        // A null response means every retry failed, and the error text from
                        // SendRequestWithRetry becomes the response's ErrorMessage through the
                        // outer catch.
                        if (zalsatecResponse == null)
                            throw new Exception(errorMessage);

                        paymentGatewayTransaction =
                            ((ZalsatecResponse)zalsatecResponse).ToPaymentGatewayTransaction(request.POS,
                                deviceConfiguration.TerminalId, Logger);

                        // The mapped transaction is relabelled as a storno and tied to the device,
                        // whatever the mapping set.
                        paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
                        paymentGatewayTransaction.PaymentGatewayDeviceId = deviceConfiguration.DeviceId;

                        // Links the reversal to the GUID of the sale it cancels.
                        paymentGatewayTransaction.LinkedTransaction = transaction.TransactionGuid;

                        // The recorded amount is the negation of the original, so a 25.00 sale
                        // yields -25.00 even though 2500 was sent.
                        paymentGatewayTransaction.Amount = transaction.Amount*-1;

                        paymentGatewayTransaction.UserId = request.UserId;
                        paymentGatewayTransaction.AccountingDate = request.AccountingDate;
                    }
                }
                response.CurrentEcrSequentialNumber = ecrSequentialNumber;
                response.PaymentGatewayTransaction = paymentGatewayTransaction;
                // Reached after a device answer or after a failed open, so the outcome must be
                // read from the transaction's TransactionResult.
                response.Success = true;
            }
            catch (EcrSdkException ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError(ex.Message,ex);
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
        /// Performs the device exchange for a sale. It returns either the mapped device result or
        /// an AuthorizationFailed record when the port cannot be opened. It throws when no response
        /// arrives or the send itself fails, and the public Authorize catches both cases.
        /// </summary>
        private PaymentGatewayTransaction Authorize(decimal amount, POS pos, int UserID, int sequentialNumber,
            DateTime accountingDate, PaymentGatewayDeviceConfiguration configuration, IEnumerable<PosCustomConfiguration> customConfigurations,
            PaymentGatewayExtraInfo extraInfo = null)
        {
            PaymentGatewayTransaction paymentGatewayTransaction = null;

            var disableLRCVerification = false;
            var lrcCfg = customConfigurations.FirstOrDefault(x => x.Name == JaldavanDisableLRCVerificationKey);
            if (lrcCfg != null)
                disableLRCVerification = lrcCfg.DecimalValue == null ? false : lrcCfg.DecimalValue.Value > 0;

            using (var zalsatecDevice = ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum(configuration, customConfigurations, disableLRCVerification, IsDebugMode,Logger, EventAggregator))
            {
                // Opening the connection
                try
                {
                    zalsatecDevice.Open();
                }
                catch (Exception ex)
                {
                    // As in CancelTransaction, a failed open yields a failed Sale record with the
                    // requested amount instead of an exception.
                    LogError("ZalsatecPaymentGateway.Authorize.OpenPort ERROR: {0}", ex.ToString());
                    paymentGatewayTransaction = new PaymentGatewayTransaction()
                    {
                        AuthorizationProvider = PaymentGatewayType.JaldavanZalsatecV2,
                        TerminalId = configuration.TerminalId,
                        TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                        TransactionDisclaimer = ex.Message,
                        TransactionResultInfo = ex.ToString(),
                        TransactionType = PaymentGatewayTransactionType.Sale,
                        PaymentGatewayDeviceId = configuration.DeviceId,
                        Amount = amount,
                        UserId = UserID,
                        AccountingDate = accountingDate,
                        DateTime = DateTime.Now,
                        PosId=pos.Id
                    };
                }

                if (paymentGatewayTransaction == null)
                {
                    string errorMessage = null;
                    object zalsatecResponse = null;
                    // The amount is converted to minor units by multiplying by 100 and truncating
                    // to int, for example 10.50 to "1050". This happens outside the try block
                    // below, so an OverflowException goes straight to the public Authorize.
                    var request =
                        new JaldavanZalsatecRequest(CountryCode)
                        {
                            SequentialNumber = string.Format("{0}", sequentialNumber),
                            TransactionType = "01",
                            TransactionAmount1 = ((int)(amount * 100)).ToString()
                        };
                    try
                    {
                        // Any exception from the exchange is logged in full and replaced by an
                        // EcrSdkException with a fixed operator-facing message. The original
                        // exception is not attached, so only the log keeps its details.
                        zalsatecResponse = zalsatecDevice.SendRequestWithRetry(request, out errorMessage);
                    }
                    catch (Exception ex)
                    {
                        LogError(string.Format("Error: {0}", ex.ToString()));
                        throw new EcrSdkException(
                            "Došlo je do greške u komunikaciji. Usporedite zadnju transakciju na blagajni sa onom na POS terminalu");
                    }
                    // A null result without an exception means the retries ran out, and the
                    // device's error text is thrown as a plain Exception.
                    if (zalsatecResponse == null)
                        throw new Exception(errorMessage);

                    paymentGatewayTransaction =
                        ((ZalsatecResponse)zalsatecResponse).ToPaymentGatewayTransaction(pos, configuration.TerminalId, Logger);

                    paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
                    paymentGatewayTransaction.PaymentGatewayDeviceId = configuration.DeviceId;

                    // When the mapped response carries no amount, the requested amount is
                    // recorded, for example 0 becomes 10.50. Any non-zero amount reported by the
                    // device is kept as is.
                    if (paymentGatewayTransaction.Amount == decimal.Zero)
                    {
                        paymentGatewayTransaction.Amount = amount;
                    }

                    paymentGatewayTransaction.UserId = UserID;
                    paymentGatewayTransaction.AccountingDate = accountingDate;
                }

                // Returning inside the using block still disposes the device before the caller
                // sees the transaction.
                return paymentGatewayTransaction;
            }
        }

        /// <summary>
        /// Only the ECR sequential number is checked, by the base class's ValidateSequentialNumber.
        /// </summary>
        private void ValidateRequest(AuthorizeRequest request)
        {
            ValidateSequentialNumber(request.EcrSequentialNumber);
        }

        private void ValidateRequest(CancelTransactionRequest request)
        {
            ValidateSequentialNumber(request.EcrSequentialNumber);
        }

        /// <summary>
        /// This and the operations below throw NotImplementedException directly. Unlike Authorize
        /// and CancelTransaction, they produce no response object, so callers receive the exception
        /// itself.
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
