 using System;
 using System.Linq;
 using Lorvodor.Ecr.Payments.Sdk.Attributes;

 namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging
 {
     /// <summary>
     /// Hold response, the Identifier = “20”
     /// Max 63 Bytes
     /// </summary>
     /// <remarks>
     /// Imported from Jaldavan Zalsatec's EFT 1.0 Protocol specification
     /// </remarks>
     public class JaldavanZalsatecHoldResponseA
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
         /// The layout is the same as JaldavanZalsatecErrorResponseA, 33 characters in all. This
         /// class has no IJaldavanZalsatecResponse and no conversion to a
         /// PaymentGatewayTransaction.
         /// </summary>
         public JaldavanZalsatecHoldResponseA()
         {
             // "20" is the only value telling this reply apart from the error reply "22" with the
             // same layout.
             Identifier = "20";
         }
     }
 }
