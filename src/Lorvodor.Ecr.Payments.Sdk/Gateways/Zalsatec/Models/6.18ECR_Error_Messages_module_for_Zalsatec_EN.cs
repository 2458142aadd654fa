using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Attributes;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Models
{
    /// <summary>
    /// Two-digit codes are kept as strings so the leading zero of "00" to "09" survives; compare
    /// them by string equality.
    /// </summary>
    public class ErrorMessageCodes
    {
        /// <summary>
        /// Only "00" is success. Every other code is a failure or a state to act on, as with "02",
        /// where stored offline transactions must go for settlement first.
        /// </summary>
        public const string Ok = "00";
        public const string Failed = "01";/*Transaction failed*/
        public const string SettleRequired = "02";/*Offline transactions contained in the memory partition has to be sent for settlement process*/
        public const string TransNotAllowed = "03";//Transaction not allowed
        public const string Unsuccessful = "04";/*Transaction unsuccessful. TRS server failure OR Card service failure response from host*/
        public const string InvalidCard = "05";/*Invalid card detected (used card)*/
        public const string InvalidEntry = "06";/*Entry failed, missing mandatory infomation or entry too long*/
        public const string Error = "07";//Error
        public const string UnsupportedCard = "08";/*Unsupported card (issuing or aquirer)*/
        public const string Canceled = "09";/*Transaction Canceled by cardholder*/
        public const string NoPaper = "10";/*Printer failure (missing printer paper)*/
        public const string RemoveCard = "11";/*Card have to be removed from the reader*/
        public const string CardExpired = "12";/* Card is expired*/
        public const string Declined = "13";/*Transaction by CARD is declined*/
        public const string ManPanNotAllowed = "14";/*Manual PAN entry not alowed - no corresponding product*/
        public const string NotLoggedOn = "15";/*Not logged in with EMV card*/
        public const string ChipNotSupported = "16";/*Card chip or EMV Application is not supported for message 01 (sale)*/
        public const string TransNotFound = "17";/*Transaction or Chip token not found*/
        public const string CanceledByEcr = "18";/*Transaction canceled by message 09 from ECR*/
        public const string InitFailed = "19";/*Terminal initiation failed*/
        /// <summary>
        /// "20" and "22" also appear as message identifiers in ZalsatecHoldResponse20 and
        /// ZalsatecErrorResponse22, so tell them apart by the field they are read from.
        /// </summary>
        public const string SettlementFailed = "20";/*Settlement failed*/
        public const string LogonFailed = "21";/*Logon failed*/
        public const string InitInProgress = "22";/*Terminal init in progress*/
    }
}
