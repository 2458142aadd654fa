/*
 * Drives SIX payment terminals through the SIX.TimApi Terminal class for the POS gateway
 * interface: Authorize runs a purchase, CancelTransaction a reversal, Initialize an activation and
 * CloseDay a balance. Each public call looks up or creates a TerminalSession in a static
 * dictionary keyed by terminal id, so all gateway instances in the process share one session per
 * terminal. A session turns the library's asynchronous calls into blocking ones: it resets a
 * ManualResetEvent, starts the async call, and waits until the matching completion event stores
 * the response or TimException in fields and sets the event. The stored result is then mapped onto
 * a PaymentGatewayTransaction, while terminal status changes are republished as EcrDeviceEvent
 * messages. CloseDay removes and disposes the session in a finally block, so the next call on that
 * terminal builds a fresh Terminal.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.SixPayments.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.SixPayments.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Events;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using SIX.TimApi;
using SIX.TimApi.Constants;
using TransactionResponse = SIX.TimApi.TransactionResponse;
using TransactionStatus = SIX.TimApi.Constants.TransactionStatus;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.SixPayments
{
    public class SixPaymentsPaymentV2Gateway : PaymentGatewayBase
    {
        /// <summary>
        /// Used as the TCP port when the device configuration gives no IpPort.
        /// </summary>
        private const int SIX_PAYMENTS_DEFUALT_IP_PORT = 7784;

        #region Private Variables

        /// <summary>
        /// Set by ApplyConfiguration and copied into the TIM settings only when a new session is
        /// created; when the setting is missing, the value already on this instance is kept rather
        /// than cleared.
        /// </summary>
        private string LOG_PATH;
        /// <summary>
        /// Same rules as LOG_PATH: read by ApplyConfiguration, kept when absent, and used only when
        /// GetTerminalSession builds a new session.
        /// </summary>
        private string INTEGRATOR_ID;

        /// <summary>
        /// Static, so it serialises session creation and CloseDay's removal across every gateway
        /// instance, matching the static session dictionary it guards.
        /// </summary>
        private static object _terminalLock = new object();

        /// <summary>
        /// Start-up defaults only; ApplyConfiguration overwrites both on each Authorize and
        /// CancelTransaction, taking the currency from the country settings when none is
        /// configured.
        /// </summary>
        private string CURRENCY_CODE = "EUR";
        private string LANGUAGE_CODE = "hr";

        /// <summary>
        /// Names of the PosCustomConfiguration entries that ApplyConfiguration looks up by exact,
        /// case-sensitive string comparison.
        /// </summary>
        private const string SixPaymentsServiceCurrencyCode = "SixPayments.CurrencyCode";
        private const string SixPaymentsServiceLanguageCode = "SixPayments.LanguageCode";
        private const string SixPaymentsLogPath = "SixPayments.LogPath";
        private const string SixPaymentsIntegratorId = "SixPayments.IntegratorId";

        #endregion

        #region Overriden IPaymentGateway - Public Properties

        public override PaymentGatewayType PaymentGatewayType
        {
            get { return PaymentGatewayType.SixPaymentsV2; }
        }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Holds no terminal state itself; sessions are created lazily by GetTerminalSession on the
        /// first operation for a terminal id.
        /// </summary>
        public SixPaymentsPaymentV2Gateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode) { }

        #endregion

        #region Static Private Properties


        /// <summary>
        /// Wraps one SIX.TimApi Terminal and turns its callback-based API into blocking calls.
        /// Every operation starts by resetting a wait handle and ends when a completion handler
        /// stores its result in the fields below and sets that handle. The response and error
        /// fields are shared by all operations and hold only the latest completion.
        /// </summary>
        private class TerminalSession : IDisposable
        {
            private Terminal _terminal;
            /// <summary>
            /// Signalled by OnTransactionCompleted and OnBalanceCompleted; DoTransaction and
            /// DoBalance reset it before starting and then block on it with no timeout.
            /// </summary>
            private ManualResetEvent _eventManualReset;
            /// <summary>
            /// Signalled only by OnActivateCompleted, for Activate.
            /// </summary>
            private ManualResetEvent _activationManualReset;
            private IEventAggregator _eventAggregator;
            private TransactionResponse _transactionResponse;
            private BalanceResponse _balanceResponse;
            private ActivateResponse _activateResponse;
            /// <summary>
            /// Last error from any completion handler; each successful completion clears it, so it
            /// reflects only the most recent operation.
            /// </summary>
            private TimException _timException;
            /// <summary>
            /// Last status pair seen, used by OnTerminalStatusChanged to publish only on change;
            /// both start at their enum default values.
            /// </summary>
            private TransactionStatus _lastTransactionStatus;
            private CardReaderStatus _lastCardReaderStatus;
            private int _terminalId;
            private EcrSdkLogFactory _logger;

            /// <summary>
            /// Subscribes all seven terminal events before any operation can be started, so no
            /// completion is missed; Dispose removes exactly these seven handlers.
            /// </summary>
            public TerminalSession(int terminalId, global::SIX.TimApi.TerminalSettings terminalSettings, IEventAggregator eventAggegator, EcrSdkLogFactory logger)
            {
                _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession - start", null, null);
                _eventAggregator = eventAggegator;
                _terminal = new Terminal(terminalSettings);
                _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession Terminal settings: {JsonConvert.SerializeObject(terminalSettings)}", null, null);
                _terminal.TransactionCompleted += OnTransactionCompleted;
                _terminal.TerminalStatusChanged += OnTerminalStatusChanged;
                _terminal.ActivateCompleted += OnActivateCompleted;
                _terminal.DeactivateCompleted += OnDeactivateCompleted;
                _terminal.BalanceCompleted += OnBalanceCompleted;
                _terminal.ConnectCompleted += OnConnectCompleted;
                _terminal.Disconnected += OnDisconnectedCompleted;
                // Both handles start unsignalled; each operation also resets its handle before
                // starting.
                _eventManualReset = new ManualResetEvent(false);
                _activationManualReset = new ManualResetEvent(false);

                _terminalId = terminalId;
                _logger = logger;
                _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession - end", null, null);
            }

            /// <summary>
            /// Exposes the wrapped terminal; returns null after Dispose.
            /// </summary>
            public Terminal GetTerminal()
            {
                return _terminal;
            }

            /// <summary>
            /// Runs one purchase-style transaction or a reversal and blocks until the terminal
            /// reports completion. A reversal needs only originalTransation, whose
            /// TransactionNumberString was filled from the SIX reference number by
            /// FillPaymentGatewayTransaction when the original ran; other types send the amount and
            /// optional tip in currencyCode. The result record is built from the arguments first
            /// and then overwritten from the response, or by HandleTimException when the terminal
            /// reported an error.
            /// </summary>
            public PaymentGatewayTransaction DoTransaction(TransactionType transactionType,
                decimal amount,
                string currencyCode,
                DateTime accountingDate,
                int? userId = null,
                int? posId = null,
                int? paymentMethodId = null,
                PaymentGatewayTransaction originalTransation = null,
                decimal? tipAmount = null)
            {
                _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.DoTransaction - start", null, null);

                // Polls the terminal status up to 8 times at 250 ms, so it waits at most about 2 s
                // for Idle and then continues even if the terminal is still busy.
                WaitForIdle(8, 250);

                _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionStarted, "Start of transaction..."));

                // Reset before the async call so that a signal left from an earlier operation
                // cannot release the wait below early.
                _eventManualReset.Reset();

                if (transactionType == TransactionType.Reversal)
                {
                    // The reversal references the original only by its SIX transaction reference;
                    // the amount argument is not sent to the terminal.
                    TransactionRequest reversalRequest = new TransactionRequest()
                    {
                        TransactionData = new TransactionData()
                        {
                            SixTrxRefNum = originalTransation.TransactionNumberString
                        }
                    };

                    _logger?.Invoke(EcrSdkLogLevel.Information, $"TerminalSession.Reversal: request={reversalRequest.ToString()}", null, null);
                    _terminal.TransactionAsync(TransactionType.Reversal, reversalRequest);
                }
                else
                {
                    _terminal.TransactionData = null;

                    TransactionRequest request = new TransactionRequest()
                    {
                        Amount = new Amount(amount, currencyCode)
                    };

                    // The tip is sent only when a value is given, in the same currency as the
                    // amount.
                    if (tipAmount.HasValue)
                        request.AmountTip = new Amount(tipAmount.Value, currencyCode);

                    _logger?.Invoke(EcrSdkLogLevel.Information, $"TerminalSession.Sale: request={request.ToString()}", null, null);
                    _terminal.TransactionAsync(transactionType, request);
                }



                // Blocks the calling thread with no timeout until OnTransactionCompleted sets the
                // handle, whether the outcome was a response or an error.
                _eventManualReset.WaitOne();

                PaymentGatewayTransaction paymentGatewayTransaction;

                if (transactionType == TransactionType.Reversal)
                {
                    // Starting values for a reversal: Amount is the negated amount passed in by
                    // CancelTransaction and TransactionSequence is the original's TransactionId;
                    // FillPaymentGatewayTransaction may overwrite both from the response.
                    paymentGatewayTransaction = new PaymentGatewayTransaction()
                    {
                        TransactionType = PaymentGatewayTransactionType.Storno,
                        UserId = userId,
                        PosId = posId,
                        TerminalId = _terminalId,
                        LinkedTransaction = originalTransation.TransactionGuid,
                        Amount = amount,
                        TransactionSequence = originalTransation.TransactionId,
                        PaymentMethodId = paymentMethodId,
                        AccountingDate = accountingDate
                    };
                }
                else
                {
                    paymentGatewayTransaction = new PaymentGatewayTransaction()
                    {
                        TransactionType = PaymentGatewayTransactionType.Sale,
                        AccountingDate = accountingDate,
                        UserId = userId,
                        PosId = posId,
                        TerminalId = _terminalId,
                        PaymentMethodId = paymentMethodId,
                        Amount = amount
                    };
                }



                // An error takes precedence over any stored response, since a successful
                // completion would have cleared it. With no error and no response,
                // FillPaymentGatewayTransaction marks the record AuthorizationFailed and neither
                // branch below changes that.
                if (_timException != null)
                {
                    HandleTimException(paymentGatewayTransaction, _terminal, _timException);
                }
                else
                {
                    FillPaymentGatewayTransaction(paymentGatewayTransaction, _terminal, _transactionResponse);

                    // A reversal with a response becomes Success with no result text; other types
                    // also get the approved text from resources.
                    if (_transactionResponse != null && transactionType == TransactionType.Reversal)
                    {
                        paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.Success;
                    }
                    else if (_transactionResponse != null)
                    {
                        paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.Success;
                        paymentGatewayTransaction.TransactionResultInfo = Resources.PaymentGatewayTransaction.ApprovedCaps;
                    }
                }

                _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.DoTransaction - end", null, null);
                return paymentGatewayTransaction;
            }

            /// <summary>
            /// Starts activation and blocks, with no timeout, until OnActivateCompleted sets the
            /// activation handle. Terminal errors are not thrown: they stay in _timException and
            /// are published as a TransactionFailed event, and this method returns normally either
            /// way.
            /// </summary>
            public void Activate()
            {
                _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.Activate - start", null, null);
                _activationManualReset.Reset();

                _terminal.ActivateAsync();

                _activationManualReset.WaitOne();
                _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.Activate - end", null, null);
            }

            /// <summary>
            /// Requests the terminal balance and blocks until OnBalanceCompleted fires, then builds
            /// a SixBalance record whose slip is the merchant receipt and whose AccountingPeriod is
            /// the balance sequence counter.
            /// </summary>
            public PaymentGatewayTransaction DoBalance(int? posId = null, int? userId = null)
            {
                _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.DoBalance - start", null, null);
                WaitForIdle(8, 250);
                _eventManualReset.Reset();

                _terminal.BalanceAsync();
                _eventManualReset.WaitOne();

                // A failed balance stores the error but no response, so when this session has no
                // earlier balance response the caller gets a declined record built here, without
                // _timException being consulted.
                if (_balanceResponse == null)
                {
                    _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionFailed, "Balance result is not acquired"));

                    return new PaymentGatewayTransaction
                    {
                        EcrSequence = _terminal.ActSeqCounter.ToString(),
                        SlipText = null,
                        TransactionType = PaymentGatewayTransactionType.SixBalance,
                        AuthorizationProvider = PaymentGatewayType.SixPaymentsV2,
                        UserId = userId,
                        PosId = posId,
                        TerminalId = _terminalId,
                        TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                        TransactionResultInfo = "DECLINED",
                        TransactionDisclaimer = "DECLINED"
                    };
                }

                var paymentGatewayTransaction = new PaymentGatewayTransaction
                {
                    EcrSequence = _terminal.ActSeqCounter.ToString(),
                    SlipText = _balanceResponse.PrintData.MerchantReceipt,
                    TransactionType = PaymentGatewayTransactionType.SixBalance,
                    AuthorizationProvider = PaymentGatewayType.SixPaymentsV2,
                    UserId = userId,
                    PosId = posId,
                    TerminalId = _terminalId
                };

                // Reached only when a response exists; an error from this call still wins and is
                // mapped by HandleTimException.
                if (_timException != null)
                {
                    HandleTimException(paymentGatewayTransaction, _terminal, _timException);
                }
                else
                {
                    paymentGatewayTransaction.PaymentGatewayDeviceId = _terminal.TerminalId;
                    paymentGatewayTransaction.AccountingPeriod = _balanceResponse.Counters.SeqCounter.ToString();
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.Success;
                }

                _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.DoBalance - end", null, null);

                return paymentGatewayTransaction;
            }

            #region Private methods
            /// <summary>
            /// Stores the activation response or error, publishes the response text or the TIM
            /// error message, and then releases Activate in both cases.
            /// </summary>
            private void OnActivateCompleted(object sender, Terminal.ActivateCompletedEventArgs activateCompletedEventArgs)
            {
                if (activateCompletedEventArgs.TimError == null)
                {
                    _timException = null;
                    _activateResponse = activateCompletedEventArgs.ActivateResponse;
                    _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.Activate - response: {_activateResponse.ToString()}", null, null);

                    var activationData = _activateResponse != null ? _activateResponse.ToString() : "Activated";
                    _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.CustomEvent, activationData));
                }

                else
                {
                    _timException = activateCompletedEventArgs.TimError;
                    _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.Activate - tim exception: {_timException.ToString()}", null, null);

                    var errorMessage = _timException != null ? _timException.Message : "Activation failed";

                    _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionFailed, errorMessage));
                }

                _activationManualReset.Set();
            }

            /// <summary>
            /// Records the outcome of a deactivation; nothing in this class waits on it, so it sets
            /// no handle.
            /// </summary>
            private void OnDeactivateCompleted(object sender, Terminal.DeactivateCompletedEventArgs deactivateCompletedEventArgs)
            {
                if (deactivateCompletedEventArgs.TimError == null)
                {
                    _timException = null;
                    DeactivateResponse deactivateResponse = deactivateCompletedEventArgs.DeactivateResponse;

                    _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.Deactivate - response: {deactivateResponse.ToString()}", null, null);
                }
                else
                {
                    _timException = deactivateCompletedEventArgs.TimError;

                    _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.Deactivate - tim exception: {_timException.ToString()}", null, null);
                }
            }

            /// <summary>
            /// Logs a disconnect that carries an exception and clears _timException; no wait handle
            /// is involved.
            /// </summary>
            private void OnDisconnectedCompleted(object sender, TimException exception)
            {
                if (exception != null)
                {
                    _timException = null;
                    _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.Disconnect - exception: {exception.ToString()}", null, null);
                }
            }

            /// <summary>
            /// Logs a connect that carries an exception and clears _timException; no wait handle is
            /// involved.
            /// </summary>
            private void OnConnectCompleted(object sender, TimException exception)
            {
                if (exception != null)
                {
                    _timException = null;
                    _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.Connect - exception: {exception.ToString()}", null, null);
                }
            }

            /// <summary>
            /// Completion callback for DoTransaction: on success it stores the response, clears
            /// _timException and publishes TransactionCompleted; on failure it stores the error.
            /// The handle is set in both cases so the waiting caller is released.
            /// </summary>
            private void OnTransactionCompleted(object sender, Terminal.TransactionCompletedEventArgs transactionCompletedEventArgs)
            {
                if (transactionCompletedEventArgs.TimError == null)
                {
                    _timException = null;
                    _transactionResponse = transactionCompletedEventArgs.TransactionResponse;

                    _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.DoTransaction - response: {new SixPaymentsV2TransactionResponseDecorator(_transactionResponse).ToString()}", null, null);
                    _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionCompleted, "Transaction completed"));
                }
                else
                {
                    _timException = transactionCompletedEventArgs.TimError;
                    _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.DoTransaction - tim exception: {_timException.ToString()}", null, null);
                }

                _eventManualReset.Set();
            }

            /// <summary>
            /// Completion callback for DoBalance, following the same pattern: response and cleared
            /// error on success, stored error on failure, and the handle set either way.
            /// </summary>
            private void OnBalanceCompleted(object sender, Terminal.BalanceCompletedEventArgs balanceCompletedEventArgs)
            {
                if (balanceCompletedEventArgs.TimError == null)
                {
                    _timException = null;
                    _balanceResponse = balanceCompletedEventArgs.BalanceResponse;

                    _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.DoBalance - response: {_balanceResponse.ToString()}", null, null);

                    var completedBalanceData = _balanceResponse != null ? _balanceResponse.ToString() : "Balance response is null";
                    _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionCompleted, completedBalanceData));
                }
                else
                {
                    _timException = balanceCompletedEventArgs.TimError;
                    _logger?.Invoke(EcrSdkLogLevel.Information, $"SixPaymentsPaymentV2.TerminalSession.DoBalance - tim exception: {_timException.ToString()}", null, null);
                }

                _eventManualReset.Set();
            }

            /// <summary>
            /// Publishes only when the transaction status or the card reader status differs from
            /// the last pair seen; if either changed, both are republished, so the unchanged one is
            /// sent again.
            /// </summary>
            private void OnTerminalStatusChanged(object sender, TerminalStatus trmStatus)
            {
                if (trmStatus.TransactionStatus != _lastTransactionStatus ||
                    trmStatus.CardReaderStatus != _lastCardReaderStatus)
                {
                    _lastTransactionStatus = trmStatus.TransactionStatus;
                    _lastCardReaderStatus = trmStatus.CardReaderStatus;

                    PublishTransactionStatusEvent(trmStatus.TransactionStatus);
                    PublishCardReaderStatusEvent(trmStatus.CardReaderStatus);
                }
            }

            /// <summary>
            /// Publishes only for statuses that have an entry in the message table, looked up by
            /// enum name. ReadingCardData, TypingPin and TypingCardNumber map to
            /// WaitingForUserInput, ShuttingDownEcr to TransactionInProgress, and all others to
            /// CustomEvent.
            /// </summary>
            private void PublishTransactionStatusEvent(TransactionStatus transactionStatus)
            {
                if (Messaging.TransactionStatus.Messages.TryGetValue(transactionStatus.ToString(), out var status))
                {
                    var type = transactionStatus switch
                    {
                        TransactionStatus.ReadingCardData => EcrDeviceEventType.WaitingForUserInput,
                        TransactionStatus.TypingPin => EcrDeviceEventType.WaitingForUserInput,
                        TransactionStatus.TypingCardNumber => EcrDeviceEventType.WaitingForUserInput,
                        TransactionStatus.SlipsSigning => EcrDeviceEventType.CustomEvent,
                        TransactionStatus.Idle => EcrDeviceEventType.CustomEvent,
                        TransactionStatus.AwaitingOnlineDecision => EcrDeviceEventType.CustomEvent,
                        TransactionStatus.ShuttingDownEcr => EcrDeviceEventType.TransactionInProgress,
                        _ => EcrDeviceEventType.CustomEvent,
                    };

                    _eventAggregator.Publish(new EcrDeviceEvent(type, status));
                }
            }

            /// <summary>
            /// Same lookup by enum name in the card reader message table; only TapContactless
            /// becomes TransactionInProgress, and every other status, listed or not, becomes a
            /// CustomEvent.
            /// </summary>
            private void PublishCardReaderStatusEvent(CardReaderStatus cardReaderStatus)
            {
                if (CardReaderStatuses.Messages.TryGetValue(cardReaderStatus.ToString(), out var status))
                {
                    var type = cardReaderStatus switch
                    {
                        CardReaderStatus.Insert => EcrDeviceEventType.CustomEvent,
                        CardReaderStatus.Swipe => EcrDeviceEventType.CustomEvent,
                        CardReaderStatus.NotRead => EcrDeviceEventType.CustomEvent,
                        CardReaderStatus.Manual => EcrDeviceEventType.CustomEvent,
                        CardReaderStatus.TapContactless => EcrDeviceEventType.TransactionInProgress,
                        _ => EcrDeviceEventType.CustomEvent,
                    };
                    _eventAggregator.Publish(new EcrDeviceEvent(type, status));
                }
            }

            /// <summary>
            /// Copies a TIM transaction response onto the record. A null response yields
            /// AuthorizationFailed with an explanatory text and the current time. Otherwise each
            /// section is copied only when present (transaction information, card data, DCC amount,
            /// amount, tip), leaving record values untouched for missing sections;
            /// TransactionResult is not set here except for the null case and is decided by the
            /// caller.
            /// </summary>
            private void FillPaymentGatewayTransaction(PaymentGatewayTransaction paymentGatewayTransaction, Terminal terminal, TransactionResponse response)
            {
                if (response == null)
                {
                    paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType.SixPaymentsV2;
                    paymentGatewayTransaction.PaymentGatewayDeviceId = terminal.TerminalId;
                    paymentGatewayTransaction.DateTime = DateTime.Now;
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    paymentGatewayTransaction.TransactionResultInfo = "Transaction result is empty";
                    return;
                }


                TransactionInformation transactionInformation = response.TransactionInformation;

                CardData cardData = response.CardData;

                // Replaces the type with DccSale when the stored response reports a currency
                // conversion, otherwise keeps the type chosen by the caller; it reads
                // _transactionResponse, which is the object DoTransaction passes in as response.
                paymentGatewayTransaction.TransactionType = _transactionResponse.wasDcc() ? PaymentGatewayTransactionType.DccSale : paymentGatewayTransaction.TransactionType;
                paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType.SixPaymentsV2;
                paymentGatewayTransaction.PaymentGatewayDeviceId = terminal.TerminalId;

                if (transactionInformation != null)
                {
                    paymentGatewayTransaction.AuthorizationCode = transactionInformation.AuthCode;
                    paymentGatewayTransaction.TransactionId = transactionInformation.TransRef;
                    paymentGatewayTransaction.TransactionNumberString = transactionInformation.SixTrxRefNum;
                    paymentGatewayTransaction.TransactionSequence = transactionInformation.TransSeq;
                    paymentGatewayTransaction.DateTime = transactionInformation.TimeStamp ?? DateTime.Now;
                    paymentGatewayTransaction.ActId = transactionInformation.AcqId.ToString();
                    paymentGatewayTransaction.RequiresSignature = transactionInformation.NeedsSignature();
                }

                if (cardData != null)
                {
                    paymentGatewayTransaction.AID = cardData.Aid;
                    paymentGatewayTransaction.BrandID = cardData.BrandName;
                    paymentGatewayTransaction.CardCompanyName = cardData.BrandName;
                    paymentGatewayTransaction.EncryptedPAN = cardData.TokenPan;
                    paymentGatewayTransaction.CardId = cardData.CardNumberPrintable;
                    // Expiry is rendered as two-digit month, slash, four-digit year; a missing
                    // date leaves it null.
                    paymentGatewayTransaction.CardExpiration = cardData?.CardExpiryDate?.ToString("MM/yyyy"); 
                    paymentGatewayTransaction.CardExtraInfo = cardData != null ? JsonConvert.SerializeObject(response.CardData) : null;

                    // Only these three entry modes are mapped; any other mode leaves
                    // CardDataSource at whatever the record already holds.
                    switch (cardData.PosEntryMode)
                    {
                        case PosEntryMode.MagneticStripe:
                            paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.MagneticStripe;
                            break;
                        case PosEntryMode.Manual:
                            paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.Keyboard;
                            break;
                        case PosEntryMode.ContactlessMagneticStripe:
                            paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.Contactless;
                            break;
                    }
                }

                paymentGatewayTransaction.EcrSequence = terminal.ActSeqCounter.ToString();
                paymentGatewayTransaction.Currency = response.Amount?.Currency;
                paymentGatewayTransaction.TransactionDisclaimer = null;
                // ParseAccountingPeriod extracts the period from the merchant receipt text and
                // returns null when neither of its patterns matches.
                paymentGatewayTransaction.AccountingPeriod = ParseAccountingPeriod(response.PrintData.MerchantReceipt);
                paymentGatewayTransaction.MerchantSlipText = response.PrintData.MerchantReceipt;
                paymentGatewayTransaction.SlipText = response.PrintData.CardholderReceipt;

                paymentGatewayTransaction.DccNote = response.DccDisclaimer;

                // DCC amount and currency come from the converted amount. The rate arrives as an
                // integer with RateExponent decimal places, so Rate 123456 with exponent 4 becomes
                // 12,3456. If the digit string is not longer than the exponent, as with 123 and
                // exponent 4, no rate text is written.
                if (response.AmountDcc != null)
                {
                    string rateValue = response.AmountDcc.Rate.ToString();
                    paymentGatewayTransaction.DccAmount = response.AmountDcc.DecValue;
                    paymentGatewayTransaction.ForeignCurrency = response.AmountDcc.Currency;

                    if (!string.IsNullOrEmpty(rateValue) && rateValue.Length > response.AmountDcc.RateExponent)
                    {
                        paymentGatewayTransaction.DccExchangeRate = rateValue.Insert(rateValue.Length - response.AmountDcc.RateExponent, ",");
                    }
                }

                if (response.Amount != null)
                {
                    paymentGatewayTransaction.Amount = response.Amount.DecValue;
                }

                if (response.AmountTip != null)
                {
                    paymentGatewayTransaction.TipAmount = response.AmountTip.DecValue;
                }

                // The terminal's TimeStamp is preferred; otherwise the local time at mapping is
                // used.
                if (transactionInformation != null && transactionInformation.TimeStamp != null)
                {
                    paymentGatewayTransaction.DateTime = transactionInformation.TimeStamp.Value;
                }
                else
                {
                    paymentGatewayTransaction.DateTime = DateTime.Now;
                }
            }

            /// <summary>
            /// Fills the error fields from a TimException and publishes a matching device event.
            /// TransactionResultInfo holds the result code's enum name, and TransactionDisclaimer
            /// holds the message followed by the numeric code in parentheses: message X with code 5
            /// gives "X (5)". A null record is ignored and nothing is published.
            /// </summary>
            private void HandleTimException(PaymentGatewayTransaction paymentGatewayTransaction, Terminal terminal, TimException ex)
            {
                if (paymentGatewayTransaction != null)
                {
                    paymentGatewayTransaction.AuthorizationProvider = PaymentGatewayType.SixPaymentsV2;
                    paymentGatewayTransaction.PaymentGatewayDeviceId = terminal.TerminalId;
                    paymentGatewayTransaction.EcrSequence = terminal.ActSeqCounter.ToString();
                    paymentGatewayTransaction.TransactionResultInfo = ex.ResultCode.ToString();
                    paymentGatewayTransaction.TransactionDisclaimer = string.Format("{0} ({1})", ex.ErrorMessage, (int)ex.ResultCode);

                    // User refusal becomes CanceledByUser, Timeout becomes UserTimeout and
                    // CommunicationError becomes PaymentGatewayTimeout; every other code becomes
                    // AuthorizationFailed with a TransactionFailed event.
                    switch (ex.ResultCode)
                    {
                        case ResultCode.RefusedByUserContinueTransaction:
                            paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.CanceledByUser;
                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionCanceled, paymentGatewayTransaction.TransactionResultInfo));
                            break;
                        case ResultCode.Timeout:
                            paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.UserTimeout;
                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.CustomEvent, paymentGatewayTransaction.TransactionResultInfo));
                            break;
                        case ResultCode.CommunicationError:
                            paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.PaymentGatewayTimeout;
                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.CustomEvent, paymentGatewayTransaction.TransactionResultInfo));
                            break;
                        default:
                            paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                            _eventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionFailed, paymentGatewayTransaction.TransactionResultInfo));
                            break;
                    }
                }
            }

            /// <summary>
            /// Extracts the accounting period from receipt text in two attempts: first the number
            /// after the label matched below; failing that, the first whole number on the line
            /// above a line containing Trm-Id. Returns null for blank text or when neither matches.
            /// </summary>
            string ParseAccountingPeriod(string text)
            {
                if (string.IsNullOrWhiteSpace(text))
                    return null;

                // 1. Pokušaj po labeli "Obračunsko razdoblje"
                var match = Regex.Match(text, @"Obračunsko razdoblje\s+(\d+)");
                if (match.Success)
                    return match.Groups[1].Value;

                // Splits on both Windows and Unix line endings; empty lines are kept so each line
                // keeps its position relative to its neighbours.
                var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

                // 2. Pokušaj iza "Trm-Id" u prethodnom redu
                for (int i = 0; i < lines.Length; i++)
                {
                    // i > 0 guarantees a preceding line. If the line above reads 007 followed by
                    // other text, 007 is returned with its leading zeros, since the result stays a
                    // string; if that line holds no number, the scan moves on to the next Trm-Id
                    // line.
                    if (lines[i].Contains("Trm-Id") && i > 0)
                    {
                        var numMatch = Regex.Match(lines[i - 1], @"\b(\d+)\b");
                        if (numMatch.Success)
                            return numMatch.Groups[1].Value;
                    }
                }

                return null;
            }
            #endregion

            #region IDisposable
            /// <summary>
            /// Waits up to 20 polls of 500 ms, about 10 s, for the terminal to become idle. It then
            /// detaches the seven handlers registered in the constructor before disposing the
            /// terminal, so no callback reaches a disposed session. A second call finds _terminal
            /// null and only logs.
            /// </summary>
            public void Dispose()
            {
                _logger?.Invoke(EcrSdkLogLevel.Debug, $"SixPaymentsPaymentV2.TerminalSession.Dispose - start", null, null);

                if (_terminal != null)
                {
                    WaitForIdle();

                    _terminal.TransactionCompleted -= this.OnTransactionCompleted;
                    _terminal.TerminalStatusChanged -= this.OnTerminalStatusChanged;
                    _terminal.ActivateCompleted -= this.OnActivateCompleted;
                    _terminal.DeactivateCompleted -= this.OnDeactivateCompleted;
                    _terminal.BalanceCompleted -= this.OnBalanceCompleted;
                    _terminal.ConnectCompleted -= this.OnConnectCompleted;
                    _terminal.Disconnected -= this.OnDisconnectedCompleted;

                    _terminal.Dispose();
                    _terminal = null;
                    _transactionResponse = null;
                    _balanceResponse = null;
                    _timException = null;
                    _activateResponse = null;
                }
                _logger?.Invoke(EcrSdkLogLevel.Debug, $"SixPaymentsPaymentV2.TerminalSession.Dispose - end", null, null);
            }

            /// <summary>
            /// Polls TerminalStatus until the transaction status is Idle or retryCount sleeps have
            /// passed; it never throws when time runs out, so callers carry on regardless. The
            /// worst-case wait is retryCount × miliSeconds.
            /// </summary>
            private void WaitForIdle(int retryCount = 20, int miliSeconds = 500)
            {
                int i = 0;
                while (_terminal.TerminalStatus.TransactionStatus != TransactionStatus.Idle && i < retryCount)
                {
                    _logger?.Invoke(EcrSdkLogLevel.Debug, $"SixPaymentsPaymentV2.TerminalSession.WaitForIdle - retry: {i + 1}", null, null);
                    System.Threading.Thread.Sleep(miliSeconds);
                    i++;
                }
            }
            #endregion
        }

        /// <summary>
        /// Static map from terminal id to its live session, shared by all gateway instances.
        /// GetTerminalSession adds entries, and only CloseDay removes and disposes them.
        /// </summary>
        private static ConcurrentDictionary<int, TerminalSession> _activeSessions = new ConcurrentDictionary<int, TerminalSession>();

        #endregion

        #region Overriden IPaymentGateway - Public Methods
        /// <summary>
        /// Runs a purchase on the configured terminal and wraps the outcome for the POS. Success is
        /// true whenever the terminal call finished, even for a declined payment. The decline is
        /// reported through SaveOrderResult, whose PaymentGatewayResultCode holds the transaction
        /// result as an int, 1 on success, or 3 when an exception was caught.
        /// </summary>
        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            var result = new AuthorizeResponse()
            {
                Request = request
            };

            PaymentGatewayTransaction paymentGatewayTransaction = null;
            SaveOrderResult saveOrderResult = new SaveOrderResult();

            try
            {
                this.LogInformation("SixPaymentsV2.Authorize", null);

                POS pos = request.POS;
                Order order = request.Order;
                User user = request.User;
                IEnumerable<PosCustomConfiguration> posCustomConfigurations = request.PosCustomConfigurations;
                bool useLocalCurrencyAmount = request.DccUseLocalCurrency;
                PaymentGatewayDeviceConfiguration deviceConfiguration = request.DeviceConfiguration;
                // DCC defaults to on when no SixPayments.DCC entry exists; the flag matters only
                // if this call creates the session.
                bool isDccEnabled = posCustomConfigurations.GetBoolValue("SixPayments.DCC", DefaultValue: true);
                int ecrSequentialNumber = request.EcrSequentialNumber;

                // A missing device configuration aborts before any terminal contact; the catch
                // block below turns it into a failed response.
                if (request.DeviceConfiguration == null)
                {
                    throw new Exception("Niti jedan ECR uređaj nije pridružen terminalu");
                }

                var terminalId = request.DeviceConfiguration.TerminalId;

                // amount.Value below throws when no amount was given, which also ends in the catch
                // block.
                decimal? amount = request.AuthorizeAmount;

                // Must run before GetTerminalSession so that a newly created session picks up the
                // configured log path and integrator id; an existing session keeps the settings it
                // was created with.
                ApplyConfiguration(posCustomConfigurations);

                decimal? tipAmount = null;

                // A forced tip from ExtraInfo is passed to the terminal as a separate tip amount.
                if (request.ExtraInfo != null)
                {
                    tipAmount = request.ExtraInfo.ForcedTipAmount;
                }

                paymentGatewayTransaction = GetTerminalSession(terminalId, deviceConfiguration, isDccEnabled).DoTransaction(transactionType: TransactionType.Purchase,
                    amount: amount.Value,
                    currencyCode: CURRENCY_CODE,
                    accountingDate: request.AccountingDate,
                    userId: user?.Id,
                    posId: pos?.Id,
                    paymentMethodId: order?.PaymentMethod?.Id,
                    tipAmount: tipAmount);

                if (paymentGatewayTransaction.TransactionResult != PaymentGatewayResultCode.Success)
                {
                    saveOrderResult.PaymentGatewayResultCode = (int)paymentGatewayTransaction.TransactionResult;
                    saveOrderResult.ErrorMessage = paymentGatewayTransaction.TransactionResultInfo;
                }
                else
                {
                    saveOrderResult.PaymentGatewayResultCode = 1;
                }

                result.CurrentEcrSequentialNumber = ecrSequentialNumber;
                result.PaymentGatewayTransaction = paymentGatewayTransaction;
                result.SaveOrderResult = saveOrderResult;
                result.Success = true;
            }
            catch (Exception ex)
            {
                this.LogError($"Error has occurred. Ex.: {ex.ToString()}", ex);

                // Keeps any record already returned by the terminal; otherwise builds a failed
                // Sale record from the request so the caller always gets a transaction.
                if (paymentGatewayTransaction == null)
                {
                    paymentGatewayTransaction = BuildPaymentGatewayTransactionError(PaymentGatewayTransactionType.Sale,
                        request.AuthorizeAmount.GetValueOrDefault(),
                        request.DeviceConfiguration?.TerminalId,
                        request.POS?.Id,
                        request.User?.Id,
                        request.AccountingDate,
                        request.DeviceConfiguration?.DeviceId);
                }

                saveOrderResult.Failed = true;
                saveOrderResult.ErrorMessage = ex.Message;
                saveOrderResult.PaymentGatewayResultCode = 3;

                result.PaymentGatewayTransaction = paymentGatewayTransaction;
                result.SaveOrderResult = saveOrderResult;
                result.Success = false;
                result.ErrorMessage = ex.Message;

                EventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionFailed, "Neuspješna autorizacija"));
            }

            return result;
        }

        /// <summary>
        /// Reverses an earlier transaction through the session for the configured terminal. The
        /// amount is negated, so an original of 25.00 is recorded as -25.00, and the payment method
        /// is left null.
        /// </summary>
        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            var result = new CancelTransactionResponse()
            {
                Request = request
            };

            PaymentGatewayTransaction paymentGatewayTransaction = null;

            try
            {
                this.LogInformation("SixPaymentsV2.CancelTransaction", null);

                // Currency and other settings are refreshed before the session is fetched, as in
                // Authorize.
                ApplyConfiguration(request.PosCustomConfigurations);

                PaymentGatewayTransaction originalTransaction = request.Transaction;

                bool printOnOrderman = request.PrintOnOrderman;
                IEnumerable<PosCustomConfiguration> posCustomConfigurations = request.PosCustomConfigurations;
                POS pos = request.POS;
                int userId = request.UserId;
                PaymentGatewayDeviceConfiguration deviceConfiguration = request.DeviceConfiguration;
                int ecrSequentialNumber = request.EcrSequentialNumber;
                var terminalId = deviceConfiguration.TerminalId;

                bool isDccEnabled = posCustomConfigurations.GetBoolValue("SixPayments.DCC", DefaultValue: true);
                decimal reversalAmount = request.Transaction.Amount * (-1);

                paymentGatewayTransaction = GetTerminalSession(terminalId, deviceConfiguration, isDccEnabled).DoTransaction(TransactionType.Reversal, reversalAmount, CURRENCY_CODE, request.AccountingDate, userId, pos?.Id, null, originalTransaction);

                result.CurrentEcrSequentialNumber = ecrSequentialNumber;
                result.PaymentGatewayTransaction = paymentGatewayTransaction;
                result.Success = true;
            }
            catch (Exception ex)
            {
                this.LogError($"Error has occurred. Ex.: {ex.ToString()}", ex);

                if (paymentGatewayTransaction == null)
                {
                    paymentGatewayTransaction = BuildPaymentGatewayTransactionError(PaymentGatewayTransactionType.Storno,
                        request.Transaction.Amount * (-1),
                        request.TerminalId,
                        request.POS?.Id,
                        request.UserId,
                        request.AccountingDate,
                        request.DeviceConfiguration?.DeviceId);
                }

                // Any caught exception forces AuthorizationFailed, even on a record that already
                // came back from the terminal.
                paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;

                result.CurrentEcrSequentialNumber = request.EcrSequentialNumber;
                result.PaymentGatewayTransaction = paymentGatewayTransaction;
                result.Success = false;
                result.ErrorMessage = ex.Message;

                EventAggregator.Publish(new EcrDeviceEvent(EcrDeviceEventType.TransactionFailed, "Neuspješna autorizacija"));
            }

            return result;
        }

        /// <summary>
        /// Activates the terminal for request.TerminalId, creating the session if needed. It does
        /// not call ApplyConfiguration, so a session created here uses whatever log path and
        /// integrator id this instance already holds. Activate does not throw on terminal errors,
        /// so Success reflects only that the call completed.
        /// </summary>
        public override InitializeResponse Initialize(InitializeRequest request)
        {
            InitializeResponse result = new InitializeResponse()
            {
                Request = request
            };

            SaveOrderResult saveOrderResult = new SaveOrderResult()
            {
                Failed = false,
            };

            try
            {
                if (!request.TerminalId.HasValue)
                    throw new Exception("Terminal ID is mandatory");

                int terminalId = request.TerminalId.Value;
                var deviceConfiguration = request.DeviceConfiguration;

                var posCustomConfigurations = request.PosCustomConfigurations;
                // With no configuration list the null-conditional yields null, and null != false
                // is true, so DCC is enabled; only an explicit false disables it.
                var isDccEnabled = posCustomConfigurations?.GetBoolValue("SixPayments.DCC", DefaultValue: true) != false;

                var terminalSession = GetTerminalSession(terminalId, deviceConfiguration, isDccEnabled);
                terminalSession.Activate();


                result.SaveOrderResult = saveOrderResult;
                result.Success = true;
            }
            catch (EcrSdkException ex)
            {
                saveOrderResult.Failed = true;
                saveOrderResult.ErrorMessage = ex.Message;

                result.SaveOrderResult = saveOrderResult;
                result.Success = false;
                result.ErrorMessage = ex.Message;

                LogError(ex.Message, ex);
            }
            catch (Exception ex)
            {
                saveOrderResult.Failed = true;
                saveOrderResult.ErrorMessage = ex.Message;

                result.SaveOrderResult = saveOrderResult;
                result.Success = false;
                result.ErrorMessage = ex.Message;

                LogError(ex.Message, ex);
            }

            return result;
        }

        /// <summary>
        /// Runs a balance on the terminal and then, in finally, removes and disposes its session
        /// whether the balance succeeded or not, so the next operation on that terminal connects
        /// afresh.
        /// </summary>
        public override CloseDayResponse CloseDay(CloseDayRequest request)
        {
            var result = new CloseDayResponse()
            {
                Request = request
            };

            PaymentGatewayTransaction paymentGatewayTransaction = null;
            TerminalSession session = null;

            try
            {
                if (!request.TerminalId.HasValue)
                    throw new Exception("Terminal ID is mandatory");

                int terminalId = request.TerminalId.Value;
                var deviceConfiguration = request.DeviceConfiguration;

                int userId = request.UserId;
                POS pos = request.POS;

                var posCustomConfigurations = request.PosCustomConfigurations;
                var isDccEnabled = posCustomConfigurations?.GetBoolValue("SixPayments.DCC", DefaultValue: true) != false;

                session = GetTerminalSession(terminalId, deviceConfiguration, isDccEnabled);
                // pos must be non-null here; otherwise the resulting exception is handled by the
                // catch block.
                paymentGatewayTransaction = session.DoBalance(pos.Id, userId);
                // The configured device id replaces the terminal's own id that DoBalance stored in
                // PaymentGatewayDeviceId.
                paymentGatewayTransaction.PaymentGatewayDeviceId = deviceConfiguration.DeviceId;
                paymentGatewayTransaction.TerminalId = terminalId;

                result.PaymentGatewayTransaction = paymentGatewayTransaction;
                result.Success = true;
            }
            catch (Exception ex)
            {
                LogError(ex.Message, ex);

                if (paymentGatewayTransaction == null)
                {
                    // The fallback record uses the Balance type rather than SixBalance, no amount
                    // (stored as 0) and today's date.
                    paymentGatewayTransaction = BuildPaymentGatewayTransactionError(PaymentGatewayTransactionType.Balance,
                        null,
                        request.TerminalId,
                        request.POS?.Id,
                        request.UserId,
                        DateTime.Now.Date,
                        request.DeviceConfiguration?.DeviceId
                        );
                }

                paymentGatewayTransaction.TransactionDisclaimer = ex.Message;
                paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;

                result.PaymentGatewayTransaction = paymentGatewayTransaction;
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                if (request.TerminalId.HasValue)
                {
                    // The lock keeps removal from overlapping session creation in
                    // GetTerminalSession. TryRemove overwrites the local session variable, so the
                    // session disposed is whatever the dictionary held, and disposing it may wait
                    // up to about 10 s for the terminal to go idle.
                    lock (_terminalLock)
                    {
                        _activeSessions.TryRemove(request.TerminalId.Value, out session);
                        if (session != null)
                        {
                            session.Dispose();
                            session = null;
                        }
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Builds the failed record used when no terminal result exists: a null amount becomes 0
        /// and a null accounting date becomes DateTime.MinValue.
        /// </summary>
        PaymentGatewayTransaction BuildPaymentGatewayTransactionError(PaymentGatewayTransactionType transactionType, decimal? amount, int? terminalId, int? posId, int? userId, DateTime? accountingDate, string deviceId)
        {
            return new PaymentGatewayTransaction()
            {
                AuthorizationProvider = PaymentGatewayType.SixPaymentsV2,
                PosId = posId,
                UserId = userId,
                Amount = amount ?? 0,
                TransactionType = transactionType,
                TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                TerminalId = terminalId,
                AccountingDate = accountingDate.HasValue ? accountingDate.Value : DateTime.MinValue,
                PaymentGatewayDeviceId = deviceId
            };
        }
        #endregion

        #region Overriden IPaymentGateway - Not implemented yet

        /// <summary>
        /// Every method in this region throws NotSupportedException, so card status, cashier
        /// sign-in, cashout, top-up, commands, the command list and card activation cannot be
        /// handled by this gateway.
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

        public override TopUpResponse TopUp(TopUpRequest request)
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
        #endregion

        #region Private Methods
        /// <summary>
        /// Reads currency, language, log path and integrator id from the POS configuration by name.
        /// An entry counts only when it exists and has a non-empty string value. Currency falls
        /// back to the ISO 4217 code from the country settings and language to hr, while log path
        /// and integrator id keep their previous values when absent. A null list makes
        /// FirstOrDefault throw, which the calling methods catch.
        /// </summary>
        private void ApplyConfiguration(IEnumerable<PosCustomConfiguration> posCustomConfigurations)
        {
            PosCustomConfiguration posCustomConfigurationCurrency = posCustomConfigurations.FirstOrDefault(x => x.Name == SixPaymentsServiceCurrencyCode);
            if (posCustomConfigurationCurrency != null && !string.IsNullOrEmpty(posCustomConfigurationCurrency.StringValue))
            {
                this.CURRENCY_CODE = posCustomConfigurationCurrency.StringValue;
                LogInformation($"SixPayments CurrencyCode found and set ({posCustomConfigurationCurrency.StringValue}) ...");
            }
            else
            {
                string valuteISO4217 = CountrySettingsFactory.GetCountrySettings(this.CountryCode).GetValuteISO4217();
                this.CURRENCY_CODE = valuteISO4217;

                LogInformation($"No SixPayments CurrencyCode configuration, default ({valuteISO4217}) will be used ...");
            }


            PosCustomConfiguration posCustomConfigurationLanguage = posCustomConfigurations.FirstOrDefault(x => x.Name == SixPaymentsServiceLanguageCode);
            if (posCustomConfigurationLanguage != null && !string.IsNullOrEmpty(posCustomConfigurationLanguage.StringValue))
            {
                this.LANGUAGE_CODE = posCustomConfigurationLanguage.StringValue;

                LogInformation($"SixPayments LanguageCode found and set ({posCustomConfigurationLanguage.StringValue}) ...");
            }
            else
            {
                this.LANGUAGE_CODE = "hr";

                LogInformation($"No SixPayments LanguageCode configuration, default (hr) will be used ...");
            }

            PosCustomConfiguration posCustomConfigurationLogPath = posCustomConfigurations.FirstOrDefault(x => x.Name == SixPaymentsLogPath);
            if (posCustomConfigurationLogPath != null && !String.IsNullOrEmpty(posCustomConfigurationLogPath.StringValue))
            {
                this.LOG_PATH = posCustomConfigurationLogPath.StringValue;
                LogInformation($"SixPayments LogPath found and set ({posCustomConfigurationLogPath.StringValue}) ...");
            }
            else
            {
                LogInformation($"SixPayments.LogPath not found. Logging is disabled");
            }

            PosCustomConfiguration posCustomConfigurationIntegratorId = posCustomConfigurations.FirstOrDefault(x => x.Name == SixPaymentsIntegratorId);
            if (posCustomConfigurationIntegratorId != null && !String.IsNullOrEmpty(posCustomConfigurationIntegratorId.StringValue))
            {
                this.INTEGRATOR_ID = posCustomConfigurationIntegratorId.StringValue;
                LogInformation($"SixPayments IntegratorId found and set ({posCustomConfigurationIntegratorId.StringValue}) ...");
            }
            else
            {
                LogInformation($"SixPayments.IntegratorId not found");
            }
        }


        /// <summary>
        /// Returns the cached session for the terminal id or creates one under the lock. The TIM
        /// settings are built only at creation, from the device configuration and the fields set by
        /// ApplyConfiguration, so later changes to IP, port, DCC, log path or integrator id take
        /// effect only after CloseDay has disposed the session. The first lookup reads the
        /// dictionary without taking the lock.
        /// </summary>
        private TerminalSession GetTerminalSession(int terminalId, PaymentGatewayDeviceConfiguration deviceConfiguration, bool isDccEnabled = false)
        {
            if (_activeSessions.ContainsKey(terminalId))
            {
                LogInformation($"Active terminal session found TID: {terminalId}");
                return _activeSessions[terminalId];
            }

            lock (_terminalLock)
            {
                this.LogInformation($"Establishing new terminal session: {terminalId}");

                DeviceTcpConfiguration tcpConfiguration = deviceConfiguration.TcpConfiguration;

                var timSettings = new global::SIX.TimApi.TerminalSettings
                {
                    // The terminal's own id is the configured DeviceId, while the dictionary key
                    // is the POS-side terminal id.
                    TerminalId = deviceConfiguration.DeviceId,
                    ConnectionMode = ConnectionMode.OnFixIp,
                    ConnectionIPString = tcpConfiguration.IpAddress,
                    ConnectionIPPort = tcpConfiguration.IpPort ?? SIX_PAYMENTS_DEFUALT_IP_PORT,
                    FetchBrands = true,
                    AutoCommit = true,
                    Dcc = isDccEnabled,
                    Guides = new List<Guides>() { Guides.Retail, Guides.Banking },
                    LogDir = string.IsNullOrWhiteSpace(LOG_PATH) ? null : LOG_PATH,
                    IntegratorId = INTEGRATOR_ID,
                    TipAllowed = true
                };

                TerminalSession terminalSession = new TerminalSession(terminalId, timSettings, EventAggregator, Logger);

                // TryAdd returns false and stores nothing if the id is already present; the new
                // session is still returned to this caller.
                _activeSessions.TryAdd(terminalId, terminalSession);

                return terminalSession;
            }
        }

        #endregion
    }
}
