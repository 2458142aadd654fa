/*
 * Runs the same sale and cancellation flow as JaldavanZalsatecPaymentGateway, but obtains its
 * device from ZalsatecDeviceResolver using the device configuration and custom settings, sends
 * through SendRequestWithRetry, and accepts three reply types, each with its own mapping. The
 * public Authorize checks the sequential number and configuration, then calls the private
 * Authorize, which may add a forced tip as a second amount; CancelTransaction opens, sends and
 * maps inline. Exceptions are returned as Success false with ErrorMessage, while a failed port
 * open is returned as an AuthorizationFailed transaction. The remaining operations throw
 * NotImplementedException.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Models;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec
{
    public class JaldavanZalsatecV2PaymentGateway : PaymentGatewayBase
    {
        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.JaldavanZalsatecV2;

        public JaldavanZalsatecV2PaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// Request is set before the try and the two catch blocks fill the response identically, so
        /// failures inside the try never escape this method.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            var response = new AuthorizeResponse
            {
                Request = request
            };

            try
            {
                LogInformation("JaldavanZalsatecV2.Authorize");

                // Inside the try, so a rejected sequential number becomes ErrorMessage.
                ValidateRequest(request);

                var pos = request.POS;
                SaveOrderResult saveOrderResult = new SaveOrderResult();
                var authorizeAmount = request.AuthorizeAmount;
                var order = request.Order;
                System.Collections.Generic.IEnumerable<PosCustomConfiguration> customConfigurations = request.PosCustomConfigurations;
                var currentEcrSequentalNumber = request.EcrSequentialNumber;
                var configuration = request.DeviceConfiguration;
                // Checked before the private Authorize, which needs configuration for the
                // resolver, TerminalId and DeviceId; the thrown message becomes ErrorMessage.
                if (configuration == null)
                {
                    var msg = @"Niti jedan ECR uređaj nije pridružen terminalu";
                    LogError(msg);
                    throw new Exception(msg);
                }

                // customConfigurations comes before configuration here, the reverse of the other
                // gateway's private Authorize; the two types differ, so a swapped call does not
                // compile.
                var paymentGatewayTransaction = Authorize(authorizeAmount.Value, pos, request.User.Id, request.EcrSequentialNumber, request.AccountingDate, customConfigurations, configuration, request.ExtraInfo);
                saveOrderResult.PaymentGatewayResultCode = (int)paymentGatewayTransaction.TransactionResult;
                response.CurrentEcrSequentialNumber = currentEcrSequentalNumber;
                response.PaymentGatewayTransaction = paymentGatewayTransaction;
                response.SaveOrderResult = saveOrderResult;
                // Success follows SaveOrderResult.Failed, read after the device's result code is
                // copied onto it; a failed port open arrives here as a transaction, not an
                // exception.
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
        /// Reverses an earlier transaction through the resolved device: sends the original amount
        /// and transaction number, then records a Storno transaction linked to the original, with
        /// its amount negated.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            // Must match the name read in the private Authorize so sale and cancel set up the
            // device the same way.
            const string jaldavan_DisableLRCVerification = "Jaldavan.DisableLRCVerification";
            var response = new CancelTransactionResponse
            {
                Request = request
            };

            try
            {
                LogInformation("JaldavanZalsatecV2.CancelTransaction");

                ValidateRequest(request);

                var configuration = request.DeviceConfiguration;
                var customConfigurations = request.PosCustomConfigurations;
                var transaction = request.Transaction;
                var userId = request.UserId;
                var posId = request.POS.Id;
                var currentEcrSequentalNumber = request.EcrSequentialNumber;
                var disableLrcVerification = false;
                // Read before the device is obtained because the flag is one of the resolver's
                // inputs; the first match wins, and only a DecimalValue above zero sets it, e.g. 1
                // gives true, 0 or a missing entry gives false.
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

                // The device object comes from the resolver given configuration, custom settings,
                // the LRC flag, debug mode, Logger and EventAggregator, so SerialConfiguration is
                // not read here; using disposes it on every exit from the block.
                using (var zalsatecDevice = ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum(configuration, customConfigurations, disableLrcVerification, IsDebugMode, Logger, EventAggregator))
                {
                    // Otvoriti port
                    try
                    {
                        zalsatecDevice.Open();
                    }
                    catch (Exception ex)
                    {
                        LogError($"JaldavanZalsatecV2.CancelTransaction.OpenPort ERROR: {ex.ToString()}", ex);
                        // A failed open is recorded rather than thrown; the transaction is then
                        // non-null, so sending is skipped and the method still reports Success
                        // true.
                        paymentGatewayTransaction =
                        new PaymentGatewayTransaction
                        {
                            AuthorizationProvider = PaymentGatewayType.JaldavanZalsatecV2,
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
                        // Not wrapped in an inner try, so exceptions from SendRequestWithRetry
                        // reach the outer catch with their own message; the original amount goes
                        // out positive in hundredths with the fraction cut off, e.g. 25.00 as
                        // "2500", and a value beyond int range throws OverflowException.
                        var result = zalsatecDevice.SendRequestWithRetry(new Gateways.Zalsatec.Messaging.JaldavanZalsatecRequest(CountryCode)
                        {
                            SequentialNumber = $"{request.EcrSequentialNumber}",
                            TransactionType = "10",
                            TransactionAmount1 = ((int)(transaction.Amount * 100)).ToString(),
                            TransactionNumber = transaction.TransactionNumberString
                        }, out errorMessage);
                        //Pripremiti podatke za zapis u bazu
                        if (result == null)
                        {
                            // A null reply means the device layer returned no reply object;
                            // errorMessage holds its reason, which becomes ErrorMessage.
                            throw new Exception(errorMessage);
                        }

                        var accountingDate = request.AccountingDate;
                        PaymentGatewayTransaction paymentGatewayTransactionLocal = null;
                        // Each accepted reply type has its own mapping, and only
                        // ZalsatecResponse's takes the Logger; any other type throws "Invalid
                        // response", reported as ErrorMessage.
                        if (result is Gateways.Zalsatec.Messaging.ZalsatecResponse)
                        {
                            paymentGatewayTransactionLocal = ((Gateways.Zalsatec.Messaging.ZalsatecResponse)result).ToPaymentGatewayTransaction(request.POS, configuration.TerminalId, Logger);
                        }
                        else if (result is Gateways.Zalsatec.Messaging.ZalsatecErrorResponse22)
                        {
                            paymentGatewayTransactionLocal = ((Gateways.Zalsatec.Messaging.ZalsatecErrorResponse22)result).ToPaymentGatewayTransaction(request.POS, configuration.TerminalId);
                        }
                        else if (result is Gateways.Zalsatec.Messaging.ZalsatecErrorResponse26)
                        {
                            paymentGatewayTransactionLocal = ((Gateways.Zalsatec.Messaging.ZalsatecErrorResponse26)result).ToPaymentGatewayTransaction(request.POS, configuration.TerminalId);
                        }
                        else
                        {
                            throw new Exception("Invalid response");
                        }

                        // Unlike the private Authorize, AuthorizationProvider is left as the
                        // mapping set it, and the amount is always replaced by the negated
                        // original, e.g. 25.00 becomes -25.00.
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
                // failure is carried in TransactionResult.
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
        /// Performs one sale through the resolved device: a failed open is returned as an
        /// AuthorizationFailed transaction, an exception while sending becomes EcrSdkException with
        /// a fixed message, and a null or unrecognised reply becomes a plain Exception.
        /// </summary>
        PaymentGatewayTransaction Authorize(decimal amount, POS pos, int userID, int sequentalNumber, DateTime accountingDate,
            System.Collections.Generic.IEnumerable<PosCustomConfiguration> customConfigurations,
            PaymentGatewayDeviceConfiguration configuration,
            PaymentGatewayExtraInfo extraInfo = null)
        {
            const string jaldavan_DisableLRCVerification = "Jaldavan.DisableLRCVerification";
            var disableLrcVerification = false;
            // A null customConfigurations makes FirstOrDefault throw ArgumentNullException,
            // reported through the public Authorize's catch.
            var disableLrcVerificationConfiguration = customConfigurations.FirstOrDefault(x => x.Name == jaldavan_DisableLRCVerification);
            if (disableLrcVerificationConfiguration != null)
            {
                if (disableLrcVerificationConfiguration.DecimalValue != null)
                {
                    disableLrcVerification =
                        disableLrcVerificationConfiguration.DecimalValue.Value > 0;
                }
            }

            using (var zalsatecDevice = ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum(configuration, customConfigurations, disableLrcVerification, IsDebugMode, Logger, EventAggregator))
            {
                // Otvoriti port
                try
                {
                    zalsatecDevice.Open();
                }
                catch (Exception ex)
                {
                    LogError($"JaldavanZalsatecV2.Authorize.OpenPort ERROR: {ex.ToString()}", ex);
                    // Leaving through this return still disposes the device; the requested amount
                    // is recorded because no reply exists.
                    return new PaymentGatewayTransaction
                    {
                        AuthorizationProvider = PaymentGatewayType.JaldavanZalsatecV2,
                        TerminalId = configuration.TerminalId,
                        TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                        TransactionDisclaimer = ex.Message,
                        TransactionResultInfo = ex.ToString(),
                        TransactionType = PaymentGatewayTransactionType.Sale,
                        PaymentGatewayDeviceId = configuration.DeviceId,
                        Amount = amount,
                        UserId = userID,
                        AccountingDate = accountingDate,
                        DateTime = DateTime.Now,
                        PosId = pos.Id
                    };
                }
                // Poslati komandu
                var dateTimeSend = DateTime.Now;
                string errorMessage = null;
                object result = null;
                decimal? forcedTipAmount = null;
                // The tip is used only when ExtraInfo holds a positive ForcedTipAmount; null, zero
                // or negative leaves TransactionAmount2 null, while 2.50 is sent as "250".
                if (extraInfo != null && extraInfo.ForcedTipAmount != null && extraInfo.ForcedTipAmount > 0)
                {
                    forcedTipAmount = extraInfo.ForcedTipAmount;
                }
                // Amounts are hundredths cut to int, so 10.50 and 10.505 both become "1050"; a
                // value beyond int range throws OverflowException here, before the send, and
                // reaches the public catch with its own message.
                var request = new Gateways.Zalsatec.Messaging.JaldavanZalsatecRequest(CountryCode)
                {
                    SequentialNumber = $"{sequentalNumber}",
                    TransactionType = "01", //Prodaja
                    TransactionAmount1 = ((int)(amount * 100)).ToString(),
                    TransactionAmount2 = forcedTipAmount.HasValue ? ((int)(forcedTipAmount.Value * 100)).ToString() : null
                };
                try
                {
                    result = zalsatecDevice.SendRequestWithRetry(request, out errorMessage);
                }
                catch (Exception err)
                {
                    LogError($"Error: {err.ToString()}", err);
                    // The log keeps the full exception, while the caller sees only this fixed
                    // message in ErrorMessage.
                    throw new EcrSdkException("Došlo je do greške u komunikaciji. Usporedite zadnju transakciju na blagajni sa onom na POS terminalu");
                }
                //Pripremiti podatke za zapis u bazu
                if (result == null)
                {
                    throw new Exception(errorMessage);
                }

                PaymentGatewayTransaction paymentGatewayTransaction = null;
                // Same three reply types as CancelTransaction; an unrecognised one throws before
                // any field is set.
                if (result is Gateways.Zalsatec.Messaging.ZalsatecResponse)
                {
                    paymentGatewayTransaction = ((Gateways.Zalsatec.Messaging.ZalsatecResponse)result).ToPaymentGatewayTransaction(pos, configuration.TerminalId, Logger);
                }
                else if (result is Gateways.Zalsatec.Messaging.ZalsatecErrorResponse22)
                {
                    paymentGatewayTransaction = ((Gateways.Zalsatec.Messaging.ZalsatecErrorResponse22)result).ToPaymentGatewayTransaction(pos, configuration.TerminalId);
                }
                else if (result is Gateways.Zalsatec.Messaging.ZalsatecErrorResponse26)
                {
                    paymentGatewayTransaction = ((Gateways.Zalsatec.Messaging.ZalsatecErrorResponse26)result).ToPaymentGatewayTransaction(pos, configuration.TerminalId);
                }
                else
                {
                    throw new Exception("Invalid response");
                }

                // Provider, type, device id, user and accounting date come from this call.
                paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType.JaldavanZalsatecV2;
                paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
                paymentGatewayTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
                paymentGatewayTransaction.UserId = userID;
                // Amount falls back to the request only when the mapping left it at zero: mapped 0
                // with a 10.00 request gives 10.00, while a mapped 12.00 stays 12.00.
                if (paymentGatewayTransaction.Amount == 0)
                {
                    paymentGatewayTransaction.Amount = amount;
                }
                paymentGatewayTransaction.AccountingDate = accountingDate;
                return paymentGatewayTransaction;
            }
        }

        /// <summary>
        /// Both overloads apply only the base class's sequential-number check; other request fields
        /// are not checked here.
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
