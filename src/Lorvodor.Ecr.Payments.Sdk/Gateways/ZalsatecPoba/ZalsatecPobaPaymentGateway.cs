/*
 * Sends card sale and cancellation requests to a Zalsatec terminal and turns the terminal's
 * replies into PaymentGatewayTransaction records. The public Authorize checks the sequential
 * number, then passes the request fields to a private Authorize overload. That overload opens the
 * device, sends a type "01" request with retry, maps the reply and returns the transaction, which
 * the public method wraps in an AuthorizeResponse. CancelTransaction does the same work inline
 * with a type "10" request that carries the original transaction number, and marks the result as a
 * storno linked to the original. Both paths read the same custom configuration flag before
 * resolving the device; every other gateway operation throws NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.ZalsatecPoba
{
    public class ZalsatecPobaPaymentGateway : PaymentGatewayBase
    {
        /// <summary>
        /// Name of the PosCustomConfiguration entry that both Authorize and CancelTransaction look
        /// for. A DecimalValue greater than zero disables LRC verification on the resolved device.
        /// A missing entry, or one with no DecimalValue, leaves verification enabled.
        /// </summary>
        private const string JaldavanDisableLRCVerificationKey = "Jaldavan.DisableLRCVerification";
        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.ZalsatecPoba;

        public ZalsatecPobaPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// Never lets an exception escape: validation, device and mapping failures all end up as
        /// Success false, with ErrorMessage set from the exception. A terminal decline is not an
        /// exception, so it comes back as a transaction whose TransactionResult carries the
        /// outcome.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            AuthorizeResponse response = new AuthorizeResponse()
            {
                Request = request
            };

            try
            {
                LogInformation($"{nameof(ZalsatecPoba)}.{nameof(Authorize)}");

                ValidateRequest(request);

                PaymentGatewayDeviceConfiguration configuration = request.DeviceConfiguration;
                POS pos = request.POS;
                Order order = request.Order;

                SaveOrderResult saveOrderResult = new SaveOrderResult();

                // The sequential number is echoed back unchanged; nothing in this method
                // increments it.
                int currentEcrSequentialNumber = request.EcrSequentialNumber;

                // AuthorizeAmount is nullable. If it has no value, .Value throws
                // InvalidOperationException, and the general catch below turns that into a failed
                // response.
                PaymentGatewayTransaction transaction = Authorize(
                    request.AuthorizeAmount.Value,
                    pos,
                    request.User.Id,
                    request.EcrSequentialNumber,
                    request.AccountingDate,
                    request.PosCustomConfigurations,
                    configuration,
                    request.ExtraInfo
                );

                // Copies the enum result code as an integer into SaveOrderResult. Success on the
                // next lines is then read from that result's Failed flag rather than from the
                // transaction directly.
                saveOrderResult.PaymentGatewayResultCode = (int)transaction.TransactionResult;

                response.CurrentEcrSequentialNumber = currentEcrSequentialNumber;
                response.PaymentGatewayTransaction = transaction;
                response.SaveOrderResult = saveOrderResult;
                response.Success = !saveOrderResult.Failed;
            }
            catch (EcrSdkException exc)
            {
                response.Success = false;
                response.ErrorMessage = exc.Message;
                LogError(exc.Message, exc);
            }
            catch (Exception exc)
            {
                response.Success = false;
                response.ErrorMessage = exc.Message;

                LogError(exc.Message, exc);
            }

            return response;
        }

        /// <summary>
        /// Success is set true whenever a transaction is produced, including when the device could
        /// not be opened or the terminal sent an error response. Callers must inspect the
        /// transaction's TransactionResult to learn whether the storno went through.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            CancelTransactionResponse response = new CancelTransactionResponse()
            {
                Request = request
            };

            try
            {
                ValidateRequest(request);

                PaymentGatewayDeviceConfiguration configuration = request.DeviceConfiguration;
                IEnumerable<PosCustomConfiguration> customConfigurations = request.PosCustomConfigurations;
                PaymentGatewayTransaction transactionToCancel = request.Transaction;
                int currentEcrSequentialNumber = request.EcrSequentialNumber;

                // Same flag lookup as in the private Authorize. The result is passed to the device
                // resolver, so it must be known before the device is created.
                bool disableLRCVerification = false;
                PosCustomConfiguration jaldavanDisableLRCVerification = customConfigurations.FirstOrDefault(x => x.Name == JaldavanDisableLRCVerificationKey);
                if (jaldavanDisableLRCVerification != null)
                {
                    if (jaldavanDisableLRCVerification.DecimalValue.HasValue)
                    {
                        disableLRCVerification = jaldavanDisableLRCVerification.DecimalValue.Value > 0m;
                    }
                }

                PaymentGatewayTransaction zalsatecTransaction = null;

                // The using block disposes the device even when a later step throws. This includes
                // the plain exceptions raised for a null or unrecognised response.
                using (ZalsatecDevice device = ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum(configuration, customConfigurations, disableLRCVerification, IsDebugMode, Logger, EventAggregator))
                {
                    // A failure to open the device is not rethrown. It becomes an
                    // AuthorizationFailed transaction holding the exception text, carrying the
                    // negated original amount, with no terminal request sent.
                    try
                    {
                        device.Open();
                    }
                    catch(Exception ex)
                    {
                        LogError($"{nameof(ZalsatecPoba)}.{nameof(CancelTransaction)}.OpenPort ERROR: {{0}}", ex.ToString());

                        zalsatecTransaction = new PaymentGatewayTransaction()
                        {
                            AuthorizationProvider = PaymentGatewayType.ZalsatecPoba,
                            TerminalId = configuration.TerminalId,
                            TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                            TransactionDisclaimer = ex.Message,
                            TransactionResultInfo = ex.ToString(),
                            TransactionType = PaymentGatewayTransactionType.Sale,
                            PaymentGatewayDeviceId = configuration.DeviceId,
                            Amount = transactionToCancel.Amount * -1m,
                            UserId = request.UserId,
                            AccountingDate = request.AccountingDate,
                            DateTime = DateTime.Now,
                            PosId = request.POS.Id,
                        };
                    }

                    // The transaction is still null only if Open succeeded, so this is the path
                    // that actually talks to the terminal.
                    if (zalsatecTransaction == null)
                    {
                        DateTime dateTime = DateTime.Now;

                        string errorMessage;
                        // SendRequestWithRetry returns null on failure and reports the reason
                        // through errorMessage. The amount is sent in minor units and truncated by
                        // the int cast: for example, 12.50 becomes "1250" and 12.345 becomes
                        // "1234".
                        object parsedResponse = device.SendRequestWithRetry(
                            new JaldavanZalsatecRequest(CountryCode)
                            {
                                SequentialNumber = $"{request.EcrSequentialNumber}",
                                TransactionType = "10",
                                TransactionAmount1 = ((int)(transactionToCancel.Amount * 100)).ToString(),
                                TransactionNumber = transactionToCancel.TransactionNumberString
                            },
                            out errorMessage
                        );

                        if (parsedResponse == null)
                        {
                            // A plain Exception, not EcrSdkException, so it is handled by the
                            // general catch. The outcome is the same either way: Success false
                            // with the message.
                            throw new Exception(errorMessage);
                        }

                        DateTime actualAccountingDate = request.AccountingDate;

                        // Three reply shapes are accepted, each with its own mapping.
                        // ZalsatecResponse is the only one whose mapping also receives the Logger.
                        // Any other parsed type is treated as an invalid response.
                        if (parsedResponse is ZalsatecResponse)
                        {
                            zalsatecTransaction = ((ZalsatecResponse)parsedResponse).ToPaymentGatewayTransaction(request.POS, configuration.TerminalId, Logger);
                        }
                        else if (parsedResponse is ZalsatecErrorResponse22)
                        {
                            zalsatecTransaction = ((ZalsatecErrorResponse22)parsedResponse).ToPaymentGatewayTransaction(request.POS, configuration.TerminalId);
                        }
                        else if (parsedResponse is ZalsatecErrorResponse26)
                        {
                            zalsatecTransaction = ((ZalsatecErrorResponse26)parsedResponse).ToPaymentGatewayTransaction(request.POS, configuration.TerminalId);
                        }
                        else
                        {
                            throw new Exception("Invalid response");
                        }

                        // These fields are overwritten after mapping, whatever the terminal
                        // reported. The amount is always the negated original: a 25.00 sale gives
                        // -25.00. The link back to the original is its TransactionGuid.
                        zalsatecTransaction.AuthorizationProvider = PaymentGatewayType.ZalsatecPoba;
                        zalsatecTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
                        zalsatecTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
                        zalsatecTransaction.LinkedTransaction = transactionToCancel.TransactionGuid;
                        zalsatecTransaction.Amount = transactionToCancel.Amount * -1m;
                        zalsatecTransaction.UserId = request.UserId;
                        zalsatecTransaction.AccountingDate = actualAccountingDate;
                    }
                }

                response.CurrentEcrSequentialNumber = currentEcrSequentialNumber;
                response.PaymentGatewayTransaction = zalsatecTransaction;
                response.Success = true;
            }
            catch (EcrSdkException exc)
            {
                response.Success = false;
                response.ErrorMessage = exc.Message;
                LogError(exc.Message, exc);
            }
            catch (Exception exc)
            {
                response.Success = false;
                response.ErrorMessage = exc.Message;

                LogError(exc.Message, exc);
            }

            return response;
        }

        /// <summary>
        /// Returns a transaction for an open failure, a terminal success or a terminal error
        /// response. It throws EcrSdkException for send failures, a null reply or an unknown reply
        /// type. The public Authorize catches these.
        /// </summary>
        private PaymentGatewayTransaction Authorize(decimal amount, POS pos, int UserID, int sequentialNumber, DateTime accountingDate, IEnumerable<PosCustomConfiguration> customConfigurations, PaymentGatewayDeviceConfiguration configuration, PaymentGatewayExtraInfo extraInfo = null)
        {
            bool disableLRCVerification = false;
            PosCustomConfiguration jaldavanDisableLRCVerification = customConfigurations.FirstOrDefault(x => x.Name == JaldavanDisableLRCVerificationKey);
            if (jaldavanDisableLRCVerification != null)
            {
                if (jaldavanDisableLRCVerification.DecimalValue.HasValue)
                {
                    disableLRCVerification = jaldavanDisableLRCVerification.DecimalValue.Value > 0m;
                }
            }

            PaymentGatewayTransaction zalsatecTransaction = null;

            using (ZalsatecDevice device = ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum(configuration, customConfigurations, disableLRCVerification, IsDebugMode, Logger, EventAggregator))
            {
                try
                {
                    device.Open();
                }
                catch (Exception ex)
                {
                    LogError($"{nameof(ZalsatecPoba)}.{nameof(Authorize)}.OpenPort ERROR: {{0}}", ex.ToString());

                    zalsatecTransaction = new PaymentGatewayTransaction()
                    {
                        AuthorizationProvider = PaymentGatewayType.ZalsatecPoba,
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
                        PosId = pos.Id,
                    };
                }

                if(zalsatecTransaction == null)
                {
                    DateTime dateTime = DateTime.Now;

                    string errorMessage = null;
                    object parsedResponse = null;

                    // A tip is sent only when ForcedTipAmount is present and greater than zero.
                    // Zero, a negative value or a missing extraInfo leaves TransactionAmount2
                    // null.
                    decimal? tipAmount = null;
                    if (extraInfo != null)
                    {
                        if (extraInfo.ForcedTipAmount != null)
                        {
                            if (extraInfo.ForcedTipAmount > 0)
                            {
                                tipAmount = extraInfo.ForcedTipAmount;
                            }
                        }
                    }
                    // Both amounts are converted to minor units by multiplying by 100 and
                    // truncating. For example, a 49.99 sale with a 5.5 tip sends "4999" and "550".
                    var request = new JaldavanZalsatecRequest(CountryCode)
                    {
                        SequentialNumber = $"{sequentialNumber}",
                        TransactionType = "01",
                        TransactionAmount1 = ((int)(amount * 100)).ToString(),
                        TransactionAmount2 = tipAmount.HasValue ? ((int)(tipAmount.Value * 100)).ToString() : null,
                    };

                    // An exception while sending means the terminal may or may not have completed
                    // the sale. It is logged and replaced by a fixed operator message asking them
                    // to compare the last transaction on the register with the one on the
                    // terminal.
                    try
                    {
                        parsedResponse = device.SendRequestWithRetry(request, out errorMessage);
                    }
                    catch (Exception ex)
                    {
                        LogError($"Error: {ex.ToString()}");
                        throw new EcrSdkException("Došlo je do greške u komunikaciji. Usporedite zadnju transakciju na blagajni sa onom na POS terminalu");
                    }

                    if (parsedResponse == null)
                    {
                        // A null reply without an exception means the retries were used up. The
                        // device's own errorMessage becomes the user-facing text.
                        throw new EcrSdkException(errorMessage);
                    }

                    zalsatecTransaction = null;

                    if (parsedResponse is ZalsatecResponse)
                    {
                        zalsatecTransaction = ((ZalsatecResponse)parsedResponse).ToPaymentGatewayTransaction(pos, configuration.TerminalId, Logger);
                    }
                    else if (parsedResponse is ZalsatecErrorResponse22)
                    {
                        zalsatecTransaction = ((ZalsatecErrorResponse22)parsedResponse).ToPaymentGatewayTransaction(pos, configuration.TerminalId);
                    }
                    else if (parsedResponse is ZalsatecErrorResponse26)
                    {
                        zalsatecTransaction = ((ZalsatecErrorResponse26)parsedResponse).ToPaymentGatewayTransaction(pos, configuration.TerminalId);
                    }
                    else
                    {
                        throw new EcrSdkException("Invalid response");
                    }

                    // Provider, type, device, user and accounting date are always taken from the
                    // request, not from the terminal reply.
                    zalsatecTransaction.AuthorizationProvider = PaymentGatewayType.ZalsatecPoba;
                    zalsatecTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
                    zalsatecTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
                    // Keeps the amount reported in the mapped reply when it is nonzero. Otherwise
                    // it falls back to the requested amount: a mapped 0 with a requested 30.00
                    // gives 30.00.
                    if (zalsatecTransaction.Amount == 0m) { zalsatecTransaction.Amount = amount; }
                    zalsatecTransaction.UserId = UserID;
                    zalsatecTransaction.AccountingDate = accountingDate;
                }
            }

            return zalsatecTransaction;
        }

        /// <summary>
        /// The sequential number is the only check applied to an authorize request before the
        /// device is contacted. Whatever ValidateSequentialNumber throws is caught by the calling
        /// method's try.
        /// </summary>
        private void ValidateRequest(AuthorizeRequest request)
        {
            ValidateSequentialNumber(request.EcrSequentialNumber);
        }

        /// <summary>
        /// Cancel requests get the same single check. The transaction to cancel and the device
        /// configuration are not checked for null here.
        /// </summary>
        private void ValidateRequest(CancelTransactionRequest request)
        {
            ValidateSequentialNumber(request.EcrSequentialNumber);
        }

        /// <summary>
        /// This and every operation below throw NotImplementedException immediately. Unlike
        /// Authorize and CancelTransaction, they give callers no failed response object.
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
