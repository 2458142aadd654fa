// Stand-in for Solnenor.EcrHandpoint.DTO (vendor assembly of the M2Pay/Handpoint service, not served by any registry):
// the requests M2PayPaymentGateway sends (SaleRequest, VoidRequest) and the transaction the service returns, with the
// members the gateway sets, plus those of the returned transaction that the gateway and M2PaySlipBuilder read after
// copying it into a PaymentGatewayTransaction by name (TransactionResult, TransactionType, TransactionDisclaimer,
// SlipText, RequiresSignature; the two enums travel as their numbers).
using System;
using System.Runtime.Serialization;

namespace Solnenor.EcrHandpoint.DTO
{
    [DataContract]
    public class SaleRequest
    {
        [DataMember] public long Amount { get; set; }
        [DataMember] public PaymentGatewayDeviceConfigurationDTO Device { get; set; }
    }

    [DataContract]
    public class VoidRequest
    {
        [DataMember] public PaymentGatewayTransactionDTO Transaction { get; set; }
        [DataMember] public PaymentGatewayDeviceConfigurationDTO Device { get; set; }
    }

    [DataContract]
    public class PaymentGatewayDeviceConfigurationDTO
    {
        [DataMember] public string DeviceId { get; set; }
        [DataMember] public string BlagajnikPassword { get; set; }
        [DataMember] public int Interface { get; set; }
        [DataMember] public int Type { get; set; }
        [DataMember] public int TerminalId { get; set; }
    }

    [DataContract]
    public class PaymentGatewayTransactionDTO
    {
        [DataMember] public Guid TransactionGuid { get; set; }
        [DataMember] public string TransactionId { get; set; }
        [DataMember] public decimal Amount { get; set; }
        [DataMember] public string TransactionNumberString { get; set; }
        [DataMember] public int TransactionResult { get; set; }
        [DataMember] public int TransactionType { get; set; }
        [DataMember] public string TransactionDisclaimer { get; set; }
        [DataMember] public string SlipText { get; set; }
        [DataMember] public bool RequiresSignature { get; set; }
    }
}
