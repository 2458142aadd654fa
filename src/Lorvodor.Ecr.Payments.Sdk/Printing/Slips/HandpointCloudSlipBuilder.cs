/*
 * Turns a stored Handpoint Cloud payment transaction into a printable slip. BuildSlip picks the
 * customer or merchant slip text. When both that text and the transaction's ExtraInfo JSON are
 * present, it deserializes ExtraInfo into a TransactionResponse and lays out a full receipt from
 * its fields; otherwise it prints a reduced slip from the transaction's own fields. Rows are
 * appended through the base-class Build* methods, and the accumulated PrintDocument is returned in
 * the response. Any exception becomes an unsuccessful response carrying its message instead of
 * propagating.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Newtonsoft.Json;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class HandpointCloudSlipBuilder : SlipBuilderBase
    {
        public HandpointCloudSlipBuilder(string countryCode, bool isDebugMode)
            : base (countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// Returns true, so a separate slip can be requested per SlipRecipientType; each build is
        /// then gated on that recipient's own slip text.
        /// </summary>
        public override bool HasSeparateSlipForMerchant
        {
            get
            {
                return true;
            }
        }
        
        /// <summary>
        /// The request's transaction is read without a null check, so a null transaction surfaces
        /// as a generic failure in the catch blocks below.
        /// </summary>
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            BuildSlipResponse response = new BuildSlipResponse()
            {
                Request = request,
            };

            try
            {
                PaymentGatewayTransaction paymentGatewayTransaction = request.PaymentGatewayTransaction;
                bool isCopy = request.IsCopy;
                bool enableGraphics = request.EnableGraphics;
                SlipRecipientType slipRecipientType = request.SlipRecipientType;

                LogDebug($"Building slip for transaction GUID: {paymentGatewayTransaction.TransactionGuid}, slipRecipientType: {slipRecipientType}");

                // Only whether the chosen slip text is present matters here: its content is never
                // printed, it just decides between the full and reduced layouts.
                string slipText = slipRecipientType == SlipRecipientType.Customer? paymentGatewayTransaction.SlipText: paymentGatewayTransaction.MerchantSlipText;

                // Both ExtraInfo and the slip text must be non-blank (whitespace-only counts as
                // blank) to get the full layout. ExtraInfo that fails to deserialize throws and
                // ends in the catch blocks.
                if (!string.IsNullOrWhiteSpace(paymentGatewayTransaction.ExtraInfo) && !string.IsNullOrWhiteSpace(slipText))
                {
                    TransactionResponse transactionResponse = JsonConvert.DeserializeObject<TransactionResponse>(paymentGatewayTransaction.ExtraInfo);
                    BuildSlip(paymentGatewayTransaction, transactionResponse, slipRecipientType);
                }
                else
                {
                    // The fallback still parses ExtraInfo when it has content, so the reduced slip
                    // can show the financial status. A blank slip text with valid ExtraInfo also
                    // lands here.
                    TransactionResponse transactionResponse = null;
                    if (!paymentGatewayTransaction.ExtraInfo.IsNullOrEmpty())
                    {
                        transactionResponse = JsonConvert.DeserializeObject<TransactionResponse>(paymentGatewayTransaction.ExtraInfo);
                    }

                    BuildNoResponseSlip(paymentGatewayTransaction, transactionResponse);
                }

                // PrintDocument is the base-class document that the Build* calls above appended
                // to. It is copied only after layout completes, so a failed build leaves the
                // response without one.
                response.PrintDocument = PrintDocument;

                response.Success = true;
            }
            catch (EcrSdkException exception)
            {
                response.Success = false;
                response.ErrorMessage = exception.Message;
                LogError(exception.Message, exception);
            }
            catch (Exception exception)
            {
                response.Success = false;
                response.ErrorMessage = exception.Message;
                LogError(exception.Message, exception);
            }

            return response;
        }

        /// <summary>
        /// Lays out the full slip in a fixed order: merchant header, date and time, status and
        /// type, amounts, terminal and card data, transaction identifiers, copy marker, and the EMV
        /// section.
        /// </summary>
        private void BuildSlip(PaymentGatewayTransaction paymentGatewayTransaction, TransactionResponse transactionResponse, SlipRecipientType slipRecipientType)
        {
            System.Resources.ResourceManager rm = Resources.Handpoint.ResourceManager;

            // Void detection is a case-sensitive substring test on the type string, so any type
            // containing CANCEL or VOID counts. A void shows a negated total, omits the
            // verification method and EMV values, and can print both the original and the void
            // IDs.
            bool isVoid = transactionResponse.type.Contains("CANCEL") || transactionResponse.type.Contains("VOID");

            BuildDashRow();

            BuildTextRow(transactionResponse.merchantName, FontType.Regular, rowAlign: RowAlign.Center);
            BuildTextRow(transactionResponse.merchantAddress, FontType.Regular, rowAlign: RowAlign.Center);

            BuildDashRow();

            // Date and time share one row: the date (with a trailing dot from the format) on the
            // left, the time on the right.
            BuildTwoColumnRow($"{paymentGatewayTransaction.DateTime:dd.MM.yyyy.}", $"{paymentGatewayTransaction.DateTime:HH:mm:ss}");

            BuildTextRow($"{transactionResponse.finStatus.GetResource(rm, nameof(transactionResponse.finStatus), transactionResponse.finStatus)}:", FontType.Regular, rowStyle: RowStyle.Bold, rowAlign: RowAlign.Center);
            BuildTextRow($"{transactionResponse.type.GetResource(rm, nameof(transactionResponse.type), transactionResponse.type)}", FontType.Regular, rowStyle: RowStyle.Bold, rowAlign: RowAlign.Center);

            // A tip breakdown appears only for a non-void with a non-zero tip, and Amount already
            // includes the tip. Amount 25.00 with TipAmount 5.00 prints 20.00, 5.00 and 25.00,
            // while a void of 25.00 prints only a total of -25.00. The n2 format uses the current
            // culture's separators.
            if (paymentGatewayTransaction.TipAmount == null || paymentGatewayTransaction.TipAmount == 0 || isVoid)
            {
                BuildTwoColumnRow($"{Resources.Handpoint.AmountTotal}:", $"{paymentGatewayTransaction.Amount * (isVoid? -1: 1):n2} {paymentGatewayTransaction.Currency}");
            }
            else
            {
                BuildTwoColumnRow($"{Resources.Handpoint.Amount}:", $"{paymentGatewayTransaction.Amount - paymentGatewayTransaction.TipAmount:n2} {paymentGatewayTransaction.Currency}");
                BuildTwoColumnRow($"{Resources.Handpoint.AmountTip}:", $"{paymentGatewayTransaction.TipAmount:n2} {paymentGatewayTransaction.Currency}");
                BuildTwoColumnRow($"{Resources.Handpoint.AmountTotal}:", $"{paymentGatewayTransaction.Amount:n2} {paymentGatewayTransaction.Currency}");
            }

            BuildDashRow();

            BuildTwoColumnRow($"{Resources.Handpoint.MerchantId}", $"{transactionResponse.mid}");
            BuildTwoColumnRow($"{Resources.Handpoint.TerminalId}", $"{transactionResponse.tid}");
            BuildTwoColumnRow($"{transactionResponse.cardSchemeName}", $"{transactionResponse.maskedCardNumber}");
            BuildTwoColumnRow($"{Resources.Handpoint.InputType}", $"{transactionResponse.paymentScenario.GetResource(rm, nameof(transactionResponse.paymentScenario), transactionResponse.paymentScenario)}");

            if (!isVoid)
            {
                BuildTwoColumnRow($"{Resources.Handpoint.VerificationType}", $"{transactionResponse.verificationMethod.GetResource(rm, nameof(transactionResponse.verificationMethod), transactionResponse.verificationMethod)}");
            }

            BuildTwoColumnRow($"{Resources.Handpoint.AuthorizationCode}", $"{transactionResponse.authorisationCode}");
            BuildTwoColumnRow($"{Resources.Handpoint.TenderType}", $"{transactionResponse.tenderType.GetResource(rm, nameof(transactionResponse.tenderType), transactionResponse.tenderType)}");

            BuildDashRow();

            // A void needs both its own ID and the original transaction ID to print the two-GUID
            // block. Otherwise, any transaction with its own ID prints that ID, plus the RRN when
            // present. With no ID, the whole block and its closing dash row are skipped.
            if (isVoid && transactionResponse.efttransactionID != null && transactionResponse.originalEFTTransactionID != null)
            {
                BuildTextRow("GUID:", FontType.Regular, rowStyle: RowStyle.Bold);
                BuildTextRow($"{transactionResponse.originalEFTTransactionID}", FontType.Regular);
                BuildTextRow($"{Resources.Handpoint.StornoGuid}:", FontType.Regular, rowStyle: RowStyle.Bold);
                BuildTextRow($"{transactionResponse.efttransactionID}", FontType.Regular);
                BuildDashRow();
            }
            else if (transactionResponse.efttransactionID != null)
            {
                BuildTextRow("GUID:", FontType.Regular, rowStyle: RowStyle.Bold);
                BuildTextRow($"{transactionResponse.efttransactionID}", FontType.Regular);

                if (!transactionResponse.rrn.IsNullOrEmpty())
                {
                    BuildTextRow("RRN:", FontType.Regular, rowStyle: RowStyle.Bold);
                    BuildTextRow($"{transactionResponse.rrn}", FontType.Regular);
                }

                BuildDashRow();
            }



            // Any recipient other than Merchant gets the customer copy marker.
            if (slipRecipientType == SlipRecipientType.Merchant)
            {
                BuildTextRow($"** {Resources.Handpoint.MerchantCopy} **", FontType.Regular, rowAlign: RowAlign.Center);
            }
            else
            {
                BuildTextRow($"** {Resources.Handpoint.CustomerCopy} **", FontType.Regular, rowAlign: RowAlign.Center);
            }

            BuildDashRow();

            // The EMV heading prints on every slip, but the tag values only on non-voids, so a
            // void shows the heading followed directly by a dash row.
            BuildTextRow($"{Resources.Handpoint.EmvCode}", FontType.Regular, rowStyle: RowStyle.Bold, rowAlign: RowAlign.Center);

            if (!isVoid)
            {
                BuildTwoColumnRow($"AID", $"{transactionResponse.aid}");
                BuildTwoColumnRow($"TVR", $"{transactionResponse.tvr}");
                BuildTwoColumnRow($"IAD", $"{transactionResponse.iad}");
                BuildTwoColumnRow($"TSI", $"{transactionResponse.tsi}");
                BuildTwoColumnRow($"ARC", $"{transactionResponse.arc}");
            }
            
            BuildDashRow();
        }

        /// <summary>
        /// Reduced slip used when no usable response text exists. It prints the date and time, the
        /// transaction GUID, the parsed status when ExtraInfo was present, the result info and the
        /// disclaimer; transactionResponse may be null.
        /// </summary>
        private void BuildNoResponseSlip(PaymentGatewayTransaction paymentGatewayTransaction, TransactionResponse transactionResponse)
        {
            // Every use of this layout is logged at error level.
            LogError("Nema responsa, postoji samo status");

            BuildDashRow();

            BuildTwoColumnRow($"{Resources.Handpoint.Date}: {paymentGatewayTransaction.DateTime:dd.MM.yyyy.}", $"{Resources.Handpoint.Time}: {paymentGatewayTransaction.DateTime:HH:mm:ss}");

            BuildNewLine();
            BuildTextRow("Transaction GUID: ", FontType.Regular, rowAlign: RowAlign.Left);
            BuildTextRow($"{paymentGatewayTransaction.TransactionGuid}", FontType.Regular, rowAlign: RowAlign.Left);

            // With a parsed response the status sits between dash rows; without one, a blank line
            // keeps the spacing.
            if (transactionResponse != null)
            {
                BuildDashRow();
                BuildTextRow(transactionResponse.finStatus.GetResource(Resources.Handpoint.ResourceManager, nameof(transactionResponse.finStatus), transactionResponse.finStatus), FontType.Regular, rowStyle: RowStyle.Bold, rowAlign: RowAlign.Center);
                BuildDashRow();
            }
            else
            {
                BuildNewLine();
            }

            // Result info is printed through its ToString with word wrap. The disclaimer below is
            // passed on unconditionally, without a null or empty check.
            if (paymentGatewayTransaction.TransactionResultInfo != null)
            {
                BuildTextWithWordWrapCommand(paymentGatewayTransaction.TransactionResultInfo.ToString(), RowAlign.Left);
            }

            BuildNewLine();
            BuildTextWithWordWrapCommand(paymentGatewayTransaction.TransactionDisclaimer, RowAlign.Left);
        }
    }
}
