/*
 * Builds one printable card-payment receipt from a gateway transaction and returns it in a
 * BuildSlipResponse. BuildSlip first gathers printable values: card-specific extras deserialized
 * from the transaction, EMV fields parsed from their TLV data, a transaction-type label and an
 * entry-mode marker. It then appends rows in a fixed top-to-bottom order through the base-class
 * row builders, which accumulate into PrintDocument. The amount block comes either from a DCC note
 * or from BuildAmount. Any exception is caught and reported through the response instead of
 * propagating.
 */
using System;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using PaymentGatewayTransactionResources = Lorvodor.Ecr.Payments.Sdk.Resources.PaymentGatewayTransaction;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    /// <summary>
    /// Zalsatec NLB slip building logic
    /// </summary>
    public class ZalsatecNLBSlipBuilder : SlipBuilderBase
    {
        /// <summary>
        /// The public constructor.
        /// </summary>
        /// <param name="countryCode">ISO 3166-1 alpha-2 Country code</param>
        /// <param name="isDebugMode">True if we are in the debug mode.</param>
        public ZalsatecNLBSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <inheritdoc />
        public override bool HasSeparateSlipForMerchant { get { return false; } }

        /// <inheritdoc />
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            // The request is attached up front so the caller receives it back even when building
            // fails and Success is false.
            var response = new BuildSlipResponse { Request = request };
            try
            {
                var transaction = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var printerConfigurationType = request.PrinterConfigurationType;

                // These default to empty strings so that rows depending on them can test
                // IsNullOrEmpty and be skipped when the EMV data lacks a tag.
                string aid = "";
                string apn = "";
                string tvr = "";
                string tsi = "";
                string cdsString = "";
                string transactionTypeString = "";
                string arqc = "";
                string cryptogramInformationData = "";
                // parse printing related data from EMV data
                int? installements = null;

                // May be null when the transaction carries no extra info; every later use of
                // cardExtraInfo checks for null first.
                var cardExtraInfo = transaction.DeserializeCardExtraInfo<ZalsatecResponse>();                
                if ( cardExtraInfo != null)
                {
                    int installmentsNumberI = 0;
                    // Zero, negative or unparsable installment counts leave installements null, so
                    // no installment row is printed for them.
                    if (int.TryParse(cardExtraInfo.InstallmentsNumber, out installmentsNumberI) && installmentsNumberI > 0)
                    {
                        installements = installmentsNumberI;
                    }

                    try
                    {
                        // Parsing sits in its own try so that malformed EMV data only loses the
                        // EMV rows; the rest of the slip is still built.
                        var tlvs = Tlv.ParseTlv(cardExtraInfo.EMVData);
                        if (tlvs.Count() > 0)
                        {
                            // EMV tag 9F06 (application identifier) is preferred, with tag 84
                            // (dedicated file name) as the fallback. The other tags are
                            // application preferred name, TVR, TSI, application cryptogram and
                            // cryptogram information data.
                            var tag9F06 = tlvs.FirstOrDefault(x => x.HexTag == "9F06") ?? tlvs.FirstOrDefault(x => x.HexTag == "84");
                            var tag9F12 = tlvs.FirstOrDefault(x => x.HexTag == "9F12");
                            var tag95 = tlvs.FirstOrDefault(x => x.HexTag == "95");
                            var tag9B = tlvs.FirstOrDefault(x => x.HexTag == "9B");
                            var tag9F26 = tlvs.FirstOrDefault(x => x.HexTag == "9F26");
                            var tag9F27 = tlvs.FirstOrDefault(x => x.HexTag == "9F27");

                            if (tag9F06 != null)
                                aid = tag9F06.HexValue;
                            // The preferred name is taken as text, while every other tag is
                            // printed as its hex value.
                            if (tag9F12 != null)
                                apn = tag9F12.StringValue;
                            if (tag95 != null)
                                tvr = tag95.HexValue;
                            if (tag9B != null)
                                tsi = tag9B.HexValue;
                            if (tag9F26 != null)
                                arqc = tag9F26.HexValue;
                            if (tag9F27 != null)
                                cryptogramInformationData = tag9F27.HexValue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is only traced, and values assigned before the exception
                        // keep their contents.
                        System.Diagnostics.Trace.WriteLine(string.Format("Error parsing ZalsatecNLB EMV data: {0}", ex));
                    }
                }

                // Only sale and storno get a label. Any other type leaves an empty string, which
                // still produces a blank double-height row later.
                switch (transaction.TransactionType)
                {
                    case PaymentGatewayTransactionType.Sale:
                        transactionTypeString = "NAKUP";
                        break;
                    case PaymentGatewayTransactionType.Storno:
                        transactionTypeString = "STORNO NAKUP";
                        break;
                }

                // The marker is printed beside the card company name. Any other data source leaves
                // the column blank.
                if (transaction.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    cdsString = "(CL)";
                }
                else if (transaction.CardDataSource == PaymentGatewayCardDataSource.SmartCard)
                {
                    cdsString = "(C)";
                }
                else if (transaction.CardDataSource == PaymentGatewayCardDataSource.MagneticStripe)
                {
                    cdsString = "(D)";
                }

                // Row order below is the order printed on paper, so moving a call moves that line
                // on the slip.
                BuildDashRow();
                if (isCopy)
                {
                    BuildIsCopyMessage();
                }
                BuildTwoColumnRow("TID", transaction.PaymentGatewayDeviceId);
                BuildTwoColumnRow("ŠT. TRGOVCA", transaction.ActId);                
                BuildTwoColumnRow(transaction.CardCompanyName, cdsString);

                // One side may be empty, which prints a bare "AID " or "APN " label beside the
                // present value.
                if (!string.IsNullOrEmpty(aid) || !string.IsNullOrEmpty(apn))
                {
                    BuildTwoColumnRow($"AID {aid}", $"APN {apn}");
                }

                if (!string.IsNullOrEmpty(tvr) || !string.IsNullOrEmpty(tsi))
                {
                    // Unlike the AID row, an empty TVR or TSI prints nothing in its column rather
                    // than a bare label.
                    BuildTwoColumnRow(string.IsNullOrEmpty(tvr) ? "" : $"TVR {tvr}", string.IsNullOrEmpty(tsi) ? "" : $"TSI {tsi}");
                }

                // Expiry is always printed masked, whatever the card data holds.
                BuildTwoColumnRow(transaction.MaskedCardId, "VELJA DO:(MM/GG) **/**");

                // Printed only when the base class supplies logo bytes; a null result skips the
                // image.
                var contactLessImageBytes = GetContactLessLogo();
                if (contactLessImageBytes != null)
                    BuildImage(contactLessImageBytes);

                BuildTextRow(transactionTypeString, FontType.Regular, RowStyle.X2, RowAlign.Left);
                BuildTwoColumnRow($"ZBIRNIK ŠT.: {transaction.AccountingPeriod}", $"ŠT. POTRDILA: {transaction.TransactionNumberString}");
                BuildTwoColumnRow($"DATUM: {transaction.DateTime.ToString("dd.MM.yyyy.")}", $"URA: {transaction.DateTime.ToString("HH:mm:ss")}");
                BuildTwoColumnRow($"RRN:{string.Empty}", $"ŠIFRA AVT.: {transaction.AuthorizationCode}");

                // Installements is only non-null when a positive count was parsed, so this row
                // appears only for installment payments.
                if (installements != null && installements != 0)
                {
                    BuildTextRow($"{PaymentGatewayTransactionResources.NumberOfInstallments}: {installements}");
                }

                // The response code comes from the card extras, so it is absent when those could
                // not be deserialized.
                if (cardExtraInfo != null && !cardExtraInfo.FullReponseCode.IsNullOrEmpty())
                {
                    BuildTextRow($"KODA: {cardExtraInfo.FullReponseCode}");
                }
                if (!string.IsNullOrEmpty(transaction.TransactionDisclaimer))
                {
                    BuildNewLine();
                    var disclaimerText = transaction.TransactionDisclaimer.Trim();
                    // The length is measured after trimming. For example, a 15-character
                    // disclaimer prints in double-size text, while a 40-character one stays in
                    // normal size so it fits the paper width.
                    if (disclaimerText.Length > 20)
                    {
                        // long disclaimer text, non big fonts
                        BuildTextRow(disclaimerText);
                    }
                    else
                    {
                        BuildTextRow(disclaimerText, rowStyle: RowStyle.X2);
                    }
                    BuildNewLine();
                }

                // A DCC transaction with a note prints the note in place of the amount block.
                // Without a DCC amount or note, the plain amount is printed.
                if (transaction.DccAmount > 0 && !transaction.DccNote.IsNullOrEmpty())
                {
                    BuildNewLine();
                    if (!transaction.DccNote.IsNullOrEmpty())
                    {
                        // A note with line breaks is printed line by line, with each line
                        // word-wrapped on its own.
                        string[] lines = transaction.DccNote.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                        if (lines != null && lines.Length > 1)
                        {
                            foreach (string line in lines)
                            {
                                BuildRowsWithWordWrap(line, RowAlign.Left);
                            }
                        }
                        else
                        {
                            // There is no \n, so we need to manually parse the string
                            string dccNoteRemainder = transaction.DccNote;
                            try
                            {
                                string sAmountInLocal = "AMOUNT IN LOCAL CURRENCY:";
                                string sAmountInTransaction = "AMOUNT IN TRANSACTION CURRENCY:";
                                string sExchangeRate = "EXCHANGE RATE";

                                // Markers are searched in an upper-cased copy, so matching ignores
                                // case, while values are cut from the original text.
                                int posAmountInLocal = dccNoteRemainder.ToUpper().IndexOf(sAmountInLocal);
                                int posAmountInTransaction = dccNoteRemainder.ToUpper().IndexOf(sAmountInTransaction);
                                int posExchangeRate = dccNoteRemainder.ToUpper().IndexOf(sExchangeRate);
                                // All three markers must be present. Otherwise nothing is
                                // extracted and the whole note falls through to the final print.
                                if (posAmountInLocal >= 0 && posAmountInTransaction >= 0 && posExchangeRate >= 0)
                                {
                                    // Each value is the text between the end of one marker and the
                                    // start of the next. For "AMOUNT IN LOCAL CURRENCY: 10.00 EUR
                                    // AMOUNT IN TRANSACTION CURRENCY: 11.50 USD EXCHANGE RATE
                                    // 1.15" this yields "10.00 EUR" and "11.50 USD" after
                                    // trimming. If the markers come in another order, the negative
                                    // length throws and the catch leaves the remainder as the full
                                    // note.
                                    string amountInLocalValue = dccNoteRemainder.Substring(posAmountInLocal + sAmountInLocal.Length, posAmountInTransaction - (posAmountInLocal + sAmountInLocal.Length));
                                    string amountInTransactionValue = dccNoteRemainder.Substring(posAmountInTransaction + sAmountInTransaction.Length, posExchangeRate - (posAmountInTransaction + sAmountInTransaction.Length));

                                    BuildRowsWithWordWrap(sAmountInLocal, RowAlign.Left);
                                    BuildRowsWithWordWrap(amountInLocalValue.Trim(), RowAlign.Left);
                                    BuildRowsWithWordWrap(sAmountInTransaction, RowAlign.Left);
                                    // Labels are printed from the upper-case constants. The
                                    // remainder is then cut to start at the exchange-rate marker,
                                    // so that text prints as the final block.
                                    BuildRowsWithWordWrap(amountInTransactionValue.Trim(), RowAlign.Left);
                                    // Ostanek
                                    dccNoteRemainder = dccNoteRemainder.Remove(0, posExchangeRate);
                                }
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Trace.WriteLine("ZalsatecNLBSlipBuilder ERROR: " + ex.ToString());
                            }

                            // This prints either the exchange-rate tail or, when no split
                            // happened, the entire note.
                            BuildRowsWithWordWrap(dccNoteRemainder, RowAlign.Left);
                        }
                    }
                }
                else
                {
                    // The non-DCC path, also taken when the DCC amount is positive but no note is
                    // set.
                    BuildAmount(transaction);
                }

                // The signature or PIN line and the thanks line appear only on successful sales,
                // never on storno or failed transactions.
                if (transaction.TransactionType == PaymentGatewayTransactionType.Sale &&
                    transaction.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    BuildNewLine();
                    // A signature requirement takes precedence, so a signed transaction never
                    // shows the PIN line even if the PIN flag is set.
                    if (transaction.RequiresSignature)
                    {
                        BuildSlipSignatureRequired(printerConfigurationType);
                    }
                    else if (cardExtraInfo != null && cardExtraInfo.PINFlag == "1")
                    {
                        BuildCenteredTextRow($"AVTORIZIRANO PINOM", rowStyle: RowStyle.X2);
                    }
                    BuildCenteredTextRow($"HVALA ZA NAKUP");
                }

                BuildNewLine();
                BuildDashRow();
                BuildCenteredTextRow($"SHRANITE POTRDILO");

                // The cryptogram row needs tag 9F26. The information data in brackets may be empty
                // if tag 9F27 was missing.
                if (!string.IsNullOrEmpty(arqc))
                {
                    BuildTextRow($"ARQC ({cryptogramInformationData}) {arqc}");
                }

                BuildDashRow();

                // PrintDocument is the base-class buffer filled by the Build calls above.
                response.PrintDocument = PrintDocument;
                response.Success = true;

            }

            catch (EcrSdkException ecrSdkException)
            {
                // SDK exceptions are caught before the general handler so their own message
                // reaches the caller; both paths log and report failure the same way.
                response.Success = false;
                response.ErrorMessage = ecrSdkException.Message;
                LogError(ecrSdkException.Message, ecrSdkException);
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
        /// Prints the amount block in double-height text with the currency code for the country's
        /// settings at the transaction's accounting date.
        /// </summary>
        void BuildAmount(PaymentGatewayTransaction paymentGatewayTransaction, bool isCopy = false)
        {
            // Balance inquiries have no amount, so nothing at all is printed for them.
            if (paymentGatewayTransaction.TransactionType != PaymentGatewayTransactionType.Balance)
            {
                string currencyISO4217 = CountrySettingsFactory.GetCountrySettings(CountryCode).GetValuteISO4217(paymentGatewayTransaction.AccountingDate);
                // A null or zero tip gives the single-amount layout; any other tip splits the bill
                // from the tip first.
                if (paymentGatewayTransaction.TipAmount != null && paymentGatewayTransaction.TipAmount != 0)
                {
                    // Amount already includes the tip, so the bill is the difference. Amount 25.00
                    // with TipAmount 5.00 prints bill 20.00, tip 5.00 and then a total of 25.00.
                    BuildTwoColumnRow($"ZNESEK/BILL", $"{paymentGatewayTransaction.Amount - paymentGatewayTransaction.TipAmount:0.00} {currencyISO4217}");
                    BuildTwoColumnRow("NAPITNINA/TIP", $"{paymentGatewayTransaction.TipAmount:0.00} {currencyISO4217}");
                    BuildNewLine();
                    BuildTextRow($"SKUPNI ZNESEK/AMOUNT:", rowStyle: RowStyle.X2);
                }
                else
                {
                    BuildTextRow("ZNESEK/AMOUNT:", rowStyle: RowStyle.X2);
                }
                // The same full amount closes both layouts, right-aligned under its label.
                BuildTextRow($"{paymentGatewayTransaction.Amount:0.00} {currencyISO4217}", rowStyle: RowStyle.X2, rowAlign: RowAlign.Right);                
            }
        }
    }
}
