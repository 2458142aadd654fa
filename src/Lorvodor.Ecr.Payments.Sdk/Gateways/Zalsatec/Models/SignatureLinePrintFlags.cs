/*
 * Signature line flag constants: 0 means signature required, 1 not required.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Models
{
    public class SignatureLinePrintFlags
    {
        public const string SignatureRequired = "0";//Signature required
        public const string SignatureNotRequired = "1";//Signature not required
    }
}
