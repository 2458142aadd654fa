/*
 * Turns a finished Zalsatec card-payment transaction into one printable customer receipt.
 * BuildSlip first gathers card details from the transaction's stored gateway response, reading EMV
 * tags such as the application identifier and cryptogram from its TLV-encoded data. It then
 * appends rows in a fixed top-to-bottom order through the base class's Build helpers. These are a
 * header, terminal and card lines, transaction identifiers, amounts or a currency-conversion note,
 * a signature or PIN block, and a closing cryptogram line. At the end it hands the accumulated
 * PrintDocument back in the response, and any failure is reported through the response instead of
 * being thrown.
 */
using System;
using System.Linq;
using System.Diagnostics;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Resources;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    /// <summary>
    /// Slip builder for the Zalsatec gateway that emits a single combined receipt rather than
    /// separate merchant and customer slips.
    /// </summary>
    public class ZalsatecPobaSlipBuilder : SlipBuilderBase
    {
        public ZalsatecPobaSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// False tells callers that no second merchant copy is produced, so the slip built here
        /// serves both parties.
        /// </summary>
        public override bool HasSeparateSlipForMerchant => false;

        /// <summary>
        /// Builds the whole receipt in one pass; the row order below is the printed order, so
        /// moving a call moves that line on paper.
        /// </summary>
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            // The response carries the original request back so callers can match results to
            // requests.
            var response = new BuildSlipResponse
            {
                Request = request
            };

            try
            {
                var trn = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var enableGraphics = request.EnableGraphics;
                var printerType = request.PrinterConfigurationType;

                // Each EMV field starts empty so the later IsNullOrEmpty checks suppress rows when
                // the tag is missing or parsing fails.
                string aid = "";
                string apn = "";
                string tvr = "";
                string tsi = "";
                string arqcCardType = "";
                string transactionType = "";
                string emvData = "";
                string emvCrytogram = "";
                string cryptogramInformationData = "";

                int? installmentsNumber = null;

                // Parses the gateway response stored with the transaction; a null result skips all
                // EMV, installment, response-code and PIN details.
                var cardExtraInfo = trn.DeserializeCardExtraInfo<ZalsatecResponse>();

                if (cardExtraInfo != null)
                {
                    // Only a positive numeric installment count is kept, so text such as "03"
                    // yields 3, while "0", blanks or non-numbers leave it null and no installment
                    // row prints.
                    if (int.TryParse(cardExtraInfo.InstallmentsNumber, out int installmentsNumber2) && installmentsNumber2> 0)
                    {
                        installmentsNumber = installmentsNumber2;
                    }

                    // EMV parsing has its own try block so malformed TLV data only loses the EMV
                    // lines, logged via Trace, while the receipt still prints.
                    try
                    {
                        var tlvs = Tlv.ParseTlv(cardExtraInfo.EMVData);

                        if (tlvs.Count > 0)
                        {
                            // Tag 9F06 is the terminal's application identifier; if absent, tag 84
                            // (dedicated file name) is used as the AID instead.
                            var _tlv_AID = tlvs.FirstOrDefault(x => x.HexTag == "9F06");
                            if (_tlv_AID == null)
                            {
                                _tlv_AID = tlvs.FirstOrDefault(x => x.HexTag == "84");
                            }

                            // Only the first occurrence of each tag is used. Tags read here are
                            // 9F12 application preferred name, 9F34 CVM results, 95 TVR, 9B TSI,
                            // 9F26 application cryptogram and 9F27 cryptogram information data.
                            var _tlv_APN = tlvs.FirstOrDefault(x => x.HexTag == "9F12");
                            var _tlv_CVM = tlvs.FirstOrDefault(x => x.HexTag == "9F34");
                            var _tlv_TVR = tlvs.FirstOrDefault(x => x.HexTag == "95");
                            var _tlv_TSI = tlvs.FirstOrDefault(x => x.HexTag == "9B");
                            var _tlv_ARQC = tlvs.FirstOrDefault(x => x.HexTag == "9F26");
                            var _tlv_CID = tlvs.FirstOrDefault(x => x.HexTag == "9F27");

                            if (_tlv_AID != null)
                            {
                                aid = _tlv_AID.HexValue;
                            }

                            if (_tlv_APN != null)
                            {
                                // The preferred name is read as text, whereas the other tags are
                                // kept as hex strings for printing.
                                apn = _tlv_APN.StringValue;
                            }

                            if (_tlv_TVR != null)
                            {
                                tvr = _tlv_TVR.HexValue;
                            }

                            if (_tlv_CVM != null)
                            {
                                var cvm = _tlv_CVM.HexValue;

                            }

                            if (_tlv_TSI != null)
                            {
                                tsi = _tlv_TSI.HexValue;
                            }

                            if (_tlv_ARQC != null)
                            {
                                emvCrytogram = _tlv_ARQC.HexValue;
                            }

                            if (_tlv_CID != null)
                            {
                                cryptogramInformationData = _tlv_CID.HexValue;
                            }



                            var cardDataSource = cardExtraInfo.CardDataSource;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(string.Format("Error parsing Zalsatec EMV data: {0}", ex));
                    }
                }

                // Only sales and reversals get a transaction-type label; any other type leaves it
                // empty, giving a blank row at the type position.
                switch (trn.TransactionType)
                {
                    case PaymentGatewayTransactionType.Sale:
                        transactionType = Resources.PaymentGatewayTransaction.SaleShortCaps;
                        break;
                    case PaymentGatewayTransactionType.Storno:
                        transactionType = Resources.PaymentGatewayTransaction.SaleCancellationCaps;
                        break;
                }

                // Card entry mode becomes a short suffix beside the card brand, for example a
                // contactless tap prints "(CL)" and any other source prints nothing.
                if (trn.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    arqcCardType = "(CL)";
                }
                else if (trn.CardDataSource == PaymentGatewayCardDataSource.SmartCard)
                {
                    arqcCardType = "(C)";
                }
                else if (trn.CardDataSource == PaymentGatewayCardDataSource.MagneticStripe)
                {
                    arqcCardType = "(D)";
                }

                BuildSlipTitle(trn);
                BuildDashRow();

                if (isCopy)
                {
                    BuildIsCopyMessage();
                }

                BuildTwoColumnRow("TID", trn.PaymentGatewayDeviceId);
                BuildTwoColumnRow("MID", trn.ActId);

                BuildTwoColumnRow(
                    trn.CardCompanyName,
                    arqcCardType);

                // One line shows both AID and APN if either exists; a missing one still prints its
                // label with an empty value.
                if (!string.IsNullOrEmpty(aid) || !string.IsNullOrEmpty(apn))
                {
                    BuildTwoColumnRow(
                        string.Format("AID {0}", aid),
                        string.Format("APN {0}", apn));
                }

                // Unlike the AID row, an absent TVR or TSI leaves its column fully blank, labels
                // included.
                if (!string.IsNullOrEmpty(tvr) || !string.IsNullOrEmpty(tsi))
                {
                    BuildTwoColumnRow(
                        string.IsNullOrEmpty(tvr) ? "" : string.Format("TVR {0}", tvr),
                        string.IsNullOrEmpty(tsi) ? "" : string.Format("TSI {0}", tsi));
                }

                // The expiry date is always masked on the receipt, regardless of the card data.
                BuildTwoColumnRow(trn.MaskedCardId, Resources.PaymentGatewayTransaction.ValidUntil + " **/**");

                var logo = GetContactLessLogo();

                // The contactless logo prints only when graphics are enabled and a logo is
                // available.
                if (enableGraphics && logo != null)
                {
                    BuildImage(logo);
                }

                BuildTextRow(transactionType);
                BuildTwoColumnRow(
                    $"{Resources.PaymentGatewayTransaction.AccountingPeriod} {trn.AccountingPeriod}",
                    $"{Resources.PaymentGatewayTransaction.ReceiptNumber} {trn.TransactionNumberString}");

                BuildTextRow($"{Resources.PaymentGatewayTransaction.Date_Time}: {trn.DateTime}");

                // The sequence number comes from the gateway response, so with no parsed response
                // the label prints with nothing after it.
                BuildTwoColumnRowSplittableCommand(
                   $"{Resources.PaymentGatewayTransaction.TransactionSequenceFull} {cardExtraInfo?.SPDHSequanceNumber}",
                   $"{Resources.PaymentGatewayTransaction.AuthorizationCode} {trn.AuthorizationCode}");

                // number of installments, 0- special case
                if (installmentsNumber.HasValue && installmentsNumber.Value != 0)
                {
                    BuildTextRow($"{Resources.PaymentGatewayTransaction.NumberOfInstallments}: {installmentsNumber}");
                }

                // The full gateway response code is printed only when the stored response has one.
                if (cardExtraInfo != null && !cardExtraInfo.FullReponseCode.IsNullOrEmpty())
                {
                    BuildTextRow($"RESP {cardExtraInfo.FullReponseCode}");
                }

                // transaction disclaimer
                if (!string.IsNullOrEmpty(trn.TransactionDisclaimer))
                {
                    BuildNewLine();

                    var transactionDisclaimer = trn.TransactionDisclaimer.Trim();

                    // Short disclaimers of up to 20 trimmed characters are printed in the larger
                    // RowStyle.X2 style, and longer ones in a normal row.
                    if (transactionDisclaimer.Length > 20)
                        BuildTextRow(transactionDisclaimer);
                    else
                        BuildTextRow(transactionDisclaimer, FontType.Regular, RowStyle.X2);

                    BuildNewLine();
                }

                // dcc message
                if (trn.DccAmount > 0 && !trn.DccNote.IsNullOrEmpty())
                {
                    BuildNewLine();

                    if (!trn.DccNote.IsNullOrEmpty())
                    {
                        // Splits on Windows, Unix and old Mac line breaks so each author-defined
                        // line is wrapped on its own; a single-line note is wrapped whole.
                        var dccNote = trn.DccNote.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);

                        if (dccNote != null && dccNote.Length > 1)
                        {
                            foreach (var dccRow in dccNote)
                            {
                                BuildRowsWithWordWrap(dccRow);
                            }
                        }
                        else
                        {
                            BuildRowsWithWordWrap(trn.DccNote);
                        }
                    }
                }
                // amounts
                else
                {
                    BuildAmount(trn, isCopy);
                }

                // owner payment
                if (trn.TransactionType == PaymentGatewayTransactionType.Sale && trn.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    BuildNewLine();

                    // Signature takes precedence, so the PIN-authorized banner shows only when no
                    // signature is required and the gateway flagged PINFlag "1".
                    if (trn.RequiresSignature)
                    {
                        BuildSlipSignatureRequired(printerType);
                    }
                    else if (cardExtraInfo != null && cardExtraInfo.PINFlag == "1")
                    {
                        BuildCenteredTextRow(Resources.PaymentGatewayTransaction.AuthorizedByPin, FontType.Regular, RowStyle.X2);
                    }

                    BuildCenteredTextRow(Resources.PaymentGatewayTransaction.ChargeMyAccountForAmount);
                }

                BuildNewLine();
                BuildDashRow();
                BuildCenteredTextRow(Resources.PaymentGatewayTransaction.PleaseSaveReceipt);

                // The cryptogram line prints at the bottom as "ARQC (cid) cryptogram", for example
                // "ARQC (80) 1A2B...", and is omitted when tag 9F26 was not found.
                if (!string.IsNullOrEmpty(emvCrytogram))
                {
                    BuildTextRow($"ARQC ({cryptogramInformationData}) {emvCrytogram}");
                }

                BuildDashRow();
                
                // PrintDocument holds every row appended above, so it is assigned only after the
                // last Build call.
                response.PrintDocument = PrintDocument;
                response.Success = true;
            }
            catch (EcrSdkException ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;

                LogError(ex.Message, ex);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;

                LogError(ex.Message, ex);
            }

            return response;
        }
    }
}
