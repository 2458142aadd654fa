/*
 * Checks parts of the SDK that run without a terminal: the gateway catalogue JSON, the refusal of
 * a gateway type that has no class, currency lookup by country and date, and typed reading of POS
 * configuration JSON.
 */
using System;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using Newtonsoft.Json.Linq;
using Xunit;

// The stand-ins listen on fixed loopback ports and some jobs wait on timeouts: run one test class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    public class CoreTests
    {
        [Fact]
        public void Catalogue_lists_every_gateway_with_its_capabilities()
        {
            var catalogue = JArray.Parse(new ComPaymentGatewayAdapter().GetPaymentGatewaysInfoJson());

            // The catalogue has one JSON entry per SupportedPaymentGateways entry, and each entry
            // is found by its numeric Type.
            Assert.Equal(SupportedPaymentGateways.PaymentGateways.Count, catalogue.Count);
            var ikb = catalogue.Single(g => (int)g["Type"] == (int)PaymentGatewayType.ZalsatecIKB);
            Assert.Equal("Zalsatec IKB", (string)ikb["Name"]);
            Assert.True((bool)ikb["HasSeparateSlipForMerchant"]);
            Assert.True((bool)ikb["TipSupported"]);
            Assert.Equal(9999, (int)ikb["SequentialNumberMaxValue"]);
        }

        [Fact]
        public void Type_without_gateway_class_is_refused()
        {
            var adapter = new ComPaymentGatewayAdapter();

            // MstartCashless is a known type without a gateway class. SetPaymentGateway throws
            // NotSupportedException, and afterwards the adapter returns null info JSON.
            Assert.Throws<NotSupportedException>(() => adapter.SetPaymentGateway(PaymentGatewayType.MstartCashless, "HR", false));
            Assert.Null(adapter.GetPaymentGatewayInfoJson());
        }

        [Fact]
        public void Croatia_changes_currency_on_euro_day()
        {
            var hr = CountrySettingsFactory.GetCountrySettings("HR");

            // The currency follows the date passed in: the day before the switch gives HRK and
            // 191, and the switch day gives EUR and 978. Without a date, FBIH gives BAM.
            Assert.Equal("HRK", hr.GetValuteISO4217(new DateTime(2022, 12, 31)));
            Assert.Equal("191", hr.GetNumericalValuteISO4217(new DateTime(2022, 12, 31)));
            Assert.Equal("EUR", hr.GetValuteISO4217(new DateTime(2023, 1, 1)));
            Assert.Equal("978", hr.GetNumericalValuteISO4217(new DateTime(2023, 1, 1)));
            Assert.Equal("BAM", CountrySettingsFactory.GetCountrySettings("FBIH").GetValuteISO4217());
        }

        [Fact]
        public void Unknown_country_is_refused()
        {
            Assert.Equal("Country code is not supported", Assert.Throws<Exception>(() => CountrySettingsFactory.GetCountrySettings("XX")).Message);
        }

        [Fact]
        public void Pos_configuration_json_becomes_typed_values()
        {
            var request = new AuthorizeRequest();

            // Each property of the JSON object becomes a custom configuration. The typed getters
            // turn numbers into decimals (30 becomes 30m). For a missing name they return null, or
            // the given default of true.
            Assert.True(request.SetPosConfigurationFromJson("{\"Ip\":\"127.0.0.1\",\"Timeout\":30,\"Tip\":true,\"Rate\":1.5}"));
            var configs = request.PosCustomConfigurations.Select(Com.Mapping.ComMapper.MapToModel).ToList();

            Assert.Equal("127.0.0.1", configs.GetStringValue("Ip"));
            Assert.Equal(30m, configs.GetDecimalValue("Timeout"));
            Assert.True(configs.GetBoolValue("Tip"));
            Assert.Equal(1.5m, configs.GetDecimalValue("Rate"));
            Assert.Null(configs.GetStringValue("Missing"));
            Assert.True(configs.GetBoolValue("Missing", true));
        }
    }
}
