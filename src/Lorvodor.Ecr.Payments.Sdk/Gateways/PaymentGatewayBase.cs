/*
 * Defines the common shape of a payment gateway driver: a fixed set of abstract terminal
 * operations, a per-instance event aggregator that callers subscribe to, a single pluggable log
 * delegate, and helpers that check and advance a sequential transaction number against limits in
 * the gateway's registered info. The log helpers all read the Logger property. The
 * sequential-number helpers all look up PaymentGatewayInfo by the subclass's PaymentGatewayType,
 * so that type needs an entry in SupportedPaymentGateways.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Events;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using System;
using System.Linq;



namespace Lorvodor.Ecr.Payments.Sdk.Gateways
{
    public abstract class PaymentGatewayBase
    {

        /// <summary>
        /// Defaults to a do-nothing delegate, so the log helpers can be called before any logger is
        /// assigned.
        /// </summary>
        EcrSdkLogFactory _logFactory = (logLevel, logMessage, logObject, logException) => { }; //Inicijalizacija svojstva _logFactory s neaktivnom metodom s takvim potpisom

        IEventAggregator _eventAggregator;
        protected string CountryCode { get; set; }
        protected bool IsDebugMode { get; set; }

        public PaymentGatewayBase(string countryCode, bool isDebugMode)
        {
            this.CountryCode = countryCode;
            this.IsDebugMode = isDebugMode;
            // Each gateway instance creates its own aggregator, and Subscribe and Unsubscribe
            // below forward to that instance's aggregator.
            _eventAggregator = new EventAggregator();
        }

        protected IEventAggregator EventAggregator { get { return _eventAggregator; } }
        public void Subscribe<TEvent>(Action<TEvent> onEventAction) where TEvent : EventBase { _eventAggregator.Subscribe<TEvent>(onEventAction); }
        public void Unsubscribe<TEvent>(Action<TEvent> onEventAction) where TEvent : EventBase { _eventAggregator.Unsubscribe<TEvent>(onEventAction); }

        /// <summary>
        /// Searched again on every access. It yields null when no registered entry has this
        /// gateway's type, and the sequential-number helpers then fail with NullReferenceException.
        /// </summary>
        public PaymentGatewayInfo PaymentGatewayInfo { get { return SupportedPaymentGateways.PaymentGateways.FirstOrDefault(p => p.Type == this.PaymentGatewayType); } }

        /// <summary>
        /// The setter accepts any delegate, but the getter throws InvalidOperationException
        /// whenever the stored delegate has more than one target. Combining loggers with +=
        /// therefore makes every Log* call throw. Setting null turns logging into a silent no-op
        /// through the ?. calls.
        /// </summary>
        public EcrSdkLogFactory Logger { get { if (_logFactory != null && _logFactory.GetInvocationList().Length > 1) { throw new InvalidOperationException("Multicast delegate for LogFactory is unsupported."); } return _logFactory; } set { _logFactory = value; } }
        protected void LogDebug(string logMessage, object logObject = null) { Logger?.Invoke(EcrSdkLogLevel.Debug, logMessage, logObject); }
        protected void LogInformation(string logMessage, object logObject = null) { Logger?.Invoke(EcrSdkLogLevel.Information, logMessage, logObject); }
        protected void LogWarning(string logMessage, object logObject = null) { Logger?.Invoke(EcrSdkLogLevel.Warning, logMessage, logObject); }
        protected void LogError(string logMessage, object logObject = null, Exception exception = null) { Logger?.Invoke(EcrSdkLogLevel.Error, logMessage, logObject, exception); }
        protected void LogError(string logMessage) { Logger?.Invoke(EcrSdkLogLevel.Error, logMessage); }
        protected void LogError(string logMessage, Exception exception = null) { Logger?.Invoke(EcrSdkLogLevel.Error, logMessage, null, exception); }
        protected void LogFatal(string logMessage, object logObject = null, Exception exception = null) { Logger?.Invoke(EcrSdkLogLevel.Fatal, logMessage, logObject, exception); }

        public abstract AuthorizeResponse Authorize(AuthorizeRequest request);
        public abstract CancelTransactionResponse CancelTransaction(CancelTransactionRequest request);
        public abstract TopUpResponse TopUp(TopUpRequest request);
        public abstract CashoutResponse Cashout(CashoutRequest request);
        public abstract CardStatusResponse CardStatus(CardStatusRequest request);
        public abstract CashierSignInResponse CashierSignIn(CashierSignInRequest request);
        public abstract InitializeResponse Initialize(InitializeRequest request);
        public abstract CloseDayResponse CloseDay(CloseDayRequest request);
        public abstract ActivateCardResponse ActivateCard(ActivateCardRequest request);
        abstract public PaymentGatewayType PaymentGatewayType { get; }

        /// <summary>
        /// Izvršava prilagođene komande je pozvana komanda iz GetCommandList() funkcije
        /// </summary>
        public abstract ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request);
        public abstract PaymentGatewayCommand[] GetCommandList();


        /// <summary>
        /// Returns input + 1, wrapping to SequentialNumberStartValue once it would pass
        /// SequentialNumberMaxValue. For example, with start 1 and max 9999, input 9999 gives 10000
        /// &gt; 9999, so 1 is returned. With a max but no start value the number keeps growing past
        /// the max; with no max it is simply input + 1.
        /// </summary>
        protected int GetNextSequentialNumber(int sequentialNumber)
        {
            int result = sequentialNumber + 1;
            if (PaymentGatewayInfo.SequentialNumberMaxValue.HasValue && result > PaymentGatewayInfo.SequentialNumberMaxValue.GetValueOrDefault())
            {
                // start from start number
                if (PaymentGatewayInfo.SequentialNumberStartValue.HasValue)
                    result = PaymentGatewayInfo.SequentialNumberStartValue.Value;
            }
            return result;
        }

        /// <summary>
        /// Enforced only when the gateway info marks the number as required. Both bounds are
        /// inclusive, and each is checked only if it is set. For example, with start 1 and max
        /// 9999, input 0 throws EcrSdkException "Sequential number [0] must be between 1 and 9999
        /// for transaction"; a missing bound prints as "undefined".
        /// </summary>
        protected void ValidateSequentialNumber(int sequentialNumber)
        {
            if (PaymentGatewayInfo.IsSequentialNumberRequired)
            {
                if ((PaymentGatewayInfo.SequentialNumberStartValue.HasValue && sequentialNumber < PaymentGatewayInfo.SequentialNumberStartValue.Value)
                    || (PaymentGatewayInfo.SequentialNumberMaxValue.HasValue && sequentialNumber > PaymentGatewayInfo.SequentialNumberMaxValue.Value))
                    throw new EcrSdkException(
                        string.Format(
                            "Sequential number [{2}] must be between {0} and {1} for transaction",
                            PaymentGatewayInfo.SequentialNumberStartValue.HasValue ? PaymentGatewayInfo.SequentialNumberStartValue.Value.ToString() : "undefined",
                            PaymentGatewayInfo.SequentialNumberMaxValue.HasValue ? PaymentGatewayInfo.SequentialNumberMaxValue.Value.ToString() : "undefined",
                            sequentialNumber
                        )
                    );
            }
        }
    }
}
