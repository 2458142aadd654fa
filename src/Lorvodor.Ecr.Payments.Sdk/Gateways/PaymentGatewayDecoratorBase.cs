/*
 * Wraps another gateway and passes everything through: every operation and the PaymentGatewayType
 * are forwarded unchanged to the instance given to SetPaymentGateway. A subclass overrides only
 * the members it changes and supplies StartService and StopService. The wrapper is itself a
 * PaymentGatewayBase, with its own event aggregator and logger, separate from those of the wrapped
 * gateway.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways
{
    public abstract class PaymentGatewayDecoratorBase : PaymentGatewayBase
    {
        /// <summary>
        /// Null until SetPaymentGateway is called. Every forwarding member dereferences it, so
        /// calling any of them first throws NullReferenceException.
        /// </summary>
        protected PaymentGatewayBase _paymentGateway;
        protected PaymentGatewayDecoratorBase(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode) { }
        /// <summary>
        /// Replaces any previously wrapped gateway. Passing null returns the wrapper to its unset
        /// state.
        /// </summary>
        public void SetPaymentGateway(PaymentGatewayBase paymentGateway)
        {
            this._paymentGateway = paymentGateway;
        }

        public override PaymentGatewayType PaymentGatewayType
        {
            get
            {
                return _paymentGateway.PaymentGatewayType;
            }
        }

        public override AuthorizeResponse Authorize(AuthorizeRequest request)
        {
            return _paymentGateway.Authorize(request);
        }

        public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
        {
            return _paymentGateway.CancelTransaction(request);
        }

        public override CardStatusResponse CardStatus(CardStatusRequest request)
        {
            return _paymentGateway.CardStatus(request);
        }

        public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
        {
            return _paymentGateway.CashierSignIn(request);
        }

        public override CashoutResponse Cashout(CashoutRequest request)
        {
            return _paymentGateway.Cashout(request);
        }

        public override CloseDayResponse CloseDay(CloseDayRequest request)
        {
            return _paymentGateway.CloseDay(request);
        }

        public override InitializeResponse Initialize(InitializeRequest request)
        {
            return _paymentGateway.Initialize(request);
        }

        public override TopUpResponse TopUp(TopUpRequest request)
        {
            return _paymentGateway.TopUp(request);
        }

        public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
        {
            return _paymentGateway.ActivateCard(request);
        }

        public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
        {
            return _paymentGateway.ExecuteCommand(request);
        }

        public override PaymentGatewayCommand[] GetCommandList()
        {
            return _paymentGateway.GetCommandList();
        }

        /// <summary>
        /// Abstract lifecycle hooks that the plain gateway base lacks. No code in this class calls
        /// them, so whoever owns the decorator decides when to start and stop it.
        /// </summary>
        public abstract void StartService();

        public abstract void StopService();
    }
}
