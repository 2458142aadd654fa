/*
 * Record of one payment gateway transaction: result, amounts, card and DCC details, linked
 * invoice, payment methods and slip texts, serializable to JSON. A new instance gets a fresh
 * TransactionGuid and the current local time for both its creation and transaction timestamps.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Com.Models
{
	public class PaymentGatewayTransaction
	{
		public PaymentGatewayTransaction()
		{
			// Two separate DateTime.Now calls in local time, so DateCreated and DateTime can
			// differ by a tiny amount.
			DateCreated = DateTime.Now;
			DateTime = DateTime.Now;
			// Unique per instance; when Newtonsoft deserializes JSON that contains
			// TransactionGuid, the stored value replaces this one after the constructor runs.
			TransactionGuid = Guid.NewGuid();
		}

		public long? Id { get; set; }
		public DateTime AccountingDate { get; set; }
		public DateTime DateTime { get; set; }
		public Lorvodor.Ecr.Payments.Sdk.Enums.PaymentGatewayResultCode TransactionResult { get; set; }
		public string TransactionResultInfo { get; set; }
		public string TransactionId { get; set; }
		/// <summary>
		/// The number is held both as a nullable long and as a string, and this class does not keep
		/// the two in sync.
		/// </summary>
		public long? TransactionNumber { get; set; }
		public string TransactionNumberString { get; set; }
		public Lorvodor.Ecr.Payments.Sdk.Enums.PaymentGatewayTransactionType TransactionType { get; set; }
		public decimal Amount { get; set; }
		public decimal? Balance { get; set; }
		public string CardId { get; set; }
		public string MaskedCardId { get; set; }
		public string CardCompanyName { get; set; }
		public string CardExtraInfo { get; set; }
		public Lorvodor.Ecr.Payments.Sdk.Enums.PaymentGatewayType AuthorizationProvider { get; set; }
		public string PaymentGatewayDeviceId { get; set; }
		public string AuthorizationCode { get; set; }
		public int? TerminalId { get; set; }
		public Guid? InvoiceGuid { get; set; }
		public int? UserId { get; set; }
		public int? PosId { get; set; }
		public DateTime? DateCreated { get; set; }
		public Guid? LinkedTransaction { get; set; }
		public Guid TransactionGuid { get; set; }
		public decimal TopUpFee { get; set; }
		public bool RequiresSignature { get; set; }
		public string AID { get; set; }
		public string EncryptedPAN { get; set; }
		public string BrandID { get; set; }
		public string EcrSequence { get; set; }
		public string CardExpiration { get; set; }
		public string Currency { get; set; }
		/// <summary>
		/// IsDCC and the exchange rate are strings, while DccAmount is a non-null decimal that
		/// stays 0 when unset.
		/// </summary>
		public string IsDCC { get; set; }
		public string ForeignCurrency { get; set; }
		public string DccExchangeRate { get; set; }
		public decimal DccAmount { get; set; }
		public string DccNote { get; set; }
		public string DCCStanNbr { get; set; }
		public string AcquirerName { get; set; }
		public string TransactionDisclaimer { get; set; }
		public string AccountingPeriod { get; set; }
		public string TransactionSequence { get; set; }
		public string ActId { get; set; }
		public string SlipText { get; set; }
		public string MerchantSlipText { get; set; }
		public decimal Commission { get; set; }
		public Lorvodor.Ecr.Payments.Sdk.Enums.PaymentGatewayCardDataSource CardDataSource { get; set; }
		public string ExtraInfo { get; set; }
		/// <summary>
		/// Each payment method appears as an id and an object, for both the used and the selected
		/// method; nothing here keeps an id equal to its object's Id.
		/// </summary>
		public int? PaymentMethodId { get; set; }
		public PaymentMethod PaymentMethod { get; set; }
		public int? SelectedPaymentMethodId { get; set; }
		public PaymentMethod SelectedPaymentMethod { get; set; }
		public decimal? TipAmount { get; set; }
		public int? InstallmentsNumber { get; set; }

		public string SerializeToJson()
		{
			// Default Newtonsoft settings apply, so enum properties are written as numbers.
			return JsonConvert.SerializeObject(this);
		}
	}
}
