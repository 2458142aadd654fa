/*
 * Builds a printable card-payment slip for one gateway transaction by emitting rows top to bottom
 * through the base builder's Build* methods. Optional gateway extra info (installments, EMV tags,
 * currency, terminal and merchant ids, display message) is read from the transaction first, and
 * each row that depends on it is emitted only when its value is present. Custom POS
 * configurations, loaded before any row is written, can turn off the header logo and the merchant
 * signature line on customer storno slips. On success the response carries the accumulated
 * PrintDocument; any exception instead yields a response with Success false and the exception
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using Lorvodor.Ecr.Payments.Sdk.Resources;

namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips
{
    public class ZalsatecIKBSlipBuilder : SlipBuilderBase
    {
        /// <summary>
        /// Starts true and is only ever set to false by LoadConfiguration, so once a configuration
        /// disables the logo it stays disabled for later BuildSlip calls on the same instance.
        /// </summary>
        private bool _printIkbLogo = true;
        /// <summary>
        /// Same one-way rule as the logo flag: LoadConfiguration can clear it but nothing sets it
        /// back to true.
        /// </summary>
        private bool _printSignatureLineOnCustomerStorno = true;

        public ZalsatecIKBSlipBuilder(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        /// <summary>
        /// Customer and merchant slips are built separately, and the request's SlipRecipientType
        /// chooses the footer line printed near the end of BuildSlip.
        /// </summary>
        public override bool HasSeparateSlipForMerchant => true;

        /// <summary>
        /// Each optional row is written only when its source value is non-empty. Exceptions
        /// anywhere in the sequence are caught and turned into an unsuccessful response rather than
        /// thrown.
        /// </summary>
        public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
        {
            var response = new BuildSlipResponse
            {
                Request = request,
            };

            try
            {
                var tr = request.PaymentGatewayTransaction;
                var isCopy = request.IsCopy;
                var printerConfigurationType = request.PrinterConfigurationType;
                // A zero row length falls back to DEFAULT_ROW_LENGTH; the value decides whether
                // the disclaimer is wrapped and sets the width of the storno signature line.
                var rowLenght = request.RowLength == 0 ? DEFAULT_ROW_LENGTH : request.RowLength;

                // Empty defaults mean that missing EMV tags, or an EMV parse failure, simply
                // suppress the AID/APN, TVR/TSI and ARQC rows.
                var aid = "";
                var apn = "";
                var tvr = "";
                var tsi = "";
                var cryptogramInfo = "";
                var arqc = "";
                int? installments = null;

                // Must run before the logo check and the storno signature check below, since both
                // read the flags it may clear.
                LoadConfiguration(request.PosCustomConfigurations);

                // May be null; every later use of the gateway response checks for null first.
                var zalsatecResponse = tr.DeserializeCardExtraInfo<ZalsatecResponse>();

                // Deserialize card extra info fields
                if (zalsatecResponse != null)
                {
                    // Non-numeric text or a count of zero or less leaves installments null, so "3"
                    // prints a row but "0" prints none.
                    if (int.TryParse(zalsatecResponse.InstallmentsNumber, out var inst))
                    {
                        if (inst > 0)
                        {
                            installments = inst;
                        }
                    }

                    // A separate try means a malformed EMV string only drops the EMV rows; the
                    // failure is traced and the rest of the slip is still built.
                    try
                    {
                        var emvData = zalsatecResponse.EMVData;
                        var tlvList = Helpers.Tlv.ParseTlv(emvData);
                        if (tlvList.Count > 0)
                        {
                            // Standard EMV tags: 9F06 (terminal application identifier) is
                            // preferred, with 84 (dedicated file name) as the fallback AID; 9F12
                            // is the application preferred name, 95 the TVR, 9B the TSI, 9F26 the
                            // application cryptogram and 9F27 the cryptogram information data.
                            var tlvAid = tlvList.FirstOrDefault(x => x.HexTag == "9F06");
                            if (tlvAid == null)
                                tlvAid = tlvList.FirstOrDefault(x => x.HexTag == "84");
                            var tlvApn = tlvList.FirstOrDefault(x => x.HexTag == "9F12");
                            var tlvTvr = tlvList.FirstOrDefault(x => x.HexTag == "95");
                            var tlvTsi = tlvList.FirstOrDefault(x => x.HexTag == "9B");
                            var tlvCryptogram = tlvList.FirstOrDefault(x => x.HexTag == "9F26");
                            var tlvCrypInfo = tlvList.FirstOrDefault(x => x.HexTag == "9F27");

                            if (tlvAid != null)
                                aid = tlvAid.HexValue;
                            // The preferred name is printed as text, while every other tag is
                            // printed as its hex form.
                            if (tlvApn != null)
                                apn = tlvApn.StringValue;
                            if (tlvTvr != null)
                                tvr = tlvTvr.HexValue;
                            if (tlvTsi != null)
                                tsi = tlvTsi.HexValue;
                            if (tlvCryptogram != null)
                                arqc = tlvCryptogram.HexValue;
                            if (tlvCrypInfo != null)
                                cryptogramInfo = tlvCrypInfo.HexValue;
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"Error parsing Zalsatec EMV data: {ex}");
                    }
                }

                // The country's currency for the accounting date is the default; a non-empty
                // currency in the gateway response overrides it.
                var ticker = CountrySettingsFactory.GetCountrySettings(CountryCode).GetValuteISO4217(tr.AccountingDate);
                if (zalsatecResponse != null && !zalsatecResponse.AmountCurrency.IsNullOrEmpty())
                {
                    ticker = CurrencyConverter.ToTicker(zalsatecResponse.AmountCurrency);
                }

                string sourceChipCode = "";
                // Any other card data source leaves the suffix empty, so the card name row then
                // ends with a single trailing space.
                if (tr.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    sourceChipCode = "(CL)";
                }
                else if (tr.CardDataSource == PaymentGatewayCardDataSource.SmartCard)
                {
                    sourceChipCode = "(C)";
                }
                else if (tr.CardDataSource == PaymentGatewayCardDataSource.MagneticStripe)
                {
                    sourceChipCode = "(D)";
                }

                // The header logo is printed only when it is enabled by configuration and the
                // embedded image resource is found.
                if (_printIkbLogo)
                {
                    var logo = GetIkbLogo();
                    if (logo != null)
                    {
                        BuildNewLine();
                        BuildImage(logo);
                        BuildNewLine();
                    }
                }

                BuildTwoColumnRow("TERMINAL:", tr.PaymentGatewayDeviceId);

                if (zalsatecResponse != null && !zalsatecResponse.TIDNumber.IsNullOrEmpty())
                {
                    BuildTwoColumnRow("TERMINAL ID:", zalsatecResponse.TIDNumber);
                }

                if (zalsatecResponse != null && !zalsatecResponse.MIDNumber.IsNullOrEmpty())
                {
                    BuildTwoColumnRow("TRGOVAC:", zalsatecResponse.MIDNumber);
                }

                // Transaction number
                if (!tr.TransactionNumberString.IsNullOrEmpty())
                {
                    BuildTwoColumnRow("BROJ POTVRDE:", tr.TransactionNumberString);
                }

                BuildTwoColumnRow($"BR. PROMETA: {tr.AccountingPeriod}", tr.DateTime.ToString("dd.MM.yyyy HH:mm:ss"));
                BuildTextRow($"{tr.CardCompanyName} {sourceChipCode}", FontType.Regular, RowStyle.Bold);

                if (!tr.MaskedCardId.IsNullOrEmpty())
                {
                    BuildTwoColumnRow($"{tr.MaskedCardId}", "**/**", RowStyle.Bold);
                }

                // The row appears if either value exists, and a missing side still shows its
                // label, for example "AID: " with no value.
                if (!string.IsNullOrEmpty(aid) || !string.IsNullOrEmpty(apn))
                {
                    BuildTwoColumnRow($"AID: {aid}", $"APN: {apn}");
                }

                if (!string.IsNullOrEmpty(tvr) || !string.IsNullOrEmpty(tsi))
                {
                    // Unlike the AID/APN row, a missing TVR or TSI blanks that whole column, label
                    // included.
                    BuildTwoColumnRow(string.IsNullOrEmpty(tvr) ? "" : $"TVR: {tvr}", string.IsNullOrEmpty(tsi) ? "" : $"TSI: {tsi}");
                }

                // Tag 9F27 alone prints nothing; with 9F26 present and 9F27 missing, the
                // parentheses are printed empty.
                if (!string.IsNullOrEmpty(arqc))
                {
                    BuildTextRow($"ARQC: ({cryptogramInfo}) {arqc}", FontType.Regular);
                }

                if (!tr.AuthorizationCode.IsNullOrEmpty())
                {
                    BuildTwoColumnRow("BR. ODOBRENJA:", tr.AuthorizationCode);
                }

                // Installments is only set for counts above zero, so this row appears only for
                // positive counts.
                if (installments.HasValue && installments != 0)
                {
                    BuildTextRow($"{Resources.PaymentGatewayTransaction.NumberOfInstallments}: {installments}", FontType.Regular);
                }

                // Acquirer's response code
                if (zalsatecResponse != null && !zalsatecResponse.FullReponseCode.IsNullOrEmpty())
                {
                    BuildTextRow($"RESP: {zalsatecResponse.FullReponseCode}", FontType.Regular);
                }

                // DCC
                if (tr.DccAmount > 0)
                {
                    BuildDashRow();

                    // Split DCC note into rows by new line
                    if (!tr.DccNote.IsNullOrEmpty())
                    {
                        // All three newline styles are accepted. A multi-line note is word-wrapped
                        // line by line, while a note with no line break goes to the else branch
                        // and is wrapped as a whole.
                        var rows = tr.DccNote.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                        if (rows != null && rows.Length > 1)
                        {
                            foreach (var line in rows)
                            {
                                BuildRowsWithWordWrap(line, RowAlign.Left);
                            }
                        }
                        else
                        {
                            BuildRowsWithWordWrap(tr.DccNote, RowAlign.Left);
                        }
                    }

                    BuildDashRow();
                }

                // The bill is derived as Amount minus TipAmount: an amount of 110.00 with a 10.00
                // tip prints a bill of 100.00 and a tip of 10.00, while the large amount row below
                // still shows the 110.00 total.
                if (tr.TipAmount != null && tr.TipAmount != 0)
                {
                    BuildTwoColumnRow($"{Resources.Printing.BillLabel}:", $"{tr.Amount - tr.TipAmount:N2} {ticker}");
                    BuildTwoColumnRow($"{Resources.Printing.TipLabel}:", $"{tr.TipAmount:N2} {ticker}");
                }

                BuildNewLine();

                // Only sale and storno transactions get a title; a storno prints two title lines,
                // and any other type prints no title.
                if (tr.TransactionType == PaymentGatewayTransactionType.Sale)
                {
                    BuildTextRow("PRODAJA", FontType.Regular, RowStyle.X2, RowAlign.Center);
                }
                else if (tr.TransactionType == PaymentGatewayTransactionType.Storno)
                {
                    BuildTextRow("STORNO", FontType.Regular, RowStyle.X2, RowAlign.Center);
                    BuildTextRow("PRODAJA", FontType.Regular, RowStyle.X2, RowAlign.Center);
                }

                BuildTextRow($"{tr.Amount:N2} {ticker}", FontType.Regular, RowStyle.X2, RowAlign.Center);

                // The gateway display message takes precedence, and the transaction disclaimer is
                // printed only when no display message exists.
                if (zalsatecResponse != null && !zalsatecResponse.DisplayMessage.IsNullOrEmpty())
                {
                    var displayMessage = zalsatecResponse.DisplayMessage.Trim().ToUpper();
                    BuildTextRow(displayMessage, FontType.Regular, RowStyle.X2, RowAlign.Center);

                    // A successful PIN-authorized sale prints the PIN notice in place of the
                    // available balance; in every other case the balance is printed when present.
                    if (zalsatecResponse.PINFlag == "1" && tr.TransactionType == PaymentGatewayTransactionType.Sale && tr.TransactionResult == PaymentGatewayResultCode.Success)
                    {
                        BuildTextRow("AUTORIZIRANO PIN-OM", FontType.Regular, RowStyle.Bold, RowAlign.Center);
                    }
                    else
                    {
                        var availableBalance = zalsatecResponse.AvailableBalance;
                        if (!availableBalance.IsNullOrEmpty())
                        {
                            availableBalance = availableBalance.Trim().ToUpper();
                            BuildTextRow(availableBalance, FontType.Regular, RowStyle.Bold, RowAlign.Center);
                        }
                    }
                }
                else if (!tr.TransactionDisclaimer.IsNullOrEmpty())
                {
                    var text = tr.TransactionDisclaimer.Trim();
                    // A disclaimer longer than one row is word-wrapped left-aligned between blank
                    // lines in its original case; a shorter one is uppercased and centered in
                    // bold.
                    if (text.Length > rowLenght)
                    {
                        BuildNewLine();
                        BuildTextWithWordWrapCommand(text, RowAlign.Left);
                        BuildNewLine();
                    }
                    else
                    {
                        text = text.ToUpper();

                        BuildTextRow(text, FontType.Regular, RowStyle.Bold, RowAlign.Center);
                    }
                }

                // The signature block is printed for a successful sale that requires a signature,
                // whatever the slip recipient.
                if (tr.TransactionType == PaymentGatewayTransactionType.Sale && tr.TransactionResult == PaymentGatewayResultCode.Success && tr.RequiresSignature)
                {
                    BuildNewLine();

                    BuildSlipSignatureRequired(printerConfigurationType);

                    BuildNewLine();
                }

                // Only the customer copy of a successful storno gets the merchant signature line,
                // and the IKB.Storno.PrintSignatureLine configuration can turn it off.
                if (_printSignatureLineOnCustomerStorno && request.SlipRecipientType == SlipRecipientType.Customer && tr.TransactionType == PaymentGatewayTransactionType.Storno && tr.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    BuildNewLine();

                    BuildCenteredTextRow("POTPIS TRGOVCA", FontType.Regular);

                    BuildNewLine();

                    // The line is one character shorter than rowLength - 4: a row length of 32
                    // gives "X" plus 27 underscores, 28 characters in all. A row length below 5
                    // makes the count negative, the string constructor throws, and the outer catch
                    // reports failure.
                    var line = "X" + new string('_', rowLenght - 5);

                    BuildCenteredTextRow(line, FontType.Regular);

                    BuildNewLine();
                }

                // A recipient type other than customer or merchant gets no recipient footer.
                if (request.SlipRecipientType == SlipRecipientType.Customer)
                {
                    BuildTextRow("*** PRIMJERAK ZA KORISNIKA ***", FontType.Regular, null, RowAlign.Center);
                }
                else if (request.SlipRecipientType == SlipRecipientType.Merchant)
                {
                    BuildTextRow("*** PRIMJERAK ZA TRGOVCA ***", FontType.Regular, null, RowAlign.Center);
                }

                if (isCopy)
                {
                    BuildTextRow("*** KOPIJA ***", FontType.Regular, null, RowAlign.Center);
                }

                // The contactless logo needs both graphics enabled in the request and a
                // contactless card source.
                if (request.EnableGraphics && tr.CardDataSource == PaymentGatewayCardDataSource.Contactless)
                {
                    var logo = GetContactLessLogo();
                    if (logo != null)
                    {
                        BuildImage(logo);
                    }
                }

                BuildTextRow("HVALA ŠTO STE KORISTILI POS TERMINAL!", FontType.Regular, null, RowAlign.Center);

                BuildDashRow();

                // The response takes the document accumulated by the base builder's Build* calls
                // made above.
                response.PrintDocument = PrintDocument;
                response.Success = true;
            }
            catch (Models.Exceptions.EcrSdkException e)
            {
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.ErrorMessage = e.Message;
                LogError(e.Message, e);
            }

            return response;
        }

        /// <summary>
        /// An entry disables a feature only when its name matches and its DecimalValue is exactly
        /// 0. Any other value, a missing entry or a null collection leaves the current flags
        /// unchanged.
        /// </summary>
        private void LoadConfiguration(IEnumerable<Models.PosCustomConfiguration> posCustomConfigurations)
        {
            if (posCustomConfigurations != null)
            {
                if (posCustomConfigurations.Any(x => x.Name == "IKB.PrintLogo" && x.DecimalValue == 0))
                    _printIkbLogo = false;

                if (posCustomConfigurations.Any(x => x.Name == "IKB.Storno.PrintSignatureLine" && x.DecimalValue == 0))
                    _printSignatureLineOnCustomerStorno = false;
            }
        }

        /// <summary>
        /// Reads the bitmap embedded in the assembly that defines SlipBuilderBase and returns its
        /// bytes. It returns null when the resource is missing, and BuildSlip then skips the header
        /// logo.
        /// </summary>
        byte[] GetIkbLogo()
        {
            using (var stream = Assembly.GetAssembly(typeof(SlipBuilderBase)).GetManifestResourceStream("Lorvodor.Ecr.Payments.Sdk.Resources.Images.ikb.bmp"))
            {
                if (stream != null)
                {
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        ms.Position = 0;
                        return ms.ToArray();
                    }
                }

                return null;
            }
        }
    }
}
