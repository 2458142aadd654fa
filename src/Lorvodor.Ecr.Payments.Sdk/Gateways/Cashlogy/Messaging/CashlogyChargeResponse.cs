using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using BaseTransaction = Lorvodor.Ecr.Payments.Sdk.Models.PaymentGatewayTransaction;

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
      this.ResponseString = response.StartsWith("#C#") ? "#CANCEL#####" : response;
      string[] array = ((IEnumerable<string>) this.ResponseString.Split('#')).Skip<string>(1).ToArray<string>();
      if (array.Length < 5)
        throw new Exception(string.Format("Transakcija nije provedena. {0}", (object) response));
      this.Status = array[0];
      this.AmountInserted = array[1];
      this.AmountReturned = array[2];
      this.AmountPaidManually = array[3];
      this.ChangeAdded = array[4];
    }

    public PaymentGatewayTransaction ToPaymentGatewayTransaction(Models.POS pos, int TerminalId, PriceListCurrency currency)
    {
      PaymentGatewayTransaction gatewayTransaction = new PaymentGatewayTransaction();
      if (!this.Status.Contains("C"))
      {
        ((BaseTransaction) gatewayTransaction).TransactionResultInfo = JsonConvert.SerializeObject((object) new
        {
          AmountPaid = (decimal.Parse(this.AmountInserted) / 100M).ToString("0.00"),
          AmountChanged = (decimal.Parse(this.AmountReturned) / 100M).ToString("0.00"),
          AmountManualyPaid = (decimal.Parse(this.AmountPaidManually) / 100M).ToString("0.00"),
          AmountAdded = (decimal.Parse(this.ChangeAdded) / 100M).ToString("0.00")
        });
        ((BaseTransaction) gatewayTransaction).SlipText = string.Format("Uplaćeno / Amount charged:\n{0}\nVraćen ostatak / Amount returned:\n{1}", (object) ((decimal.Parse(this.AmountInserted) / 100M).ToString("0.00") + string.Format(" {0}", (object) currency)), (object) (decimal.Parse(this.AmountReturned) / 100M).ToString("0.00" + string.Format(" {0}", (object) currency)));
        if (!this.AmountPaidManually.Equals("0"))
          gatewayTransaction.SlipText += string.Format("\nRučno Plaćeno / Charged Manually:\n{0}", (object) ((decimal.Parse(this.AmountPaidManually) / 100M).ToString("0.00") + string.Format(" {0}", (object) currency)));
      }
      ((BaseTransaction) gatewayTransaction).PosId = new int?(pos.Id);
      ((BaseTransaction) gatewayTransaction).TerminalId = new int?(TerminalId);
      ((BaseTransaction) gatewayTransaction).CardCompanyName = PaymentGatewayType.Cashlogy.ToString();
      ((BaseTransaction) gatewayTransaction).AuthorizationProvider = PaymentGatewayType.Cashlogy;
      ((BaseTransaction) gatewayTransaction).TransactionType = PaymentGatewayTransactionType.Sale;
      if (this.Status.Contains("CANCEL"))
      {
        ((BaseTransaction) gatewayTransaction).TransactionResult = PaymentGatewayResultCode.CanceledByUser;
        ((BaseTransaction) gatewayTransaction).TransactionDisclaimer = "Naplata otkazana";
      }
      else if (this.Status.Contains("ER:"))
      {
        ((BaseTransaction) gatewayTransaction).TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
        ((BaseTransaction) gatewayTransaction).TransactionDisclaimer = "Došlo je do greške";
      }
      else
        ((BaseTransaction) gatewayTransaction).TransactionResult = PaymentGatewayResultCode.Success;
      return gatewayTransaction;
    }
  }
}
