/*
 * Holds the serial-port settings for one device: port number, parity and stop-bit flags, data
 * bits, baud rate and handshake mode.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
	public class DeviceSerialConfiguration
	{
		public int ComPort { get; set; }
		public bool Parity { get; set; }
		public int DataBits { get; set; }
		public int BaudRate { get; set; }
		public bool StopBit { get; set; }
		public System.IO.Ports.Handshake Handshake { get; set; }

		public DeviceSerialConfiguration() { }

		/// <summary>
		/// Handshake defaults to Handshake.None when omitted; no value is range-checked before it
		/// is stored.
		/// </summary>
		public DeviceSerialConfiguration(int comPort, bool parity, int dataBits, int baudRate, bool stopBit, System.IO.Ports.Handshake handshake = System.IO.Ports.Handshake.None) {
			ComPort = comPort;
			Parity = parity;
			DataBits = dataBits;
			BaudRate = baudRate;
			StopBit = stopBit;
			Handshake = handshake;

		}

	}
}
