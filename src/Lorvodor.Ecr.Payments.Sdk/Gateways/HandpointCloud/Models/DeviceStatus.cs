/*
 * String-typed device status fields, deserialized as the deviceStatus part of a
 * TransactionResponse. They bind by property name, since no attributes rename them.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models
{
    public class DeviceStatus
    {
        public string applicationName { get; set; }
        public string applicationVersion { get; set; }
        public string batteryCharging { get; set; }
        public string batteryStatus { get; set; }
        public string batterymV { get; set; }
        public string bluetoothName { get; set; }
        public string externalPower { get; set; }
        public string serialNumber { get; set; }
        public string statusMessage { get; set; }
    }
}
