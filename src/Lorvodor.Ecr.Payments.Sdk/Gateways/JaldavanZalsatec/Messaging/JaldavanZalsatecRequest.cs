 using System;
 using System.Linq;
 using Lorvodor.Ecr.Payments.Sdk.Attributes;
 using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Helpers;
 using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;

 namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging
 {
     /// <summary>
     /// Message from the point of sale to the ECR controller, Identifier = “00”
     /// Max 152 Bytes
     /// </summary>
     /// <remarks>
     /// Imported from Jaldavan Zalsatec's EFT 1.0 Protocol specification
     /// </remarks>
     public class JaldavanZalsatecRequest
     {
         #region Constructors

         /// <summary>
         /// Currency and exponent are fixed here from countryCode, so a different country needs a
         /// new instance. SequentialNumber, TransactionType and the amounts are left unset for the
         /// caller.
         /// </summary>
         public JaldavanZalsatecRequest(string countryCode)
         {
             // Identifier has a private setter, so "00" stays fixed for the life of the request.
             this.Identifier = "00";
             this.TerminalID = "00";
             this.SourceID = "00";
             CountrySettingsBase cs = CountrySettingsFactory.GetCountrySettings(countryCode);
             // This is the numeric ISO 4217 currency code taken from the country settings.
             this.AmountCurrency = cs.GetNumericalValuteISO4217();
             // Only the settings code "SLO" gets exponent "+0", and every other country gets "+2".
             // With "+2" an amount of "1250" reads as 12.50, and with "+0" it reads as 1250.
             if (cs.Code == "SLO")
             {
                this.AmountExponent = "+0";
             }
             else
             {
                 this.AmountExponent = "+2";
             }
             // These are only defaults. Ordinals 1–7 are fixed-width, 2+2+2+4+2+1+2 = 15
             // characters, while ordinals 8 onward set no length and take the attribute defaults.
             this.PrinterFlag = "0";
             this.CashierID = "00";
         }

         #endregion Constructors

         #region Properties

        /// <summary>
        /// Identifier, min=max=length=2
        /// </summary>
        [EcrField(Ordinal = 1, Length = 2, UseFieldSeparator = false)]
         public String Identifier { get; private set; }

         /// <summary>
         /// Terminal Identificator, min=max=length=2
         /// </summary>
         [EcrField(Ordinal = 2, Length = 2, UseFieldSeparator = false)]
         public String TerminalID { get; set; }

         /// <summary>
         /// Source Identificator, min=max=length=2
         /// </summary>
         [EcrField(Ordinal = 3, Length = 2, UseFieldSeparator = false)]
         public String SourceID { get; set; }

         /// <summary>
         /// Free field provided from source, min=max=length=4
         /// </summary>
         [EcrField(Ordinal = 4, Length = 4, UseFieldSeparator = false, PadLeft = true, LeftPaddingCharacter = '0')]
         public String SequentialNumber { get; set; }

         /// <summary>
         /// Transaction type, min=max=length=2
         /// </summary>
         [EcrField(Ordinal = 5, Length = 2, UseFieldSeparator = false)]
         public String TransactionType { get; set; }

         /// <summary>
         /// Printer flag, min=max=length=1
         /// </summary>
         [EcrField(Ordinal = 6, Length = 1, UseFieldSeparator = false)]
         public String PrinterFlag { get; set; }

         /// <summary>
         /// Cashier ID, min=max=length=2
         /// </summary>
         [EcrField(Ordinal = 7, Length = 2, UseFieldSeparator = false)]
         public String CashierID { get; set; }

         /// <summary>
         /// Transaction number, for STORNO and other cases
         /// </summary>
         [EcrField(Ordinal = 8)]
         public String TransactionNumber { get; set; }

         /// <summary>
         /// Transaction amount 1 in ECR default currency, max=12
         /// </summary>
         [EcrField(Ordinal = 9)]
         public String TransactionAmount1 { get; set; }

         /// <summary>
         /// Transaction amount 2 in alternative currency, max=12
         /// </summary>
         [EcrField(Ordinal = 10)]
         public String TransactionAmount2 { get; set; }

         /// <summary>
         /// Numericaly ISO 4217 currency exponent
         /// </summary>
         [EcrField(Ordinal = 11)]
         public String AmountExponent { get; set; }

         /// <summary>
         /// Numericaly ISO 4217 currency
         /// </summary>
         [EcrField(Ordinal = 12)]
         public String AmountCurrency { get; set; }

         /// <summary>
         /// Card data source: K=keyboard, empty, M=magnetic stripe, S=smart card
         /// </summary>
         [EcrField(Ordinal = 13)]
         public String CardDataSource { get; set; }

         /// <summary>
         /// ISO2
         /// </summary>
         [EcrField(Ordinal = 14)]
         public String ISO2_CardData { get; set; }

         /// <summary>
         /// ISO1 & ISO3
         /// </summary>
         [EcrField(Ordinal = 15)]
         public String ISO1_ISO3_CardData { get; set; }

         /// <summary>
         /// Authorization code
         /// </summary>
         [EcrField(Ordinal = 16)]
         public String AuthorizationCode { get; set; }

         /// <summary>
         /// TID number, 8 Bytes
         /// </summary>
         [EcrField(Ordinal = 17)]
         public String TID { get; set; }

         /// <summary>
         /// Additional field for future use
         /// </summary>
         [EcrField(Ordinal = 18)]
         public String INFO { get; set; }

         #endregion Properties

     }
 }
