 using System;
 using Lorvodor.Ecr.Payments.Sdk.Attributes;

 namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging
 {
     /// <summary>
     /// This is the hold reply "20" with the 35-character layout of JaldavanZalsatecErrorResponseB.
     /// Like JaldavanZalsatecHoldResponseA, it has no conversion to a PaymentGatewayTransaction.
     /// </summary>
     public class JaldavanZalsatecHoldResponseB
     {
         /// <summary>
         /// Maximum length of Identifier is 2 Bytes
         /// </summary>
         [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
         public String Identifier { get; set; }

         /// <summary>
         /// Maximum length of EcrTerminalId is 2 Bytes
         /// </summary>
         [EcrField(Ordinal = 2, Length = 2, UseFieldSeparator = false)]
         public String EcrTerminalId { get; set; }

         /// <summary>
         /// Maximum length of SourceId is 2 Bytes
         /// </summary>
         [EcrField(Ordinal = 3, Length = 2, UseFieldSeparator = false)]
         public String SourceId { get; set; }

         /// <summary>
         /// Maximum length of SequentialNumber is 4 Bytes
         /// </summary>
         [EcrField(Ordinal = 4, Length = 4, UseFieldSeparator = false, PadLeft = true, LeftPaddingCharacter = '0')]
         public String SequentialNumber { get; set; }

         /// <summary>
         /// Display message. If the length of this is 16, the controller is expected to display the message 
         /// for 4 seconds (invalid transac- tion) else if the length is 25, the display messages for 5 seconds.
         /// </summary>
         [EcrField(Ordinal = 5, Length = 25, UseFieldSeparator = false)]
         public String DisplayMessage { get; set; }

         /// <summary>
         /// Every instance starts with Identifier "20", the same value as
         /// JaldavanZalsatecHoldResponseA, so Identifier alone cannot distinguish the two.
         /// </summary>
         public JaldavanZalsatecHoldResponseB()
         {
             Identifier = "20";
         }
     }
 }
