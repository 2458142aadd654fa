/*
 * Holds the string return codes of a modify-balance response as constants and pairs each with a
 * readable message in a shared lookup table.
 */
using System.Collections.Generic;
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Models
{
	class ModifyBalanceResponseReturnCodes
	{
		public const string ERROR = "0";
		public const string WRITE_SUCCESSFULLY_FINISHED = "1";
		public const string TIMEOUT = "5";
		public const string WRITE_RETRY_REQUESTED = "9";
		public const string USER_CANCEL = "12";

		/// <summary>
		/// Keyed by the code text, so "12" gives "User cancel"; indexing an unlisted code throws
		/// KeyNotFoundException.
		/// </summary>
		public static Dictionary<string, string> ErrorCodeMessages = new Dictionary<string, string>()
		{
			{ ERROR, "Error" },
			{ WRITE_SUCCESSFULLY_FINISHED, "Write successfully finished" },
			{ TIMEOUT, "timeout" },
			{ WRITE_RETRY_REQUESTED, "Write retry requested" },
			{ USER_CANCEL, "User cancel" },
		};
	}
}
