/*
 * Models one ECR terminal message and converts it into the SDK's generic
 * PaymentGatewayTransaction. The EcrField attributes describe the layout: seven fixed-width header
 * fields (ordinals 1 to 7) and a zero-length HeaderEnd (ordinal 8). After them come single-letter
 * tagged fields, then subfields grouped under identifier "1". ToPaymentGatewayTransaction reads a
 * populated instance, copies identifiers, scales the amount and serializes a masked copy as extra
 * card info. It also parses the timestamp, builds readable result text from
 * AuthorizationResponseCodes and the StatusCodes constants, and maps the type, status, entry and
 * verification codes onto SDK enums. IsTransactionApproved supplies the approval decision for
 * status "000".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lorvodor.Ecr.Payments.Sdk.Attributes;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.PBZ.Models
{
    /// <summary>
    /// Model class representing EcrTransaction
    /// </summary>
    public class EcrTransaction
    {
        /// <summary>
        /// Sets defaults for fields a caller may not fill. Because StatusCode starts as "000", an
        /// instance whose status is never set takes the success path in
        /// ToPaymentGatewayTransaction, provided it also has no authorization response code or an
        /// approved one.
        /// </summary>
        public EcrTransaction()
        {
            // HeaderEnd has a declared length of 0, so the empty string is its only content.
            HeaderEnd = "";
            StatusCode = "000";
            InstallmentGracePeriod = "FFFF";
        }

        /// <summary>
        /// The header fields, ordinals 1 to 7, are positional with fixed lengths and declare
        /// UseFieldSeparator = false. This ID declares '0' left padding to 8 characters, so a value
        /// such as "123" is meant to occupy "00000123".
        /// </summary>
        [EcrField(Ordinal = 1, Length = 8, LeftPaddingCharacter = '0', UseFieldSeparator = false)]
        public string UniqueTransactionID { get; set; }

        /// <summary>
        /// Declares the same '0' left padding as the transaction ID, here to 6 characters.
        /// </summary>
        [EcrField(Ordinal = 2, Length = 6, LeftPaddingCharacter = '0', UseFieldSeparator = false)]
        public string EcrId { get; set; }

        [EcrField(Ordinal = 3, Length = 3, UseFieldSeparator = false)]
        public string MessageType { get; set; }

        [EcrField(Ordinal = 4, Length = 2, UseFieldSeparator = false)]
        public string TransactionType { get; set; }

        /// <summary>
        /// Six characters in yyMMdd form. ToPaymentGatewayTransaction joins it with TransactionTime
        /// and parses the pair as "yyMMdd HHmmss".
        /// </summary>
        [EcrField(Ordinal = 5, Length = 6, UseFieldSeparator = false)]
        public string TransactionDate { get; set; }

        /// <summary>
        /// Six characters in HHmmss form, parsed together with TransactionDate.
        /// </summary>
        [EcrField(Ordinal = 6, Length = 6, UseFieldSeparator = false)]
        public string TransactionTime { get; set; }

        /// <summary>
        /// Three-character status that selects TransactionResult. "000", "500" and "510" have
        /// dedicated branches, and any other value counts as an authorization failure.
        /// </summary>
        [EcrField(Ordinal = 7, Length = 3,  UseFieldSeparator = false)]
        public string StatusCode { get; set; }

        /// <summary>
        /// Ordinal 8 with length 0 is the last header entry. It is the only header field that does
        /// not set UseFieldSeparator = false, so it keeps the attribute's default separator
        /// setting.
        /// </summary>
        [EcrField(Ordinal = 8, Length = 0)]
        public string HeaderEnd { get; set; }

        /// <summary>
        /// Amount in minor units. ToPaymentGatewayTransaction divides it by 100, so "1250" becomes
        /// 12.50.
        /// </summary>
        [EcrField(Identifier = "A")]
        public string TransactionAmount { get; set; }

        [EcrField(Identifier = "B")]
        public string AditionalAmount { get; set; }

        /// <summary>
        /// Defaults to "FFFF" in the constructor when no grace period is set.
        /// </summary>
        [EcrField(Identifier = "C")]
        public string InstallmentGracePeriod { get; set; }

        [EcrField(Identifier = "D")]
        public string CurrencyCode { get; set; }

        /// <summary>
        /// The "E" field is not copied into the result. Inside ToPaymentGatewayTransaction the int
        /// parameter of the same name hides this property.
        /// </summary>
        [EcrField(Identifier = "E")]
        public string TerminalId { get; set; }

        [EcrField(Identifier = "F")]
        public string MerchantId { get; set; }

        [EcrField(Identifier = "G")]
        public string InvoiceNumber { get; set; }

        [EcrField(Identifier = "H")]
        public string ApprovalNumber { get; set; }

        /// <summary>
        /// Copied to TransactionNumberString in the result.
        /// </summary>
        [EcrField(Identifier = "I")]
        public string RRN { get; set; }

        /// <summary>
        /// Three-digit code. It is looked up in AuthorizationResponseCodes for text, and
        /// IsTransactionApproved judges it when StatusCode is "000".
        /// </summary>
        [EcrField(Identifier = "J")]
        public string AuthorizationResponseCode { get; set; }

        /// <summary>
        /// Full card number. Only a masked form reaches CardExtraInfo, and it is copied unmasked to
        /// CardId.
        /// </summary>
        [EcrField(Identifier = "K")]
        public string PAN { get; set; }

        [EcrField(Identifier = "L")]
        public string CardExpiryDate { get; set; }

        /// <summary>
        /// Both track fields are set to null on the copy serialized into CardExtraInfo, so neither
        /// appears in that JSON.
        /// </summary>
        [EcrField(Identifier = "M")]
        public string Track1Data { get; set; }

        [EcrField(Identifier = "N")]
        public string Track2Data { get; set; }

        [EcrField(Identifier = "O")]
        public string TransactionTotals { get; set; }

        [EcrField(Identifier = "Z")]
        public string InternalStatus { get; set; }


        /// <summary>
        /// Fields marked Subfield = true all share identifier "1" and are told apart by a lowercase
        /// subfield letter, a through q.
        /// </summary>
        [EcrField(Identifier = "1", SubfieldIdentifier = "a", Subfield = true)]
        public string CardName { get; set; }

        /// <summary>
        /// Placed as the first line of TransactionDisclaimer.
        /// </summary>
        [EcrField(Identifier = "1", SubfieldIdentifier = "b", Subfield = true)]
        public string HostResponseText { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "c", Subfield = true)]
        public string BatchNumber { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "d", Subfield = true)]
        public string HeaderLine1 { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "e", Subfield = true)]
        public string HeaderLine2 { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "f", Subfield = true)]
        public string HeaderLine3 { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "g", Subfield = true)]
        public string FooterLine1 { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "h", Subfield = true)]
        public string FooterLine2 { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "i", Subfield = true)]
        public string FooterLine3 { get; set; }

        /// <summary>
        /// Values "2" and "3" set RequiresSignature, and every other value, null included, clears
        /// it.
        /// </summary>
        [EcrField(Identifier = "1", SubfieldIdentifier = "j", Subfield = true)]
        public string CardholderVerification { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "k", Subfield = true)]
        public string ApplicationName { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "l", Subfield = true)]
        public string ApplicationId { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "m", Subfield = true)]
        public string CryptogramData { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "n", Subfield = true)]
        public string AvailableBalance { get; set; }

        /// <summary>
        /// Single letter mapped to CardDataSource: L contactless, S magnetic stripe, C chip, M
        /// keyed. Anything else maps to Unknown.
        /// </summary>
        [EcrField(Identifier = "1", SubfieldIdentifier = "o", Subfield = true)]
        public string CardEntryType { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "p", Subfield = true)]
        public string TotalsPerCard { get; set; }

        [EcrField(Identifier = "1", SubfieldIdentifier = "q", Subfield = true)]
        public string CardholderName { get; set; }

        /// <summary>
        /// Response code to text lookup used only for display. Keys are exact three-digit strings,
        /// so "5" finds no entry while "005" does. The field is public, static and assignable, so
        /// every instance shares one table and any change to it affects them all.
        /// </summary>
        public static Dictionary<string, string> AuthorizationResponseCodes = new Dictionary<string, string>
        {
             {"000","Approved balances available"},
             {"001","Approved no balances available"},
             {"002","Approved country club status"},
             {"003","Approved (maybe more identification is required)"},
             {"004","Approved pending identification (sign paper draft is required)"},
             {"005","Approved blind"},
             {"006","Approved VIP status"},
             {"007","Approved administrative transaction"},
             {"008","Approved negative card file hit OK"},
             {"009","Approved commercial status"},
             {"010","Approved for a partial amount"},
             {"050","General"},
             {"051","Expired card"},
             {"052","Number of PIN tries exceeded"},
             {"053","No sharing allowed"},
             {"054","No security module"},
             {"055","Invalid transaction"},
             {"056","Transaction not supported by institution"},
             {"057","Lost or stolen card"},
             {"058","Invalid card status"},
             {"059","Restricted status"},
             {"060","Account not found in cardholder database"},
             {"061","Positive balance account record not found"},
             {"062","Positive balance account update error"},
             {"063","Invalid authorization type in institution database"},
             {"064","Bad track information"},
             {"065","Adjustment not allowed in institution database"},
             {"066","Invalid credit card advance increment"},
             {"067","Invalid transaction date"},
             {"068","Transaction log file error"},
             {"069","Bad message edit"},
             {"070","No institution database record"},
             {"071","Invalid routing to host application"},
             {"072","Card on national negative file"},
             {"073","Invalid routing authorization service"},
             {"074","Unable to authorize"},
             {"075","Invalid PAN length"},
             {"076","Insufficient funds in positive balance account"},
             {"077","Preauthorization full"},
             {"078","Duplicate transaction received"},
             {"079","Maximum online refund reached"},
             {"080","Maximum offline refund reached"},
             {"081","Maximum credit per refund reached"},
             {"082","Maximum number of times used"},
             {"083","Maximum refund credit reached"},
             {"084","Customer selected negative card file reason"},
             {"085","Inquiry not allowed—no balances"},
             {"086","Over floor limit"},
             {"087","Maximum number refund credits reached"},
             {"088","Place call"},
             {"089","Card status equals 0 (inactive) or 9 (closed)"},
             {"090","Referral file full"},
             {"091","Problem accessing negative card file"},
             {"092","Advance less than minimum"},
             {"093","Delinquent"},
             {"094","Over limit table or exceeds amount available"},
             {"095","Amount over maximum"},
             {"096","PIN required"},
             {"097","Mod 10 check"},
             {"098","Force post"},
             {"099","Could not access positive balance account in database"},
             {"100","Unable to process transaction"},
             {"101","Unable to authorize—issue call"},
             {"102","Call"},
             {"103","Problem accessing negative card file"},
             {"104","Problem accessing cardholder account"},
             {"105","Card not supported"},
             {"106","Amount over maximum"},
             {"107","Over daily limit"},
             {"108","Card authorization parameters not found"},
             {"109","Advance less than minimum"},
             {"110","Number times used"},
             {"111","Delinquent"},
             {"112","Over limit table"},
             {"113","Timeout"},
             {"115","Transaction log file full"},
             {"120","Problem accessing cardholder usage accumulation data"},
             {"121","Problem accessing administrative card data"},
             {"122","Unable to validate PIN; security module is down"},
             {"130","Authorization request cryptogram (ARQC) referral"},
             {"131","Card verification results (CVR) referral"},
             {"132","Terminal verification results (TVR) referral"},
             {"133","Reason online code referral"},
             {"134","Fallback referral"},
             {"150","Merchant not on file"},
             {"200","Invalid account"},
             {"201","Incorrect PIN"},
             {"202","Cash advance is less than minimum"},
             {"203","Administrative card needed"},
             {"204","Enter lesser amount."},
             {"205","Invalid advance amount"},
             {"206","Cardholder authorization data not found"},
             {"207","Invalid transaction date"},
             {"208","Invalid expiration date"},
             {"209","Invalid transaction code"},
             {"251","Cash back exceeds daily limit"},
             {"400","Authorization request cryptogram (ARQC) failure"},
             {"401","Hardware security module parameter error"},
             {"402","Hardware security module failure"},
             {"403","Integrated circuit card key information not found"},
             {"404","Application transaction counter (ATC) check failure"},
             {"405","Card verification results (CVR) decline"},
             {"406","Terminal verification results (TVR) decline"},
             {"407","Reason online code decline"},
             {"408","Fallback decline"},
             {"800","Format error"},
             {"801","Invalid data"},
             {"802","Invalid employee number"},
             {"809","Invalid close transaction"},
             {"810","Transaction timeout"},
             {"811","System error"},
             {"820","Invalid terminal identifier"},
             {"821","Invalid response length"},
             {"878","Incorrect PIN length error"},
             {"889","MAC communications key (KMAC) synchronization error"},
             {"898","Invalid MAC"},
             {"899","Sequence error—resync"},
             {"900","Number of PIN tries exceeded"},
             {"901","Expired card"},
             {"902","Negative card file capture code"},
             {"903","Card status is 3 (stolen)"},
             {"904","Advance less than minimum"},
             {"905","Number times used exceeded"},
             {"906","Delinquent"},
             {"907","Over limit table"},
             {"908","Amount over maximum"},
             {"909","Capture"},
             {"910","Authorization request cryptogram (ARQC) capture"},
             {"911","Card verification results (CVR) capture"},
             {"912","Terminal verification results (TVR) capture"}
        };

        /// <summary>
        /// Builds the generic transaction from this message. pos is dereferenced for its Id, so it
        /// must not be null. The int TerminalId parameter is written to the result. An unrecognised
        /// TransactionType throws NotImplementedException after most fields are already filled, and
        /// a non-numeric TransactionAmount makes decimal.Parse throw.
        /// </summary>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction(DateTime AccountingDate, POS pos, int TerminalId, PaymentGatewayType type, EcrSdkLogFactory logger)
        {
            // The logger is optional; both log calls in this method are skipped when it is null.
            if (logger != null)
            {
                logger(EcrSdkLogLevel.Debug, "PBZPaymentGateway.EcrTransaction.ToPaymentGatewayTransaction", null, null);
            }

            var paymentGatewayTransaction = new PaymentGatewayTransaction();
            paymentGatewayTransaction.AuthorizationProvider = type;
            paymentGatewayTransaction.TransactionId = UniqueTransactionID;
            paymentGatewayTransaction.AccountingDate = AccountingDate;

            // An empty or null amount leaves Amount at its default. decimal.Parse uses the current
            // culture, and the value is in minor units, so "1250" / 100 gives 12.50.
            if (!string.IsNullOrEmpty(TransactionAmount))
            {
                paymentGatewayTransaction.Amount = decimal.Parse(TransactionAmount) / 100;
            }

            paymentGatewayTransaction.AuthorizationCode = ApprovalNumber;
            paymentGatewayTransaction.TransactionNumberString = RRN;
            paymentGatewayTransaction.CardId = PAN;
            paymentGatewayTransaction.CardCompanyName = CardName;
            paymentGatewayTransaction.CardExpiration = CardExpiryDate;
            paymentGatewayTransaction.TransactionSequence = InvoiceNumber;
            paymentGatewayTransaction.EcrSequence = UniqueTransactionID;
            paymentGatewayTransaction.PosId = pos.Id;
            paymentGatewayTransaction.TerminalId = TerminalId;
            // MemberwiseClone gives a shallow copy. Every property is a string, so reassigning the
            // copy's properties leaves this instance, and its unmasked PAN, unchanged.
            var _extraInfo = (EcrTransaction)MemberwiseClone();
            // Keeps the last four digits and pads with '*' back to the original length. A 16-digit
            // PAN ending "5678" becomes twelve '*' followed by "5678". A PAN of four or fewer
            // characters, or null, is kept as it is.
            _extraInfo.PAN = PAN?.Length > 4 ? PAN.Substring(PAN.Length - 4).PadLeft(PAN.Length, '*') : PAN;
            _extraInfo.Track1Data = null;
            _extraInfo.Track2Data = null;
            // The masked copy, with track data removed, is serialized as JSON into CardExtraInfo.
            paymentGatewayTransaction.CardExtraInfo = JsonConvert.SerializeObject(_extraInfo);

            // TryParseExact with the invariant culture needs exactly two digits per part. A null
            // or malformed date or time makes the parse fail, and DateTime is then left at its
            // default.
            if (DateTime.TryParseExact(TransactionDate + " " + TransactionTime, "yyMMdd HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None,out DateTime _dt))
            {
                paymentGatewayTransaction.DateTime = _dt;
            }

            // Stays empty when the response code is null or has no entry in the table.
            string _responseCodeText = "";

            // ContainsKey is only reached with a non-null code; the null check comes first.
            if (AuthorizationResponseCode != null && AuthorizationResponseCodes.ContainsKey(AuthorizationResponseCode))
            {
                _responseCodeText = AuthorizationResponseCodes[AuthorizationResponseCode];
            }

            // Reads a label from the StatusCodes constants for the current StatusCode value. It is
            // printed next to the raw code in both summary strings.
            string _statusCodeText = ReflectionHelper.FindConstantName<string>(typeof(StatusCodes), StatusCode);

            // Multi-line text joined by CRLF: the host response text, then the response code with
            // its description, then the status label with its raw code.
            paymentGatewayTransaction.TransactionDisclaimer = 
                string.Format(
                        "{0}\r\nAuthorization response: {1} ({2})\r\nStatusCode: {3} ({4})", 
                            HostResponseText,
                            AuthorizationResponseCode,
                            _responseCodeText,
                            _statusCodeText, 
                            StatusCode
                    );


            // One-line summary with the same data. Here each description comes before its code,
            // the reverse of the disclaimer's order for the response code.
            paymentGatewayTransaction.TransactionResultInfo = 
                string.Format(" StatusCode: {0} ({1}) | AuthorizationResponseCode: {2} ({3})",
                    _statusCodeText,
                    StatusCode,
                    _responseCodeText,
                    AuthorizationResponseCode
                    );

            // The format string always produces text, so the disclaimer is never empty, and in
            // practice this logs whenever a logger is supplied.
            if (!paymentGatewayTransaction.TransactionDisclaimer.IsNullOrEmpty() && logger != null)
            {
                logger(EcrSdkLogLevel.Debug, string.Format("Disclaimer: {0}", paymentGatewayTransaction.TransactionDisclaimer), null, null);
            }

            // Only "00" (sale) and "07" (storno) are accepted. Any other code, null included,
            // throws and discards the partly built result.
            switch (TransactionType)
            {
                case "00":
                    paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Sale;
                    break;
                case "07":
                    paymentGatewayTransaction.TransactionType = PaymentGatewayTransactionType.Storno;
                    break;
                default:
                    throw new NotImplementedException();
            }

            // Status "000" means the exchange with the terminal completed, and the response code
            // then decides the result. "510" maps to timeout, "500" to user cancel, and every
            // other status to failure.
            switch (StatusCode)
            {
                case "000":
                    // A missing response code with status "000" is treated as success.
                    if (AuthorizationResponseCode.IsNullOrEmpty())
                    {
                        paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.Success;
                    }
                    else
                    {
                        // Codes 000 to 010 count as approved. For example, "010" (partial amount)
                        // succeeds and "051" fails.
                        if (IsTransactionApproved(AuthorizationResponseCode))
                        {
                            paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.Success;
                        }
                        else
                        {
                            paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                        }
                    }
                    break;
                case "510":
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.PaymentGatewayTimeout;
                    break;
                case "500":
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.CanceledByUser;
                    break;
                default:
                    paymentGatewayTransaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    break;
            }

            // Unmatched or null entry types fall through to Unknown rather than throwing.
            switch (CardEntryType)
            {
                case "L":
                    paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.Contactless;
                    break;
                case "S":
                    paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.MagneticStripe;
                    break;
                case "C":
                    paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.SmartCard;
                    break;
                case "M":
                    paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.Keyboard;
                    break;
                default:
                    paymentGatewayTransaction.CardDataSource = PaymentGatewayCardDataSource.Unknown;
                    break;
            }

            // Cases "2" and "3" share one branch, so both require a signature.
            switch (CardholderVerification)
            {
                case "2":
                case "3":
                    paymentGatewayTransaction.RequiresSignature = true;
                    break;
                default:
                    paymentGatewayTransaction.RequiresSignature = false;
                    break;
            }

            return paymentGatewayTransaction;

        }

        /// <summary>
        /// Approval is decided by numeric range, not by the lookup table. int.TryParse accepts
        /// leading zeros and surrounding whitespace, so "005", "5" and " 7 " all pass, while "050"
        /// gives 50 and fails. Text that is not a number returns false.
        /// </summary>
        private bool IsTransactionApproved(string authorizationCode)
        {
            if (int.TryParse(authorizationCode, out int _code))
            {
                return (_code >= 0 && _code <= 10);
            }
            return false;
        }
    }
}
