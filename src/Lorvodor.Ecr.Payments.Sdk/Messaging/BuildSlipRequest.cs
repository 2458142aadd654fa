/*
 * Describes a slip to be built from a gateway transaction, with location name, row length, copy
 * and graphics flags, recipient, printer type, card name and custom configurations. The public
 * constructor sets six of these and fixes the printer type to Graphics. The recipient type and
 * card name keep their defaults until a caller assigns them.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class BuildSlipRequest : EcrSdkRequestBase
    {
        public PaymentGatewayTransaction PaymentGatewayTransaction { get; set; }
        public string PosLocationName { get; set; }
        public int RowLength { get; set; }
        public bool IsCopy { get; set; }
        public bool EnableGraphics { get; set; }
        public SlipRecipientType SlipRecipientType { get; set; }
        public PrinterConfigurationType PrinterConfigurationType { get; set; }
        public string CashlessCardName { get; set; }
        public IEnumerable<PosCustomConfiguration> PosCustomConfigurations { get; set; }

        private BuildSlipRequest() { }
        
        public BuildSlipRequest(PaymentGatewayTransaction paymentGatewayTransaction, 
                                string posLocationName, 
                                int rowLength, 
                                bool enableGraphics = true, 
                                bool isCopy = false,
                                IEnumerable<PosCustomConfiguration> posCustomConfigurations = null)
        {
            this.PaymentGatewayTransaction = paymentGatewayTransaction;
            // This constructor has no empty-list fallback, so an omitted or null list is stored as
            // null.
            this.PosCustomConfigurations = posCustomConfigurations;
            this.RowLength = rowLength;
            this.IsCopy = isCopy;
            this.EnableGraphics = enableGraphics;
            this.PosLocationName = posLocationName;
            // Set to Graphics whatever enableGraphics is; the two are independent properties.
            this.PrinterConfigurationType = PrinterConfigurationType.Graphics;
        }
    }
}
