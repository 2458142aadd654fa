 using System.Linq;

 namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Models
 {

     /// <summary>
     /// Signature required flags
     /// </summary>
     /// <remarks>
     /// Imported from Jaldavan Zalsatec's EFT 1.0 Protocol specification
     /// </remarks>
     public class SignatureRequiredFlags
     {
         /// <summary>
         /// The flags are one-character strings and must be compared as text, not as numbers.
         /// </summary>
         public const string SignatureNotRequired = "0";
         public const string IsSignatureRequired = "1";
     }
 }
