/*
 * Groups optional extra data for payment-gateway use: a uid, the last transaction id and invoice
 * time, tip and restriction strings, an optional byte value, a forced tip amount and student
 * invoice data.
 */
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
	public class PaymentGatewayExtraInfo
	{
		/// <summary>
		/// Gets or sets the uid.
		/// </summary>
		/// <value>
		/// The uid.
		/// </value>
		public string Uid { get; set; }

		public long LastTransactionId { get; set; }

		public DateTime? LastInvoiceDateTime { get; set; }

        public string LorvodorEpayTipConfiguration { get; set; }
		public byte? LorvodorEpayOfflineCashlessEcrData { get; set; }
		/// <summary>
		/// Nullable, so null means no forced tip is set.
		/// </summary>
		public decimal? ForcedTipAmount { get; set; }

        public string LorvodorEpayPaymentRestriction { get; set; }

		public StudentCenterHrInvoice StudentCenterHrInvoice { get; set; }
		public string StudentIdentifier { get; set; }

	}
}
