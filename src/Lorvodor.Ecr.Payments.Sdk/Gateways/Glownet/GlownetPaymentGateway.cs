/*
 * Drives a Glownet payment device through a local WCF service, turning authorize and cancel
 * requests into device calls and building PaymentGatewayTransaction records from the replies.
 * Authorize and non-top-up cancellations share one flow: InitConfig settles the timeout,
 * CreateClient opens a fresh client, the service and device are checked for readiness
 * (initializing the device when needed), and a request tagged with a new GUID ExternalId is sent.
 * The reply must echo that same ExternalId. Top-ups and their cancellations never reach the device
 * and are recorded locally as approved. Device status strings are turned into messages by
 * GetStatusMessage, and the timeout is cached on the instance after the first InitConfig call.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Glownet.GlownetUSBServiceReference;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Glownet
{
    /// <summary>
    /// Only Authorize, CancelTransaction and TopUp do work here; the other gateway operations throw
    /// NotSupportedException.
    /// </summary>
    public class GlownetPaymentGateway : PaymentGatewayBase
    {
        /// <summary>
        /// Null until the first InitConfig call, which sets it once; every later Authorize or
        /// CancelTransaction on the same instance reuses that value, whatever configuration its own
        /// request carries.
        /// </summary>
        private int? _transactionTimeoutSeconds = null;
        /// <summary>
        /// Device replies carry Status as a string, so these are compared to it with string
        /// equality rather than parsed as numbers.
        /// </summary>
        private class StatusCodes
        {
            public const string OK = "1";
            public const string DEVICE_CLOSE_CONNECTION = "0";
            public const string INVALID_REQUEST_DATA = "-1";
            public const string OPERATION_DISMISSED = "-2";
            public const string TRANSACTION_NOT_FOUND = "-3";
            public const string TRANSACTION_ALREADY_CANCELLED = "-4";
            public const string INVALID_STATION = "-5";
            public const string TIMEOUT = "-6";
            public const string DEVICE_NOT_INITIALIZED = "-98";
            public const string REQUEST_PROCESS_ERROR = "-99";
        }
        private const string CARD_COMPANY_NAME = "Glownet";
        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.Glownet;
        public GlownetPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode) { }
        /// <summary>
        /// Failures reported by the device or the service do not escape: they set Failed and
        /// ErrorMessage on the SaveOrderResult, and a transaction record is still built and
        /// returned with Success false. Exceptions thrown outside the inner try blocks, such as
        /// from InitConfig, are caught at the bottom, leaving PaymentGatewayTransaction unset.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            var resp = new AuthorizeResponse() { Request = request };

            try
            { 
                var pos = request.POS;
                var order = request.Order;
                var authorizeOrderResult = new SaveOrderResult();
                var orderAmount = request.AuthorizeAmount;
                var customConfigs = request.PosCustomConfigurations;
                var terminalId = request.DeviceConfiguration.TerminalId;
                var ecrSequentialNumber = request.EcrSequentialNumber;
                // Has to run before the payment request is built, because that request reads
                // _transactionTimeoutSeconds.Value.
                InitConfig(pos.Id, customConfigs);

                PaymentGatewayTransaction transactionResult = null;

                // The fresh GUID is sent as ExternalId and later compared with the reply, so a
                // reply that belongs to another request is rejected. It is also stored as
                // TransactionNumberString.
                var externalIdString = Guid.NewGuid().ToString();
                // Starts empty, so when no payment is sent the status checks below fall through to
                // the generic failure branch.
                string status = "";
                string transactionId = null;

                using (var client = CreateClient())
                {
                    bool isErrorState = false;
                    string errorMessage = null;

                    try
                    {
                        // IsServiceReady is asked first; the device is only queried, and
                        // initialized if not ready, once the service answers. Any exception from
                        // these calls counts as the service being unreachable.
                        if (!client.IsServiceReady())
                        {
                            isErrorState = true;
                            errorMessage = "Glownet servis nije dostupan!";
                            Trace.WriteLine("Glownet.Authorize - IsServiceReady failed!");
                        }
                        else if (!client.IsDeviceReady())
                        {
                            if (!client.Initialize())
                            {
                                isErrorState = true;
                                errorMessage = "Inicijalizacija uređaja nije uspjela!";
                                Trace.WriteLine("Glownet.Authorize - Initialize failed!");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        isErrorState = true;
                        errorMessage = $"Glownet servis nije dostupan.\nGreška: {e.Message}";
                        Trace.WriteLine("Glownet.Authorize - service communication failed!");
                    }

                    if (isErrorState)
                    {
                        isErrorState = true;
                        authorizeOrderResult.Failed = true;
                        authorizeOrderResult.ErrorMessage = errorMessage;
                    }
                    else
                    {
                        // Built outside the inner try, so a null AuthorizeAmount makes
                        // orderAmount.Value throw into the outer catch rather than being recorded
                        // as a failed payment.
                        var paymentRequest = new GlownetUsbToWcfService.Service.PaymentRequest()
                        {
                            ExternalId = externalIdString,
                            Amount = GetAmount(orderAmount.Value),
                            Currency = CountrySettingsFactory.GetCountrySettings(CountryCode).GetValuteISO4217(null),
                            Timeout = _transactionTimeoutSeconds.Value
                        };
                        try
                        {
                            var paymentReponse = client.Payment(paymentRequest);
                            status = paymentReponse.Status;
                            authorizeOrderResult.PaymentGatewayAuthorizationMessage = GetStatusMessage(paymentReponse.Status);
                            transactionId = paymentReponse.TransactionId;

                            // A mismatched ExternalId is thrown into the catch below, which marks
                            // the result failed even though status and transactionId were already
                            // copied from the reply.
                            if (paymentReponse.ExternalId != externalIdString)
                            {
                                throw new Exception("Odgovorena transakcija nije jednaka zahtjevu!");
                            }
                        }
                        catch (Exception e)
                        {
                            isErrorState = true;
                            Trace.WriteLine($"Glownet.Authorize - Failed {e}");
                            authorizeOrderResult.Failed = true;
                            authorizeOrderResult.ErrorMessage = $"Transakcija neuspjela: {e.Message}";
                        }
                    }

                    // Status "1" gives result code 1, status "-6" gives 6, and every other value,
                    // including the empty status left when no payment was sent, gives 3 and marks
                    // the result failed.
                    if(status == StatusCodes.OK)
                    {
                        authorizeOrderResult.PaymentGatewayResultCode = 1;
                    }else if(status == StatusCodes.TIMEOUT)
                    {
                        authorizeOrderResult.Failed = true;
                        authorizeOrderResult.PaymentGatewayResultCode = 6;
                    }
                    else
                    {
                        authorizeOrderResult.Failed = true;
                        authorizeOrderResult.PaymentGatewayResultCode = 3;
                    }

                    // Built on every path that reaches here, so a declined or unreachable payment
                    // still yields a Sale record, with TransactionResult Error whenever Failed was
                    // set anywhere above.
                    transactionResult = new PaymentGatewayTransaction
                    {
                        DateTime = DateTime.Now,
                        Amount = orderAmount.Value,
                        AuthorizationProvider = PaymentGatewayType.Glownet,
                        CardCompanyName = CARD_COMPANY_NAME,
                        TransactionId = transactionId,
                        TransactionNumberString = externalIdString,
                        TransactionResultInfo = status == StatusCodes.OK ? "ODOBRENO" : "ODBIJENO - " + GetStatusMessage(status),
                        TransactionResult = authorizeOrderResult.Failed ? PaymentGatewayResultCode.Error : PaymentGatewayResultCode.Success,
                        TransactionType = PaymentGatewayTransactionType.Sale,
                        UserId = request.User?.Id,
                        PaymentMethodId = order.PaymentMethod.Id,
                        SelectedPaymentMethodId = order.PaymentMethod.Id,
                        PosId = pos.Id,
                        AccountingDate = request.AccountingDate,
                        TerminalId = terminalId
                    };
                }

                resp.CurrentEcrSequentialNumber = ecrSequentialNumber;
                resp.PaymentGatewayTransaction = transactionResult;
                resp.SaveOrderResult = authorizeOrderResult;
                resp.Success = !authorizeOrderResult.Failed;
            }
            catch (EcrSdkException e)
            {
                resp.Success = false;
                resp.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }

            return resp;
        }
        /// <summary>
        /// Cancels a Sale on the device through CancelPayment, or reverses a top-up locally when
        /// the original was TopUpAdd. The new record carries a negated amount and links back to the
        /// original through TransactionGuid.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            var resp = new CancelTransactionResponse() { Request = request };
            try
            {
                var transaction = request.Transaction;
                var ecrSequentialNumber = request.EcrSequentialNumber;
                PaymentGatewayTransaction cancelTransactionResult = null;

                if (transaction.TransactionType == PaymentGatewayTransactionType.TopUpAdd)
                {
                    // Top-ups were never sent to the device, so their reversal is also built
                    // locally without opening a client.
                    cancelTransactionResult = CancelTopUp(transaction, request.POS, request.AccountingDate, request.UserId, request.TerminalId, request.PrintOnOrderman, request.ExtraInfo);
                }
                else
                {
                    // Reads the timeout from the original transaction's POS; InitConfig only looks
                    // at the configuration list, and only on its first call.
                    InitConfig(transaction.PosId, request.PosCustomConfigurations);

                    var externalIdString = Guid.NewGuid().ToString();
                    string status = "";
                    string transactionId = null;

                    using (var client = CreateClient())
                    {
                        bool isErrorState = false;
                        string errorMessage = null;

                        try
                        {
                            if (!client.IsServiceReady())
                            {
                                isErrorState = true;
                                errorMessage = "Glownet servis nije dostupan!";
                                Trace.WriteLine("Glownet.CancelTransaction - IsServiceReady failed!");
                            }
                            else if (!client.IsDeviceReady())
                            {
                                if (!client.Initialize())
                                {
                                    isErrorState = true;
                                    errorMessage = "Inicijalizacija uređaja nije uspjela!";
                                    Trace.WriteLine("Glownet.CancelTransaction - Initialize failed!");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            isErrorState = true;
                            errorMessage = $"Glownet servis nije dostupan.\nGreška: {e.Message}";
                            Trace.WriteLine("Glownet.CancelTransaction - service communication failed!");
                        }

                        if (isErrorState)
                        {
                            // A plain Exception goes to the outer generic catch and ends with
                            // Success false and no transaction record.
                            throw new Exception($"Storno nije uspio!\nPogreška: {errorMessage}");
                        }

                        // The device identifies the sale through the original TransactionId; the
                        // new ExternalId only ties this cancel reply to this request.
                        var cancelPaymentRequest = new GlownetUsbToWcfService.Service.CancelPaymentRequest()
                        {
                            ExternalId = externalIdString,
                            TransactionId = transaction.TransactionId,
                            Timeout = _transactionTimeoutSeconds.Value
                        };
                        try
                        {
                            var cancelPaymentResponse = client.CancelPayment(cancelPaymentRequest);
                            status = cancelPaymentResponse.Status;
                            errorMessage = GetStatusMessage(cancelPaymentResponse.Status);
                            transactionId = cancelPaymentResponse.TransactionId;

                            if (cancelPaymentResponse.ExternalId != externalIdString)
                            {
                                throw new Exception("Odgovorena transakcija nije jednaka zahtjevu!");
                            }
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine($"Glownet.CancelTransaction - Failed {e}");
                            // Service errors and ExternalId mismatches are rethrown as
                            // EcrSdkException, so no Storno record is made. A reply with a non-OK
                            // status is not an error here and still produces a record with
                            // TransactionResult Error.
                            throw new EcrSdkException(string.Format("Storno nije uspio!\nPogreška: {0}", e.Message));
                        }

                        cancelTransactionResult = new PaymentGatewayTransaction
                        {
                            PosId = request.POS.Id,
                            AccountingDate = request.AccountingDate,
                            AuthorizationProvider = PaymentGatewayType.Glownet,
                            CardCompanyName = CARD_COMPANY_NAME,
                            UserId = request.UserId,
                            TransactionId = transactionId,
                            TransactionNumberString = externalIdString,
                            TransactionDisclaimer = GetStatusMessage(status),
                            TransactionResult = (status == StatusCodes.OK ? PaymentGatewayResultCode.Success : PaymentGatewayResultCode.Error),
                            TransactionResultInfo = status == StatusCodes.OK ? "ODOBRENO" : "ODBIJENO - " + GetStatusMessage(status),
                            TerminalId = request.TerminalId,
                            TransactionType = PaymentGatewayTransactionType.Storno,
                            LinkedTransaction = transaction.TransactionGuid,
                            Amount = transaction.Amount * -1M
                        };
                    }
                }

                resp.CurrentEcrSequentialNumber = ecrSequentialNumber;
                resp.PaymentGatewayTransaction = cancelTransactionResult;

                // Both branches leave cancelTransactionResult set when no exception was thrown,
                // and a top-up reversal is always Success.
                resp.Success = cancelTransactionResult.TransactionResult == PaymentGatewayResultCode.Success;
            }
            catch (EcrSdkException e)
            {
                resp.Success = false;
                resp.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            return resp;
        }
        /// <summary>
        /// Never contacts the device: it only records an approved TopUpAdd for the requested
        /// amount, so Success is false only when building the record throws.
        /// </summary>
        public override TopUpResponse TopUp(TopUpRequest request)
        {
            var resp = new TopUpResponse() { Request = request };
            try
            {
                var ecrSeuentialNumber = request.EcrSequentialNumber;
                var paymentGatewayTransaction = new PaymentGatewayTransaction()
                {
                    AccountingDate = request.AccountingDate,
                    CardCompanyName = CARD_COMPANY_NAME,
                    AuthorizationCode = Regex.Replace(Convert.ToBase64String(Guid.NewGuid().ToByteArray()), "[/+=]", ""), // Glownet does not pass any authorization code
                    TransactionResult = PaymentGatewayResultCode.Success,
                    TransactionType = PaymentGatewayTransactionType.TopUpAdd,
                    UserId = request.UserId,
                    AuthorizationProvider = PaymentGatewayType.Glownet,
                    PosId = request.POS.Id,
                    TransactionDisclaimer = "ODOBRENO",
                    Amount = request.Amount
                };

                resp.CurrentEcrSequentialNumber = ecrSeuentialNumber;
                resp.PaymentGatewayTransaction = paymentGatewayTransaction;
                resp.Success = true;
            }
            catch (EcrSdkException e)
            {
                resp.Success = false;
                resp.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }

            return resp;
        }
        /// <summary>
        /// Builds an approved TopUpStorno mirroring the original top-up: the same authorization
        /// code and payment methods, a negated amount (for example 50 becomes -50) and a link to
        /// the original's TransactionGuid.
        /// </summary>
        private PaymentGatewayTransaction CancelTopUp(PaymentGatewayTransaction transaction, POS pos, DateTime dateTime, int UserId, int? terminalId = null, bool printOnOrderman = false, PaymentGatewayExtraInfo extraInfo = null)
        {
            return new PaymentGatewayTransaction()
            {
                AccountingDate = dateTime,
                CardCompanyName = CARD_COMPANY_NAME,
                AuthorizationCode = transaction.AuthorizationCode,
                TransactionResult = PaymentGatewayResultCode.Success,
                TransactionType = PaymentGatewayTransactionType.TopUpStorno,
                UserId = UserId,
                AuthorizationProvider = PaymentGatewayType.Glownet,
                PosId = pos.Id,
                TransactionDisclaimer = "ODOBRENO",
                Amount = transaction.Amount * -1M,
                LinkedTransaction = transaction.TransactionGuid,
                PaymentMethodId = transaction.PaymentMethodId,
                SelectedPaymentMethodId = transaction.SelectedPaymentMethodId
            };
        }
        /// <summary>
        /// Converts to whole minor units by multiplying by 100 and truncating toward zero, so
        /// 12.345 becomes 1234.5 and is sent as "1234".
        /// </summary>
        private string GetAmount(decimal currencyValue)
        {
            return ((int)(currencyValue * 100)).ToString();
        }
        /// <summary>
        /// Only fills the cached timeout when it is still empty, picking the first entry named
        /// "Glownet.TransactionTimeout". A missing entry or one with no DecimalValue gives 60
        /// seconds, and a fractional value is truncated, so 90.7 becomes 90. A null list throws
        /// from FirstOrDefault.
        /// </summary>
        private void InitConfig(int? posId, System.Collections.Generic.IEnumerable<PosCustomConfiguration> customConfigs)
        {
            if (!_transactionTimeoutSeconds.HasValue)
            {
                var timeoutSetting = customConfigs.FirstOrDefault(x => x.Name == "Glownet.TransactionTimeout");
                if (timeoutSetting == null || !timeoutSetting.DecimalValue.HasValue)
                {
                    _transactionTimeoutSeconds = 60;
                }
                else
                {
                    _transactionTimeoutSeconds = (int)timeoutSetting.DecimalValue.Value;
                }
            }
        }
        /// <summary>
        /// Each message embeds its numeric code for display; any status not listed, including null
        /// and the empty string, falls to the default message.
        /// </summary>
        private string GetStatusMessage(string status)
        {
            switch (status)
            {
                case StatusCodes.OK: return "Transakcija provedena";
                case StatusCodes.DEVICE_CLOSE_CONNECTION: return "Uređaj je prekinuo konekciju (0)";
                case StatusCodes.INVALID_REQUEST_DATA: return "Uređaj je odbio zahtjev jer je neispravan (-1)";
                case StatusCodes.OPERATION_DISMISSED: return "Zahtjev je poništen (-2)";
                case StatusCodes.TRANSACTION_NOT_FOUND: return "Transakcija nije pronađena (-3)";
                case StatusCodes.TRANSACTION_ALREADY_CANCELLED: return "Transakcija je već stornirana (-4)";
                case StatusCodes.INVALID_STATION: return "Neispravna stanica (-5)";
                case StatusCodes.TIMEOUT: return "Vrijeme čekanja je isteklo (-6)";
                case StatusCodes.DEVICE_NOT_INITIALIZED: return "Uređaj nije pronađen i inicijaliziran (-98)";
                case StatusCodes.REQUEST_PROCESS_ERROR: return "Greška u obradi zahtjeva (-99)";
                default: return "Nepoznata greška (null)";
            }
        }
        /// <summary>
        /// Each call returns a new client that the callers dispose with using; it talks plain HTTP
        /// to a service on this machine at port 9555.
        /// </summary>
        private GlownetUSBServiceClient CreateClient()
        {
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.None);
            // 50 * 1024 * 1024 = 52,428,800 bytes, applied to the received message, buffer and
            // buffer pool limits alike.
            int maxMessageSize = 50 * 1024 * 1024;
            binding.MaxReceivedMessageSize = maxMessageSize;
            binding.MaxBufferSize = maxMessageSize;
            binding.MaxBufferPoolSize = maxMessageSize;
            // Both send and receive are capped at two minutes, independently of the transaction
            // timeout sent inside the request.
            binding.ReceiveTimeout = new TimeSpan(0, 2, 0);
            binding.SendTimeout = new TimeSpan(0, 2, 0);

            var endPointAddress = new EndpointAddress("http://localhost:9555");

            return new GlownetUSBServiceClient(binding, endPointAddress);
        }
        /// <summary>
        /// Like the members after it, this throws instead of returning a failed response, so
        /// callers must catch NotSupportedException.
        /// </summary>
        public override CardStatusResponse CardStatus(CardStatusRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override CashoutResponse Cashout(CashoutRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override InitializeResponse Initialize(InitializeRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override CloseDayResponse CloseDay(CloseDayRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
        {
            throw new System.NotSupportedException();
        }
        public override PaymentGatewayCommand[] GetCommandList()
        {
            throw new System.NotSupportedException();
        }
        public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
        {
            throw new System.NotSupportedException();
        }
    }
}
