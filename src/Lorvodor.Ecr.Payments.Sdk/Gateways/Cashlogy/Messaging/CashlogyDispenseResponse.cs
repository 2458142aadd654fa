/*
 * Splits a '#'-delimited reply from the Cashlogy device into a status and two amounts, then maps
 * them onto a PaymentGatewayTransaction recorded as a storno. Conversion parses the stored amount
 * strings as decimals, so it relies on values the constructor has already extracted.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Cashlogy.Messaging
{
    public class CashlogyDispenseResponse: ICashlogyResponse
    {
        public String ResponseString { get; set; }
        public string Status { get; set; }
        public string AmountReturned { get; set; }
        public string ChangeAdded { get; set; }


        public CashlogyDispenseResponse(String response)
        {
            ResponseString = response;
            // The segment before the first '#' is dropped. For example, "X#OK#500#200" gives
            // Status "OK", AmountReturned "500" and ChangeAdded "200".
            var data = ResponseString.Split(new char[] { '#' }).Skip(1).ToArray();

            // Fewer than three fields after the dropped segment throws, with the raw reply in the
            // message.
            if (data.Length < 3) {
                throw new Exception($"Transkacija nije provedena. {response}");
            }

            Status = data[0];
            AmountReturned = data[1];
            ChangeAdded = data[2];
        }

        public PaymentGatewayTransaction ToPaymentGatewayTransaction(POS pos, int TerminalId, PriceListCurrency currency)
        {
            var payment = new PaymentGatewayTransaction();

            // Amounts arrive in hundredths, so 500 becomes 5 with two decimals; decimal.Parse
            // throws on a non-numeric field.
            payment.TransactionResultInfo = JsonConvert.SerializeObject(new
            {
                AmountReturned = (decimal.Parse(AmountReturned) / 100).ToString("0.00"),
                AmountDispencedFromMachine = (decimal.Parse(ChangeAdded) / 100).ToString("0.00")
            });

            payment.PosId = pos.Id;
            payment.TerminalId = TerminalId;
            payment.CardCompanyName = "Cashlogy";
            payment.AuthorizationProvider = PaymentGatewayType.Cashlogy;
            payment.TransactionType = PaymentGatewayTransactionType.Storno;
            // Any status containing "CANCEL" marks failure, and every other status counts as
            // success.
            if (Status.Contains("CANCEL"))
            {
                payment.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
            }
            else
            {
                payment.TransactionResult = PaymentGatewayResultCode.Success;
            }
            payment.SlipText = $"Vraćeno / Amount returned:\n{(decimal.Parse(AmountReturned) / 100).ToString("0.00" + $" {currency}")}";
            return payment;
        }
    }
}
