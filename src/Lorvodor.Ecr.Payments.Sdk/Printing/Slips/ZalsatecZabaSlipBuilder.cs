/*
 * Builds the printed receipt for one card payment from a gateway transaction and reports the
 * result in a BuildSlipResponse instead of throwing. BuildSlip first reads the gateway-specific
 * extra card info. From it, it takes an installment count and EMV tags decoded from the TLV data.
 * It then picks the slip-type label and the entry-mode marker. Finally it emits rows top to bottom
 * through the base-class builders, which add them to the inherited PrintDocument, so the order of
 * the Build calls is the order on paper. BuildSlipTitle is the first step of that sequence and
 * writes the header block for each transaction type.
 */
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Resources;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using System;
using System.Diagnostics;
using PaymentGatewayTransaction = Lorvodor.Ecr.Payments.Sdk.Resources.PaymentGatewayTransaction;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    /// <summary>
    /// Produces one receipt layout only; a copy differs just by the copy message and by the isCopy
    /// flag passed to the amount block.
    /// </summary>
    public class ZalsatecZabaSlipBuilder : SlipBuilderBase
    {
        /// <summary>
        /// Country code and debug flag are handed to the base builder unchanged.
        /// </summary>
        public ZalsatecZabaSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode) { }

        /// <summary>
        /// Tells callers that this builder yields no distinct merchant slip, so the same layout
        /// serves every print.
        /// </summary>
        public override bool HasSeparateSlipForMerchant => false;

        /// <summary>
        /// Every exception inside is caught and turned into Success = false with the exception's
        /// message, so callers must check Success rather than catch; PrintDocument is assigned only
        /// when the whole layout completes.
        /// </summary>
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            // The request is echoed back so the caller can match this result to the request that
            // produced it.
            var response = new BuildSlipResponse
            {
                Request = request
            };

            try
            {
                var transaction = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var graphicsEnabled = request.EnableGraphics;
                var printerConfigurationType = request.PrinterConfigurationType;
                // Each starts as an empty string so that, when extra info or EMV data is missing,
                // the optional rows below are skipped by their IsNullOrEmpty checks instead of
                // printing null.
                var tvr = "";
                var apn = "";
                var aid = "";
                var tsi = "";

                var mode = "";
                var typeOfSlip = "";

                var arqc = "";
                var cryptogramInformationData = "";

                // EMV tag readout
                var zalsatecResponse = transaction.DeserializeCardExtraInfo<ZalsatecResponse>();
                // installmentsNumber stays null unless the gateway reports a parseable positive
                // count. For example "3" gives 3, while "0", "" or "abc" leave it null, which
                // later selects the plain title and suppresses the installments row.
                int installmentsCount;
                int? installmentsNumber = null;
                if (zalsatecResponse != null)
                {
                    if (int.TryParse(zalsatecResponse.InstallmentsNumber, out installmentsCount) && installmentsCount > 0)
                    {
                        installmentsNumber = installmentsCount;
                    }

                    // TLV parsing has its own try so that malformed EMV data only loses the EMV
                    // rows; the error is traced and the slip still prints.
                    try
                    {
                        var tlvData = Tlv.ParseTlv(zalsatecResponse.EMVData);
                        if (tlvData.Count > 0)
                        {
                            // FirstOrDefault keeps the first occurrence if a tag appears more than
                            // once, and yields null when it is absent.
                            var aidTag = tlvData.FirstOrDefault(x => x.HexTag == "9F06"); // AID - Card Registered Application Identifier

                            // AID - Registered Application Identifier (RID + PIX)
                            if (aidTag == null)
                            {
                                // Tag 84 is read only when 9F06 is missing, so 9F06 wins when both
                                // are present.
                                aidTag = tlvData.FirstOrDefault(x => x.HexTag == "84");
                            }

                            var applicationLabel = tlvData.FirstOrDefault(x => x.HexTag == "9F12"); // APN - Application Label
                            var cvmrtag = tlvData.FirstOrDefault(x => x.HexTag == "9F34"); // CVMR - Cardholder Verification Method(CVM) Results
                            var tvrtag = tlvData.FirstOrDefault(x => x.HexTag == "95"); // TVR - Terminal Verification Results
                            var tsitag = tlvData.FirstOrDefault(x => x.HexTag == "9B"); // TSI - Transaction Status Information
                            var arqctag = tlvData.FirstOrDefault(x => x.HexTag == "9F26"); // ARQC
                            // Tag 9F27 is the cryptogram information data, printed in parentheses
                            // next to the ARQC near the end of the slip.
                            var cidTag = tlvData.FirstOrDefault(x => x.HexTag == "9F27");

                            if (aidTag != null)
                            {
                                // The AID, TVR, TSI, ARQC and CID are kept as hex text; only the
                                // application label is read as a string value.
                                aid = aidTag.HexValue;
                            }

                            if (applicationLabel != null)
                            {
                                apn = applicationLabel.StringValue;
                            }

                            if (tvrtag != null)
                            {
                                tvr = tvrtag.HexValue;
                            }

                            if (cvmrtag != null)
                            {
                                var tmp = cvmrtag.HexValue;
                            }

                            if (tsitag != null)
                            {
                                tsi = tsitag.HexValue;
                            }

                            if (arqctag != null)
                            {
                                arqc = arqctag.HexValue;
                            }

                            if (cidTag != null)
                            {
                                cryptogramInformationData = cidTag.HexValue;
                            }

                            if (zalsatecResponse.CardDataSource != null)
                            {
                                var tmp = zalsatecResponse.CardDataSource;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is only written to trace output. Any of the strings assigned
                        // before the exception keep their values, and the rest stay empty.
                        Trace.WriteLine(string.Format("Error parsing Zalsatec EMV data: {0}", ex));
                    }
                }


                // Only Sale and Storno get a slip-type label; for every other type typeOfSlip
                // stays empty and the double-height type row prints blank.
                switch (transaction.TransactionType)
                {
                    case PaymentGatewayTransactionType.Sale:
                        typeOfSlip = PaymentGatewayTransaction.SaleShortCaps;
                        break;
                    case PaymentGatewayTransactionType.Storno:
                        typeOfSlip = PaymentGatewayTransaction.SaleCancellationCaps;
                        break;
                }

                // The entry-mode marker goes in the right column beside the card company name:
                // (CL) for contactless, (C) for chip, (D) for magnetic stripe. Any other source
                // leaves it empty.
                if (transaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    mode = "(CL)";
                }
                else if (transaction.CardDataSource == PaymentGatewayCardDataSource.SmartCard)
                {
                    mode = "(C)";
                }
                else if (transaction.CardDataSource == PaymentGatewayCardDataSource.MagneticStripe)
                {
                    mode = "(D)";
                }


                // BEGIN PRINTING HERE

                BuildSlipTitle(transaction, installmentsNumber);
                // The title block opens with its own dash row; this one closes the header.
                BuildDashRow();
                // The copy notice sits directly under the header, before the terminal and merchant
                // ids.
                if (isCopy)
                {
                    BuildIsCopyMessage();
                }

                BuildTwoColumnRow("TID", transaction.PaymentGatewayDeviceId);
                BuildTwoColumnRow("MID", transaction.ActId);
                BuildTwoColumnRow(transaction.CardCompanyName, mode);

                // The row prints if either value is present, and a missing half still shows its
                // prefix. For example, a label without an AID prints "AID " on the left.
                if (!string.IsNullOrEmpty(aid) || !string.IsNullOrEmpty(apn))
                {
                    BuildTwoColumnRow(string.Format("AID {0}", aid), string.Format("APN {0}", apn));
                }

                // Unlike the AID/APN row, each half here is blanked entirely when its value is
                // empty, so no bare prefix appears.
                if (!string.IsNullOrEmpty(tvr) || !string.IsNullOrEmpty(tsi))
                {
                    BuildTwoColumnRow(
                        string.IsNullOrEmpty(tvr) ? "" : string.Format("TVR {0}", tvr),
                        string.IsNullOrEmpty(tsi) ? "" : string.Format("TSI {0}", tsi));
                }

                BuildTwoColumnRow(transaction.MaskedCardId, string.Format("{0} {1}", PaymentGatewayTransaction.ValidUntil, "**/**"));
                var contactLessLogo = GetContactLessLogo();
                // The logo is added only when the request enables graphics and the base builder
                // supplies an image.
                if (graphicsEnabled && contactLessLogo != null)
                    BuildImage(contactLessLogo);

                BuildTextRow(typeOfSlip, FontType.Regular, RowStyle.X2);
                BuildTwoColumnRow(
                    string.Format("{0} {1}", PaymentGatewayTransaction.AccountingPeriod, transaction.AccountingPeriod),
                    string.Format("{0} {1}", PaymentGatewayTransaction.ReceiptNumber, transaction.TransactionNumberString));

                BuildTextRow(string.Format("{0}: {1}", PaymentGatewayTransaction.Date_Time, transaction.DateTime), FontType.Regular);
                // forceTwoColumns is passed to keep the sequence number and the authorization code
                // side by side. The sequence value is empty when there is no gateway extra info.
                BuildTwoColumnRowSplittableCommand(
                    string.Format("{0} {1}", PaymentGatewayTransaction.TransactionSequenceFull, zalsatecResponse != null ? zalsatecResponse.SPDHSequanceNumber : ""),
                    string.Format("{0} {1}", PaymentGatewayTransaction.AuthorizationCode, transaction.AuthorizationCode),
                    forceTwoColumns: true);

                // installmentsNumber is only ever set to a positive count, so this row appears
                // exactly when the gateway reported installments.
                if (installmentsNumber.HasValue && installmentsNumber.Value != 0)
                {
                    BuildTextRow(string.Format("{0}: {1}", PaymentGatewayTransaction.NumberOfInstallments, installmentsNumber), FontType.Regular);
                }

                if (zalsatecResponse != null && !zalsatecResponse.FullReponseCode.IsNullOrEmpty())
                {
                    BuildTextRow(string.Format("RESP {0}", zalsatecResponse.FullReponseCode), FontType.Regular);
                }


                // A trimmed disclaimer longer than 20 characters prints at normal size; 20 or
                // fewer prints double-size (X2). For example, 12 characters print large and 30
                // print normal. A blank line is added on each side.
                if (!string.IsNullOrEmpty(transaction.TransactionDisclaimer))
                {
                    BuildNewLine();
                    var disclaimerTrim = transaction.TransactionDisclaimer.Trim();
                    if (disclaimerTrim.Length > 20)
                    {
                        BuildTextRow(disclaimerTrim, FontType.Regular);
                    }
                    else
                    {
                        BuildTextRow(disclaimerTrim, FontType.Regular, RowStyle.X2);
                    }

                    BuildNewLine();
                }

                // With a positive DCC amount and a non-empty note, the note replaces the standard
                // amount block. A note holding any newline style (CRLF, LF or CR) is split and
                // each piece is word-wrapped on its own line; a single-line note is wrapped whole.
                if (transaction.DccAmount > 0 && !transaction.DccNote.IsNullOrEmpty())
                {
                    BuildNewLine();
                    if (!transaction.DccNote.IsNullOrEmpty())
                    {
                        var rowsText = transaction.DccNote.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                        if (rowsText != null && rowsText.Length > 1)
                        {
                            foreach (var text in rowsText)
                            {
                                BuildRowsWithWordWrap(text, RowAlign.Left);
                            }
                        }
                        else
                        {
                            BuildRowsWithWordWrap(transaction.DccNote, RowAlign.Left);
                        }
                    }
                }
                else
                {
                    // Without DCC the base amount block is used, and the copy flag is passed on.
                    BuildAmount(transaction, isCopy);
                }

                // The cardholder authorization lines appear only for successful sales. A required
                // signature takes precedence over the PIN message, which needs PINFlag "1". The
                // charge-my-account line prints in both cases.
                if (transaction.TransactionType == PaymentGatewayTransactionType.Sale && transaction.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    BuildNewLine();
                    if (transaction.RequiresSignature)
                    {
                        BuildSlipSignatureRequired(printerConfigurationType);
                    }
                    else if (zalsatecResponse != null && zalsatecResponse.PINFlag == "1")
                    {
                        BuildCenteredTextRow(PaymentGatewayTransaction.AuthorizedByPin, FontType.Regular, RowStyle.X2);
                    }


                    BuildCenteredTextRow(PaymentGatewayTransaction.ChargeMyAccountForAmount, FontType.Regular);
                }

                BuildNewLine();
                BuildDashRow();
                BuildCenteredTextRow(PaymentGatewayTransaction.PleaseSaveReceipt, FontType.Regular);

                // The cryptogram line follows the save-receipt text. When 9F27 was absent it
                // prints empty parentheses, as in "ARQC () " followed by the ARQC hex.
                if (!string.IsNullOrEmpty(arqc))
                {
                    BuildTextRow(string.Format("ARQC ({0}) {1}", cryptogramInformationData, arqc), FontType.Regular);
                }

                BuildDashRow();

                // PrintDocument holds every row added above, in order.
                response.PrintDocument = PrintDocument;
                response.Success = true;
            }
            catch (EcrSdkException ex)
            {
                // Both handlers record the message on the response and log it, so no exception
                // escapes BuildSlip.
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


        /// <summary>
        /// Starts with a blank line and a dash row, then writes the title for the transaction type:
        /// usually a localized resource line followed by a fixed English line. Sale and Storno with
        /// a set installment count print two localized and two English lines instead. CashIn,
        /// DccSale and any type without a case get only the blank line and the dash row.
        /// </summary>
        protected void BuildSlipTitle(Models.PaymentGatewayTransaction transaction, int? installmentsNumber)
        {
            var transactionType = transaction.TransactionType;
            BuildNewLine();
            BuildDashRow();
            switch (transactionType)
            {
                case PaymentGatewayTransactionType.Balance:
                    BuildCenteredTextRow(PaymentGatewayTransaction.BalanceInquiry, FontType.Regular);
                    BuildCenteredTextRow("Balance", FontType.Regular);
                    break;
                case PaymentGatewayTransactionType.TopUpAdd:
                    BuildCenteredTextRow(PaymentGatewayTransaction.TopupTitle, FontType.Regular);
                    BuildCenteredTextRow("Topup - Authorization info", FontType.Regular);
                    break;
                case PaymentGatewayTransactionType.Storno:
                    // A null count or a count of zero falls through to the ordinary cancellation
                    // title.
                    if (installmentsNumber.HasValue && installmentsNumber != 0)
                    {
                        BuildCenteredTextRow(PaymentGatewayTransaction.StornoInstallmentsTitle, FontType.Regular);
                        BuildCenteredTextRow(PaymentGatewayTransaction.AuthorizationInfo, FontType.Regular);
                        BuildCenteredTextRow("Cancellation installments", FontType.Regular);
                        BuildCenteredTextRow("Authorization info", FontType.Regular);
                    }
                    else
                    {
                        BuildCenteredTextRow(PaymentGatewayTransaction.CancellationTitle, FontType.Regular);
                        BuildCenteredTextRow("Cancellation - Authorization info", FontType.Regular);
                    }

                    break;
                case PaymentGatewayTransactionType.Cashout:
                    BuildCenteredTextRow(PaymentGatewayTransaction.CashoutTitle, FontType.Regular);
                    BuildCenteredTextRow("Cashout - Authorization info", FontType.Regular);
                    break;
                case PaymentGatewayTransactionType.TopUpSale:
                    BuildCenteredTextRow(PaymentGatewayTransaction.SaleTitle, FontType.Regular);
                    BuildCenteredTextRow("Sale - Authorization info", FontType.Regular);
                    break;
                case PaymentGatewayTransactionType.TopUpStorno:
                    BuildCenteredTextRow(PaymentGatewayTransaction.CancelTopupTitle, FontType.Regular);
                    BuildCenteredTextRow("Cancel Topup - Authorization info", FontType.Regular);
                    break;
                case PaymentGatewayTransactionType.Sale:
                    // The same installment test as for Storno picks the installments title for a
                    // sale.
                    if (installmentsNumber.HasValue && installmentsNumber != 0)
                    {
                        BuildCenteredTextRow(PaymentGatewayTransaction.InstallmentsTitle, FontType.Regular);
                        BuildCenteredTextRow(PaymentGatewayTransaction.AuthorizationInfo, FontType.Regular);
                        BuildCenteredTextRow("Installments", FontType.Regular);
                        BuildCenteredTextRow("Authorization info", FontType.Regular);
                    }
                    else
                    {
                        BuildCenteredTextRow(PaymentGatewayTransaction.SaleTitle, FontType.Regular);
                        BuildCenteredTextRow("Sale - Authorization info", FontType.Regular);
                    }

                    break;
                case PaymentGatewayTransactionType.SixBalance:
                    BuildCenteredTextRow(PaymentGatewayTransaction.SixCloseDay, FontType.Regular);
                    BuildCenteredTextRow("Day-End Closing", FontType.Regular);
                    break;
                case PaymentGatewayTransactionType.ActivateCard:
                    BuildCenteredTextRow(PaymentGatewayTransaction.CardActivation, FontType.Regular);
                    BuildCenteredTextRow("Card activation", FontType.Regular);
                    break;
                case PaymentGatewayTransactionType.CashIn:
                case PaymentGatewayTransactionType.DccSale:
                    break;
            }
        }
    }
}
