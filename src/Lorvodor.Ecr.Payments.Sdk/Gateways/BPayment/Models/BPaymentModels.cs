/*
 * Holds the two-digit string codes for the BPayment protocol as public constants. Error codes run
 * from "00" to "21", hold codes from "50" to "59", and a separate class holds the signature-line
 * flag.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Models
{
    /// <summary>
    /// Error codes take the values "00" to "21" and do not overlap the hold-code range, so one
    /// two-character field can be sorted into error or hold without ambiguity.
    /// </summary>
    public class ExtendedErrorCodes
    {
        /// <summary>
        /// The values are strings, so a comparison must match both characters exactly: "0" or "5"
        /// does not equal "00" or "05".
        /// </summary>
        public const string ECR_ERR_OK = "00";
        public const string ECR_ERR_FAILED = "01";
        public const string ECR_ERR_SETTLEREQUIRED = "02";
        public const string ECR_ERR_TRANSNOTALLOWED = "03";
        public const string ECR_ERR_UNSUCCESSFUL = "04";
        public const string ECR_ERR_INVALIDCARD = "05";
        public const string ECR_ERR_INVALIDENTRY = "06";
        public const string ECR_ERR_ERROR = "07";
        public const string ECR_ERR_UNSUPPORTEDCARD = "08";
        public const string ECR_ERR_CANCELED = "09";
        public const string ECR_ERR_NOPAPER = "10";
        public const string ECR_ERR_REMOVECARD = "11";
        public const string ECR_ERR_CARDEXPIRED = "12";
        public const string ECR_ERR_DECLINED = "13";
        public const string ECR_ERR_MANPANNOTALLOWED = "14";
        public const string ECR_ERR_NOTLOGGEDON = "15";
        public const string ECR_ERR_CHIPNOTSUPPORTED = "16";
        public const string ECR_ERR_TRANSNOTFOUND = "17";
        public const string ECR_ERR_CANCELEDBYECR = "18";
        public const string ECR_ERR_INITFAILED = "19";
        public const string ECR_ERR_SETTLEMENTFAILED = "20";
        public const string ECR_ERR_LOGONFAILED = "21";
    }

    /// <summary>
    /// Hold codes occupy "50" to "59", which keeps them apart from every value in
    /// ExtendedErrorCodes.
    /// </summary>
    public class ExtendedHoldCodes
    {
        public const string ECR_HOLD_PLEASEWAIT = "50";
        public const string ECR_HOLD_INSERTCARD = "51";
        public const string ECR_HOLD_REMOVECARD = "52";
        public const string ECR_HOLD_SWIPECARD = "53";
        public const string ECR_HOLD_CARDINSERTED = "54";
        public const string ECR_HOLD_ENTERPIN = "55";
        public const string ECR_HOLD_PINOK = "56";
        public const string ECR_HOLD_HOSTCOMM = "57";
        public const string ECR_HOLD_INPUTDATA = "58";
        public const string ECR_HOLD_CANCELED = "59";
    }

    /// <summary>
    /// Single-character flags: "0" means a signature is required and "1" means it is not.
    /// </summary>
    public class SignatureLinePrintFlags
    {
        public const string SignatureRequired = "0";
        public const string SignatureNotRequired = "1";
    }
}
