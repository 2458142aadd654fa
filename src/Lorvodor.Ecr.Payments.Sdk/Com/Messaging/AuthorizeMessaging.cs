/*
 * Holds an authorization request and its response as plain objects that serialize to JSON with
 * Json.NET. The request constructor fills every nested object except DeviceConfiguration and
 * starts with an empty configuration array, so the configuration helpers can call ToList on it
 * straight away. Each Add*Config method copies the array to a list, appends one entry with only
 * its typed value set, and replaces the array, so an entry whose name already exists is added
 * again rather than replaced. SetPosConfigurationFromJson instead combines the parsed entries with
 * the existing ones by Name.
 */
using System;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com.Mapping;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Newtonsoft.Json;
using POS = Lorvodor.Ecr.Payments.Sdk.Com.Models.POS;
using PosCustomConfiguration = Lorvodor.Ecr.Payments.Sdk.Com.Models.PosCustomConfiguration;

namespace Lorvodor.Ecr.Payments.Sdk.Com.Messaging
{
    public class AuthorizeRequest
    {
        public AuthorizeRequest()
        {
            // Starts empty rather than null because every Add*Config method and the JSON merge
            // call ToList on this array first.
            PosCustomConfigurations = new PosCustomConfiguration[] {};
            ExtraInfo = new PaymentGatewayExtraInfo();
            POS = new POS();
            User= new User();
            Order = new Order();
        }
        public DateTime AccountingDate { get; set; }
        public POS POS { get; set; }
        public User User { get; set; }
        public Order Order { get; set; }
        public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }
        public PosCustomConfiguration[] PosCustomConfigurations { get; set; }
        public decimal AuthorizeAmount { get; set; }
        public bool OverrideEcrAuthorization { get; set; }
        public bool DccUseLocalCurrency { get; set; }
        public PaymentGatewayExtraInfo ExtraInfo { get; set; }
        public int EcrSequentialNumber { get; set; } = -1;

        public string SerializeToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        public void AddStringConfig(string configKey, string configValue)
        {
            // A new array is assigned on every call, so a caller still holding the old array
            // reference does not see the added entry.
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
        /// <summary>
        /// The DateTime constructor throws ArgumentOutOfRangeException for an impossible date, such
        /// as month 13 or February 30; omitted time parts make the date fall at midnight.
        /// </summary>
        public void SetAccountingDate(int year, int month, int day, int hour = 0, int minute = 0, int second = 0)
        {
            AccountingDate = new System.DateTime(year, month, day, hour, minute, second);
        }

        public bool SetPosConfigurationFromJson(string json)
        {
            try
            {
                // Parsing, mapping and merging all run inside the try, so an exception from any of
                // them returns false instead of propagating, and PosCustomConfigurations keeps its
                // old value because it is only assigned after the merge returns.
                var config = json.GetPosCustomConfigurationsFromJson()
                    .Select(c => ComMapper.MapToComModel(c))
                    .ToList();

                if (config != null)
                {
                    var train = PosCustomConfigurations.ToList();
                    // Existing entries are passed as the first list and the parsed entries as the
                    // second, matched on their Name property.
                    var merged = ListMerger.MergeByProperty(train, config, "Name");
                    PosCustomConfigurations = merged.ToArray();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class AuthorizeResponse
    {
        public int CurrentEcrSequentialNumber { get; set; } = -1;
        public PaymentGatewayTransaction PaymentGatewayTransaction { get; set; }
        public SaveOrderResult SaveOrderResult { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string SerializeToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
