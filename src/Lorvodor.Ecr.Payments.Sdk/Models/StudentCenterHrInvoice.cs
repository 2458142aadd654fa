/*
 * Maps a JSON invoice header together with its list of RacunProduct lines, and every JSON key
 * equals its property name. Totals arrive as strings, and each has a decimal view that is excluded
 * from serialization and parsed again on every read.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Globalization;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class StudentCenterHrInvoice
    {
        [JsonProperty("UstanovaNaziv")]
        public string UstanovaNaziv { get; set; }

        [JsonProperty("UstanovaAdresa")]
        public string UstanovaAdresa { get; set; }

        [JsonProperty("UstanovaOIB")]
        public string UstanovaOIB { get; set; }

        /// <summary>
        /// The invoice number is the only integer field, while the date and time stay a raw string
        /// that nothing here parses.
        /// </summary>
        [JsonProperty("BrRacuna")]
        public int BrRacuna { get; set; }

        [JsonProperty("RestoranNaziv")]
        public string RestoranNaziv { get; set; }

        [JsonProperty("RestoranAdresa")]
        public string RestoranAdresa { get; set; }
        /// <summary>
        /// Naziv subjekta svih kasa/pojedinačne kase, prema FINA WSDL-u
        /// </summary>
        [JsonProperty("BlagajnaNaziv")]
        public string BlagajnaNaziv { get; set; }
        [JsonProperty("DatumVrijemeRacuna")]
        public string DatumVrijemeRacuna { get; set; }
        /// <summary>
        /// 2 decimale
        /// </summary>
        [JsonProperty("UkupniIznosSubvencije")]
        public string UkupniIznosSubvencije { get; set; }
        /// <summary>
        /// Parsing uses the invariant culture, so "3.20" gives 3.20, while a comma is taken as a
        /// group separator and "3,20" yields 320. Null throws ArgumentNullException and an empty or
        /// non-numeric string throws FormatException. Every decimal view below behaves the same.
        /// </summary>
        [JsonIgnore]
        public decimal UkupniIznosSubvencijeDecimal
        {
            get
            {
                return decimal.Parse(UkupniIznosSubvencije, CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// 2 decimale
        /// </summary>
        [JsonProperty("UkupniIznosZaPlatiti")]
        public string UkupniIznosZaPlatiti { get; set; }
        [JsonIgnore]
        public decimal UkupniIznosZaPlatitiDecimal
        {
            get
            {
                return decimal.Parse(UkupniIznosZaPlatiti, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// 2 decimale
        /// </summary>
        [JsonProperty("UkupniIznosPoreza")]
        public string UkupniIznosPoreza { get; set; }
        [JsonIgnore]
        public decimal UkupniIznosPorezaDecimal
        {
            get
            {
                return decimal.Parse(UkupniIznosPoreza, CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Preostalo pravo na subvenciju
        /// </summary>
        [JsonProperty("PreostaloSubvencije")]
        public string PreostaloSubvencije { get; set; }

        [JsonIgnore]
        public decimal PreostaloSubvencijeDecimal
        {
            get
            {
                return decimal.Parse(PreostaloSubvencije, CultureInfo.InvariantCulture);
            }
        }
        [JsonProperty("PorukaNaRacunu")]
        public string PorukaNaRacunu { get; set; }
        [JsonProperty("ObveznikPDV")]
        public bool ObveznikPDV { get; set; }
        [JsonProperty("ObveznikFiskalizacije")]
        public bool ObveznikFiskalizacije { get; set; }
        [JsonProperty("Djelatnik")]
        public string Djelatnik { get; set; }
        /// <summary>
        /// Lines are deserialized as RacunProduct, so their string amounts are parsed only when
        /// their decimal views are read; a missing JSON key leaves this list null.
        /// </summary>
        [JsonProperty("Artikli")]
        public List<RacunProduct> Artikli { get; set; }
    }
}
