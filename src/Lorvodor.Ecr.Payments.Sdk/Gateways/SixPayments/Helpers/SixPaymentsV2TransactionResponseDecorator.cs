/*
 * Wraps a SIX TimApi TransactionResponse so that its fields can be rendered as one line of text.
 * The only behaviour is the ToString override, which reads the stored response on every call and
 * writes selected amount, card, basket and info fields into a StringBuilder in a fixed order. Each
 * field's label is written only when the field is non-null. The value goes through
 * StringBuilder.Append(object), which writes nothing for null, so a missing field leaves no trace
 * in the output.
 */
using System.Linq;
using System.Text;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.SixPayments.Helpers
{
    public class SixPaymentsV2TransactionResponseDecorator
    {
        /// <summary>
        /// Stored without a null check and read on every ToString call, so a null response makes
        /// ToString throw on the first property access.
        /// </summary>
        private SIX.TimApi.TransactionResponse _response;

        public SixPaymentsV2TransactionResponseDecorator(SIX.TimApi.TransactionResponse transactionResponse) {
            _response = transactionResponse;
        }

        public override string ToString()
        {
            // The output starts with the transaction type, which is written unconditionally, and
            // is followed by space-separated name=value pairs.
            StringBuilder sb = new StringBuilder();
            sb.Append("TransactionResponse(")
                .Append("transactionType=").Append(_response.TransactionType);
            if (_response.Amount != null) {
                sb.Append(" amount=");
            }
            // The value is appended outside the null check. This is harmless because Append of a
            // null object appends nothing, so a null Amount yields neither label nor value.
            sb.Append(_response.Amount);

            if (_response.AmountOther != null) {
                sb.Append(" amountOther=");
            }
            sb.Append(_response.AmountOther);

            if (_response.AmountTip != null)
            {
                sb.Append(" tipAmount=");
            }
            sb.Append(_response.AmountTip);

            if (_response.AmountDue != null)
            {
                sb.Append(" amountDue=");
                // Here the value is appended inside the check, which gives the same output as the
                // pattern used for the other fields.
                sb.Append(_response.AmountDue);
            }
            if (_response.AmountDcc != null)
            {
                sb.Append(" amountDcc=");
            }
            sb.Append(_response.AmountDcc);
            if (_response.AmountSaldo != null)
            {
                sb.Append(" amountSaldo=");
            }
            sb.Append(_response.AmountSaldo);
            if (_response.TransactionInformation != null)
            {
                sb.Append(" transactionInformation=");
            }
            sb.Append(_response.TransactionInformation);
            if (_response.DccDisclaimer != null)
            {
                sb.Append(" dccDisclaimer=");
            }
            sb.Append(_response.DccDisclaimer);
            if (_response.CardData != null)
            {
                sb.Append(" cardData=");
            }
            sb.Append(_response.CardData);
            if (_response.AmountTip != null)
            {
                sb.Append(" tipAmount=");
            }
            sb.Append(_response.AmountTip);
            if (_response.AdditionalInfo != null) {
                sb.Append(" additionalInfo={");

                // Each entry is written with its own ToString and no separator, so adjacent
                // entries run together in the text.
                foreach (var entry in _response.AdditionalInfo)
                {
                    sb.Append(entry.ToString());
                }
            }
            if (_response.Basket != null)
            {
                sb.Append(" basket=");
            }
            sb.Append(_response.Basket);
            if (_response.AmountLoyaltyCashback != null)
            {
                sb.Append(" amountLoyaltyCashback=");
            }
            sb.Append(_response.AmountLoyaltyCashback);
            sb.Append(")");
            if (_response.AmountSurcharge != null)
            {
                sb.Append(" AmountSurcharge=");
                sb.Append(_response.AmountSurcharge);
            }

            sb.Append("}");

            return sb.ToString();
        }
    }
}
