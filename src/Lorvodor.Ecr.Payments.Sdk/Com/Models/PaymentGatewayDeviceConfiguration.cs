/*
 * Connection and login settings for a payment terminal, grouped into serial-port fields and TCP
 * fields next to the interface and gateway type.
 */
using System.IO.Ports;
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Com.Models
{
	public class PaymentGatewayDeviceConfiguration
	{
		public string DeviceId { get; set; }
		public int TerminalId { get; set; }
		public PaymentGatewayInterfaceType InterfaceType { get; set; }
		public PaymentGatewayType PaymentGatewayType { get; set; }

		public string Cashier { get; set; }
		public string CashierPassword { get; set; }

		public int SerialDeviceComPort { get; set; }
		/// <summary>
		/// Parity and stop bits are plain booleans here, unlike the richer Parity and StopBits
		/// enums of System.IO.Ports; only the handshake uses that namespace's type directly.
		/// </summary>
		public bool SerialDeviceParity { get; set; }
		public int SerialDeviceDataBits { get; set; }
		public int SerialDeviceBaudRate { get; set; }
		public bool SerialDeviceStopBit { get; set; }
		public Handshake SerialDeviceHandshake { get; set; }

		public string TcpDeviceIpAddress { get; set; }
		public int TcpDeviceIpPort { get; set; }
	}
}
