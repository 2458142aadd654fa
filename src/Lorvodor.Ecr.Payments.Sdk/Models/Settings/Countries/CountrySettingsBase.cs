/*
 * Abstract base for per-country settings. It stores currency names and ISO 4217 codes as settable
 * properties. Each subclass implements currency lookups that take an optional accounting date,
 * tax-number checks, fiscalization messages, and invoice-number formatting and parsing. Because
 * the stored fields and the getters are separate members, a subclass may return something other
 * than the matching property or throw instead.
 */
using System;
using System.Resources;

namespace Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries
{
    public abstract class CountrySettingsBase
    {
        public string Code { get; set; }
        //primary
        public string Valuta { get; set; }
        public string SecondaryValute { get; set; }
        public string ValutaEuro { get; set; }
        public string ValutaISO4217 { get; set; }
        public string SecondaryValutaISO4217 { get; set; }
        public string NumericalValutaISO4217 { get; set; }
        public string NumericalSecondaryValutaISO4217 { get; set; }

        public abstract string GetValute(DateTime? accuntingDate = default);
        public abstract string GetSecondaryValute(DateTime? accuntingDate = default);
        public abstract string GetValuteISO4217(DateTime? accuntingDate = default);
        public abstract string GetNumericalValuteISO4217(DateTime? accuntingDate = default);
        public abstract bool UserTaxValidate(string userTaxNumber);
        public abstract bool TaxValidate(string taxNumber, bool DoNotValidate = false);
        public abstract string GetLastErrorPosMessage(int unfiscalizedCount, string fiscalizationErrorMessage);
        public abstract string GetUnfiscalizedTipsMessage(int unfiscalizedCount);
        public abstract string FormatInvoiceNumber(string invoiceNumber, string locationLabel, string posOrdinal);
        public abstract string InvoiceNumberFromRegex(string logDescription);

        /// <summary>
        /// Resolves the type by name with Type.GetType and uses that same name as the resource base
        /// name. If the type cannot be found, GetType returns null and reading .Assembly throws. A
        /// new ResourceManager is created on each call.
        /// </summary>
        protected global::System.Resources.ResourceManager GetResourceManager(string name)
        {
            global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager(name, global::System.Type.GetType(name).Assembly);
            return temp;
        }

    }
}
