using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    /// <summary>
    /// One payment terminal transaction. ToString and the two Deserialize helpers swallow every
    /// exception instead of throwing.
    /// </summary>
    public class PaymentGatewayTransaction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentGatewayTransaction"/> class.
        /// </summary>
        public PaymentGatewayTransaction()
        {
            // DateCreated and DateTime come from two separate local-time reads, so they can differ
            // slightly.
            DateCreated = DateTime.Now;
            DateTime = DateTime.Now;
            // A fresh TransactionGuid is drawn for every instance and is replaced if a
            // deserializer later sets the property.
            TransactionGuid = Guid.NewGuid();
        }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public long? Id { get; set; }
                
        /// <summary>
        /// Datum obracuna ove transakcije
        /// </summary>
        public DateTime AccountingDate { get; set; }

        /// <summary>
        /// Gets or sets the date and time.
        /// </summary>
        /// <value>
        /// The date and time.
        /// </value>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// Gets or sets the result code.
        /// </summary>
        /// <value>
        /// The result code.
        /// </value>
        public PaymentGatewayResultCode TransactionResult { get; set; }
        
        /// <summary>
        /// Gets or sets the transaction result message
        /// </summary>
        public string TransactionResultInfo { get; set; }

        /// <summary>
        /// Gets or sets the transaction identifier.
        /// </summary>
        /// <value>
        /// The transaction identifier.
        /// </value>
        public string TransactionId { get; set; }

        /// <summary>
        /// Gets or sets the short transaction identifier.
        /// </summary>
        /// <value>
        /// The short transaction identifier.
        /// </value>
        public long? TransactionNumber { get; set; }

        /// <summary>
        /// Gets or sets the transaction number string that is a combination of few properties.
        /// </summary>
        /// <value>
        /// The transaction number string.
        /// </value>
        public string TransactionNumberString { get; set; }

        /// <summary>
        /// Gets or sets the type of the transaction.
        /// </summary>
        /// <value>
        /// The type of the transaction.
        /// </value>
        public PaymentGatewayTransactionType TransactionType { get; set; }

        /// <summary>
        /// Gets or sets the amount.
        /// </summary>
        /// <value>
        /// The amount.
        /// </value>
        public decimal Amount { get; set; }
        /// <summary>
        /// Balance is nullable while Amount is not, so null means no balance was set.
        /// </summary>
        public decimal? Balance { get; set; }

        /// <summary>
        /// Gets or sets the card identifier.
        /// </summary>
        /// <value>
        /// The card identifier.
        /// </value>
        public string CardId { get; set; }

        /// <summary>
        /// Gets the masked card identifier.
        /// </summary>
        /// <value>
        /// The masked card identifier.
        /// </value>
        //HOTFIX WHOLE CardId when it is 4 chars or lower
        public string MaskedCardId
        {
            // Computed from CardId on every read; there is no backing field and it can't be set.
            get
            {
                // Null, empty or already masked values (any '*') are returned unchanged.
                if (!string.IsNullOrEmpty(CardId) && !CardId.Contains("*") && CardId.Length > 0)
                {

                    // Longer than four keeps the last four and stars the rest, e.g.
                    // "4111111111111111" becomes "************1111".
                    if (CardId.Length > 4)
                    {
                        return CardId.Substring(CardId.Length - 4, 4).PadLeft(CardId.Length, '*');
                    }
                    else
                    {
                        // Four or fewer drops the first half (integer division) and pads back,
                        // e.g. "1234" becomes "**34" and "123" becomes "*23". A single character
                        // stays as is because half of 1 is 0.
                        return CardId.Remove(0, (CardId.Length / 2)).PadLeft(CardId.Length, '*');
                    }
                }
                else
                {
                    return CardId;
                }
            }
        }

        /// <summary>
        /// Gets or sets the card company.
        /// </summary>
        /// <value>
        /// The card company.
        /// </value>
        public string CardCompanyName { get; set; }

        /// <summary>
        /// Serialized PaymentGatewayCardExtraInfo
        /// </summary>
        public string CardExtraInfo { get; set; }

        /// <summary>
        /// Gets or sets the kind.
        /// </summary>
        /// <value>
        /// The kind.
        /// </value>
        public PaymentGatewayType AuthorizationProvider { get; set; }

        /// <summary>
        /// Device identifier
        /// </summary>
        public string PaymentGatewayDeviceId { get; set; }

        /// <summary>
        /// Gets or sets the authorization code.
        /// </summary>
        /// <value>
        /// The authorization code.
        /// </value>
        public string AuthorizationCode { get; set; }

        public int? TerminalId { get; set; }

        /// <summary>
        /// Gets or sets the invoice unique identifier.
        /// </summary>
        /// <value>
        /// The invoice unique identifier.
        /// </value>
        public Guid? InvoiceGuid { get; set; }

        public int? UserId { get; set; }
        public int? PosId { get; set; }

        /// <summary>
        /// Gets or sets the date time created.
        /// </summary>
        /// <value>
        /// The date time created.
        /// </value>
        public DateTime? DateCreated { get; set; }

        /// <summary>
        /// Gets or sets the linked transaction unique identifier.
        /// </summary>
        /// <value>
        /// The linked transaction unique identifier.
        /// </value>
        public Guid? LinkedTransaction { get; set; }

        /// <summary>
        /// Gets or sets the transaction unique identifier.
        /// </summary>
        /// <value>
        /// The transaction unique identifier.
        /// </value>
        public Guid TransactionGuid { get; set; }

        /// <summary>
        /// Gets or sets the top up fee.
        /// </summary>
        /// <value>
        /// The top up fee.
        /// </value>
        public decimal TopUpFee { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [requires signature].
        /// </summary>
        /// <value>
        /// <c>true</c> if [requires signature]; otherwise, <c>false</c>.
        /// </value>
        public bool RequiresSignature { get; set; }

        public string AID { get; set; }
        public string EncryptedPAN { get; set; }
        public string BrandID { get; set; }
        public string EcrSequence { get; set; }
        public string CardExpiration { get; set; }
        public string Currency { get; set; }
        public string IsDCC { get; set; }
        public string ForeignCurrency { get; set; }
        public string DccExchangeRate { get; set; }
        /// <summary>
        /// Not nullable, so it reads 0 whenever no DCC amount was set.
        /// </summary>
        public decimal DccAmount { get; set; }
        public string DccNote { get; set; }
        public string DCCStanNbr { get; set; }
        public string AcquirerName { get; set; }

        /// <summary>
        /// Gets or sets the transaction disclaimer.
        /// </summary>
        /// <value>
        /// The transaction disclaimer.
        /// </value>
        public string TransactionDisclaimer { get; set; }

        /// <summary>
        /// Gets or sets the accounting period.
        /// </summary>
        /// <value>
        /// The accounting period.
        /// </value>
        public string AccountingPeriod { get; set; }

        /// <summary>
        /// Gets or sets the transaction sequence.
        /// </summary>
        /// <value>
        /// The transaction sequence.
        /// </value>
        public string TransactionSequence { get; set; }

        public string ActId { get; set; }

        /// <summary>
        /// Gets or sets the slip text.
        /// </summary>
        /// <value>
        /// The slip text.
        /// </value>
        public string SlipText { get; set; }

        /// <summary>
        /// Gets or sets the merchant slip text.
        /// </summary>
        /// <value>
        /// The merchant slip text.
        /// </value>
        public string MerchantSlipText { get; set; }

        /// <summary>
        /// Gets or sets the commission.
        /// </summary>
        /// <value>
        /// The commission.
        /// </value>
        public decimal Commission { get; set; }

        /// <summary>
        /// Gets or sets the type of the card data source.
        /// </summary>
        /// <value>
        /// The type of the card data source.
        /// </value>
        public PaymentGatewayCardDataSource CardDataSource { get; set; }

        /// <summary>
        /// Gets or sets the extra information.
        /// </summary>
        /// <value>
        /// The extra information.
        /// </value>
        public string ExtraInfo { get; set; }

        /// <summary>
        /// Načini plaćanja
        /// </summary>
        public int? PaymentMethodId { get; set; }

        /// <summary>
        /// Načini plaćanja
        /// </summary>
        public PaymentMethod PaymentMethod { get; set; }

        /// <summary>
        /// Odabrani načini plaćanja
        /// </summary>
        public int? SelectedPaymentMethodId { get; set; }

        /// <summary>
        /// Odabrani načini plaćanja
        /// </summary>
        public PaymentMethod SelectedPaymentMethod { get; set; }

        /// <summary>
        /// Nullable, unlike Amount, so null means no tip value was set.
        /// </summary>
        public decimal? TipAmount { get; set; }

        public int? InstallmentsNumber { get; set; }
        public string CardholderVerificationMethod { get; set; }


        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            var sb = new StringBuilder();
            try
            {
                // Json.NET also writes the read-only MaskedCardId next to CardId. If serialization
                // throws, the empty builder yields an empty string.
                sb.Append(JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch { }

            return sb.ToString();
        }

        /// <summary>
        /// Deserialize CardExtraInformation JSON
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T DeserializeCardExtraInfo<T>()
        {
            try
            {
                // Any failure, including invalid JSON or a null CardExtraInfo, returns default(T),
                // which is null for reference types. Callers can't tell a failure from a JSON
                // null.
                return JsonConvert.DeserializeObject<T>(CardExtraInfo);
            }
            catch { }

            // Reached only when deserialization threw.
            return default(T);
        }

        /// <summary>
        /// Deserialize ExtraInfo JSON
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T DeserializeExtraInfo<T>()
        {
            try
            {
                // Same rule as DeserializeCardExtraInfo: any failure, including a null ExtraInfo,
                // returns default(T).
                return JsonConvert.DeserializeObject<T>(ExtraInfo);
            }
            catch { }

            return default(T);
        }
    }
}
