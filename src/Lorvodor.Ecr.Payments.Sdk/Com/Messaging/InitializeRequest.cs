/*
 * Builds an initialization payload of a terminal id, a device configuration and named custom
 * settings, and serializes it to JSON with Newtonsoft. Each Add method copies the settings array
 * to a list, appends one entry holding a single kind of value, and stores a new array.
 * SetPosConfigurationFromJson parses settings from JSON, maps them to this namespace's model, and
 * merges them into the array through ListMerger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com.Mapping;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Com.Messaging
{
    public class InitializeRequest
    {
        public int TerminalId { get; set; }
        public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }
        public PosCustomConfiguration[] PosCustomConfigurations { get; set; }


        /// <summary>
        /// Without these defaults the first Add call would throw, because ToList cannot run on a
        /// null array.
        /// </summary>
        public InitializeRequest()
        {
            this.DeviceConfiguration = new PaymentGatewayDeviceConfiguration();
            this.PosCustomConfigurations = new PosCustomConfiguration[0];
        }
        public string SerializeToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Does not check for an existing Name, so calling twice with the same key leaves two
        /// entries.
        /// </summary>
        public void AddStringConfig(string configKey, string configValue)
        {
            List<PosCustomConfiguration> list = PosCustomConfigurations.ToList();
            PosCustomConfiguration item = new PosCustomConfiguration() { Name = configKey, StringValue = configValue };
            list.Add(item);
            this.PosCustomConfigurations = list.ToArray();
        }
        public void AddDecimalConfig(string configKey, decimal configValue)
        {
            List<PosCustomConfiguration> list = PosCustomConfigurations.ToList();
            PosCustomConfiguration item = new PosCustomConfiguration() { Name = configKey, DecimalValue = configValue };
            list.Add(item);
            this.PosCustomConfigurations = list.ToArray();
        }
        public void AddBlobConfig(string configKey, byte[] configValue)
        {
            List<PosCustomConfiguration> list = PosCustomConfigurations.ToList();
            PosCustomConfiguration item = new PosCustomConfiguration() { Name = configKey, Blob = configValue };
            list.Add(item);
            this.PosCustomConfigurations = list.ToArray();
        }
        public void AddDateTimeConfig(string configKey, DateTime configValue)
        {
            List<PosCustomConfiguration> list = PosCustomConfigurations.ToList();
            PosCustomConfiguration item = new PosCustomConfiguration() { Name = configKey, DateTimeValue = configValue };
            list.Add(item);
            this.PosCustomConfigurations = list.ToArray();
        }


        public bool SetPosConfigurationFromJson(string json)
        {
            try
            {

                // A null result from the JSON helper makes Select throw, and the catch turns that
                // into false.
                List<PosCustomConfiguration> posCustomConfigurations = json.GetPosCustomConfigurationsFromJson().Select<Sdk.Models.PosCustomConfiguration, PosCustomConfiguration>(c => ComMapper.MapToComModel(c)).ToList();

                if (posCustomConfigurations != null)
                {
                    // Current entries go first and the parsed list second; ListMerger decides how
                    // a shared Name is settled.
                    List<PosCustomConfiguration> list = ListMerger.MergeByProperty<PosCustomConfiguration>(PosCustomConfigurations.ToList(), posCustomConfigurations, "Name");
                    this.PosCustomConfigurations = list.ToArray();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
