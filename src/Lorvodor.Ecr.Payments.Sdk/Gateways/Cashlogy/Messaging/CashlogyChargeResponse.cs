/*
 * Parses a '#'-delimited Cashlogy charge reply into a status and four amounts in cents, then
 * builds a PaymentGatewayTransaction from them. The amounts are shown in currency units with two
 * decimals, both in the JSON result info and in the bilingual slip text. The status string chooses
 * the transaction result.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Cashlogy.Messaging
{
  public class CashlogyChargeResponse : ICashlogyResponse
  {
    public string ResponseString { get; set; }

    public string Status { get; set; }

    public string AmountInserted { get; set; }

    public string AmountReturned { get; set; }

    public string AmountPaidManually { get; set; }

    public string ChangeAdded { get; set; }

    public CashlogyChargeResponse(string response)
    {
      // A reply starting with "#C#" is replaced by "#CANCEL#####". That splits into the status
      // CANCEL with empty amount fields, so it is handled as a cancelled charge.
      this.ResponseString = response.StartsWith("#C#") ? "#CANCEL#####" : response;
      // Skip(1) drops the empty piece before the leading '#'. For example, "#0#1500#250#0#0#"
      // gives Status "0", AmountInserted "1500", AmountReturned "250" and zeros for the rest.
      // Fewer than five fields throws with the raw reply in the message.
      string[] fields = this.ResponseString.Split('#').Skip(1).ToArray();
      if (fields.Length < 5)
        throw new Exception(string.Format("Transakcija nije provedena. {0}", response));
      this.Status = fields[0];
      this.AmountInserted = fields[1];
      this.AmountReturned = fields[2];
      this.AmountPaidManually = fields[3];
      this.ChangeAdded = fields[4];
    }

    public PaymentGatewayTransaction ToPaymentGatewayTransaction(Models.POS pos, int TerminalId, PriceListCurrency currency)
    {
      PaymentGatewayTransaction gatewayTransaction = new PaymentGatewayTransaction();
      // Amounts are parsed only when the status contains no "C", which skips the empty fields of a
      // cancel reply. With the example above, the JSON holds AmountPaid "15.00" and AmountChanged
      // "2.50".
      if (!this.Status.Contains("C"))
      {
        gatewayTransaction.TransactionResultInfo = JsonConvert.SerializeObject(new
        {
          AmountPaid = (decimal.Parse(this.AmountInserted) / 100M).ToString("0.00"),
          AmountChanged = (decimal.Parse(this.AmountReturned) / 100M).ToString("0.00"),
          AmountManualyPaid = (decimal.Parse(this.AmountPaidManually) / 100M).ToString("0.00"),
          AmountAdded = (decimal.Parse(this.ChangeAdded) / 100M).ToString("0.00")
        });
        gatewayTransaction.SlipText = string.Format("Uplaćeno / Amount charged:\n{0}\nVraćen ostatak / Amount returned:\n{1}", ((decimal.Parse(this.AmountInserted) / 100M).ToString("0.00") + string.Format(" {0}", currency)), (decimal.Parse(this.AmountReturned) / 100M).ToString("0.00" + string.Format(" {0}", currency)));
        // The manual-payment line is added only when the raw field is not exactly "0".
        if (!this.AmountPaidManually.Equals("0"))
          gatewayTransaction.SlipText += string.Format("\nRučno Plaćeno / Charged Manually:\n{0}", ((decimal.Parse(this.AmountPaidManually) / 100M).ToString("0.00") + string.Format(" {0}", currency)));
      }
      gatewayTransaction.PosId = pos.Id;
      gatewayTransaction.TerminalId = TerminalId;
      gatewayTransaction.CardCompanyName = PaymentGatewayType.Cashlogy.ToString();
      gatewayTransaction.AuthorizationProvider = PaymentGatewayType.Cashlogy;
      gatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
      // CANCEL is checked before "ER:", and any other status counts as Success.
      if (this.Status.Contains("CANCEL"))
      {
        gatewayTransaction.TransactionResult = PaymentGatewayResultCode.CanceledByUser;
        gatewayTransaction.TransactionDisclaimer = "Naplata otkazana";
      }
      else if (this.Status.Contains("ER:"))
      {
        gatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
        gatewayTransaction.TransactionDisclaimer = "Došlo je do greške";
      }
      else
        gatewayTransaction.TransactionResult = PaymentGatewayResultCode.Success;
      return gatewayTransaction;
    }
  }
}
