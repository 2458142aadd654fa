 using System;
 using System.Linq;
 using Lorvodor.Ecr.Payments.Sdk.Attributes;
 using Lorvodor.Ecr.Payments.Sdk.Models;
 using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json;

 namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging
 {
     /// <summary>
     /// Response to a request message referencing an invalid transaction, the Identifier = “22”
     /// Max 63 Bytes
     /// </summary>
     /// <remarks>
     /// Imported from Jaldavan Zalsatec's EFT 1.0 Protocol specification
     /// </remarks>
     public class JaldavanZalsatecErrorResponseA : IJaldavanZalsatecResponse
     {

         /// <summary>
         /// Identifier, min=max=length=2
         /// </summary>
         [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
         public String Identifier { get; set; }

         /// <summary>
         /// Identifier extension
         /// </summary>
         [EcrField(Ordinal = 2, Length = 6, UseFieldSeparator = false)]
         public String IdentifierExtension { get; set; }

         /// <summary>
         /// Display message. If the length of this is 16, the controller is expected to display the message 
         /// for 4 seconds (invalid transac- tion) else if the length is 25, the display messages for 5 seconds.
         /// </summary>
         [EcrField(Ordinal = 3, Length = 25, UseFieldSeparator = false)]
         public String DisplayMessage { get; set; }

         /// <summary>
         /// Every instance starts with Identifier "22". The fixed-width layout is 2 + 6 + 25 = 33
         /// characters, with no field separators.
         /// </summary>
         public JaldavanZalsatecErrorResponseA()
         {
             Identifier = "22";
         }

        /// <summary>
        /// pos must not be null because pos.Id is read. The result is always AuthorizationFailed.
        /// For example, a DisplayMessage of "INVALID TRANSACTION" gives TransactionResultInfo
        /// "INVALID TRANSACTION|22".
        /// </summary>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int TerminalId)
        {
            // CardExtraInfo keeps the whole reply as JSON, so fields with no mapped property of
            // their own still reach the stored transaction.
            return new PaymentGatewayTransaction()
            {
                AuthorizationProvider = PaymentGatewayType.JaldavanZalsatec,
                PosId = pos.Id,
                TerminalId = TerminalId,
                TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                TransactionResultInfo = string.Format("{0}|{1}", DisplayMessage, Identifier),
                TransactionDisclaimer = DisplayMessage,
                CardExtraInfo = JsonConvert.SerializeObject(this)
            };
        }
    }
 }
