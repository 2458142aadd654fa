/*
 * Loyalty card details read from a Base64 string of UTF-8 JSON, with camelCase JSON names mapped
 * onto the properties.
 */
using Newtonsoft.Json;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOnlineCashless.Models
{
    public class LorvodorLoyaltyAdditionalData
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


        public static LorvodorLoyaltyAdditionalData FromEncryptedJson(string base64Json)
        {
            // Decoding runs outside the try, so invalid Base64 or a null argument throws, while
            // only malformed JSON returns null.
            var json = global::System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64Json));

            try
            {
                // A JSON literal null also yields null, and JSON fields with no matching property
                // are ignored by default.
                return JsonConvert.DeserializeObject<LorvodorLoyaltyAdditionalData>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
