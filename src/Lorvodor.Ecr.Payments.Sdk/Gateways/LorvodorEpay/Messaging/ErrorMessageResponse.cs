/*
 * Holds the fields of an error response tagged with identifier "002" and turns it into a failed
 * PaymentGatewayTransaction. The nine string properties carry EcrField ordinals 1 to 9.
 * ToPaymentGatewayTransaction reads EventType and looks it up in the shared static EventTypes
 * table to get readable result text. It then picks the result code, which is AuthorizationFailed
 * unless the event is one of two card reader codes. The method only reads the instance and the
 * table, so it can be called repeatedly on a filled instance.
 */
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Helpers;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging
{
    using Lorvodor.Ecr.Payments.Sdk.Attributes;
    using Lorvodor.Ecr.Payments.Sdk.Enums;
    using Lorvodor.Ecr.Payments.Sdk.Models;

    using Newtonsoft.Json;

    /// <summary>
    /// Tags the class with response identifier "002"; the Identifier property below has the
    /// matching three-character width through Length = 3.
    /// </summary>
    [EcrResponseIdentifier("002")]
    public class ErrorMessageResponse
    {
        /// <summary>
        /// Maps each event code to readable text, which ToPaymentGatewayTransaction puts in
        /// TransactionResultInfo. Keys are compared as exact strings, so a code sent as "01" or "
        /// 1" does not match the "1" entry, and the raw code is used instead. Codes fall into bands
        /// 1 to 9, 1001 to 1063, 2002 to 2009, 3001 to 3200 and 4001 to 4009, with gaps inside the
        /// bands; a code not listed falls through to the raw value. The field is static, so every
        /// instance shares the same dictionary object.
        /// </summary>
        public static readonly Dictionary<string, string> EventTypes = new Dictionary<string, string>
                                                                           {
                                                                               { "1", "General error" },
                                                                               { "2", "Device upgrade in progress" },
                                                                               { "3", "Terminal failed to start properly" }, 
                                                                               { "4", "Terminal is busy and cannot accept new request" },
                                                                               { "5", "Failed to update device parameters" },
                                                                               { "6", "Failed to obtain customer card data from device" },
                                                                               { "7", "Processing Confirm failed" },
                                                                               { "8", "Processing Reject failed" },
                                                                               { "9", "Processing Authorization failed" },

                                                                               { "1001", "Waiting confirm command" },
                                                                               { "1002", "Waiting voice authorization (referral)" },
                                                                               { "1003", "Invalid terminal state" },
                                                                               { "1004", "Invalid request type" },
                                                                               { "1005", "Request processing error" },
                                                                               { "1006", "Processing another transaction" },
                                                                               { "1007", "Processing confirm command" },
                                                                               { "1008", "(DataCheck) Amount negative or zero" },
                                                                               { "1009", "(DataCheck) Use cash (amount lower than allowed minimum)" },
                                                                               { "1010", "(DataCheck) Amount higher than allowed maximum" },
                                                                               { "1011", "(DataCheck) Amount invalid" },
                                                                               { "1012", "(DataCheck) Invoice number invalid" },
                                                                               { "1013", "(DataCheck) Currency code invalid" },
                                                                               { "1014", "(DataCheck) Card expiration date check error" },
                                                                               { "1015", "(DataCheck) Bad track 2" },
                                                                               { "1016", "Invalid authorization sequence" },
                                                                               { "1017", "Invalid approval code" },
                                                                               { "1018", "Waiting completion transaction" },
                                                                               { "1019", "(DataCheck) Card used to many times" },
                                                                               { "1020", "(DataCheck) Card expired" },
                                                                               { "1021", "Invalid card – Card is not supported by ePay application" },
                                                                               { "1022", "Original pre-authorization transaction was not approved." },
                                                                               { "1023", "Completion with amount2 = 0 is not allowed." },
                                                                               { "1024", "Failed to obtain amount and custom data from cash register." },
                                                                               { "1025", "Acquirer TID is required (Terminal is configured to work with multiple TIDs, ECR must specify which to use)." },
                                                                               { "1026", "Acquirer TID specified by ECR is not configured." },
                                                                               { "1027", "Batch upload failed" },
                                                                               { "1028", "(DataCheck) Sale not allowed" },
                                                                               { "1029", "(DataCheck) Preauthorization not allowed" },
                                                                               { "1030", "User canceled transaction on DCC prompt" },
                                                                               { "1031", "Error during DCC processing" },
                                                                               { "1032", "Timeout during DCC processing" },
                                                                               { "1040", "User canceled transaction on instalment prompt" },
                                                                               { "1041", "Error during instalment processing" },
                                                                               { "1042", "Timeout during instalment processing" },
                                                                               { "1050", "Original transaction already voided." },
                                                                               { "1051", "Original transaction not approved." },
                                                                               { "1052", "Specified amount does not match original transaction." },
                                                                               { "1053", "Transaction currency changed." },
                                                                               { "1054", "New amount is over authorized amount." },
                                                                               { "1060", "RBICA is not allowed." },
                                                                               { "1061", "Parameter in ECR request is not valid" },
                                                                               { "1063", "Balance too low." },
                                                                               
                                                                               { "2002", "Card reader timeout" },
                                                                               { "2003", "Card reader user canceled operation" },
                                                                               { "2004", "Card reader error" },
                                                                               { "2006", "Card reader error reading 247 loyalty card." },
                                                                               { "2007", "CardReader Security Error" },
                                                                               { "2008", "CardReader Security Error 247" },
                                                                               { "2009", "CardReader Failed to read card data" },

                                                                               { "3001", "EMV Language error" },
                                                                               { "3002", "EMV User canceled language selection" },
                                                                               { "3003", "EMV Language selection timeout" },
                                                                               { "3004", "EMV User canceled application selection" },
                                                                               { "3005", "EMV Application selection timeout" },
                                                                               { "3006", "EMV Card blocked" },
                                                                               { "3007", "EMV Load parameters error" },
                                                                               { "3008", "EMV Application reselect" },
                                                                               { "3009", "EMV Card removed" },
                                                                               { "3010", "EMV PAN error" },
                                                                               { "3011", "EMV Track2 error" },
                                                                               { "3012", "EMV Tag list empty" },
                                                                               { "3013", "EMV Fallback error" },
                                                                               { "3014", "EMV Application selection error" },
                                                                               { "3018", "EMV PIN entry failed" },
                                                                               { "3099", "EMV General error" },
                                                                               { "3100", "EMV No response from terminal" },
                                                                               { "3200", "EMV Fallback is not allowed" },

                                                                               { "4001", "PinPad Timout" },
                                                                               { "4002", "PinPad User canceled operation" },
                                                                               { "4003", "PinPad Error" },
                                                                               { "4004", "PinPad Key error" },
                                                                               { "4005", "PinPad General error" },
                                                                               { "4006", "PinPad Pin is incorrect" },
                                                                               { "4007", "EMV Offline Pin Error" },
                                                                               { "4008", "EMV Offline Pin Timeout" },
                                                                               { "4009", "EMV Offline Pin ERR_PB" }
                                                                           };


        /// <summary>
        /// Ordinal 1 with a fixed length of 3; the other eight fields here carry only an ordinal.
        /// </summary>
        [EcrField(Ordinal = 1, Length = 3)]
        public string Identifier { get; set; }

        [EcrField(Ordinal = 2)]	
        public string TerminalId { get; set; }

        /// <summary>
        /// Event code that is looked up in EventTypes; it also decides the result code, with "2002"
        /// and "2003" handled apart from every other value.
        /// </summary>
        [EcrField(Ordinal = 3)]	
        public string EventType { get; set; }

        /// <summary>
        /// Free text sent with the error; it is copied unchanged to TransactionDisclaimer, while
        /// the readable event text goes to TransactionResultInfo.
        /// </summary>
        [EcrField(Ordinal = 4)]	
        public string Message { get; set; }

        [EcrField(Ordinal = 5)]	
        public string InvoiceNumber { get; set; }

        [EcrField(Ordinal = 6)]	
        public string AuthorisationSequence { get; set; }

        [EcrField(Ordinal = 7)]	
        public string ApprovalCode { get; set; }

        [EcrField(Ordinal = 8)]	
        public string Amount { get; set; }

        [EcrField(Ordinal = 9)] 
        public string TransactionDetail { get; set; }


        /// <summary>
        /// Builds a failed transaction from this error: serialize the response into ExtraInfo, set
        /// the provider, copy Message, default the result, resolve the event text, then override
        /// the result for two card reader codes. Worked cases: "1004" gives info "Invalid request
        /// type" and AuthorizationFailed; "2003" gives "Card reader user canceled operation" and
        /// CanceledByUser; "2002" gives "Card reader timeout" and UserTimeout; an unlisted "9999"
        /// gives info "9999" and AuthorizationFailed.
        /// </summary>
        public PaymentGatewayTransaction ToPaymentGatewayTransaction()
        {
           
            var transaction = new PaymentGatewayTransaction();
            // Keeps a JSON copy of this response's public instance properties. InvoiceNumber,
            // ApprovalCode, Amount and the other fields not mapped to their own transaction
            // members still travel with the transaction this way. Unlike TransactionResponse, no
            // property here is marked JsonIgnore.
            transaction.ExtraInfo = JsonConvert.SerializeObject(this);
            transaction.AuthorizationProvider = PaymentGatewayType.LORVODOREpay;

            transaction.TransactionDisclaimer = this.Message; 
            // Set first as the default, so the checks below only need to override it for the two
            // special codes.
            transaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
            // Dictionary.ContainsKey throws ArgumentNullException when EventType is null, so
            // EventType must be set before this method is called.
            if (EventTypes.ContainsKey(this.EventType))
            {
                transaction.TransactionResultInfo = EventTypes[this.EventType];
            }
            else
            {
                // Falls back to the raw code so an unknown event still shows something; for
                // example "1099" is not in the table and becomes the info text "1099" as it is.
                transaction.TransactionResultInfo = this.EventType;
            }

            // Compared as exact strings after the lookup; these two codes still get their table
            // text in TransactionResultInfo, and only the result code changes.
            if (this.EventType == "2003")
            {
                transaction.TransactionResult = PaymentGatewayResultCode.CanceledByUser;
            }
            else if(this.EventType == "2002")
            {
                transaction.TransactionResult = PaymentGatewayResultCode.UserTimeout;
            }

            // The result is AuthorizationFailed, CanceledByUser or UserTimeout, never Success.
            // Amount, InvoiceNumber and ApprovalCode are not copied to their own members; they
            // reach the caller only inside ExtraInfo.
            return transaction;
        }
    }
}
