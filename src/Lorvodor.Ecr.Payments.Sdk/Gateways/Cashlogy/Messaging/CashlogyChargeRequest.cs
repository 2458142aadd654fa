/*
 * Builds the text of a Cashlogy charge command from a device configuration and an amount in cents.
 * The constructor fills fixed defaults and reads the second-screen position from the
 * configuration's Cashier field. ChargeCommand joins all eleven fields into one '#'-delimited
 * string.
 */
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
        // Example: TerminalId 7, amount "1234", Cashier "100,200" and no OperationNumber give
        // "#C##7#1234#0#100#200#0#0#1#0#0#", where the null field becomes an empty slot.
        return string.Format("#C#{0}#{1}#{2}#{3}#{4}#{5}#{6}#{7}#{8}#{9}#{10}#", this.OperationNumber, this.TillCode, this.AmoutToCharge, this.ShowSecondScreen, this.SecondScreenPositionX, this.SecondScreenPositionY, this.ShowAcceptButton, this.AllowPartialCharging, this.SecondScreenOnTop, this.ShowCashbox, this.ShowManualDepositButton);
      }
    }

    public CashlogyChargeRequest(PaymentGatewayDeviceConfiguration config)
    {
      this.DeviceConfiguration = config;
      this.TillCode = config.TerminalId.ToString();
      this.ShowSecondScreen = "0";
      // Cashier is read as "X,Y". "100," gives X "100" and Y "0" because empty parts fall back to
      // "0", and text without a comma gives 0,0. Parts after the second are ignored.
      string[] secondScreenPosition = !config.Cashier.IsNullOrEmpty() && config.Cashier.Contains(",") ? config.Cashier.Split(',') : new string[2]
      {
        "0",
        "0"
      };
      this.SecondScreenPositionX = secondScreenPosition[0].IsNullOrEmpty() ? "0" : secondScreenPosition[0];
      this.SecondScreenPositionY = secondScreenPosition[1].IsNullOrEmpty() ? "0" : secondScreenPosition[1];
      this.ShowAcceptButton = "0";
      this.AllowPartialCharging = "0";
      this.SecondScreenOnTop = "1";
      this.ShowCashbox = "0";
      this.ShowManualDepositButton = "0";
    }
  }
}
