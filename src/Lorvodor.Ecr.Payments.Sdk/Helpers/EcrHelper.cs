/*
 * Turns ECR terminal responses into PaymentGatewayTransaction results and text for the user.
 * FromECRAuthorizationResponse copies the card, terminal and transaction fields, builds the slip
 * text and maps TransactionFlag to a PaymentGatewayResultCode. It then calls
 * GetMessageFromEcrResponse for the disclaimer, which pairs a message for the flag with ErrorCodes
 * text for the ISO response code. FromECRAdministrativeResponse and GetUserTimeoutTransaction
 * build shorter results that carry no card data. All methods are static, and the only state they
 * share is the ErrorCodes table.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ECR_API.Message;
using ECR_API.Message.P2E;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    using Lorvodor.Ecr.Payments.Sdk.Resources.Store;

    public static class EcrHelper
    {
        /// <summary>
        /// Maps the ISO response code that the terminal reports in VisaTicketISOResponse to message
        /// text. GetMessageFromEcrResponse appends an entry only when the code is a key here, so a
        /// code missing from the table adds nothing.
        /// </summary>
        public static Dictionary<string, string> ErrorCodes = new Dictionary<string, string>()
        {
            { "", "Komunikacijska greška" },
            { "51", "Kartica odbijena. Nedovoljan iznos" },
            { "14", "Nepostojeća kartica" },
            { "P1", "Dosegnut limit uplate" },
            { "00", "Uspješna transakcija" },
        };

        /// <summary>
        /// Builds the disclaimer text in two parts: first a line chosen by TransactionFlag, then
        /// the ErrorCodes text for the ISO code, with no trailing newline. For example, flag
        /// TransactionRefused with code "51" yields the Helpers.TransactionRefused string, a
        /// newline, and then the "51" entry.
        /// </summary>
        public static string GetMessageFromEcrResponse(this AuthorisationResponse ecrResponse)
        {
            var transactionTitle = new StringBuilder();

            switch (ecrResponse.TransactionFlag)
            {
                case TransactionFlagField.AuthorisationCallFailure:
                    transactionTitle.AppendLine(Helpers.AuthorisationCallFailure);
                    break;
                case TransactionFlagField.CanceledByUser:
                    transactionTitle.AppendLine(Helpers.CanceledByUser);
                    break;
                case TransactionFlagField.CardIsBlocked:
                    transactionTitle.AppendLine(Helpers.CardIsBlocked);
                    break;
                case TransactionFlagField.CardIsExpired:
                    transactionTitle.AppendLine(Helpers.CardIsExpired);
                    break;
                case TransactionFlagField.CardIsNotSupported:
                    transactionTitle.AppendLine(Helpers.CardIsNotSupported);
                    break;
                case TransactionFlagField.CardIsNotYetActivated:
                    transactionTitle.AppendLine(Helpers.CardIsNotYetActivated);
                    break;
                case TransactionFlagField.CardIsOnTheBlackList:
                    transactionTitle.AppendLine(Helpers.CardIsOnTheBlackList);
                    break;
                case TransactionFlagField.ErrorInRequestFormat:
                    transactionTitle.AppendLine(Helpers.ErrorInRequestFormat);
                    break;
                case TransactionFlagField.IncorrectAmount:
                    transactionTitle.AppendLine(Helpers.IncorrectAmount);
                    break;
                case TransactionFlagField.IncorrectCardNumber:
                    transactionTitle.AppendLine(Helpers.IncorrectPAN);
                    break;
                case TransactionFlagField.KeyNotLoaded:
                    transactionTitle.AppendLine(Helpers.KeyNotLoaded);
                    break;

                case TransactionFlagField.TerminalHostCommunicationError:
                    transactionTitle.AppendLine(Helpers.TerminalHostCommunicationError);
                    break;
                case TransactionFlagField.TransactionIsNotAllowed:
                    transactionTitle.AppendLine(Helpers.TransactionIsNotAllowed);
                    break;
                case TransactionFlagField.TransactionRefused:
                    transactionTitle.AppendLine(Helpers.TransactionRefused);
                    break;

                case TransactionFlagField.TransactionAcceptedWithAuthorisation:
                    transactionTitle.AppendLine(Helpers.TransactionAcceptedWithAuthorisation);
                    break;
                case TransactionFlagField.TransactionAcceptedWithoutAuthorisation:
                    transactionTitle.AppendLine(Helpers.TransactionAcceptedWithoutAuthorisation);
                    break;
                case TransactionFlagField.CloseBatchRequired:
                    transactionTitle.AppendLine(Helpers.CloseBatchRequired);
                    break;
                // Flags with no case of their own, such as LogonRequired, show the enum member
                // name. A value with no defined name makes Enum.GetName return null, so AppendLine
                // writes only a newline.
                default:
                    transactionTitle.AppendLine(Enum.GetName(typeof(TransactionFlagField), ecrResponse.TransactionFlag));
                    break;

            }

            if (!string.IsNullOrEmpty(ecrResponse.VisaTicketISOResponse))
            {
                if (ErrorCodes.ContainsKey(ecrResponse.VisaTicketISOResponse))
                {
                    transactionTitle.Append(ErrorCodes[ecrResponse.VisaTicketISOResponse]);
                }
            }

            return transactionTitle.ToString();

        }

        /// <summary>
        /// Builds the result of an administrative command. A null response means nothing came back,
        /// so the info carries the caller's lastErrorMessage, or "No response" when that is null
        /// too.
        /// </summary>
        public static PaymentGatewayTransaction FromECRAdministrativeResponse(AdministrativeResponse response, string lastErrorMessage)
        {
            if (response != null)
            {
                // Success depends only on CommandResponse, and any other value becomes
                // AuthorizationFailed. The info joins the name that Enum.GetName finds for
                // CommandType with "|CommandResponse:" and the response name, so a successful
                // command ends in "|CommandResponse:Success".
                var isSuccess = response.CommandResponse == CommandResponseField.Success;
                var commandResponse = "|CommandResponse:" + Enum.GetName(typeof(CommandResponseField), response.CommandResponse);
                return new PaymentGatewayTransaction
                {                   
                    AuthorizationProvider = PaymentGatewayType.ECR,
                    TransactionResultInfo = Enum.GetName(typeof(TransactionFlagField), response.CommandType) + commandResponse,
                    TransactionResult = isSuccess ? PaymentGatewayResultCode.Success : PaymentGatewayResultCode.AuthorizationFailed,                    
                };            
            }
            else
            {              
                return new PaymentGatewayTransaction
                {                    
                    AuthorizationProvider = PaymentGatewayType.ECR,
                    TransactionResultInfo = lastErrorMessage ?? "No response",
                    TransactionResult = PaymentGatewayResultCode.AuthorizationFailed,
                };                
            }
        }

        /// <summary>
        /// Builds the result used when the wait runs out before the user acts. Unlike the other
        /// builders it does not set AuthorizationProvider, so that field keeps the model's default.
        /// </summary>
        public static PaymentGatewayTransaction GetUserTimeoutTransaction()
        {
            return new PaymentGatewayTransaction
            {
                TransactionResult = PaymentGatewayResultCode.UserTimeout,
                TransactionDisclaimer = "Isteklo je vrijeme čekanja",
                TransactionResultInfo = "ODBIJENO"
            };
        }

        /// <summary>
        /// Maps a card authorisation response into a transaction. The slip text, the result code,
        /// the disclaimer and the JSON copy are each worked out separately. A failure in either of
        /// the last two is only traced and leaves that field unset, so the rest of the mapping
        /// still completes.
        /// </summary>
        public static PaymentGatewayTransaction FromECRAuthorizationResponse(this AuthorisationResponse response)
        {           
            // Holds the suffix for TransactionResultInfo, and stays empty when the terminal sent
            // no ISO code.
            var visaResponse = "";
            if (!string.IsNullOrEmpty(response.VisaTicketISOResponse))
            {
                visaResponse = "|VisaTicketIsoResponse:" + response.VisaTicketISOResponse;
            }         

            // Builds the slip text with one line for each non-empty field, in receipt order. The
            // TransactionType name is always written, even when every other field is empty.
            var transactionTitle = new StringBuilder();

            if (!string.IsNullOrEmpty(response.TransactionName))
            {
                transactionTitle.AppendLine(response.TransactionName);
            }

            transactionTitle.AppendLine(Enum.GetName(typeof(TransactionTypeField), response.TransactionType));

            if (!string.IsNullOrEmpty(response.MerchantName))
            {
                transactionTitle.AppendLine(response.MerchantName);
            }

            if (!string.IsNullOrEmpty(response.MerchantAddress))
            {
                transactionTitle.AppendLine(response.MerchantAddress);
            }

            if (!string.IsNullOrEmpty(response.DisplayMessage))
            {
                transactionTitle.AppendLine(response.DisplayMessage);
            }

            if (!string.IsNullOrEmpty(response.DebitCreditCardMessage))
            {
                transactionTitle.AppendLine(response.DebitCreditCardMessage);
            }

            if (!string.IsNullOrEmpty(response.Footer))
            {
                transactionTitle.AppendLine(response.Footer);
            }
            
           

            // The info joins name, flag and the optional ISO suffix with "|". For example, name N,
            // flag TransactionRefused and code "51" give
            // "N|TransactionRefused|VisaTicketIsoResponse:51". A null name just leaves the first
            // part empty.
            var result = new PaymentGatewayTransaction
            {
                AuthorizationProvider = PaymentGatewayType.ECR,               
                TransactionId = response.TransactionIdentifier,
                TransactionNumber = response.TransactionNumber,
                TransactionResultInfo = response.TransactionName + "|" + Enum.GetName(typeof(TransactionFlagField), response.TransactionFlag) + visaResponse,
                AuthorizationCode = response.AuthorizationCode,

                TransactionSequence = response.SequenceNumber.ToString(),
                CardId = response.CardNumber,
                CardExpiration = response.ExpirationDate,
                CardCompanyName = response.CompanyName,
                CardExtraInfo = response.ApplicationLabel,
                PaymentGatewayDeviceId = response.TID,
                AID = response.AID,
                Currency = response.CurrencySymbol,
                SlipText = transactionTitle.ToString(),
               
            };
            
            // A contactless EMV read marks the company name, so a name X becomes "X Contactless"
            // and a null name becomes " Contactless".
            if (response.CardDataSource == CardDataSourceResponseFiled.ContactlessEMV)
            {
                result.CardCompanyName += " Contactless";
            }

            // DateTime is set only when the terminal supplied a time; otherwise it keeps the
            // model's default.
            if (response.TransactionDateTime != null)
            {
                result.DateTime = (DateTime)response.TransactionDateTime;
            }

            // Only the two accepted flags and ConcatenatedVisaTicketISOData count as Success.
            // LogonRequired and CanceledByUser map to their own result codes, and every other flag
            // becomes AuthorizationFailed.
            switch (response.TransactionFlag)
            {
                case TransactionFlagField.TransactionAcceptedWithoutAuthorisation:
                    result.TransactionResult = PaymentGatewayResultCode.Success;
                    break;
                case TransactionFlagField.TransactionAcceptedWithAuthorisation:
                    result.TransactionResult = PaymentGatewayResultCode.Success;
                    break;
                case TransactionFlagField.LogonRequired:
                    result.TransactionResult = PaymentGatewayResultCode.LogonRequired;
                    break;
                case TransactionFlagField.CanceledByUser:
                    result.TransactionResult = PaymentGatewayResultCode.CanceledByUser;
                    break;
                case TransactionFlagField.ConcatenatedVisaTicketISOData:
                    result.TransactionResult = PaymentGatewayResultCode.Success;
                    break;
                default:
                    result.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                    break;
            }

            try
            {
                // GetMessageFromEcrResponse is called here as a plain static method. If it throws,
                // the error goes to Trace and TransactionDisclaimer stays unset.
                result.TransactionDisclaimer = GetMessageFromEcrResponse(response);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("PaymentGatewayTransaction.FromECRAuthorizationResponse - ERROR: {0}", ex));
            }

            try
            {
                // ExtraInfo holds the whole response serialized to JSON with Newtonsoft. A
                // serialization failure is traced and leaves ExtraInfo unset.
                result.ExtraInfo = JsonConvert.SerializeObject(response);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("PaymentGatewayTransaction.FromECRAuthorizationResponse - ERROR: {0}", ex));
            }

            return result;
        }
    }
}
