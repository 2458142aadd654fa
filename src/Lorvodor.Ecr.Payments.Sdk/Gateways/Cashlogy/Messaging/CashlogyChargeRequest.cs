using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Cashlogy.Messaging
{
  public class CashlogyChargeRequest
  {
    public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }

    public string OperationNumber { get; set; }

    public string TillCode { get; set; }

    public string AmoutToCharge { get; set; }

    public string ShowSecondScreen { get; set; }

    public string SecondScreenPositionX { get; set; }

    public string SecondScreenPositionY { get; set; }

    public string ShowAcceptButton { get; set; }

    public string AllowPartialCharging { get; set; }

    public string SecondScreenOnTop { get; set; }

    public string ShowCashbox { get; set; }

    public string ShowManualDepositButton { get; set; }

    public string ChargeCommand
    {
      get
      {
        if (this.AmoutToCharge.IsNullOrEmpty())
          throw new Exception("Nema iznosa za naplatu");
        return string.Format("#C#{0}#{1}#{2}#{3}#{4}#{5}#{6}#{7}#{8}#{9}#{10}#", (object) this.OperationNumber, (object) this.TillCode, (object) this.AmoutToCharge, (object) this.ShowSecondScreen, (object) this.SecondScreenPositionX, (object) this.SecondScreenPositionY, (object) this.ShowAcceptButton, (object) this.AllowPartialCharging, (object) this.SecondScreenOnTop, (object) this.ShowCashbox, (object) this.ShowManualDepositButton);
      }
    }

    public CashlogyChargeRequest(PaymentGatewayDeviceConfiguration config)
    {
      this.DeviceConfiguration = config;
      this.TillCode = config.TerminalId.ToString();
      this.ShowSecondScreen = "0";
      string[] strArray = !config.Cashier.IsNullOrEmpty() && config.Cashier.Contains(",") ? config.Cashier.Split(',') : new string[2]
      {
        "0",
        "0"
      };
      this.SecondScreenPositionX = strArray[0].IsNullOrEmpty() ? "0" : strArray[0];
      this.SecondScreenPositionY = strArray[1].IsNullOrEmpty() ? "0" : strArray[1];
      this.ShowAcceptButton = "0";
      this.AllowPartialCharging = "0";
      this.SecondScreenOnTop = "1";
      this.ShowCashbox = "0";
      this.ShowManualDepositButton = "0";
    }
  }
}
