/*
 * Drives a card-payment terminal over a serial port for two operations, sale authorization and
 * cancellation of an earlier transaction, and turns each outcome into a PaymentGatewayTransaction
 * for the caller to store. The public Authorize checks the sequential number and device
 * configuration, then hands off to the private Authorize, which opens the port, sends one request
 * and maps the reply; CancelTransaction does the same steps inline. Both read the same custom
 * setting to switch off LRC verification on the device. Exceptions are caught in the public
 * methods and returned as Success false with ErrorMessage, while a failed port open is returned as
 * a transaction whose result is AuthorizationFailed.
 */
using System;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Models;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec
{
    /// <summary>
    /// Holds no fields of its own: each call creates, opens and disposes its own device object, so
    /// nothing carries over between calls.
    /// </summary>
    public class JaldavanZalsatecPaymentGateway : PaymentGatewayBase
    {
        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.JaldavanZalsatec;

        public JaldavanZalsatecPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// Request is set before the try, so every response echoes it; failures inside the try,
        /// including those thrown by the private Authorize, come back in the response instead of
        /// escaping.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            var response = new AuthorizeResponse
            {
                Request = request
            };

            try
            {
                LogInformation("JaldavanZalsatec.Authorize");

                // Runs inside the try, so a rejected sequential number ends up in ErrorMessage
                // rather than reaching the caller as an exception.
                ValidateRequest(request);

                var pos = request.POS;
                SaveOrderResult saveOrderResult = new SaveOrderResult();
                var authorizeAmount = request.AuthorizeAmount;
                var order = request.Order;
                System.Collections.Generic.IEnumerable<PosCustomConfiguration> customConfigurations = request.PosCustomConfigurations;
                var currentEcrSequentalNumber = request.EcrSequentialNumber;
                var configuration = request.DeviceConfiguration;
                // Without a device configuration there is no port to open; the plain Exception
                // thrown here is caught below and its message becomes ErrorMessage.
                if (configuration == null)
                {
                    var msg = $"Niti jedan ECR uređaj nije pridružen terminalu";
                    LogError(msg);
                    throw new Exception(msg);
                }

                // A failed port open does not throw: it comes back as an AuthorizationFailed
                // transaction, and its result code is copied into SaveOrderResult like any other.
                var paymentGatewayTransaction = Authorize(authorizeAmount.Value, pos, request.User.Id, request.EcrSequentialNumber, request.AccountingDate , configuration, customConfigurations, request.ExtraInfo);
                saveOrderResult.PaymentGatewayResultCode = (int)paymentGatewayTransaction.TransactionResult;
                response.CurrentEcrSequentialNumber = currentEcrSequentalNumber;
                response.PaymentGatewayTransaction = paymentGatewayTransaction;
                response.SaveOrderResult = saveOrderResult;
                // Success follows SaveOrderResult.Failed, read only after the device's result code
                // has been set on it.
                response.Success = !saveOrderResult.Failed;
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
        /// Reverses an earlier transaction: sends the original amount and transaction number to the
        /// device, then records a Storno transaction linked to the original's Guid with the amount
        /// negated.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            // Same setting name as in the private Authorize; the two lookups must stay in step, or
            // sale and cancel would treat LRC verification differently.
            const string jaldavan_DisableLRCVerification = "Jaldavan.DisableLRCVerification";
            var response = new CancelTransactionResponse
            {
                Request = request
            };

            try
            {
                LogInformation("JaldavanZalsatec.CancelTransaction");

                ValidateRequest(request);

                var configuration = request.DeviceConfiguration;
                var customConfigurations = request.PosCustomConfigurations;
                var transaction = request.Transaction;
                var userId = request.UserId;
                var posId = request.POS.Id;
                var currentEcrSequentalNumber = request.EcrSequentialNumber;
                var disableLrcVerification = false;
                // First match wins if the name appears twice; only a value above zero sets the
                // flag, so 1 gives true, while 0, a negative value, a null DecimalValue or no
                // entry leave it false.
                var disableLrcVerificationConfiguration = customConfigurations.FirstOrDefault(x => x.Name == jaldavan_DisableLRCVerification);
                if (disableLrcVerificationConfiguration != null)
                {
                    if (disableLrcVerificationConfiguration.DecimalValue != null)
                    {
                        disableLrcVerification =
                            disableLrcVerificationConfiguration.DecimalValue.Value > 0;
                    }
                }

                PaymentGatewayTransaction paymentGatewayTransaction = null;

                // using disposes the device on every path out of this block, including the
                // exception thrown when no reply arrives.
                using (var zalsatecDevice = new JaldavanZalsatecSerialDevice(configuration.SerialConfiguration.ComPort, disableLrcVerification, Logger, IsDebugMode))
                {
                    // Otvoriti port
                    try
                    {
                        zalsatecDevice.Open();
                    }
                    catch (Exception ex)
                    {
                        LogError($"JaldavanZalsatec.CancelTransaction.OpenPort ERROR: {ex.ToString()}");
                        // The failure is recorded with the exception text instead of thrown, and
                        // because paymentGatewayTransaction is no longer null, sending is skipped.
                        paymentGatewayTransaction =
                        new PaymentGatewayTransaction
                        {
                            AuthorizationProvider = PaymentGatewayType.JaldavanZalsatec,
                            TerminalId = configuration.TerminalId,
                            TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                            TransactionDisclaimer = ex.Message,
                            TransactionResultInfo = ex.ToString(),
                            TransactionType = PaymentGatewayTransactionType.Sale,
                            PaymentGatewayDeviceId = configuration.DeviceId,
                            Amount = transaction.Amount * -1,
                            UserId = userId,
                            AccountingDate = request.AccountingDate,
                            DateTime = DateTime.Now,
                            PosId = posId
                        };
                    }

                    if (paymentGatewayTransaction == null)
                    {
                        // Poslati komandu
                        var dateTimeSend = DateTime.Now;
                        string errorMessage = null;
                        // The amount is sent positive, in hundredths, with the rest cut off by the
                        // int cast: 25.00 becomes "2500" and 12.345 becomes "1234"; a value beyond
                        // int range throws OverflowException, reported by the outer catch. Unlike
                        // the sale request, this one carries the original TransactionNumberString.
                        var result = zalsatecDevice.SendRequest(new JaldavanZalsatecRequest(CountryCode)
                        {
                            SequentialNumber = $"{request.EcrSequentialNumber}",
                            TransactionType = "10",
                            TransactionAmount1 = ((int)(transaction.Amount * 100)).ToString(),
                            TransactionNumber = transaction.TransactionNumberString
                        }, out errorMessage);
                        //Pripremiti podatke za zapis u bazu
                        if (result == null)
                        {
                            // errorMessage carries the device layer's reason for a null reply.
                            // Exceptions from SendRequest itself are not wrapped here, so they
                            // reach the outer catch with their own message.
                            throw new Exception(errorMessage);
                        }

                        var accountingDate = request.AccountingDate;
                        // A reply that is not an IJaldavanZalsatecResponse throws
                        // InvalidCastException, reported through the outer catch.
                        var paymentGatewayTransactionLocal = ((IJaldavanZalsatecResponse)result).ToPaymentGatewayTransaction(request.POS, configuration.TerminalId);
                        // The mapped fields are overridden so the record describes the reversal:
                        // Storno type, link to the original's Guid, and the amount negated, e.g.
                        // 25.00 becomes -25.00.
                        paymentGatewayTransactionLocal.TransactionType = PaymentGatewayTransactionType.Storno;
                        paymentGatewayTransactionLocal.PaymentGatewayDeviceId = configuration.DeviceId;
                        paymentGatewayTransactionLocal.LinkedTransaction = transaction.TransactionGuid;
                        paymentGatewayTransactionLocal.Amount = transaction.Amount * -1;
                        paymentGatewayTransactionLocal.UserId = userId;
                        paymentGatewayTransactionLocal.AccountingDate = accountingDate;
                        paymentGatewayTransaction = paymentGatewayTransactionLocal;
                    }
                }

                response.CurrentEcrSequentialNumber = currentEcrSequentalNumber;
                response.PaymentGatewayTransaction = paymentGatewayTransaction;
                // True whenever no exception escaped, including after a failed port open, whose
                // failure sits in the transaction's TransactionResult.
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
        /// Performs one sale on the device: returns an AuthorizationFailed transaction when the
        /// port will not open, throws EcrSdkException when sending throws, and a plain Exception
        /// when no reply arrives.
        /// </summary>
        PaymentGatewayTransaction Authorize(decimal amount, POS pos, int UserID, int sequentialNumber, DateTime accountingDate,
            PaymentGatewayDeviceConfiguration configuration,
            System.Collections.Generic.IEnumerable<PosCustomConfiguration> customConfigurations,
            PaymentGatewayExtraInfo extraInfo = null)
        {
            const string jaldavan_DisableLRCVerification = "Jaldavan.DisableLRCVerification";
            var disableLrcVerification = false;
            // A null customConfigurations makes FirstOrDefault throw ArgumentNullException, which
            // reaches the public Authorize's catch.
            var disableLrcVerificationConfiguration = customConfigurations.FirstOrDefault(x => x.Name == jaldavan_DisableLRCVerification);
            if (disableLrcVerificationConfiguration != null)
            {
                if (disableLrcVerificationConfiguration.DecimalValue != null)
                {
                    disableLrcVerification =
                        disableLrcVerificationConfiguration.DecimalValue.Value > 0;
                }
            }
            using (var jaldavanZalsatecDevice = new JaldavanZalsatecSerialDevice(configuration.SerialConfiguration.ComPort, disableLrcVerification, Logger, IsDebugMode))
            {
                // Otvoriti port
                try
                {
                    jaldavanZalsatecDevice.Open();
                }
                catch (Exception ex)
                {
                    // Returning here leaves the using block, so the device is still disposed; the
                    // requested amount is recorded since there is no reply.
                    LogError($"JaldavanZalsatec.Authorize.OpenPort ERROR: {ex.ToString()}", ex);
                    return new PaymentGatewayTransaction
                    {
                        AuthorizationProvider = PaymentGatewayType.JaldavanZalsatec,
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
                        PosId = pos.Id
                    };
                }
                // Poslati komandu
                var dateTimeSend = DateTime.Now;
                string errorMessage = null;
                object result = null;
                // Built outside the send's try, so an amount beyond int range throws
                // OverflowException with its own message; 10.50 is sent as "1050".
                var request = new JaldavanZalsatecRequest(CountryCode)
                {
                    SequentialNumber = $"{sequentialNumber}",
                    TransactionType = "01", //Prodaja
                    TransactionAmount1 = ((int)(amount * 100)).ToString()
                };
                try
                {
                    result = jaldavanZalsatecDevice.SendRequest(request, out errorMessage);
                }
                catch (Exception err)
                {
                    LogError($"Error: {err.ToString()}", err);
                    // The log keeps the full exception, while the caller sees only this fixed
                    // message, copied to ErrorMessage by the public Authorize.
                    throw new EcrSdkException("Došlo je do greške u komunikaciji. Usporedite zadnju transakciju na blagajni sa onom na POS terminalu");
                }
                //Pripremiti podatke za zapis u bazu
                if (result == null)
                {
                    throw new Exception(errorMessage);
                }

                // The reply fills most fields; type, device id, requested amount, user and
                // accounting date are then taken from this call's inputs, replacing what the
                // mapping set.
                var paymentGatewayTransaction = ((IJaldavanZalsatecResponse)result).ToPaymentGatewayTransaction(pos, configuration.TerminalId);
                paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
                paymentGatewayTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
                paymentGatewayTransaction.Amount = amount;
                paymentGatewayTransaction.UserId = UserID;
                paymentGatewayTransaction.AccountingDate = accountingDate;
                return paymentGatewayTransaction;
            }
        }

        /// <summary>
        /// Both overloads apply only the base class's sequential-number check; no other request
        /// field is checked here.
        /// </summary>
        void ValidateRequest(AuthorizeRequest request)
        {
            ValidateSequentialNumber(request.EcrSequentialNumber);
        }

        void ValidateRequest(CancelTransactionRequest request)
        {
            ValidateSequentialNumber(request.EcrSequentialNumber);
        }

        /// <summary>
        /// This and each override below throw NotImplementedException outside any catch, so callers
        /// receive the exception directly.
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
