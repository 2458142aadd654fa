/*
 * Holds the data for one cancel-transaction exchange as plain properties and turns it into JSON
 * with Newtonsoft.Json. A caller fills the request, can load the transaction from JSON, and can
 * add or merge custom configuration entries before calling SerializeToJson. The response holds the
 * outcome and serializes the same way. Each configuration change replaces the
 * PosCustomConfigurations array with a new one instead of editing it in place.
 */
using System;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com.Mapping;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Newtonsoft.Json;
using PosCustomConfiguration = Lorvodor.Ecr.Payments.Sdk.Com.Models.PosCustomConfiguration;

namespace Lorvodor.Ecr.Payments.Sdk.Com.Messaging
{
    public class CancelTransactionRequest
    {
        public CancelTransactionRequest()
        {
            // The constructor fills the nested objects and an empty configuration array, so the
            // Add*Config and merge methods can call ToList without a null check; AccountingDate
            // starts at the local clock time.
            DeviceConfiguration = new PaymentGatewayDeviceConfiguration();
            AccountingDate = DateTime.Now;
            POS = new POS();
            ExtraInfo = new PaymentGatewayExtraInfo();
            PosCustomConfigurations= new PosCustomConfiguration[] { };
        }
        public int EcrSequentialNumber { get; set; } = -1;
        public PaymentGatewayTransaction Transaction { get; set; }
        public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }
        public PosCustomConfiguration[] PosCustomConfigurations { get; set; }
        public DateTime AccountingDate { get; set; }
        public POS POS { get; set; }
        public int UserId { get; set; }
        public int? TerminalId { get; set; }
        public bool PrintOnOrderman { get; set; }
        public PaymentGatewayExtraInfo ExtraInfo { get; set; }

        public void SetTransactionFromJson(string transactionJson)
        {
            // A null string leaves any existing Transaction untouched. Malformed JSON makes
            // DeserializeObject throw, and unlike SetPosConfigurationFromJson this method does not
            // catch it.
            if (transactionJson != null)
            {
                Transaction = JsonConvert.DeserializeObject<PaymentGatewayTransaction>(transactionJson);
            }
        }

        public string SerializeToJson()
        {
            // Serializes every public property, including the nested objects and the configuration
            // array, with default Newtonsoft settings.
            return JsonConvert.SerializeObject(this);
        }

        public void AddStringConfig(string configKey, string configValue)
        {
            // The Add*Config methods never look for an existing Name, so two calls with the same
            // key leave two entries. Each call rebuilds the array, and a null
            // PosCustomConfigurations makes ToList throw.
            var lst = PosCustomConfigurations.ToList();
            var newConfig = new PosCustomConfiguration()
            {
                Name = configKey,
                StringValue = configValue
            };
            lst.Add(newConfig);

            PosCustomConfigurations = lst.ToArray();
        }

        public void AddDecimalConfig(string configKey, decimal configValue)
        {
            var lst = PosCustomConfigurations.ToList();
            var newConfig = new PosCustomConfiguration()
            {
                Name = configKey,
                DecimalValue = configValue
            };
            lst.Add(newConfig);

            PosCustomConfigurations = lst.ToArray();
        }

        public void AddBlobConfig(string configKey, byte[] configValue)
        {
            var lst = PosCustomConfigurations.ToList();
            var newConfig = new PosCustomConfiguration()
            {
                Name = configKey,
                Blob = configValue
            };
            lst.Add(newConfig);

            PosCustomConfigurations = lst.ToArray();
        }

        public void AddDateTimeConfig(string configKey, DateTime configValue)
        {
            var lst = PosCustomConfigurations.ToList();
            var newConfig = new PosCustomConfiguration()
            {
                Name = configKey,
                DateTimeValue = configValue
            };
            lst.Add(newConfig);

            PosCustomConfigurations = lst.ToArray();
        }

        public void SetAccountingDate(int year, int month, int day, int hour = 0, int minute = 0, int second = 0)
        {
            // The DateTime constructor throws ArgumentOutOfRangeException for impossible values,
            // for example month 13, or day 30 with month 2; the result has Kind Unspecified.
            AccountingDate = new DateTime(year, month, day, hour, minute, second);
        }

        public bool SetPosConfigurationFromJson(string json)
        {
            try
            {
                // Parses the JSON into configuration entries and maps each one to this namespace's
                // model; any exception here or in the merge is caught below.
                var config = json.GetPosCustomConfigurationsFromJson()
                    .Select(c => ComMapper.MapToComModel(c))
                    .ToList();

                if (config != null)
                {
                    var train = PosCustomConfigurations.ToList();
                    // ListMerger combines the existing list with the parsed one, keyed on the
                    // property named "Name", and the result replaces the array.
                    var merged = ListMerger.MergeByProperty(train, config, "Name");
                    PosCustomConfigurations = merged.ToArray();
                }

                return true;
            }
            catch (Exception)
            {
                // Failure is reported only through the return value. The array keeps what it held
                // before, because the assignment is the last step to run.
                return false;
            }
        }
    }

    public class CancelTransactionResponse
    {
        public int CurrentEcrSequentialNumber { get; set; } = -1;
        public PaymentGatewayTransaction PaymentGatewayTransaction { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string SerializeToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
