/*
 * Result of slip building: the printable document text, or a failure flag with an error message,
 * serializable to JSON.
 */
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Com.Messaging
{
	public class BuildSlipResponse
	{
		public string PrintDocument { get; set; }
		public bool Success { get; set; }
		public string ErrorMessage { get; set; }

		public string SerializeToJson()
		{
			return JsonConvert.SerializeObject(this);
		}
	}
}
