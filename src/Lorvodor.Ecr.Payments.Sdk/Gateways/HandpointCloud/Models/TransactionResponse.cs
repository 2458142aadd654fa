namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models
{
    /// <summary>
    /// Amount fields are non-nullable ints, so a missing key reads as 0 and can't be told from a
    /// real zero.
    /// </summary>
    public class TransactionResponse
    {
        public string aid { get; set; }

        //authorisationCode
        public string arc { get; set; }
        /// <summary>
        /// Held apart from arc; nothing here copies one into the other.
        /// </summary>
        public string authorisationCode { get; set; }

        /// <summary>
        /// Typed as object so any JSON shape fits; check the runtime type before use.
        /// </summary>
        public object balance { get; set; }

        public string budgetNumber { get; set; }

        public string cardEntryType { get; set; }

        public string cardLanguagePreference { get; set; }

        //Ime šeme
        public string cardSchemeName { get; set; }

        //cardToken
        public string cardToken { get; set; }

        //chipTransactionReport
        public string chipTransactionReport { get; set; }

        //currency
        public string currency { get; set; }

        //receipt
        public string customerReceipt { get; set; }

        //Customer reference
        public string customerReference { get; set; }

        //device status
        public DeviceStatus deviceStatus { get; set; }

        //dueAmount	such amount still has to be paid using another payment method
        public int dueAmount { get; set; }

        //error message
        public string errorMessage { get; set; }

        /// <summary>
        /// A string, so a value like "0527" keeps its leading zero.
        /// </summary>
        public string expiryDateMMYY { get; set; }
        public string finStatus { get; set; }

        //IAD	
        public string iad { get; set; }

        //Issuer response code
        public string issuerResponseCode { get; set; }

        //broj kartice
        public string maskedCardNumber { get; set; }

        //adresa merchanta
        public string merchantAddress { get; set; }

        //Naziv merchanta	
        public string merchantName { get; set; }

        //receipt
        public string merchantReceipt { get; set; }

        //MID
        public string mid { get; set; }

        public string originalEFTTransactionID { get; set; }

        //PaymentScenario	
        public string paymentScenario { get; set; }

        //RRN	
        public string rrn { get; set; }

        //URL sa ispisanim potpisom
        public string signatureUrl { get; set; }

        //ispis iz aplikacije
        public string statusMessage { get; set; }

        //Naziv brenda ili sheme
        public string tenderType { get; set; }

        //TID	
        public string tid { get; set; }

        //Iznos  tipa	
        public int tipAmount { get; set; }

        //Iznos transakcije	
        public int totalAmount { get; set; }

        //TransactionID	
        public string transactionID { get; set; }

        //Transaction status information	
        public string tsi { get; set; }

        //Transaction verification result	
        public string tvr { get; set; }

        //Vrsta transakcije	
        public string type { get; set; }

        //Broj kartice
        public string unMaskedPan { get; set; }

        //Način na koji se potvrđuje transakcija
        public string verificationMethod { get; set; }

        //ime
        public string cardHolderName { get; set; }

        //Reference transakcije koja se šalje prije slanja tx na terminal
        public string transactionReference { get; set; }

        /// <summary>
        /// Declared long, so a timestamp beyond the int range still fits.
        /// </summary>
        public long efttimestamp { get; set; }
        /// <summary>
        /// Separate from transactionID and originalEFTTransactionID; each maps its own key.
        /// </summary>
        public string efttransactionID { get; set; }
        public int requestedAmount { get; set; }
        /// <summary>
        /// Decimal rather than int, so fractional percentages such as 12.5 survive.
        /// </summary>
        public decimal tipPercentage { get; set; }
        /// <summary>
        /// Non-nullable, so an absent flag reads as false.
        /// </summary>
        public bool recoveredTransaction { get; set; }
    }
}
