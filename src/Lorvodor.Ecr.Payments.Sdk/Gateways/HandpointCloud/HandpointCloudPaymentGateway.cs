/*
 * Runs card payments on a Handpoint cloud terminal for the ECR SDK. Authorize runs a sale and
 * CancelTransaction runs a sale reversal; the other overrides here throw NotImplementedException.
 * Both working methods first copy the POS custom configurations into instance fields through
 * SetConfiguration, then build a HandpointRestServiceClient from those fields. They start a
 * transaction, wait for its result using the transactionResultId returned on start, and map that
 * result into the PaymentGatewayTransaction the response carries. Terminal declines and lookup
 * failures are reported inside the response, and only an exception sets Success to false.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud
{
    public class HandpointCloudPaymentGateway : PaymentGatewayBase
    {
        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.HandpointCloud;

        /// <summary>
        /// Set to true by SetConfiguration when the sandbox key has DecimalValue 1. Nothing here
        /// sets it back to false, so it stays true for later calls on the same instance.
        /// </summary>
        private bool _isSandboxMode;
        /// <summary>
        /// Switched on by any positive configured value. Like the sandbox flag, nothing here turns
        /// it off again for this instance.
        /// </summary>
        private bool _verboseLoggingEnabled;

        /// <summary>
        /// Initial value only. SetConfiguration replaces it on every call, either with the
        /// configured code or with the country's ISO 4217 default.
        /// </summary>
        private string _currencyCode = "EUR";
        /// <summary>
        /// Passed to the client as its response timeout in seconds. Only a positive configured
        /// value replaces it; otherwise the value from earlier calls stays.
        /// </summary>
        private int? _responseTimeoutSeconds = 180;
        /// <summary>
        /// Passed to the client as its polling interval in milliseconds. It follows the same
        /// replacement rule as the timeout.
        /// </summary>
        private int _responseCheckIntervalMs = 200;
        private int _slipFetchingRetries = 5;
        private int _slipFetchingDelayMs = 2000;
        /// <summary>
        /// Optional service address, passed to the client as-is. It is reassigned on every
        /// SetConfiguration call and is null when the key is absent.
        /// </summary>
        private string _baseUrl;
        /// <summary>
        /// These keys are matched exactly against PosCustomConfiguration.Name in SetConfiguration.
        /// </summary>
        private const string CurrencyCodeKey = "HandpointCloud.CurrencyCode";
        private const string IsSandboxModeKey = "HandpointCloud.SandboxMode";
        private const string ResponseTimeoutSecondsKey = "HandpointCloud.ResponseTimeoutSeconds";
        private const string ResponseCheckIntervalMsKey = "HandpointCloud.ResponseCheckIntervalMs";
        private const string EnableVerboseLoggingKey = "HandpointCloud.EnableVerboseLogging";
        private const string BaseUrlKey = "HandpointCloud.BaseUrl";

        public HandpointCloudPaymentGateway(string countryCode, bool isDebugMode)
            : base(countryCode, isDebugMode)
        { }

        /// <summary>
        /// Runs one sale. It validates the device and amount, applies configuration, optionally
        /// reads tip settings from ExtraInfo, starts the transaction, waits for the result and maps
        /// it. Success is true whenever the flow ends without an exception, even for a declined
        /// sale; the real outcome is then in SaveOrderResult and PaymentGatewayTransaction.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            // Both objects are created before the try block so the catch blocks can fill them in.
            var response = new AuthorizeResponse { Request = request };
            var saveOrderResult = new SaveOrderResult();

            try
            {
                LogInformation("HandpointCloud.Authorize");

                var pos = request.POS;
                var order = request.Order;
                var posCustomConfigurations = request.PosCustomConfigurations;
                var deviceConfiguration = request.DeviceConfiguration;
                var extraInfo = request.ExtraInfo;

                // Null-conditional reads let a missing device reach the explicit check below
                // instead of failing here.
                var terminalType = deviceConfiguration?.Cashier;
                var srSifra = deviceConfiguration?.CashierPassword;
                var deviceId = deviceConfiguration?.DeviceId.ToString();
                var amount = request.AuthorizeAmount;
                var currentEcrSequentialNumber = request.EcrSequentialNumber;

                if (deviceConfiguration == null)
                    throw new Exception("Niti jedan ECR uređaj nije pridružen terminalu");

                // Only null and zero are rejected. These checks throw a plain Exception, so the
                // general catch handles them and SaveOrderResult stays unset on the response.
                if (amount == null || amount == 0m)
                    throw new Exception("Iznos mora biti veći od 0");

                // This must run before the client is built, because the client takes its settings
                // from the fields it sets.
                SetConfiguration(posCustomConfigurations);

                // Starts with request data only. On a completed wait it is replaced by the object
                // MapToPaymentGatewayTransaction returns.
                var paymentGatewayTransaction = new PaymentGatewayTransaction()
                {
                    AccountingDate = request.AccountingDate,
                    UserId = request.User?.Id,
                    PosId = pos.Id,
                    TerminalId = deviceConfiguration.TerminalId,
                    PaymentMethodId = order?.PaymentMethod?.Id,
                    AuthorizationProvider = PaymentGatewayType.HandpointCloud
                };

                var client = new HandpointRestServiceClient(srSifra, _responseTimeoutSeconds, _responseCheckIntervalMs, _isSandboxMode, _verboseLoggingEnabled, Logger, _baseUrl);
                // A new GUID for each sale. It is sent as transactionReference and passed again
                // when waiting for the result.
                var reference = Guid.NewGuid().ToString();
                Models.Tipconfiguration tipConfiguration = null;
                // Tip settings are optional. A JSON error is logged, and the sale goes on with
                // tipConfiguration left null.
                if (!string.IsNullOrWhiteSpace(extraInfo.LorvodorEpayTipConfiguration))
                {
                    TipConfiguration lorvodorEpayTip = null;
                    try
                    {
                        lorvodorEpayTip = JsonConvert.DeserializeObject<TipConfiguration>(extraInfo.LorvodorEpayTipConfiguration);
                        // Each percentage is divided by 100 and rounded half to even, so 1500
                        // becomes 15 and 1250 becomes 12. Either custom amount or custom percent
                        // turns on free amount entry.
                        tipConfiguration =
                            new Models.Tipconfiguration
                            {
                                tipPercentages = lorvodorEpayTip.Percents?.Select(p => (int)Math.Round(((decimal)p) / 100, 0)).ToArray(),
                                skipEnabled = lorvodorEpayTip.AllowSkip,
                                enterAmountEnabled = lorvodorEpayTip.CustomAmount || lorvodorEpayTip.CustomPercent
                            };
                    }
                    catch (Exception ex)
                    {
                        LogError("Tip configuration deserialize exception", ex);
                    }
                }

                // The amount is sent as a string of minor units and truncated toward zero: 12.345
                // times 100 is 1234.5, which is sent as "1234".
                var transactionRequest =
                    new TransactionRequest
                    {
                        operation = "sale", //sale, preauth, refund, saleReversal, preauthReversal, saleCompletion
                        amount = ((int)((amount.Value) * 100)).ToString(),
                        currency = _currencyCode,
                        terminal_type = terminalType,
                        serial_number = deviceId,
                        transactionReference = reference,
                        tipConfiguration = tipConfiguration,
                    };
                var transaction = client.StartTransaction(transactionRequest);

                // When the start fails, the message prefers the service's statusMessage if a
                // Result came back, otherwise the client's error text.
                if (transaction.Failed)
                {
                    LogError($"HandpointCloud.Authorize: unable to acquire transaction result");
                    LogError(JsonConvert.SerializeObject(transaction));

                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    paymentGatewayTransaction.TransactionDisclaimer = transaction.Result != null ? transaction.Result.statusMessage : transaction.ErrorMessage;
                    saveOrderResult.ErrorMessage = transaction.Result != null ? transaction.Result.statusMessage : transaction.ErrorMessage;

                    saveOrderResult.Failed = true;
                    saveOrderResult.PaymentGatewayResultCode = (int)PaymentGatewayResultCode.AuthorizationFailed;
                }
                else
                {
                    var transactionResultId = transaction.Result.transactionResultId;

                    //when initiating tx we get a transactionResultId, which is used in WaitTransactionResponse()
                    var txresponse = client.WaitTransactionResponse(transactionResultId, transactionRequest.transactionReference);

                    // When the wait fails, only the client's error text is kept. The transaction
                    // then holds request data and a failed result code.
                    if (txresponse.Failed)
                    {
                        LogError("HandpointCloud.Authorize: WaitTransactionResponse has failed.");
                        LogError(JsonConvert.SerializeObject(txresponse));

                        paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                        saveOrderResult.ErrorMessage = txresponse.ErrorMessage;

                        saveOrderResult.Failed = true;
                        saveOrderResult.PaymentGatewayResultCode = (int)PaymentGatewayResultCode.AuthorizationFailed;
                    }
                    else
                    {
                        var txresult = txresponse.Result;

                        // The returned object replaces the local one, so any later writes go to
                        // the mapped instance.
                        paymentGatewayTransaction = client.MapToPaymentGatewayTransaction(paymentGatewayTransaction, txresult);

                        // For NoResponseFromTerminal, the requested amount and the Sale type are
                        // written over the mapped values.
                        if (txresult.finStatus == "NoResponseFromTerminal")
                        {
                            paymentGatewayTransaction.Amount = amount.Value;
                            paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
                        }

                        // Failure here depends only on the HTTP code of the wait call. The result
                        // code is copied from the mapped transaction.
                        saveOrderResult.Failed = txresponse.HttpCode != 200;
                        saveOrderResult.PaymentGatewayResultCode = (int)paymentGatewayTransaction.TransactionResult;
                        // A non-blank disclaimer is used as the message; otherwise
                        // TransactionResultInfo is used.
                        saveOrderResult.ErrorMessage = !string.IsNullOrWhiteSpace(paymentGatewayTransaction.TransactionDisclaimer) ? paymentGatewayTransaction.TransactionDisclaimer : paymentGatewayTransaction.TransactionResultInfo;
                    }
                }

                response.CurrentEcrSequentialNumber = currentEcrSequentialNumber;
                response.SaveOrderResult = saveOrderResult;
                response.PaymentGatewayTransaction = paymentGatewayTransaction;
                response.Success = true;
            }
            catch (EcrSdkException ex)
            {
                // SDK exceptions also fill SaveOrderResult with a prefixed message. The general
                // catch below leaves SaveOrderResult null on the response.
                saveOrderResult.Failed = true;
                saveOrderResult.ErrorMessage = $"Transakcija neuspjela: {ex.Message}";

                response.SaveOrderResult = saveOrderResult;
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError($"HandpointCloud.Authorize - Failed\r\n{ex.ToString()}", ex);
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
        /// Reverses the earlier sale given in request.Transaction. It resolves the original
        /// Handpoint transaction ID from the JSON stored in ExtraInfo and sends saleReversal for
        /// the full original amount. It returns a Storno PaymentGatewayTransaction that links to
        /// the original and carries the negated amount. As in Authorize, declines and matching
        /// failures appear only in the transaction's result and disclaimer, while Success stays
        /// true.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            var response = new CancelTransactionResponse { Request = request };

            try
            {
                LogInformation("HandpointCloud.CancelTransaction");
                var pos = request.POS;
                var posCustomConfigurations = request.PosCustomConfigurations;
                var deviceConfiguration = request.DeviceConfiguration;
                var terminalType = deviceConfiguration?.Cashier;
                var srSifra = deviceConfiguration?.CashierPassword;
                var deviceId = deviceConfiguration?.DeviceId.ToString();
                var currentEcrSequentialNumber = request.EcrSequentialNumber;

                var transaction = request.Transaction;

                if (deviceConfiguration == null)
                    throw new Exception("Niti jedan ECR uređaj nije pridružen terminalu");

                // This must run before the client is built, since the client reads the fields it
                // sets.
                SetConfiguration(posCustomConfigurations);

                var paymentGatewayTransaction = new PaymentGatewayTransaction
                {
                    AccountingDate = request.AccountingDate,
                    PosId = pos.Id,
                    TerminalId = deviceConfiguration.TerminalId,
                };

                var client = new HandpointRestServiceClient(srSifra, _responseTimeoutSeconds, _responseCheckIntervalMs, _isSandboxMode, _verboseLoggingEnabled, Logger, _baseUrl);
                // The original amount in minor units, truncated toward zero: 25.50 gives 2550.
                var amountInCents = (int)(transaction.Amount * 100);
                // Starts as true and only the lookup below can clear it. If ExtraInfo is empty, or
                // holds neither an ID nor a reference, the reversal is still sent, with
                // originalTransactionId null.
                var transactionMatchingResult = true;
                var transactionMatchingMessage = default(string);
                var transactionResponse = default(TransactionResponse);
                var transactionId = default(string);
                var transactionReference = default(string);

                try
                {
                    // ExtraInfo is parsed as a TransactionResponse. Its transactionID is used
                    // directly whenever it is present, with no status check.
                    if (!string.IsNullOrWhiteSpace(transaction.ExtraInfo))
                    {
                        transactionResponse = JsonConvert.DeserializeObject<TransactionResponse>(transaction.ExtraInfo);

                        transactionId = transactionResponse.transactionID;
                        transactionReference = transactionResponse.transactionReference;

                        // With no ID but a reference, the original is looked up. It is accepted
                        // only if the lookup returns an ID and finStatus is null or "authorised"
                        // in any letter case.
                        if (string.IsNullOrWhiteSpace(transactionId) && !string.IsNullOrWhiteSpace(transactionReference))
                        {
                            var transactionStatus = client.GetTransactionResponseByTransactionReference(transactionResponse.transactionReference);
                            if (!transactionStatus.Failed && transactionStatus.Result != null && !string.IsNullOrWhiteSpace(transactionStatus.Result.transactionID))
                            {
                                if (transactionStatus.Result.finStatus != null && transactionStatus.Result.finStatus.ToLower() != "authorised")
                                {
                                    transactionMatchingResult = false;
                                    transactionMatchingMessage = $"Unable to cancel transaction. Original transaction has status {transactionStatus.Result.finStatus}.";
                                }
                                else
                                {
                                    transactionId = transactionStatus.Result.transactionID;
                                    transactionReference = transactionStatus.Result.transactionReference;
                                }
                            }
                            else //failed to retrieve original transaction
                            {
                                transactionMatchingResult = false;
                                transactionMatchingMessage = "Unable to retrieve original Transaction ID.";
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception from parsing or from the lookup ends matching with this
                    // message, and no reversal is sent.
                    transactionMatchingResult = false;
                    transactionMatchingMessage = "Transaction reference is not found.";
                }

                if (transactionMatchingResult)
                {
                    var transactionRequest =
                    new TransactionRequest
                    {
                        operation = "saleReversal", //sale, preauth, refund, saleReversal, preauthReversal, saleCompletion
                        amount = amountInCents.ToString(),

                        currency = _currencyCode,
                        terminal_type = terminalType,
                        serial_number = deviceId,
                        originalTransactionId = transactionId
                    };
                    var startResult = client.StartTransaction(transactionRequest);

                    if (startResult.Failed)
                    {
                        paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                        paymentGatewayTransaction.TransactionDisclaimer = startResult.Result != null ? startResult.Result.statusMessage : startResult.ErrorMessage;
                    }
                    else
                    {
                        // The wait needs this transactionResultId together with the original
                        // sale's reference, because the reversal request sets no reference of its
                        // own.
                        var transactionResultId = startResult.Result.transactionResultId;

                        //when initiating tx we get a TransactionResultId, which is used in WaitTransactionResponse()
                        var txresponse = client.WaitTransactionResponse(transactionResultId, transactionReference);

                        if (txresponse.Failed)
                        {
                            // Unlike in Authorize, no error text is kept here; only the failed
                            // result code is recorded.
                            paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                        }
                        else
                        {
                            var txresult = txresponse.Result;

                            // The mapped object replaces the local one, and the fixed fields after
                            // the branches are set on it.
                            paymentGatewayTransaction = client.MapToPaymentGatewayTransaction(paymentGatewayTransaction, txresult);

                            if (txresult.finStatus == "NoResponseFromTerminal")
                            {
                                // The fixed fields set after the branches overwrite these values.
                                paymentGatewayTransaction.Amount = amountInCents;
                                paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
                            }
                        }
                    }
                }

                // A failed match becomes a failed result with the explanatory message as its
                // disclaimer. No reversal was started in that case.
                if (!transactionMatchingResult)
                {
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    paymentGatewayTransaction.TransactionDisclaimer = transactionMatchingMessage;

                    LogError($"HandpointCloud.CancelTransaction: {transactionMatchingMessage}");
                }

                // Applied on every path, these lines overwrite whatever the mapping set. The type
                // is always Storno, and Amount is the original amount negated, so 25.50 becomes
                // -25.50.
                paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType.HandpointCloud;
                paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
                paymentGatewayTransaction.AccountingDate = request.AccountingDate;
                paymentGatewayTransaction.PaymentGatewayDeviceId = deviceConfiguration.DeviceId;
                paymentGatewayTransaction.LinkedTransaction = transaction.TransactionGuid;
                paymentGatewayTransaction.Amount = transaction.Amount * -1;
                paymentGatewayTransaction.UserId = request.UserId;
                paymentGatewayTransaction.TerminalId = deviceConfiguration.TerminalId;
                paymentGatewayTransaction.PosId = request.POS.Id;

                response.CurrentEcrSequentialNumber = currentEcrSequentialNumber;
                response.PaymentGatewayTransaction = paymentGatewayTransaction;
                // Success is true even if the match or the reversal failed, because the outcome is
                // carried in PaymentGatewayTransaction.
                response.Success = true;
            }
            catch (EcrSdkException ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError($"HandpointCloud.CancelTransaction - Failed\r\n{ex.ToString()}", ex);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }

            return response;
        }

        public override TopUpResponse TopUp(TopUpRequest request)
        {
            throw new NotImplementedException();
        }

        public override CashoutResponse Cashout(CashoutRequest request)
        {
            throw new NotImplementedException();
        }

        public override CardStatusResponse CardStatus(CardStatusRequest request)
        {
            throw new NotImplementedException();
        }

        public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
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

        public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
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

        /// <summary>
        /// Copies POS custom configurations into the instance fields used to build the client.
        /// Currency and base URL are reassigned on every call, while sandbox mode and verbose
        /// logging can only be switched on. Timeout and interval change only for a positive
        /// DecimalValue, which is truncated to int (2.9 becomes 2); otherwise they keep their
        /// previous value. A null collection makes FirstOrDefault throw, and the caller's general
        /// catch turns that into a failed response.
        /// </summary>
        private void SetConfiguration(IEnumerable<PosCustomConfiguration> posCustomConfigurations)
        {
            //Provera da li je podešena valuta transakcije
            var currencyCode = posCustomConfigurations.FirstOrDefault(x => x.Name == CurrencyCodeKey);
            // A missing key or an empty StringValue falls back to the ISO 4217 code from the
            // country settings for CountryCode.
            if (currencyCode != null && !string.IsNullOrEmpty(currencyCode.StringValue))
            {
                _currencyCode = currencyCode.StringValue;
                LogInformation($"HandpointCloud CurrencyCode found and set ({currencyCode.StringValue}) ...");
            }
            else
            {
                var defaultCurrencyCode = CountrySettingsFactory.GetCountrySettings(CountryCode).GetValuteISO4217();
                _currencyCode = defaultCurrencyCode;
                LogInformation($"No HandpointCloud CurrencyCode configuration, default ({defaultCurrencyCode}) will be used ...");
            }

            //podešava se da li se proizvođač terminala koristi sandbox mode ili produkciju.
            var isSandboxMode = posCustomConfigurations.FirstOrDefault(x => x.Name == IsSandboxModeKey);
            // Only a DecimalValue of exactly 1 enables sandbox mode; null or any other value
            // leaves the field unchanged.
            if (isSandboxMode != null && isSandboxMode.DecimalValue == 1)
            {
                _isSandboxMode = true;
                LogInformation("HandpointCloud is using sandbox mode");

            }

            //podešava se broj sekundi nakon kojih je response timeout
            var responseTimeoutSeconds = posCustomConfigurations.FirstOrDefault(x => x.Name == ResponseTimeoutSecondsKey);
            if (responseTimeoutSeconds != null)
            {
                if (responseTimeoutSeconds.DecimalValue != null && responseTimeoutSeconds.DecimalValue > 0)
                {
                    _responseTimeoutSeconds = (int)responseTimeoutSeconds.DecimalValue.Value;
                }
            }

            LogInformation($"HandpointCloud: setting response timeout to {_responseTimeoutSeconds} seconds");

            //podešava se da se response od terminala svakih N ms
            var responseCheckIntervalMs = posCustomConfigurations.FirstOrDefault(x => x.Name == ResponseCheckIntervalMsKey);
            if (responseCheckIntervalMs != null)
            {
                if (responseCheckIntervalMs.DecimalValue != null && responseCheckIntervalMs.DecimalValue > 0)
                {
                    _responseCheckIntervalMs = (int)responseCheckIntervalMs.DecimalValue.Value;
                }
            }

            LogInformation($"HandpointCloud: setting response check interval to {_responseCheckIntervalMs} ms");

            //podešava se verbose logging
            var enableVerboseLogging = posCustomConfigurations.FirstOrDefault(x => x.Name == EnableVerboseLoggingKey);
            if (enableVerboseLogging != null)
            {
                // Any positive DecimalValue enables verbose logging for this and all later calls.
                if (enableVerboseLogging.DecimalValue != null && enableVerboseLogging.DecimalValue > 0)
                {
                    _verboseLoggingEnabled = true;
                }
            }

            LogInformation($"HandpointCloud: verbose loging enabled: {_verboseLoggingEnabled}");

            //adresa servisa umjesto fiksnih (npr. lokalni zamjenski servis)
            _baseUrl = posCustomConfigurations.FirstOrDefault(x => x.Name == BaseUrlKey)?.StringValue;
        }
    }
}
