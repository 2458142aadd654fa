/*
 * Turns a stored payment-gateway transaction into a printable M2Pay SoftPOS card slip. The request
 * picks which JSON slip text to read (merchant or customer copy); when it parses into an
 * M2PaySoftPosSlipResponse, a detailed layout mixes its headers and card identifiers with
 * transaction fields. Otherwise a shorter layout built only from transaction fields is printed.
 * Rows are written through inherited Build* calls in the order the code makes them, and the
 * inherited PrintDocument is returned in the response. Every exception is caught and reported
 * through the response's Success and ErrorMessage instead of being thrown.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.M2PaySoftPos;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Resources;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class M2PaySoftPosSlipBuilder : SlipBuilderBase
    {
        public M2PaySoftPosSlipBuilder(string countryCode, bool isDebugMode)
            : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// True because BuildSlip reads different source text per recipient type, so the merchant
        /// and customer copies can differ.
        /// </summary>
        public override bool HasSeparateSlipForMerchant => true;

        /// <summary>
        /// Success is set to true only when every row is built without an exception; on any failure
        /// ErrorMessage carries the exception message and PrintDocument is not assigned.
        /// </summary>
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            var buildSlipResponse = new BuildSlipResponse();

            try
            {
                var tx = request.PaymentGatewayTransaction;
                // Any recipient type other than Merchant reads the customer-facing SlipText.
                var m2SlipText = request.SlipRecipientType == SlipRecipientType.Merchant ? tx.MerchantSlipText : tx.SlipText;
                M2PaySoftPosSlipResponse m2paySlipResponse = null;

                // Parse failures are logged and swallowed so that malformed slip text falls back
                // to the plain layout instead of failing the whole slip; null or empty text skips
                // parsing and leaves the response null.
                try
                {
                    if (!m2SlipText.IsNullOrEmpty())
                    {
                        m2paySlipResponse = JsonConvert.DeserializeObject<M2PaySoftPosSlipResponse>(m2SlipText);
                    }
                }
                catch (Exception ex)
                {
                    LogError($"Failed to parse M2PaySoftPosResponse from slip text. Ex: {ex}", ex);
                }

                // The detailed layout runs only when parsing produced an object; a JSON literal
                // null also deserializes to null and lands in the fallback branch.
                if (m2paySlipResponse != null)
                {
                    BuildDashRow();

                    // Headers print centred, one per row, and the closing separator appears only
                    // when at least one header exists.
                    if (m2paySlipResponse.MerchantHeaders != null && m2paySlipResponse.MerchantHeaders.Any())
                    {
                        foreach (var merchantHeader in m2paySlipResponse.MerchantHeaders)
                        {
                            BuildTextRow(merchantHeader, FontType.Regular, rowAlign: RowAlign.Center);
                        }

                        BuildDashRow();
                    }

                    // In this branch the currency label comes from the parsed slip rather than
                    // from tx.Currency; N2 uses the current culture, so an Amount of 1234.5 prints
                    // as "1,234.50" plus the currency under an English culture.
                    var amount = $"{tx.Amount:N2} {m2paySlipResponse.Currency}";
                    var txDateTime = tx.DateTime;
                    string txResult = null;

                    // Every result other than Success, not only an explicit decline, is printed
                    // with the declined label.
                    if (tx.TransactionResult == PaymentGatewayResultCode.Success)
                    {
                        txResult = M2PaySoftPos.StatusApproved;
                    }
                    else
                    {
                        txResult = M2PaySoftPos.StatusDeclined;
                    }

                    BuildTextRow($"{txResult}:", FontType.Regular, rowAlign: RowAlign.Center);

                    string txType = null;

                    // Only Sale and Storno map to the M2PaySoftPos labels; any other type prints
                    // its raw enum name.
                    if (tx.TransactionType == PaymentGatewayTransactionType.Sale)
                    {
                        txType = M2PaySoftPos.TypeSale;
                    }
                    else if (tx.TransactionType == PaymentGatewayTransactionType.Storno)
                    {
                        txType = M2PaySoftPos.TypeVoid;
                    }
                    else
                    {
                        txType = tx.TransactionType.ToString();
                    }

                    BuildTextRow(txType, FontType.Regular, rowAlign: RowAlign.Center);
                    BuildNewLine();
                    // The date goes in the left column and the time in the right, with fixed
                    // formats regardless of culture.
                    BuildTwoColumnRow(txDateTime.ToString("dd.MM.yyyy"), txDateTime.ToString("HH:mm:ss"));

                    // Amount is treated as the total including tip, so Amount 25.00 with TipAmount
                    // 5.00 prints Bill 20.00, Tip 5.00 and Total 25.00; a null or zero tip prints
                    // only the total.
                    if (tx.TipAmount != null && tx.TipAmount != 0)
                    {
                        BuildTwoColumnRow(M2PaySoftPos.Bill, $"{tx.Amount - tx.TipAmount:N2} {m2paySlipResponse.Currency}");
                        BuildTwoColumnRow(M2PaySoftPos.Tip, $"{tx.TipAmount:N2} {m2paySlipResponse.Currency}");
                    }

                    BuildTwoColumnRow(M2PaySoftPos.TotalAmount, amount);
                    BuildDashRow();

                    if (!m2paySlipResponse.Mid.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow(M2PaySoftPos.MerchantId, m2paySlipResponse.Mid);
                    }

                    if (!m2paySlipResponse.Tid.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow(M2PaySoftPos.TerminalId, m2paySlipResponse.Tid);
                    }

                    // The numeric TerminalId is printed as the terminal name value.
                    if (tx.TerminalId.HasValue)
                    {
                        BuildTwoColumnRow("Terminal Name", tx.TerminalId.Value.ToString());
                    }

                    if (!m2paySlipResponse.PaymentType.IsNullOrEmpty())
                    {
                        // The payment type text serves as the row label and the masked card number
                        // as its value.
                        BuildTwoColumnRow(m2paySlipResponse.PaymentType, m2paySlipResponse.MaskedPan);
                    }

                    if (!m2paySlipResponse.CardDataEntryMode.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("ENTRY MODE", m2paySlipResponse.CardDataEntryMode);
                    }

                    if (!m2paySlipResponse.ReceiptNumber.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("RECEIPT NUM.", m2paySlipResponse.ReceiptNumber);
                    }

                    if (!tx.AuthorizationCode.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("AUTH CODE", tx.AuthorizationCode);
                    }

                    if (!tx.AcquirerName.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("ACQUIRER NAME", tx.AcquirerName);
                    }

                    if (!m2paySlipResponse.EmvAid.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("EMV AID", m2paySlipResponse.EmvAid);
                    }

                    if (!m2paySlipResponse.TraceNumber.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("TRACE NUM.", m2paySlipResponse.TraceNumber);
                    }

                    if (!m2paySlipResponse.OriginalTraceNumber.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("ORIG.TRACE NUM.", m2paySlipResponse.OriginalTraceNumber);
                    }

                    if (!m2paySlipResponse.TransactionId.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("TRANSACTION ID", m2paySlipResponse.TransactionId);
                    }

                    if (!tx.EcrSequence.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("SEQ. NUM.", tx.EcrSequence);
                    }

                    if (!m2paySlipResponse.AnswerCode.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("ANSWER CODE", m2paySlipResponse.AnswerCode);
                    }

                    if (!m2paySlipResponse.ExternalResponseCode.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("RESPONSE CODE", m2paySlipResponse.ExternalResponseCode);
                    }

                    // The disclaimer is framed by separator rows so it stands apart from the field
                    // list.
                    if (!tx.TransactionDisclaimer.IsNullOrEmpty())
                    {
                        BuildDashRow();
                        BuildTextRow(tx.TransactionDisclaimer, FontType.Regular, rowAlign: RowAlign.Center);
                        BuildDashRow();
                    }
                }
                else
                {
                    // Fallback layout, used when the slip text was empty, unparsable or
                    // deserialized to null; it has the same header block but takes the currency
                    // from the transaction itself.
                    BuildDashRow();
                    var txDateTime = tx.DateTime;
                    string txResult = null;

                    if (tx.TransactionResult == PaymentGatewayResultCode.Success)
                    {
                        txResult = M2PaySoftPos.StatusApproved;
                    }
                    else
                    {
                        txResult = M2PaySoftPos.StatusDeclined;
                    }

                    BuildTextRow($"{txResult}:", FontType.Regular, rowAlign: RowAlign.Center);

                    string txType = null;

                    if (tx.TransactionType == PaymentGatewayTransactionType.Sale)
                    {
                        txType = M2PaySoftPos.TypeSale;
                    }
                    else if (tx.TransactionType == PaymentGatewayTransactionType.Storno)
                    {
                        txType = M2PaySoftPos.TypeVoid;
                    }
                    else
                    {
                        txType = tx.TransactionType.ToString();
                    }

                    BuildTextRow(txType, FontType.Regular, rowAlign: RowAlign.Center);
                    BuildNewLine();
                    BuildTwoColumnRow(txDateTime.ToString("dd.MM.yyyy"), txDateTime.ToString("HH:mm:ss"));

                    // Here the currency comes from tx.Currency because no parsed slip data is
                    // available.
                    var amount = $"{tx.Amount:N2} {tx.Currency}";

                    // The same tip split as the detailed layout, e.g. Amount 25.00 and TipAmount
                    // 5.00 give Bill 20.00 and Tip 5.00.
                    if (tx.TipAmount != null && tx.TipAmount != 0)
                    {
                        BuildTwoColumnRow(M2PaySoftPos.Bill, $"{tx.Amount - tx.TipAmount:N2} {tx.Currency}");
                        BuildTwoColumnRow(M2PaySoftPos.Tip, $"{tx.TipAmount:N2} {tx.Currency}");
                    }

                    BuildTwoColumnRow(M2PaySoftPos.TotalAmount, amount);
                    BuildDashRow();

                    if (tx.TerminalId.HasValue)
                    {
                        BuildTwoColumnRow("TERMINAL NAME", tx.TerminalId.Value.ToString());
                    }

                    if (!tx.CardCompanyName.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("CARD COMPANY", tx.CardCompanyName);
                    }

                    if (!tx.AuthorizationCode.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("AUTH CODE", tx.AuthorizationCode);
                    }

                    if (!tx.AcquirerName.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("ACQUIRER NAME", tx.AcquirerName);
                    }

                    if (!tx.EcrSequence.IsNullOrEmpty())
                    {
                        BuildTwoColumnRow("SEQ. NUM.", tx.EcrSequence);
                    }

                    // The transaction GUID is printed unconditionally, unlike the other optional
                    // rows, so the fallback slip always carries an identifier.
                    BuildTwoColumnRow("TRANSACTION GUID", tx.TransactionGuid.ToString());

                    if (!tx.TransactionDisclaimer.IsNullOrEmpty())
                    {
                        BuildDashRow();
                        BuildTextRow(tx.TransactionDisclaimer, FontType.Regular, rowAlign: RowAlign.Center);
                        BuildDashRow();
                    }
                }

                // The response is marked successful only after both layouts' rows have been
                // emitted without error.
                buildSlipResponse.PrintDocument = PrintDocument;
                buildSlipResponse.Success = true;
            }
            catch (EcrSdkException ex)
            {
                // SDK-specific exceptions are handled exactly like general ones: failure flag,
                // message copied, and the error logged.
                buildSlipResponse.Success = false;
                buildSlipResponse.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }
            catch (Exception ex)
            {
                buildSlipResponse.Success = false;
                buildSlipResponse.ErrorMessage = ex.Message;
                LogError(ex.Message, ex);
            }

            // The response is returned on both success and failure paths; callers must check
            // Success before using PrintDocument.
            return buildSlipResponse;
        }
    }
}
