/*
 * Names each status code as a string constant: "1" is success, "0" is a closed device connection,
 * and negative values are failures.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public class StatusCodes
    {
        /// <summary>
        /// These codes are strings, so matching is by exact text, and "01" would not equal OK.
        /// </summary>
        public const string OK = "1";
        public const string DEVICE_CLOSE_CONNECTION = "0";
        public const string INVALID_REQUEST_DATA = "-1";
        public const string OPERATION_DISMISSED = "-2";
        public const string TRANSACTION_NOT_FOUND = "-3";
        public const string TRANSACTION_ALREADY_CANCELLED = "-4";
        public const string INVALID_STATION = "-5";
        public const string TIMEOUT = "-6";
        public const string DEVICE_NOT_INITIALIZED = "-98";
        public const string REQUEST_PROCESS_ERROR = "-99";
    }
}
