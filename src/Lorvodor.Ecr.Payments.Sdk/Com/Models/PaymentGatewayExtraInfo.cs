/*
 * Extra per-gateway state: an identifier, the last transaction id and invoice time, and nullable
 * options that stay null when not supplied.
 */
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Com.Models
{
	public class PaymentGatewayExtraInfo
	{
		public string Uid { get; set; }
		public long LastTransactionId { get; set; }
		public DateTime? LastInvoiceDateTime { get; set; }
		public string LorvodorEpayTipConfiguration { get; set; }
		public byte? LorvodorEpayOfflineCashlessEcrData { get; set; }
		public decimal? ForcedTipAmount { get; set; }
		public string LorvodorEpayPaymentRestriction { get; set; }
	}
}
