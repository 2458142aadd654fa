/*
 * Runs card sales and cancellations on a Zalsatec payment terminal and turns each terminal reply
 * into a PaymentGatewayTransaction. The request-based Authorize checks that a device configuration
 * is present, passes the work to the lower-level Authorize overload, and wraps the result in an
 * AuthorizeResponse. CancelTransaction follows the same path: read flags from the POS custom
 * configurations, resolve and open a device inside a using block, send one JaldavanZalsatecRequest
 * with retry, map whichever of three response types comes back, then overwrite fields on the
 * mapped transaction. The two request-based methods catch every exception and report it as Success
 * false with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.ZalsatecNLB
{
    public class ZalsatecNLBPaymentGateway : PaymentGatewayBase
    {
        /// <summary>
        /// Name of the POS custom configuration whose decimal value, when above zero, turns off LRC
        /// checking on the device resolved for each call. Both Authorize and CancelTransaction look
        /// it up by exact name.
        /// </summary>
        private const string JaldavanDisableLRCVerificationKey = "Jaldavan.DisableLRCVerification";
        /// <summary>
        /// Name of the POS custom configuration read by GetOmitSequentialNumber. When it is
        /// enabled, CancelTransaction adds the RRN taken from the original transaction to the
        /// cancellation request.
        /// </summary>
        private const string ZalsatecOmitSequentialNumber = "Zalsatec.OmitSequentialNumber";
        private int _sequenceNumber;

        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.ZalsatecNLB;

        public ZalsatecNLBPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// The exceptions caught below are not rethrown, so callers must check Success and
        /// ErrorMessage. A transaction that comes back with a failure result code is still attached
        /// to the response.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            var authorizeResponse = new AuthorizeResponse {Request = request};
            try
            {
                LogInformation("ZalsatecNLB.Authorize");
                var pos = request.POS;
                var order = request.Order;
                var saveOrder = new SaveOrderResult();
                // The throw expression runs while the argument list is built. A missing device
                // configuration therefore fails before any device is resolved or opened, and it
                // ends up in the EcrSdkException handler.
                var transaction = Authorize(request.AuthorizeAmount.Value, pos, request.User.Id,
                    request.EcrSequentialNumber, request.AccountingDate, request.PosCustomConfigurations,
                    request.DeviceConfiguration ??
                    throw new EcrSdkException("Niti jedan ECR uređaj nije pridružen terminalu"),
                    request.ExtraInfo);
                // The enum result is stored as its integer code. Success is read back from
                // saveOrder only after that code is set, so these assignments must stay in this
                // order.
                saveOrder.PaymentGatewayResultCode = (int)transaction.TransactionResult;
                authorizeResponse.PaymentGatewayTransaction = transaction;
                authorizeResponse.SaveOrderResult = saveOrder;
                authorizeResponse.Success = !saveOrder.Failed;
            }
            catch (EcrSdkException ex)
            {
                authorizeResponse.Success = false;
                authorizeResponse.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }
            catch (Exception e)
            {
                authorizeResponse.Success = false;
                authorizeResponse.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }

            return authorizeResponse;
        }

        /// <summary>
        /// Voids an earlier transaction by sending its amount and transaction number back to the
        /// terminal. The resulting transaction is linked to the original through LinkedTransaction
        /// and carries the original amount with its sign flipped.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            var res = new CancelTransactionResponse {Request = request};
            try
            {
                LogInformation("ZalsatecNLB.CancelTransaction");
                var conf = request.DeviceConfiguration;
                var customConfigurations = request.PosCustomConfigurations;
                var originalTransaction = request.Transaction;
                var ecrSequentialNumber = request.EcrSequentialNumber;

                // Both flags default to false when their setting is missing or has no decimal
                // value. The values are logged before the device is created.
                var omitSequentialNumber = GetOmitSequentialNumber(request.PosCustomConfigurations);
                var disableLRCVerification = false;
                var disableLRCVerificationSetting =
                    customConfigurations.FirstOrDefault(x => x.Name == JaldavanDisableLRCVerificationKey);
                if (disableLRCVerificationSetting != null)
                {
                    if (disableLRCVerificationSetting.DecimalValue.HasValue)
                    {
                        // Any positive value enables the flag. For example, 1 gives true, while 0
                        // or -1 gives false.
                        disableLRCVerification = disableLRCVerificationSetting.DecimalValue.Value > 0;
                    }
                }

                LogInformation("disableLRCVerification=" + disableLRCVerification);
                LogInformation("omitSequentialNumber=" + omitSequentialNumber);

                PaymentGatewayTransaction transaction = null;
                // The using block disposes the device even when opening fails or the exchange
                // throws, so the port is released on every path.
                using (var device = ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum(conf, customConfigurations,
                    disableLRCVerification, IsDebugMode, Logger, EventAggregator))
                {
                    try
                    {
                        LogInformation("ZalsatecNLB.CancelTransaction.OpenPort");
                        device.Open();
                    }
                    catch (Exception e)
                    {
                        // A failed open does not throw. It builds a failed transaction record,
                        // which makes the null check below skip the terminal exchange, and the
                        // record is still returned with Success true.
                        LogError("ZalsatecNLB.CancelTransaction.OpenPort ERROR: {0}", e.ToString());
                        transaction = new PaymentGatewayTransaction
                        {
                            AuthorizationProvider = PaymentGatewayType,
                            TerminalId = conf.TerminalId,
                            TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                            TransactionDisclaimer = e.Message,
                            TransactionResultInfo = e.ToString(),
                            TransactionType = PaymentGatewayTransactionType.Sale,
                            PaymentGatewayDeviceId = conf.DeviceId,
                            Amount = originalTransaction.Amount * -1,
                            UserId = request.UserId,
                            AccountingDate = request.AccountingDate,
                            DateTime = DateTime.Now,
                            PosId = request.POS.Id
                        };
                    }

                    if (transaction == null)
                    {
                        var now = DateTime.Now;
                        string errorMessage = null;
                        // Sends type code "10" with the original amount in minor units, truncated
                        // by the int cast. For example, 50.00 becomes "5000" and 12.345 becomes
                        // "1234". RRN is filled only when the omit-sequential-number setting is
                        // on, and it may still be null if the stored card data can't be parsed.
                        var response = device.SendRequestWithRetry(new JaldavanZalsatecRequest(CountryCode)
                        {
                            RRN = omitSequentialNumber ? GetRRNFromZalsatecResponse(originalTransaction.CardExtraInfo) : null,
                            SequentialNumber = $"{request.EcrSequentialNumber}",
                            TransactionType = "10",
                            TransactionAmount1 = ((int) (originalTransaction.Amount * 100)).ToString(),
                            TransactionNumber = originalTransaction.TransactionNumberString,
                        }, out errorMessage);
                        // A null response comes with the error text from SendRequestWithRetry.
                        // Throwing it here sends that text to res.ErrorMessage through the generic
                        // handler below.
                        if (response == null)
                        {
                            throw new Exception(errorMessage);
                        }

                        var accountingDate = request.AccountingDate;
                        PaymentGatewayTransaction paymentGatewayTransaction = null;
                        // Only these three response types are accepted, and any other object
                        // throws "Invalid response". Only the ZalsatecResponse mapping is given
                        // the Logger.
                        if (response is ZalsatecResponse)
                        {
                            paymentGatewayTransaction =
                                ((ZalsatecResponse) response).ToPaymentGatewayTransaction(request.POS,
                                    conf.TerminalId, Logger);
                        }
                        else if (response is ZalsatecErrorResponse22)
                        {
                            paymentGatewayTransaction =
                                ((ZalsatecErrorResponse22) response).ToPaymentGatewayTransaction(request.POS,
                                    conf.TerminalId);
                        }
                        else if (response is ZalsatecErrorResponse26)
                        {
                            paymentGatewayTransaction =
                                ((ZalsatecErrorResponse26) response).ToPaymentGatewayTransaction(request.POS,
                                    conf.TerminalId);
                        }
                        else
                        {
                            throw new Exception("Invalid response");
                        }

                        // These assignments overwrite whatever the mapping set. The amount is the
                        // original amount negated, so a 50.00 sale produces a -50.00 storno,
                        // whatever amount the terminal reported.
                        paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType;
                        paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
                        paymentGatewayTransaction.PaymentGatewayDeviceId = conf.DeviceId;
                        paymentGatewayTransaction.LinkedTransaction = originalTransaction.TransactionGuid;
                        paymentGatewayTransaction.Amount = originalTransaction.Amount * -1;
                        paymentGatewayTransaction.UserId = request.UserId;
                        paymentGatewayTransaction.AccountingDate = accountingDate;
                        transaction = paymentGatewayTransaction;
                    }
                }

                res.PaymentGatewayTransaction = transaction;
                // Success only means the method finished without an exception. An open failure or
                // a declined storno also ends here, so the outcome must be read from
                // TransactionResult.
                res.Success = true;
            }
            catch (EcrSdkException ex)
            {
                res.Success = false;
                res.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }
            catch (Exception e)
            {
                res.Success = false;
                res.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }

            return res;
        }

        /// <summary>
        /// Performs a sale on the terminal and returns the transaction instead of a response
        /// object. Apart from a failed port open, which becomes a failed transaction record, errors
        /// are thrown to the caller, such as a null or unknown response or a communication failure.
        /// </summary>
        public PaymentGatewayTransaction Authorize(decimal amount, POS pos, int UserID, int sequentalNumber,
            DateTime accountingDate, IEnumerable<PosCustomConfiguration> customConfigurations,
            PaymentGatewayDeviceConfiguration configuration, PaymentGatewayExtraInfo extraInfo = null)
        {
            PaymentGatewayTransaction transaction = null;
            var disableLRCVerification = false;
            // This uses the same rule as CancelTransaction: the setting must exist, carry a
            // decimal value and be greater than zero. Otherwise LRC verification stays enabled.
            var disableLRCVerificationSetting =
                customConfigurations.FirstOrDefault(x => x.Name == JaldavanDisableLRCVerificationKey);
            if (disableLRCVerificationSetting != null)
            {
                if (disableLRCVerificationSetting.DecimalValue.HasValue)
                {
                    disableLRCVerification = disableLRCVerificationSetting.DecimalValue.Value > 0;
                }
            }

            LogInformation("disableLRCVerification=" + disableLRCVerification);
            using (var device = ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum(configuration, customConfigurations,
                disableLRCVerification, IsDebugMode, Logger, EventAggregator))
            {
                try
                {
                    LogError("ZalsatecNLB.Authorize.OpenPort");
                    device.Open();
                }
                catch (Exception e)
                {
                    LogError("ZalsatecNLB.Authorize.OpenPort ERROR: {0}", e.ToString());
                    // When the port can't be opened, a failed Sale record for the requested amount
                    // is returned and no request is sent.
                    transaction = new PaymentGatewayTransaction
                    {
                        AuthorizationProvider = PaymentGatewayType,
                        TerminalId = configuration.TerminalId,
                        TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                        TransactionDisclaimer = e.Message,
                        TransactionResultInfo = e.ToString(),
                        TransactionType = PaymentGatewayTransactionType.Sale,
                        PaymentGatewayDeviceId = configuration.DeviceId,
                        Amount = amount,
                        UserId = UserID,
                        AccountingDate = accountingDate,
                        DateTime = DateTime.Now,
                        PosId = pos.Id
                    };
                }

                if (transaction == null)
                {
                    var now = DateTime.Now;
                    string errorMessage = null;

                    // A tip is sent only when it is present and positive. A tip of 0 or null
                    // leaves TransactionAmount2 null, while 2.50 is sent as "250".
                    decimal? forcedTipAmount = null;
                    if (extraInfo != null && extraInfo.ForcedTipAmount != null &&
                        extraInfo.ForcedTipAmount.Value > 0)
                    {
                        forcedTipAmount = extraInfo.ForcedTipAmount;
                    }

                    // Sends type code "01" with the amount in minor units, truncated toward zero
                    // by the int cast. For example, 25.99 becomes "2599" and 10.005 becomes
                    // "1000".
                    var req = new JaldavanZalsatecRequest(CountryCode)
                    {
                        SequentialNumber = $"{sequentalNumber}",
                        TransactionType = "01",
                        TransactionAmount1 = ((int) (amount * 100)).ToString(),
                        TransactionAmount2 =
                            forcedTipAmount != null ? ((int) (forcedTipAmount.Value * 100)).ToString() : null
                    };

                    object response;
                    // An exception during the exchange is logged in full and then replaced by a
                    // fixed message for the cashier. In that case the terminal's state is unknown
                    // and has to be checked by hand.
                    try
                    {
                        response = device.SendRequestWithRetry(req, out errorMessage);
                    }
                    catch (Exception e)
                    {
                        LogError($"Error: {e.ToString()}");
                        throw new Exception("Došlo je do greške u komunikaciji. Usporedite zadnju transakciju na blagajni sa onom na POS terminalu");
                    }
                    
                    if (response == null)
                    {
                        throw new Exception(errorMessage);
                    }

                    PaymentGatewayTransaction paymentGatewayTransaction = null;
                    if (response is ZalsatecResponse)
                    {
                        paymentGatewayTransaction =
                            ((ZalsatecResponse) response).ToPaymentGatewayTransaction(pos, configuration.TerminalId, Logger);
                    }
                    else if (response is ZalsatecErrorResponse22)
                    {
                        paymentGatewayTransaction =
                            ((ZalsatecErrorResponse22) response).ToPaymentGatewayTransaction(pos,
                                configuration.TerminalId);
                    }
                    else if (response is ZalsatecErrorResponse26)
                    {
                        paymentGatewayTransaction =
                            ((ZalsatecErrorResponse26) response).ToPaymentGatewayTransaction(pos,
                                configuration.TerminalId);
                    }
                    else
                    {
                        throw new Exception("Invalid response");
                    }

                    paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType;
                    paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
                    paymentGatewayTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
                    // If the mapped response leaves the amount at zero, the requested amount is
                    // used. For example, a mapped amount of 0 with a request of 25.00 gives 25.00.
                    if (paymentGatewayTransaction.Amount == 0M)
                    {
                        paymentGatewayTransaction.Amount = amount;
                    }

                    paymentGatewayTransaction.UserId = UserID;
                    paymentGatewayTransaction.AccountingDate = accountingDate;
                    transaction = paymentGatewayTransaction;
                }
            }

            return transaction;
        }
        
        /// <summary>
        /// Returns true only when the setting exists, has a decimal value and that value is greater
        /// than zero. A missing setting, a null value, zero or a negative number all give false.
        /// </summary>
        private bool GetOmitSequentialNumber(IEnumerable<PosCustomConfiguration> posCustomConfiguration)
        {
            var omitSequentialNumber = posCustomConfiguration.FirstOrDefault(x => x.Name == ZalsatecOmitSequentialNumber);
            var value = false;

            if (omitSequentialNumber != null)
            {
                if (omitSequentialNumber.DecimalValue.HasValue)
                {
                    value = omitSequentialNumber.DecimalValue.Value > 0;
                }
            }

            return value;
        }

        /// <summary>
        /// Reads the RRN back from the card data stored on the original transaction, which is
        /// parsed as a serialized ZalsatecResponse. Any exception from parsing or reading the field
        /// is logged as two error entries and null is returned, so the cancellation is sent without
        /// an RRN instead of failing.
        /// </summary>
        private string GetRRNFromZalsatecResponse(string cardExtraInfo)
        {
            try
            {
                var response = JsonConvert.DeserializeObject<ZalsatecResponse>(cardExtraInfo);
                return response.RRN;
            }
            catch (Exception e)
            {
                Logger?.Invoke(EcrSdkLogLevel.Error, "Could not deserialize Zalsatec response to read RRN.", null, null);
                Logger?.Invoke(EcrSdkLogLevel.Error, e.ToString(), null, null);
            }

            return null;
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
