/*
 * Carries what is needed to build a payment slip (the transaction, layout options and recipient)
 * and travels as JSON through Newtonsoft serialization.
 */
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Com.Messaging
{
	public class BuildSlipRequest
	{
		public PaymentGatewayTransaction PaymentGatewayTransaction { get; set; }
		public string PosLocationName { get; set; }
		public int RowLength { get; set; }
		public bool IsCopy { get; set; }
		public bool EnableGraphics { get; set; }
		public SlipRecipientType SlipRecipientType { get; set; }
		public PrinterConfigurationType PrinterConfigurationType { get; set; }
		public IEnumerable<PosCustomConfiguration> PosCustomConfigurations { get; set; }

		public void SetTransactionFromJson(string transactionJson)
		{
			// A null argument leaves any transaction already set untouched instead of clearing it.
			if (transactionJson != null)
				PaymentGatewayTransaction = JsonConvert.DeserializeObject<PaymentGatewayTransaction>(transactionJson);
		}

		public string SerializeToJson()
		{
			// Serializes every public property, including the nested transaction and the custom
			// configurations.
			return JsonConvert.SerializeObject(this);
		}
	}
}
