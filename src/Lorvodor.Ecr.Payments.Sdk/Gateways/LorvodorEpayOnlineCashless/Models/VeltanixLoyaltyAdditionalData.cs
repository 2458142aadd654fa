/*
 * Holds loyalty card details read from a Base64-encoded UTF-8 JSON payload, with each property
 * mapped to its camelCase JSON key.
 */
using Newtonsoft.Json;
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOnlineCashless.Models
{

    public class VeltanixLoyaltyAdditionalData
    {
        [JsonProperty("cardType")]
        public string CardType { get; set; }
        [JsonProperty("issuedAtStore")]
        public string IssuedAtStore { get; set; }
        [JsonProperty("activatedAtStore")]
        public string ActivatedAtStore { get; set; }
        [JsonProperty("customerVat")]
        public string CustomerVat { get; set; }

        [JsonProperty("customerCode")]
        public string CustomerCode { get; set; }


        public static VeltanixLoyaltyAdditionalData FromEncryptedJson(string base64Json)
        {
            // Decoding happens outside the try, so a null or non-Base64 input throws instead of
            // returning null.
            var json = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(base64Json));
            //need to catch exception becouse json paring may not match All fields
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<VeltanixLoyaltyAdditionalData>(json);

            }
            catch (System.Exception)
            {
                // Any deserialization failure, such as malformed JSON, yields null, so callers
                // must check the result.
                return null;
            }
        }

    }
}
