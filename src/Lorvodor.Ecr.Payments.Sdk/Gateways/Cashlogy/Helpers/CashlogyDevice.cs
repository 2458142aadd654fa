/*
 * Holds the TCP connections to Cashlogy devices and runs the text command exchange with them, as
 * one process-wide singleton shared by every gateway instance. Sockets are pooled per TerminalId;
 * InitializeSocket opens them on first use, and only Close tears them down through DisposeSocket.
 * Each public entry point first stores the caller's logger in a field, then goes through
 * SendCommand. SendCommand writes an ASCII command and reads one reply; if the device reports it
 * is not initialized, it runs the init command and retries once. The private constructor fixes the
 * currency to EUR.
 */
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
    /// <summary>
    /// Keyed by TerminalId. An entry may be null after DisposeSocket, and InitializeSocket treats
    /// that the same as a missing key.
    /// </summary>
    private Dictionary<int, Socket> _socketPool = new Dictionary<int, Socket>();
    private static readonly CashlogyDevice _instance = new CashlogyDevice();
    /// <summary>
    /// Overwritten on every public call through LoggerInit, so all later calls log through
    /// whichever logger was stored last.
    /// </summary>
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

    /// <summary>
    /// The deviceInitializationExecuted flag bounds recursion. A first attempt that gets an ILLEGAL
    /// reply triggers Initialize and one resend with the flag set. Initialize sends its own
    /// commands with the flag set, so its replies never start another initialization.
    /// </summary>
    private string SendCommand(
      string command,
      PaymentGatewayDeviceConfiguration pgConfig,
      bool deviceInitializationExecuted = false)
    {
      if (this._logger != null)
        this._logger(EcrSdkLogLevel.Information, "CashlogyDevice.SendCommand", null, null);
      this.InitializeSocket(pgConfig);
      byte[] bytes = Encoding.ASCII.GetBytes(command);
      if (this._logger != null)
        this._logger(EcrSdkLogLevel.Information, string.Format("Sending command: {0} to TerminalId {1}", command, pgConfig.TerminalId), null, null);
      this._socketPool[pgConfig.TerminalId].Send(bytes);
      // Reads a single Receive of at most 50 bytes and treats whatever arrives in that one read as
      // the whole reply. An empty read throws, so an empty string is never returned.
      byte[] buffer = new byte[50];
      int received = this._socketPool[pgConfig.TerminalId].Receive(buffer);
      string response = Encoding.Default.GetString(buffer, 0, received);
      if (response.IsNullOrEmpty())
      {
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Information, string.Format("No response from Cashlogy device on TerminalId {0}", pgConfig.TerminalId), null, null);
        throw new Exception(string.Format("Nema odgovora od Cashlogy uređaja"));
      }
      if (this._logger != null)
        this._logger(EcrSdkLogLevel.Information, string.Format("Response: {0} from TerminalId {1}", response, pgConfig.TerminalId), null, null);
      // A reply containing ILLEGAL is taken to mean the device is uninitialized. If initialization
      // does not return a "#0#" reply, the original ILLEGAL reply is returned to the caller.
      if (!deviceInitializationExecuted && response.Contains("ILLEGAL"))
      {
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Information, string.Format("Device on TerminalId {0} not initialized", pgConfig.TerminalId), null, null);
        string initializeResponse = this.Initialize(pgConfig);
        if (!initializeResponse.IsNullOrEmpty() && initializeResponse.StartsWith("#0#"))
          return this.SendCommand(command, pgConfig, true);
      }
      return response;
    }

    /// <summary>
    /// The logger is stored before the null check, so a null logger both clears the field and
    /// throws.
    /// </summary>
    private void LoggerInit(EcrSdkLogFactory logger)
    {
      this._logger = logger;
      if (this._logger == null)
        throw new Exception("Unable to load logger for CashlogyDevice");
    }

    /// <summary>
    /// Reports success with the device's initialization reply carried in ErrorMessage. It reports
    /// failure when the private Initialize returns null.
    /// </summary>
    public ExecuteCommandResponse Initialize(EcrSdkLogFactory logger, ExecuteCommandRequest request)
    {
      this.LoggerInit(logger);
      string initializeResponse = this.Initialize(request.DeviceConfiguration);
      if (initializeResponse.IsNullOrEmpty())
        return new ExecuteCommandResponse()
        {
          Success = false,
          ErrorMessage = "Failed to initialize Cashlogy device",
          Request = request
        };
      return new ExecuteCommandResponse()
      {
        Success = true,
        ErrorMessage = initializeResponse,
        Request = request
      };
    }

    /// <summary>
    /// Sends the init command up to four times (index 0 through 3) and returns the first reply
    /// starting with "#0#". After each unsuccessful attempt, including the last, it sleeps 2
    /// seconds, about 8 seconds in all. An exception ends the attempts at once, is logged, and
    /// becomes a null result instead of propagating.
    /// </summary>
    private string Initialize(PaymentGatewayDeviceConfiguration pgConfig)
    {
      if (this._logger != null)
        this._logger(EcrSdkLogLevel.Information, "CashlogyDevice.Initialize", null, null);
      try
      {
        string response = null;
        for (int index = 0; index <= 3; ++index)
        {
          response = this.SendCommand(initCommand, pgConfig, true);
          if (!response.IsNullOrEmpty() && response.StartsWith("#0#"))
          {
            if (this._logger != null)
              this._logger(EcrSdkLogLevel.Information, "Device initialized", null, null);
            return response;
          }
          Thread.Sleep(2000);
        }
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Information, "Failed to initialize device", null, null);
      }
      catch (Exception ex)
      {
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Error, "Unable to initialize cashlogy device: {0}", null, ex);
      }
      return null;
    }

    /// <summary>
    /// The terminal's socket is disposed in finally whether or not the close command succeeds, so
    /// the next command to that terminal opens a fresh connection.
    /// </summary>
    public ExecuteCommandResponse Close(EcrSdkLogFactory logger, ExecuteCommandRequest request)
    {
      this.LoggerInit(logger);
      if (this._logger != null)
        this._logger(EcrSdkLogLevel.Information, "CashlogyDevice.Close", null, null);
      try
      {
        this.SendCommand(closeCommand, request.DeviceConfiguration);
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Information, "Device closed", null, null);
        return new ExecuteCommandResponse()
        {
          Success = true,
          ErrorMessage = null,
          Request = request
        };
      }
      catch (Exception ex)
      {
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Error, "Unable to Close cashlogy device: {0}", null, ex);
        return new ExecuteCommandResponse()
        {
          Success = false,
          ErrorMessage = string.Format("Failed to close Cashlogy device. {0}", ex.Message),
          Request = request
        };
      }
      finally
      {
        this.DisposeSocket(request.DeviceConfiguration);
      }
    }

    /// <summary>
    /// Returns the raw device reply. Exceptions from the connection or from the request's command
    /// getter propagate to the gateway, which catches them.
    /// </summary>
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

    /// <summary>
    /// The back-office command is read verbatim from the POS custom configuration named
    /// Cashlogy.BackOffice, not built in code. The device reply is discarded, so success only means
    /// the command was sent and a non-empty reply arrived.
    /// </summary>
    public ExecuteCommandResponse OpenBackOffice(EcrSdkLogFactory logger, ExecuteCommandRequest request)
    {
      this.LoggerInit(logger);
      if (this._logger != null)
        this._logger(EcrSdkLogLevel.Information, "CashlogyDevice.OpenBackOffice", null, null);
      try
      {
        PosCustomConfiguration customConfiguration = request.PosCustomConfigurations.FirstOrDefault(x => x.Name == CashlogyBackOfficeConfigName);
        if (customConfiguration == null || customConfiguration.StringValue.IsNullOrEmpty())
        {
          string logMessage = "Unable to read Cashlogy back office command from Custom Config";
          if (this._logger != null)
            this._logger(EcrSdkLogLevel.Error, logMessage, null, null);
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
          ErrorMessage = null,
          Request = request
        };
      }
      catch (Exception ex)
      {
        if (this._logger != null)
          this._logger(EcrSdkLogLevel.Error, "Unable to open cashlogy back office: {0}", null, ex);
        return new ExecuteCommandResponse()
        {
          Success = false,
          ErrorMessage = string.Format("Failed to open Cashlogy back office. {0}", ex.Message),
          Request = request
        };
      }
    }

    /// <summary>
    /// A missing or null entry gets a new socket, a disconnected one is closed, disposed and
    /// replaced, and a connected one is reused without reconnecting. Any failure, such as an
    /// unparsable IP address or a port with no value, is rethrown as InvalidOperationException with
    /// the original exception inside.
    /// </summary>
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
        this._socketPool[pgConfig.TerminalId].Connect(remoteEP);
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
      // The entry is set to null rather than removed, and InitializeSocket responds to that by
      // creating a new socket on the next command.
      if (this._socketPool[pgConfig.TerminalId].Connected)
        this._socketPool[pgConfig.TerminalId].Shutdown(SocketShutdown.Both);
      this._socketPool[pgConfig.TerminalId].Close();
      this._socketPool[pgConfig.TerminalId].Dispose();
      this._socketPool[pgConfig.TerminalId] = null;
    }
  }
}
