// Service reference to the Glownet USB-to-WCF service (http://localhost:9555): the operations GlownetPaymentGateway calls.
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Glownet.GlownetUSBServiceReference
{
    /// <summary>
    /// ConfigurationName names a configuration endpoint entry, but the client here is built from an
    /// explicit binding and address instead.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName = "GlownetUSBServiceReference.IGlownetUSBService")]
    public interface IGlownetUSBService
    {
        /// <summary>
        /// Each Action and ReplyAction URI must match the service's operation; renaming the C#
        /// method keeps the call working, but changing the URI does not.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IGlownetUSBService/IsServiceReady", ReplyAction = "http://tempuri.org/IGlownetUSBService/IsServiceReadyResponse")]
        bool IsServiceReady();

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IGlownetUSBService/IsDeviceReady", ReplyAction = "http://tempuri.org/IGlownetUSBService/IsDeviceReadyResponse")]
        bool IsDeviceReady();

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IGlownetUSBService/Initialize", ReplyAction = "http://tempuri.org/IGlownetUSBService/InitializeResponse")]
        bool Initialize();

        /// <summary>
        /// Payment and CancelPayment both return the same PaymentResponse shape.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IGlownetUSBService/Payment", ReplyAction = "http://tempuri.org/IGlownetUSBService/PaymentResponse")]
        GlownetUsbToWcfService.Service.PaymentResponse Payment(GlownetUsbToWcfService.Service.PaymentRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IGlownetUSBService/CancelPayment", ReplyAction = "http://tempuri.org/IGlownetUSBService/CancelPaymentResponse")]
        GlownetUsbToWcfService.Service.PaymentResponse CancelPayment(GlownetUsbToWcfService.Service.CancelPaymentRequest request);
    }

    public partial class GlownetUSBServiceClient : System.ServiceModel.ClientBase<IGlownetUSBService>, IGlownetUSBService
    {
        /// <summary>
        /// The only constructor: the caller supplies the binding and endpoint address, so no
        /// endpoint is read from the application configuration.
        /// </summary>
        public GlownetUSBServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress)
        {
        }

        public bool IsServiceReady()
        {
            // Each method forwards one call unchanged to the channel proxy from ClientBase, so
            // faults and timeouts reach the caller as WCF exceptions.
            return base.Channel.IsServiceReady();
        }

        public bool IsDeviceReady()
        {
            return base.Channel.IsDeviceReady();
        }

        public bool Initialize()
        {
            return base.Channel.Initialize();
        }

        public GlownetUsbToWcfService.Service.PaymentResponse Payment(GlownetUsbToWcfService.Service.PaymentRequest request)
        {
            return base.Channel.Payment(request);
        }

        public GlownetUsbToWcfService.Service.PaymentResponse CancelPayment(GlownetUsbToWcfService.Service.CancelPaymentRequest request)
        {
            return base.Channel.CancelPayment(request);
        }
    }
}

namespace GlownetUsbToWcfService.Service
{
    [System.Runtime.Serialization.DataContractAttribute(Name = "PaymentRequest", Namespace = "http://schemas.datacontract.org/2004/07/GlownetUsbToWcfService.Service")]
    public partial class PaymentRequest
    {
        /// <summary>
        /// DataContract Name and Namespace must match the service's contract, or fields deserialise
        /// as null or default. Amount is sent as a string, so the caller chooses its number format.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Amount { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Currency { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ExternalId { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Timeout { get; set; }
    }

    [System.Runtime.Serialization.DataContractAttribute(Name = "CancelPaymentRequest", Namespace = "http://schemas.datacontract.org/2004/07/GlownetUsbToWcfService.Service")]
    public partial class CancelPaymentRequest
    {
        /// <summary>
        /// Carries both ExternalId and TransactionId, the same two identifiers PaymentResponse
        /// returns.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ExternalId { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Timeout { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TransactionId { get; set; }
    }

    [System.Runtime.Serialization.DataContractAttribute(Name = "PaymentResponse", Namespace = "http://schemas.datacontract.org/2004/07/GlownetUsbToWcfService.Service")]
    public partial class PaymentResponse
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ExternalId { get; set; }

        /// <summary>
        /// Status arrives as a string, not an enum, so any value the service sends deserialises
        /// without error.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Status { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TransactionId { get; set; }
    }
}
