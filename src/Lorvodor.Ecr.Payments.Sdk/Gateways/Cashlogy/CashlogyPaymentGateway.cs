/*
 * Connects a Cashlogy cash device to the SDK's payment gateway contract. Each gateway call goes to
 * the shared CashlogyDevice singleton, and the device's text reply is mapped into a
 * PaymentGatewayTransaction. Authorize charges an amount through a private helper that sends a
 * charge command and parses the reply with CashlogyChargeResponse. CancelTransaction pays the
 * stored amount back out with a dispense command. Both convert amounts to whole cents before
 * sending, and they report caught exceptions through Success, ErrorMessage and the log instead of
 * rethrowing them.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Cashlogy.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Cashlogy.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Cashlogy
{
  public class CashlogyPaymentGateway : PaymentGatewayBase
  {
    public override PaymentGatewayType PaymentGatewayType
    {
      get
      {
        return PaymentGatewayType.Cashlogy;
      }
    }

    /// <summary>
    /// Only forwards the country code and debug flag to the base class; the device connection is
    /// held by the singleton and opened on the first command sent to a terminal.
    /// </summary>
    public CashlogyPaymentGateway(string countryCode, bool isDebugMode)
      : base(countryCode, isDebugMode)
    {
    }

    /// <summary>
    /// Exceptions raised inside the try end as Success false with the message in ErrorMessage,
    /// including a null AuthorizeAmount, whose Value access throws and reaches the general catch.
    /// </summary>
    public override AuthorizeResponse Authorize(AuthorizeRequest request)
    {
      AuthorizeResponse authorizeResponse = new AuthorizeResponse();
      authorizeResponse.Request = request;
      try
      {
        this.LogInformation("Cashlogy.Authorize");
        POS pos = request.POS;
        SaveOrderResult saveOrderResult = new SaveOrderResult();
        decimal? amount = request.AuthorizeAmount;
        IEnumerable<PosCustomConfiguration> posCustomConfigurations = request.PosCustomConfigurations;
        int sequentialNumber = request.EcrSequentialNumber;
        PaymentGatewayDeviceConfiguration gatewayConfiguration = request.DeviceConfiguration;
        // A missing device configuration stops the charge before anything is sent to the device.
        if (gatewayConfiguration == null)
          throw new EcrSdkException("Niti jedan Cashlogy uređaj nije pridružen terminalu");
        PaymentGatewayTransaction gatewayTransaction = this.Authorize(amount.Value, pos, UserID: request.User.Id, configuration: gatewayConfiguration, customConfigurations: posCustomConfigurations, accoutingDate: request.AccountingDate, extraInfo: request.ExtraInfo);
        // Only the gateway result code is copied into SaveOrderResult, and Success is read from
        // that result's Failed flag; the transaction is attached to the response whatever its
        // result.
        saveOrderResult.PaymentGatewayResultCode = (int) gatewayTransaction.TransactionResult;
        authorizeResponse.CurrentEcrSequentialNumber = sequentialNumber;
        authorizeResponse.PaymentGatewayTransaction = gatewayTransaction;
        authorizeResponse.SaveOrderResult = saveOrderResult;
        authorizeResponse.Success = !saveOrderResult.Failed;
      }
      catch (EcrSdkException ecrSdkException)
      {
        authorizeResponse.Success = false;
        authorizeResponse.ErrorMessage = ecrSdkException.Message;
        this.LogError(ecrSdkException.Message, ecrSdkException);
      }
      catch (Exception ex)
      {
        authorizeResponse.Success = false;
        authorizeResponse.ErrorMessage = ex.Message;
        this.LogError(ex.Message, ex);
      }
      return authorizeResponse;
    }

    /// <summary>
    /// Converts the amount to whole cents by truncation, so 12.34 becomes "1234" and 12.345 also
    /// becomes "1234". The currency comes from the device singleton. Amount, date, user and POS are
    /// set from the caller's values, not taken from the reply.
    /// </summary>
    private PaymentGatewayTransaction Authorize(decimal amount, POS pos, int UserID, PaymentGatewayDeviceConfiguration configuration, IEnumerable<PosCustomConfiguration> customConfigurations, DateTime accoutingDate, PaymentGatewayExtraInfo extraInfo = null)
    {
      string response = CashlogyDevice.Instance.Charge(this.Logger, new CashlogyChargeRequest(configuration)
      {
        AmoutToCharge = ((int) (amount * 100M)).ToString()
      });
      if (response == null)
        throw new EcrSdkException(string.Format("Uređaj nije odgovorio"));
      PaymentGatewayTransaction gatewayTransaction = new CashlogyChargeResponse(response).ToPaymentGatewayTransaction(pos, configuration.TerminalId, CashlogyDevice.Instance.Currency);
      gatewayTransaction.Amount = amount;
      gatewayTransaction.AccountingDate = accoutingDate;
      gatewayTransaction.UserId = UserID;
      gatewayTransaction.PosId = pos.Id;
      return gatewayTransaction;
    }

    /// <summary>
    /// Refunds by dispensing the transaction's full stored amount. Checks run in order:
    /// transaction, TerminalId, then device configuration. Each failure throws inside the try and
    /// comes back as a failed response.
    /// </summary>
    public override CancelTransactionResponse CancelTransaction(CancelTransactionRequest request)
    {
      CancelTransactionResponse transactionResponse = new CancelTransactionResponse();
      transactionResponse.Request = request;
      try
      {
        this.LogInformation("Cashlogy.CancelTransaction");
        PaymentGatewayTransaction transaction = request.Transaction;
        int ecrSequentialNumber = request.EcrSequentialNumber;
        if (transaction == null)
          throw new EcrSdkException(string.Format("Transakcija ne postoji"));
        if (!request.TerminalId.HasValue)
          throw new EcrSdkException(string.Format("Blagajni nije dodijeljen TerminalId"));
        PaymentGatewayDeviceConfiguration deviceConfiguration = request.DeviceConfiguration;
        if (deviceConfiguration == null)
          throw new EcrSdkException(string.Format("Niti jedan Cashlogy uređaj nije pridružen terminalu {0}", request.TerminalId));
        // Sent as whole cents, so 5.00 becomes "500", and recorded negated as -5.00 so the
        // transaction shows money paid out.
        decimal amount = transaction.Amount;
        string response = CashlogyDevice.Instance.Dispense(this.Logger, new CashlogyDispenseRequest(deviceConfiguration)
        {
          ReturnAmount = ((int) (amount * 100M)).ToString()
        });
        if (response == null)
          throw new Exception(string.Format("Uređaj nije odgovorio"));
        PaymentGatewayTransaction gatewayTransaction = new CashlogyDispenseResponse(response).ToPaymentGatewayTransaction(request.POS, deviceConfiguration.TerminalId, CashlogyDevice.Instance.Currency);
        gatewayTransaction.Amount = amount * -1M;
        gatewayTransaction.AccountingDate = request.AccountingDate;
        gatewayTransaction.UserId = request.UserId;
        gatewayTransaction.PosId = request.POS.Id;
        transactionResponse.CurrentEcrSequentialNumber = ecrSequentialNumber;
        transactionResponse.PaymentGatewayTransaction = gatewayTransaction;
        // Success is set once any reply has been parsed, whatever TransactionResult the dispense
        // response carries, so the device outcome must be read from PaymentGatewayTransaction.
        transactionResponse.Success = true;
      }
      catch (Exception ex)
      {
        transactionResponse.Success = false;
        transactionResponse.ErrorMessage = ex.Message;
        this.LogError(ex.Message, ex);
      }
      return transactionResponse;
    }

    public override ExecuteCommandResponse ExecuteCommand(ExecuteCommandRequest request)
    {
      // Any code that matches none of the three handled cases falls to the default branch and
      // returns a failed response rather than throwing.
      switch ((CashlogyDeviceCommand) request.CommandCode)
      {
        case CashlogyDeviceCommand.Initialize:
          return CashlogyDevice.Instance.Initialize(this.Logger, request);
        case CashlogyDeviceCommand.Close:
          return CashlogyDevice.Instance.Close(this.Logger, request);
        case CashlogyDeviceCommand.BackOffice:
          return CashlogyDevice.Instance.OpenBackOffice(this.Logger, request);
        default:
          return new ExecuteCommandResponse()
          {
            Success = false,
            ErrorMessage = string.Format("Unable to find cashlogy device command with code {0}", request.CommandCode)
          };
      }
    }

    /// <summary>
    /// Builds the list from every value of CashlogyDeviceCommand, with the numeric value as Code
    /// and the member name as Name, so the listed codes and the codes ExecuteCommand switches on
    /// come from the same enum.
    /// </summary>
    public override PaymentGatewayCommand[] GetCommandList()
    {
      List<PaymentGatewayCommand> paymentGatewayCommandList = new List<PaymentGatewayCommand>();
      foreach (CashlogyDeviceCommand cashlogyDeviceCommand in Enum.GetValues(typeof (CashlogyDeviceCommand)))
        paymentGatewayCommandList.Add(new PaymentGatewayCommand()
        {
          Code = (int) cashlogyDeviceCommand,
          Name = cashlogyDeviceCommand.ToString()
        });
      return paymentGatewayCommandList.ToArray();
    }

    public override CardStatusResponse CardStatus(CardStatusRequest request)
    {
      throw new NotImplementedException();
    }

    public override CashierSignInResponse CashierSignIn(CashierSignInRequest request)
    {
      throw new NotImplementedException();
    }

    public override CashoutResponse Cashout(CashoutRequest request)
    {
      throw new NotImplementedException();
    }

    public override TopUpResponse TopUp(TopUpRequest request)
    {
      throw new NotImplementedException();
    }

    public override InitializeResponse Initialize(InitializeRequest request)
    {
      throw new NotImplementedException();
    }

    public override CloseDayResponse CloseDay(CloseDayRequest request)
    {
      throw new NotImplementedException();
    }

    public override ActivateCardResponse ActivateCard(ActivateCardRequest request)
    {
      throw new NotImplementedException();
    }
  }
}
