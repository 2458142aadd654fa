/*
 * Builds the '#'-delimited dispense command that pays an amount in cents out of the device, with
 * fixed flags set by the constructor. For example, ReturnAmount "500" gives "#P#500#1#0#1#". The
 * getter throws when no amount is set.
 */
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Cashlogy.Messaging
{
  public class CashlogyDispenseRequest
  {
    public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }

    public string ReturnAmount { get; set; }

    public string SecondScreenOnTop { get; set; }

    public string ShowScreedDuringPayment { get; set; }

    public string OnlyDispenseCoins { get; set; }

    public string DispenseCommand
    {
      get
      {
        if (this.ReturnAmount.IsNullOrEmpty())
          throw new Exception("Nema iznosa za povrat");
        return string.Format("#P#{0}#{1}#{2}#{3}#", this.ReturnAmount, this.SecondScreenOnTop, this.ShowScreedDuringPayment, this.OnlyDispenseCoins);
      }
    }

    public CashlogyDispenseRequest(PaymentGatewayDeviceConfiguration config)
    {
      this.DeviceConfiguration = config;
      this.SecondScreenOnTop = "1";
      this.ShowScreedDuringPayment = "0";
      this.OnlyDispenseCoins = "1";
    }
  }
}
