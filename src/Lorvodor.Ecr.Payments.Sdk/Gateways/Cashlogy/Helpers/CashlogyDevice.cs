using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Cashlogy.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Cashlogy.Helpers
{
  internal class CashlogyDevice
  {
    private const string CashlogyBackOfficeConfigName = "Cashlogy.BackOffice";
    private const string initCommand = "#I#";
    private const string closeCommand = "#E#";
    private Dictionary<int, Socket> _socketPool = new Dictionary<int, Socket>();
    private static readonly CashlogyDevice _instance = new CashlogyDevice();
    private EcrSdkLogFactory _logger;
    private PriceListCurrency _currency;

    public static CashlogyDevice Instance
    {
      get
      {
        return CashlogyDevice._instance;
      }
    }

    private CashlogyDevice()
    {
      this._currency = PriceListCurrency.EUR;
    }

    public PriceListCurrency Currency
    {
      get
      {
        return this._currency;
      }
    }

    private string SendCommand(
      string command,
      PaymentGatewayDeviceConfiguration pgConfig,
      bool deviceInitializationExecuted = false)
    {
      if (this._logger != null)
        this._logger(EcrSdkLogLevel.Information, "CashlogyDevice.SendCommand", (object) null, (Exception) null);
      this.InitializeSocket(pgConfig);
      byte[] bytes = Encoding.ASCII.GetBytes(command);
      if (this._logger != null)
        this._logger(EcrSdkLogLevel.Information, string.Format("Sending command: {0} to TerminalId {1}", (object) command, (object) pgConfig.TerminalId), (object) null, (Exception) null);
      this._socketPool[pgConfig.TerminalId].Send(bytes);
      byte[] buffer = new byte[50];
      int received = this._socketPool[pgConfig.TerminalId].Receive(buffer);
      string input = Encoding.Default.GetString(buffer, 0, received);
      if (input.IsNullOrEmpty())
      {
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Information, string.Format("No response from Cashlogy device on TerminalId {0}", (object) pgConfig.TerminalId), (object) null, (Exception) null);
        throw new Exception(string.Format("Nema odgovora od Cashlogy uređaja"));
      }
      if (this._logger != null)
        this._logger(EcrSdkLogLevel.Information, string.Format("Response: {0} from TerminalId {1}", (object) input, (object) pgConfig.TerminalId), (object) null, (Exception) null);
      if (!deviceInitializationExecuted && input.Contains("ILLEGAL"))
      {
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Information, string.Format("Device on TerminalId {0} not initialized", (object) pgConfig.TerminalId), (object) null, (Exception) null);
        string str = this.Initialize(pgConfig);
        if (!str.IsNullOrEmpty() && str.StartsWith("#0#"))
          return this.SendCommand(command, pgConfig, true);
      }
      return input;
    }

    private void LoggerInit(EcrSdkLogFactory logger)
    {
      this._logger = logger;
      if (this._logger == null)
        throw new Exception("Unable to load logger for CashlogyDevice");
    }

    public ExecuteCommandResponse Initialize(EcrSdkLogFactory logger, ExecuteCommandRequest request)
    {
      this.LoggerInit(logger);
      string str = this.Initialize(request.DeviceConfiguration);
      if (str.IsNullOrEmpty())
        return new ExecuteCommandResponse()
        {
          Success = false,
          ErrorMessage = "Failed to initialize Cashlogy device",
          Request = request
        };
      return new ExecuteCommandResponse()
      {
        Success = true,
        ErrorMessage = str,
        Request = request
      };
    }

    private string Initialize(PaymentGatewayDeviceConfiguration pgConfig)
    {
      if (this._logger != null)
        this._logger(EcrSdkLogLevel.Information, "CashlogyDevice.Initialize", (object) null, (Exception) null);
      try
      {
        string response = (string) null;
        for (int index = 0; index <= 3; ++index)
        {
          response = this.SendCommand(initCommand, pgConfig, true);
          if (!response.IsNullOrEmpty() && response.StartsWith("#0#"))
          {
            if (this._logger != null)
              this._logger(EcrSdkLogLevel.Information, "Device initialized", (object) null, (Exception) null);
            return response;
          }
          Thread.Sleep(2000);
        }
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Information, "Failed to initialize device", (object) null, (Exception) null);
      }
      catch (Exception ex)
      {
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Error, "Unable to initialize cashlogy device: {0}", (object) null, ex);
      }
      return (string) null;
    }

    public ExecuteCommandResponse Close(EcrSdkLogFactory logger, ExecuteCommandRequest request)
    {
      this.LoggerInit(logger);
      if (this._logger != null)
        this._logger(EcrSdkLogLevel.Information, "CashlogyDevice.Close", (object) null, (Exception) null);
      try
      {
        this.SendCommand(closeCommand, request.DeviceConfiguration);
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Information, "Device closed", (object) null, (Exception) null);
        return new ExecuteCommandResponse()
        {
          Success = true,
          ErrorMessage = (string) null,
          Request = request
        };
      }
      catch (Exception ex)
      {
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Error, "Unable to Close cashlogy device: {0}", (object) null, ex);
        return new ExecuteCommandResponse()
        {
          Success = false,
          ErrorMessage = string.Format("Failed to close Cashlogy device. {0}", (object) ex.Message),
          Request = request
        };
      }
      finally
      {
        this.DisposeSocket(request.DeviceConfiguration);
      }
    }

    public string Charge(EcrSdkLogFactory logger, CashlogyChargeRequest request)
    {
      this.LoggerInit(logger);
      return this.SendCommand(request.ChargeCommand, request.DeviceConfiguration);
    }

    public string Dispense(EcrSdkLogFactory logger, CashlogyDispenseRequest request)
    {
      this.LoggerInit(logger);
      return this.SendCommand(request.DispenseCommand, request.DeviceConfiguration);
    }

    public ExecuteCommandResponse OpenBackOffice(EcrSdkLogFactory logger, ExecuteCommandRequest request)
    {
      this.LoggerInit(logger);
      if (this._logger != null)
        this._logger(EcrSdkLogLevel.Information, "CashlogyDevice.OpenBackOffice", (object) null, (Exception) null);
      try
      {
        PosCustomConfiguration customConfiguration = ((IEnumerable<PosCustomConfiguration>) request.PosCustomConfigurations).FirstOrDefault<PosCustomConfiguration>((Func<PosCustomConfiguration, bool>) (x => x.Name == CashlogyBackOfficeConfigName));
        if (customConfiguration == null || customConfiguration.StringValue.IsNullOrEmpty())
        {
          string logMessage = "Unable to read Cashlogy back office command from Custom Config";
          if (this._logger != null)
            this._logger(EcrSdkLogLevel.Error, logMessage, (object) null, (Exception) null);
          return new ExecuteCommandResponse()
          {
            Success = false,
            ErrorMessage = logMessage,
            Request = request
          };
        }
        this.SendCommand(customConfiguration.StringValue, request.DeviceConfiguration);
        return new ExecuteCommandResponse()
        {
          Success = true,
          ErrorMessage = (string) null,
          Request = request
        };
      }
      catch (Exception ex)
      {
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Error, "Unable to open cashlogy back office: {0}", (object) null, ex);
        return new ExecuteCommandResponse()
        {
          Success = false,
          ErrorMessage = string.Format("Failed to open Cashlogy back office. {0}", (object) ex.Message),
          Request = request
        };
      }
    }

    private void InitializeSocket(PaymentGatewayDeviceConfiguration pgConfig)
    {
      try
      {
        if (!this._socketPool.ContainsKey(pgConfig.TerminalId) || this._socketPool[pgConfig.TerminalId] == null)
          this._socketPool[pgConfig.TerminalId] = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        else if (!this._socketPool[pgConfig.TerminalId].Connected)
        {
          this._socketPool[pgConfig.TerminalId].Close();
          this._socketPool[pgConfig.TerminalId].Dispose();
          this._socketPool[pgConfig.TerminalId] = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }
        if (this._socketPool[pgConfig.TerminalId].Connected)
          return;
        IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(pgConfig.TcpConfiguration.IpAddress), pgConfig.TcpConfiguration.IpPort.Value);
        this._socketPool[pgConfig.TerminalId].Connect((EndPoint) remoteEP);
      }
      catch (Exception ex)
      {
        throw new InvalidOperationException("Failed to connect to the Cashlogy device.", ex);
      }
    }

    private void DisposeSocket(PaymentGatewayDeviceConfiguration pgConfig)
    {
      if (!this._socketPool.ContainsKey(pgConfig.TerminalId) && this._socketPool[pgConfig.TerminalId] == null)
        return;
      if (this._socketPool[pgConfig.TerminalId].Connected)
        this._socketPool[pgConfig.TerminalId].Shutdown(SocketShutdown.Both);
      this._socketPool[pgConfig.TerminalId].Close();
      this._socketPool[pgConfig.TerminalId].Dispose();
      this._socketPool[pgConfig.TerminalId] = (Socket) null;
    }
  }
}
