/*
 * Drives a Zalsatec IKB card terminal for two operations, sale authorization and cancellation
 * (storno); every other gateway operation throws NotImplementedException. Both paths read the
 * LRC-verification flag from the POS custom configurations and get a device from
 * ZalsatecDeviceResolver inside a using block. They open the device, send one request with retry
 * and convert the reply into a PaymentGatewayTransaction. If the device fails to open, the result
 * is a transaction marked AuthorizationFailed instead of an exception. Other exceptions are caught
 * in the public request methods and returned as Success=false with the exception message.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.ZalsatecIKB
{
    public class ZalsatecIKBPaymentGateway : PaymentGatewayBase
    {
        /// <summary>
        /// Names of POS custom configuration entries. Each is matched by Name, and the first match
        /// counts; a DecimalValue greater than 0 turns the option on, while a missing entry or a
        /// null value leaves it off.
        /// </summary>
        private const string JaldavanDisableLRCVerificationKey = "Jaldavan.DisableLRCVerification";
        private const string ZalsatecOmitSequentialNumber = "Zalsatec.OmitSequentialNumber";

        private int _sequenceNumber = 0;
        
        public override Enums.PaymentGatewayType PaymentGatewayType => Enums.PaymentGatewayType.ZalsatecIKB;

        public ZalsatecIKBPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
           
        }

        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            AuthorizeResponse response = new AuthorizeResponse()
            {
                Request = request,
            };

            try
            {
                LogInformation("ZalsatecIKB.Authorize");

                POS pos = request.POS;
                var order = request.Order;
                SaveOrderResult result = new SaveOrderResult();
                // A null AuthorizeAmount makes amount.Value throw InvalidOperationException, which
                // the general catch turns into Success=false with that message.
                decimal? amount = request.AuthorizeAmount;
                var customConfigurations = request.PosCustomConfigurations;
                var sequentalNumber = request.EcrSequentialNumber;
                
                var configuration = request.DeviceConfiguration;
                if (configuration == null)
                {
                    // Thrown as EcrSdkException so that the caller receives this fixed text as
                    // ErrorMessage instead of a later null dereference on configuration.
                    throw new EcrSdkException("Niti jedan ECR uređaj nije pridružen terminalu");
                }
                    
                // The overload does not throw when the port fails to open; it returns an
                // AuthorizationFailed transaction. Such a failure therefore reaches the caller
                // through PaymentGatewayTransaction and the result code, not through ErrorMessage.
                PaymentGatewayTransaction transaction = Authorize(
                    amount.Value,
                    pos,
                    request.User.Id,
                    sequentalNumber, 
                    request.AccountingDate,
                    customConfigurations, 
                    configuration, 
                    request.ExtraInfo);

                result.PaymentGatewayResultCode = (int)transaction.TransactionResult;
            
                response.PaymentGatewayTransaction = transaction;
                response.SaveOrderResult = result;
                // Success is derived from result.Failed after the terminal's result code has been
                // copied into result.
                response.Success = !result.Failed;
                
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

        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            CancelTransactionResponse response = new CancelTransactionResponse()
            {
                Request = request,
            };

            try
            {
                LogInformation("ZalsatecIKB.CancelTransaction");

                var configuration = request.DeviceConfiguration;
                var customConfigurations = request.PosCustomConfigurations;
                var transaction = request.Transaction;
                var sequentalNumber = request.EcrSequentialNumber;
                // When enabled, the storno carries the RRN recovered from the original
                // transaction's stored terminal response.
                var omitSeqNumber = GetOmitSequentialNumber(customConfigurations);
                var disableLRCVerification = false;
                // FirstOrDefault on a null configuration list throws ArgumentNullException, which
                // ends up in the outer catch as a failed response.
                var lrcConfig = customConfigurations.FirstOrDefault(x => x.Name == JaldavanDisableLRCVerificationKey);
                if(lrcConfig != null)
                {
                    if(lrcConfig.DecimalValue.HasValue)
                    {
                        disableLRCVerification = lrcConfig.DecimalValue.Value > 0;
                    }
                }
                LogInformation("disableLRCVerification=" + disableLRCVerification);
                LogInformation("omitSequentialNumber=" + omitSeqNumber);

                PaymentGatewayTransaction transactionResult = null;

                // The using block disposes the device on every path, including when open fails or
                // a send throws.
                using (var zalsatecDevice = ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum(
                    configuration,
                    customConfigurations,
                    disableLRCVerification,
                    IsDebugMode,
                    Logger,
                    EventAggregator))
                {
                    try
                    {
                        LogInformation("ZalsatecIKB.CancelTransaction.OpenPort");

                        zalsatecDevice.Open();
                    }
                    catch (Exception ex)
                    {
                        LogError("ZalsatecIKB.CancelTransaction.OpenPort ERROR: {0}", ex.ToString(), null);

                        // The device could not be opened, so no request is sent. A failure record
                        // is returned with the original amount negated, matching the sign a
                        // completed storno gets below.
                        transactionResult = new PaymentGatewayTransaction()
                        {
                            AuthorizationProvider = PaymentGatewayType,
                            TerminalId = configuration.TerminalId,
                            TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                            TransactionDisclaimer = ex.Message,
                            TransactionResultInfo = ex.ToString(),
                            TransactionType = PaymentGatewayTransactionType.Sale,
                            PaymentGatewayDeviceId = configuration.DeviceId,
                            Amount = transaction.Amount * -1,
                            UserId = request.UserId,
                            AccountingDate = request.AccountingDate,
                            DateTime = DateTime.Now,
                            PosId = request.POS.Id
                        };
                    }

                    if (transactionResult == null)
                    {
                        var timestamp = DateTime.Now;

                        String error = null;
                        var stornoReq = new JaldavanZalsatecRequest(CountryCode)
                        {
                            RRN = omitSeqNumber ? GetRRNFromZalsatecResponse(transaction.CardExtraInfo) : null,
                            SequentialNumber = string.Format("{0}", request.EcrSequentialNumber),
                            TransactionType = "10",
                            TransactionAmount1 = ((int)(transaction.Amount * 100)).ToString(),
                            TransactionNumber = transaction.TransactionNumberString
                        };
                        var _response = zalsatecDevice.SendRequestWithRetry(stornoReq,
                            out error);

                        // A null reply means the retries failed. The error text from
                        // SendRequestWithRetry becomes the exception message and so the response's
                        // ErrorMessage.
                        if (_response == null)
                        {
                            throw new Exception(error);
                        }

                        PaymentGatewayTransaction gatewayTransaction = null;
                        // Only these three reply types are accepted, each with its own mapper; any
                        // other object ends the cancel with "Invalid response".
                        if (_response is ZalsatecResponse)
                        {
                            gatewayTransaction = (_response as ZalsatecResponse).ToPaymentGatewayTransaction(request.POS, configuration.TerminalId, Logger);
                        }
                        else if (_response is ZalsatecErrorResponse22)
                        {
                            var errorResponse = _response as ZalsatecErrorResponse22;
                            gatewayTransaction = errorResponse.ToPaymentGatewayTransaction(request.POS, configuration.TerminalId);
                        }
                        else if (_response is ZalsatecErrorResponse26)
                        {
                            var errorResponse = _response as ZalsatecErrorResponse26;
                            gatewayTransaction = errorResponse.ToPaymentGatewayTransaction(request.POS, configuration.TerminalId);
                        }
                        else
                        {
                            throw new Exception("Invalid response");
                        }

                        // These fields overwrite whatever the mapper set. As a result, the record
                        // is always typed Storno, points back to the original via
                        // LinkedTransaction, and carries the negated original amount, so an
                        // original 25.00 is stored as -25.00.
                        gatewayTransaction.AuthorizationProvider = PaymentGatewayType;

                        gatewayTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
                        gatewayTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
                        gatewayTransaction.LinkedTransaction = transaction.TransactionGuid;

                        gatewayTransaction.Amount = transaction.Amount * -1;

                        gatewayTransaction.UserId = request.UserId;
                        gatewayTransaction.AccountingDate = request.AccountingDate;

                        transactionResult = gatewayTransaction;
                    }
                }

                response.PaymentGatewayTransaction = transactionResult;
                // Success is true whenever a transaction was produced, even when it records a
                // declined or failed storno, so callers must check TransactionResult.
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
        /// Performs the terminal exchange for a sale. Open failures are converted into an
        /// AuthorizationFailed transaction, but every other exception propagates to the caller. The
        /// public Authorize catches them; direct callers must handle them themselves.
        /// </summary>
        public PaymentGatewayTransaction Authorize(decimal amount, POS pos, int UserID, int sequentalNumber, DateTime accountingDate, IEnumerable<PosCustomConfiguration> customConfigurations, PaymentGatewayDeviceConfiguration configuration, PaymentGatewayExtraInfo extraInfo = null)
        {
            PaymentGatewayTransaction transactionResult = null;

            var disableLRCVerification = false;
            var lrcConfig = customConfigurations.FirstOrDefault(x => x.Name == JaldavanDisableLRCVerificationKey);
            if (lrcConfig != null)
            {
                if (lrcConfig.DecimalValue.HasValue)
                {
                    disableLRCVerification = lrcConfig.DecimalValue.Value > 0;
                }
            }
            LogInformation("disableLRCVerification=" + disableLRCVerification);

            using (var zalsatecDevice = ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum(
                configuration, 
                customConfigurations,
                disableLRCVerification,
                IsDebugMode, 
                Logger,
                EventAggregator))
            {
                try
                {
                    LogError("ZalsatecIKB.Authorize.OpenPort");

                    zalsatecDevice.Open();
                }
                catch (Exception ex)
                {
                    LogError("ZalsatecIKB.Authorize.OpenPort ERROR: {0}", ex.ToString(), null);

                    transactionResult = new PaymentGatewayTransaction()
                    {
                        AuthorizationProvider = PaymentGatewayType,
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

                if (transactionResult == null)
                {
                    var timestamp = DateTime.Now;

                    string error = null;
                    object response = null;
                    // A forced tip is sent only when it is present and positive. For example, 2.50
                    // is sent as TransactionAmount2 "250", while zero, negative or missing values
                    // leave TransactionAmount2 null.
                    decimal? forcedTip = null;
                    if (extraInfo != null 
                        && extraInfo.ForcedTipAmount != null
                        && extraInfo.ForcedTipAmount > 0) {
                        forcedTip = extraInfo.ForcedTipAmount;
                    }
                    var request = new JaldavanZalsatecRequest(CountryCode)
                    {
                        SequentialNumber = string.Format("{0}", sequentalNumber),
                        TransactionType = "01",
                        TransactionAmount1 = ((int)(amount * 100)).ToString(),
                        TransactionAmount2 = forcedTip.HasValue ? ((int)(forcedTip.Value * 100)).ToString() : null
                    };
                    // A communication exception is logged with full details and replaced by a
                    // fixed message. The message tells the operator to compare the last
                    // transaction on the register with the one on the terminal, because the
                    // outcome on the terminal is unknown.
                    try { 
                        response = zalsatecDevice.SendRequestWithRetry(request, out error);
                    } catch (Exception ex)
                    {
                        LogError($"Error: {ex.ToString()}");
                        throw new Exception("Došlo je do greške u komunikaciji. Usporedite zadnju transakciju na blagajni sa onom na POS terminalu");
                    }

                    if (response == null)
                    {
                        throw new Exception(error);
                    }

                    PaymentGatewayTransaction gatewayTransaction = null;
                    if (response is ZalsatecResponse)
                    {
                        gatewayTransaction = (response as ZalsatecResponse).ToPaymentGatewayTransaction(pos, configuration.TerminalId, Logger);
                    }
                    else if (response is ZalsatecErrorResponse22)
                    {
                        var errorResponse = response as ZalsatecErrorResponse22;
                        gatewayTransaction = errorResponse.ToPaymentGatewayTransaction(pos, configuration.TerminalId);
                    }
                    else if (response is ZalsatecErrorResponse26)
                    {
                        var errorResponse = response as ZalsatecErrorResponse26;
                        gatewayTransaction = errorResponse.ToPaymentGatewayTransaction(pos, configuration.TerminalId);
                    }
                    else
                    {
                        throw new Exception("Invalid response");
                    }

                    gatewayTransaction.AuthorizationProvider = PaymentGatewayType;
                    gatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
                    gatewayTransaction.PaymentGatewayDeviceId = configuration.DeviceId;
                    // A mapped amount of 0, as when a reply carries no amount, is replaced by the
                    // requested amount. Any non-zero amount reported by the terminal is kept.
                    if (gatewayTransaction.Amount == 0)
                    {
                        gatewayTransaction.Amount = amount;
                    }
                    gatewayTransaction.UserId = UserID;
                    gatewayTransaction.AccountingDate = accountingDate;

                    transactionResult = gatewayTransaction;
                }
            }

            return transactionResult;
        }

        /// <summary>
        /// Returns true only when an entry with this name exists and its DecimalValue is greater
        /// than 0. For example, 1 gives true, while 0, a negative value or null gives false.
        /// </summary>
        private bool GetOmitSequentialNumber(IEnumerable<PosCustomConfiguration> posCustomConfiguration)
        {
            var omitSeqNumber = posCustomConfiguration.FirstOrDefault(x => x.Name == ZalsatecOmitSequentialNumber);

            var omitSeqNumberValue = false;
            if (omitSeqNumber != null)
            {
                if(omitSeqNumber.DecimalValue.HasValue)
                {
                    omitSeqNumberValue = omitSeqNumber.DecimalValue.Value > 0;
                }
            }

            return omitSeqNumberValue;
        }

        /// <summary>
        /// Parses the stored terminal reply JSON as a ZalsatecResponse to read its RRN. Any
        /// failure, including null or malformed input, is logged and yields null, so the storno
        /// then goes out without an RRN.
        /// </summary>
        private string GetRRNFromZalsatecResponse(string cardExtraInfo)
        {
            try
            {
                var authorizationInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<ZalsatecResponse>(cardExtraInfo);

                return authorizationInfo.RRN;
            }
            catch (Exception ex)
            {
                Logger?.Invoke(EcrSdkLogLevel.Error, "Could not deserialize Zalsatec response to read RRN.", null, null);
                Logger?.Invoke(EcrSdkLogLevel.Error, ex.ToString(), null, null);

            }

            return null;
        }

        /// <summary>
        /// These operations are not supported by this gateway, and calling any of them throws
        /// NotImplementedException.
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
