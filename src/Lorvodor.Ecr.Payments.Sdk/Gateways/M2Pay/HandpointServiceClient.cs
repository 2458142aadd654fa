// Service reference to the M2Pay (Handpoint) service (M2PayServiceUrl, default http://localhost:9556): the operations
// M2PayPaymentGateway calls, over the Solnenor.EcrHandpoint.DTO types.
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.M2Pay
{
    using Solnenor.EcrHandpoint.DTO;

    /// <summary>
    /// ConfigurationName ties this contract to the "M2Pay.IHandpointService" endpoint name in WCF
    /// configuration.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName = "M2Pay.IHandpointService")]
    public interface IHandpointService
    {
        /// <summary>
        /// Action and ReplyAction are the SOAP action URIs the service side has to match.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IHandpointService/Sale", ReplyAction = "http://tempuri.org/IHandpointService/SaleResponse")]
        PaymentGatewayTransactionDTO Sale(SaleRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IHandpointService/Void", ReplyAction = "http://tempuri.org/IHandpointService/VoidResponse")]
        PaymentGatewayTransactionDTO Void(VoidRequest request);
    }

    public partial class HandpointServiceClient : System.ServiceModel.ClientBase<IHandpointService>, IHandpointService
    {
        /// <summary>
        /// The caller supplies the binding and address, so no endpoint from a configuration file is
        /// needed.
        /// </summary>
        public HandpointServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Each call goes straight through the channel ClientBase creates. Faults and communication
        /// errors reach the caller as exceptions.
        /// </summary>
        public PaymentGatewayTransactionDTO Sale(SaleRequest request)
        {
            return base.Channel.Sale(request);
        }

        public PaymentGatewayTransactionDTO Void(VoidRequest request)
        {
            return base.Channel.Void(request);
        }
    }
}
