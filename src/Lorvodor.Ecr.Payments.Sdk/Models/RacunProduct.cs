/*
 * Maps one line item of a JSON invoice, keeping each amount as the string found in the JSON and
 * exposing it again through a read-only decimal property. The decimal properties are marked
 * JsonIgnore, so they never appear in serialized output and only the string fields round-trip.
 */
using Newtonsoft.Json;
using System.Globalization;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class RacunProduct
    {
        [JsonProperty("SifraArtikla")]
        public int SifraArtikla { get; set; }
        [JsonProperty("NazivArtikla")]
        public string NazivArtikla { get; set; }
        /// <summary>
        /// The quantity is a plain int, unlike the amounts, which are strings with a decimal view
        /// beside them.
        /// </summary>
        [JsonProperty("KolicinaArtikla")]
        public int KolicinaArtikla { get; set; }
        [JsonProperty("CijenaArtikla")]
        public string CijenaArtikla { get; set; }
        /// <summary>
        /// Parses on every read with the invariant culture, so a dot is the decimal separator and
        /// "12.50" gives 12.50 on any machine; a comma counts as a group separator, so "12,50"
        /// yields 1250. A null string throws ArgumentNullException and an empty or non-numeric one
        /// throws FormatException. Every decimal view below follows the same rule.
        /// </summary>
        [JsonIgnore]
        public decimal CijenaArtiklaDecimal
        {
            get
            {
                return decimal.Parse(CijenaArtikla, CultureInfo.InvariantCulture);
            }
        }
        [JsonProperty("SubvencijaArtikla")]
        public string SubvencijaArtikla { get; set; }
        [JsonIgnore]
        public decimal SubvencijaArtiklaDecimal
        {
            get
            {
                return decimal.Parse(SubvencijaArtikla, CultureInfo.InvariantCulture);
            }
        }

        [JsonProperty("ZaPlatiti")]
        public string ZaPlatiti { get; set; }
        [JsonIgnore]
        public decimal ZaPlatitiDecimal
        {
            get
            {
                return decimal.Parse(ZaPlatiti, CultureInfo.InvariantCulture);
            }
        }
        [JsonProperty("PdvIznos")]
        public string PdvIznos { get; set; }
        [JsonIgnore]
        public decimal PdvIznosDecimal
        {
            get
            {
                return decimal.Parse(PdvIznos, CultureInfo.InvariantCulture);
            }
        }
        [JsonProperty("StopaPoreza")]
        public string StopaPoreza { get; set; }
        [JsonIgnore]
        public decimal StopaPorezaDecimal
        {
            get
            {
                return decimal.Parse(StopaPoreza, CultureInfo.InvariantCulture);
            }
        }
        [JsonProperty("PostoParticipacije")]
        public string PostoParticipacije { get; set; }
        [JsonIgnore]
        public decimal PostoParticipacijeDecimal
        {
            get
            {
                return decimal.Parse(PostoParticipacije, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Nothing ties this string to the unit price times the quantity; each decimal view only
        /// parses its own string.
        /// </summary>
        [JsonProperty("CijenaArtiklaSKolicinom")]
        public string CijenaArtiklaSKolicinom { get; set; }
        [JsonIgnore]
        public decimal CijenaArtiklaSKolicinomDecimal
        {
            get
            {
                return decimal.Parse(CijenaArtiklaSKolicinom, CultureInfo.InvariantCulture);
            }
        }

      
    }
}
