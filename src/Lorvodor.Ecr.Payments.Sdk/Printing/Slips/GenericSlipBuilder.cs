/*
 * Turns one payment gateway transaction into a printable slip. BuildSlip first asks
 * IsSlipPrintDisabled whether the provider and transaction type may print at all. It then writes
 * the slip in order: a header chosen by transaction type, provider-specific card and reference
 * rows, the amount, tip and balance section, a signature or PIN block, a cashless ledger table,
 * and any card payload. Rows are added through the base class's Build* helpers, and the resulting
 * PrintDocument is handed back in a BuildSlipResponse. Errors are caught and reported through the
 * response's Success and ErrorMessage rather than thrown.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Printing.Slips;

using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Models.Exceptions;
using Lorvodor.Ecr.Payments.Sdk.Models.Printing.Commands;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using Lorvodor.Ecr.Payments.Sdk.Resources;
using System;

public class GenericSlipBuilder : SlipBuilderBase
{
    /// <summary>
    /// The country code is used later to look up country settings, which supply the currency label
    /// (valute) for amounts. The debug flag turns on the raw SlipText dump in the generic card
    /// branch.
    /// </summary>
    public GenericSlipBuilder(string countryCode, bool isDebugMode = false) : base(countryCode, isDebugMode)
    {
    }

    /// <summary>
    /// This is a public static field, not readonly. It is read from resources when the type
    /// initializes, and assigning it changes the warning printed by every GenericSlipBuilder on a
    /// failed ECR sale.
    /// </summary>
    public static string NOTFISCALIZED_WARNING_MESSAGE = Resources.Printing.ThisIsNotFiscalInvoiceText;

    /// <summary>
    /// Both parties get the same slip. This builder never produces a separate merchant copy layout;
    /// copies are marked only through request.IsCopy.
    /// </summary>
    public override bool HasSeparateSlipForMerchant => false;

    /// <summary>
    /// Build slip for payment gateway transaction.
    /// </summary>
    /// <param name="request">SlipBuilder BuildSlip request object</param>
    /// <returns>SlipBuilder BuildSlip response object</returns>
    public override BuildSlipResponse BuildSlip(BuildSlipRequest request)
    {
        // The request is attached before any work starts, so even a failed response carries the
        // request that caused it.
        var response = new BuildSlipResponse() { Request = request };

        try
        {
            var pgTransaction = request.PaymentGatewayTransaction;

            // A disabled provider is turned into an EcrSdkException here. The matching catch block
            // turns it into Success = false with this message, so callers never receive a document
            // for these providers.
            if (this.IsSlipPrintDisabled(pgTransaction))
            {
                throw new EcrSdkException("Slip print is not enabled for payment gateway transaction");
            }

            var isCopy = request.IsCopy;
            var enableGraphics = request.EnableGraphics;
            // A slip counts as a failure only for Sale or TopUpSale authorized by the ECR provider
            // with a non-success result. For example, a declined Sale from another provider is not
            // a failure here; it gets the normal sale header, and its TransactionResultInfo is
            // printed further down.
            var isFailure = (pgTransaction.TransactionType == PaymentGatewayTransactionType.Sale || pgTransaction.TransactionType == PaymentGatewayTransactionType.TopUpSale) &&
                          pgTransaction.TransactionResult != PaymentGatewayResultCode.Success &&
                          pgTransaction.AuthorizationProvider == PaymentGatewayType.ECR;

            var countrySettings = CountrySettingsFactory.GetCountrySettings(this.CountryCode);
            // The currency label depends on the transaction's accounting date, not the current
            // date. Every amount row below uses it as a suffix.
            var valute = countrySettings.GetValute(pgTransaction.AccountingDate);
            var rowLength = request.RowLength;
            var cashlessCardName = request.CashlessCardName;
            var printerConfigurationType = request.PrinterConfigurationType;

            // Each slip opens with a blank line and a dash row, and every header branch below
            // prints after this separator.
            BuildNewLine();
            BuildDashRow();

            // The order of this chain matters. Balance is tested before isFailure, and isFailure
            // before the per-type headers. A failed ECR Sale therefore gets the denied header
            // instead of the sale header. Types not listed, such as SixBalance, get no header at
            // all.
            if (pgTransaction.TransactionType == PaymentGatewayTransactionType.Balance)
            {
                this.BuildCenteredTextRow(Resources.Printing.BalanceCheck, FontType.X2);
                this.BuildCenteredTextRow(Resources.Printing.Balance, FontType.X2);
            }
            else if (isFailure)
            {
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionDeniedHeader1);
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionDeniedHeader2);
                this.BuildCenteredTextRow(NOTFISCALIZED_WARNING_MESSAGE);
            }
            else if (pgTransaction.TransactionType == PaymentGatewayTransactionType.TopUpAdd)
            {
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionTopUpAddHeader1);
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionTopUpAddHeader2);
            }
            else if (pgTransaction.TransactionType == PaymentGatewayTransactionType.Storno)
            {
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionStornoHeader1);
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionStornoHeader2);
            }
            else if (pgTransaction.TransactionType == PaymentGatewayTransactionType.Cashout)
            {
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionCashoutHeader1);
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionCashoutHeader2);
            }
            else if (pgTransaction.TransactionType == PaymentGatewayTransactionType.TopUpSale)
            {
                // TopUpSale reuses the plain sale header resources, so on paper it looks the same
                // as a Sale.
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionSaleHeader1);
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionSaleHeader2);
            }
            else if (pgTransaction.TransactionType == PaymentGatewayTransactionType.TopUpStorno)
            {
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionTopUpStornoHeader1);
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionTopUpStornoHeader2);
            }
            else if (pgTransaction.TransactionType == PaymentGatewayTransactionType.Sale)
            {
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionSaleHeader1);
                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionSaleHeader2);
            }

            // The provider's result text is shown for every provider except ECR, BPayment and
            // JaldavanZalsatec, and only when that text is non-empty. It is word-wrapped, so long
            // messages span several rows.
            if (pgTransaction.AuthorizationProvider != PaymentGatewayType.ECR &&
                pgTransaction.AuthorizationProvider != PaymentGatewayType.BPayment &&
                pgTransaction.AuthorizationProvider != PaymentGatewayType.JaldavanZalsatec &&
                !string.IsNullOrEmpty(pgTransaction.TransactionResultInfo))
            {
                this.BuildDashRow();
                this.BuildTextWithWordWrapCommand(pgTransaction.TransactionResultInfo, RowAlign.Left, null);
            }

            this.BuildDashRow();

            // A copy gets one extra labelled row between dashes. Nothing else on the slip changes.
            if (isCopy)
            {
                this.BuildTextRow(Resources.Printing.PaymentGatewayTransactionCopyHeader);
                this.BuildDashRow();
            }

            // The terminal number comes from a nullable TerminalId; when it is null, 0 is printed
            // beside the device id.
            if (!string.IsNullOrEmpty(pgTransaction.PaymentGatewayDeviceId))
            {
                this.BuildTwoColumnRow(
                    string.Format(Resources.Printing.OrdermanCashlessSixPaymentsTIDText, pgTransaction.PaymentGatewayDeviceId),
                    string.Format(Resources.Printing.OrdermanCashlessSixPaymentsTerminalText, pgTransaction.TerminalId ?? 0));
            }

            // SixBalance and the SIX provider print the gateway's own SlipText line by line
            // instead of the structured card rows. Splitting on the CR and LF characters
            // separately, with empty entries removed, drops blank lines. For example, "A\r\n\r\nB"
            // becomes two rows, A and B. If SlipText is null, Split throws, and the generic catch
            // turns that into a failed response.
            if (pgTransaction.TransactionType == PaymentGatewayTransactionType.SixBalance)
            {
                // The accounting period is skipped when it is empty, equals "0", or the provider
                // is SixPaymentsV2.
                if (!string.IsNullOrEmpty(pgTransaction.AccountingPeriod) && pgTransaction.AuthorizationProvider != PaymentGatewayType.SixPaymentsV2 && pgTransaction.AccountingPeriod != "0")
                {
                    this.BuildTextRow(string.Format(Resources.Printing.OrdermanCashlessSixPaymentsAccountingPeriodText, pgTransaction.AccountingPeriod));
                }

                foreach (var slipTextRow in pgTransaction.SlipText.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                {
                    this.BuildTextRow(slipTextRow);
                }
            }
            else if (pgTransaction.AuthorizationProvider == PaymentGatewayType.SIX)
            {
                foreach (var slipTextRow in pgTransaction.SlipText.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                {
                    this.BuildTextRow(slipTextRow);
                }
            }
            else
            {
                // In the structured branch each row appears only when its field has a value. An
                // empty string and null are treated alike throughout.
                if (!string.IsNullOrEmpty(pgTransaction.CardCompanyName))
                {
                    BuildTwoColumnRowSplittableCommand(Resources.Printing.PaymentGatewayTransactionCardLabel, pgTransaction.CardCompanyName);
                }

                if (!string.IsNullOrEmpty(pgTransaction.CardExpiration))
                {
                    this.BuildTextRow(string.Format(Resources.Printing.PaymentGatewayTransactionExpirationLabelText, pgTransaction.CardExpiration));
                }

                // The offline cashless provider prints the raw CardId. Every other provider prints
                // only MaskedCardId, and never falls back to CardId.
                if (!string.IsNullOrEmpty(pgTransaction.MaskedCardId) && pgTransaction.AuthorizationProvider != PaymentGatewayType.LORVODOREpayOfflineCashless)
                {
                    this.BuildTextRow(string.Format(Resources.Printing.OrdermanCashlessCardIdText, pgTransaction.MaskedCardId));
                }
                else if (!string.IsNullOrEmpty(pgTransaction.CardId) && pgTransaction.AuthorizationProvider == PaymentGatewayType.LORVODOREpayOfflineCashless)
                {
                    this.BuildTextRow(string.Format(Resources.Printing.OrdermanCashlessCardIdText, pgTransaction.CardId));
                }

                if (!string.IsNullOrEmpty(pgTransaction.AID))
                {
                    this.BuildTextRow(string.Format(Resources.Printing.PaymentGatewayTransactionAIDText, pgTransaction.AID));
                }

                if (!string.IsNullOrEmpty(pgTransaction.ActId))
                {
                    this.BuildTextRow(string.Format(Resources.Printing.PaymentGatewayTransactionActIdText, pgTransaction.ActId));
                }

                if (!string.IsNullOrEmpty(pgTransaction.EcrSequence))
                {
                    this.BuildTextRow(string.Format(Resources.Printing.PaymentGatewayTransactionEcrSequenceText, pgTransaction.EcrSequence));
                }

                if (!string.IsNullOrEmpty(pgTransaction.AuthorizationCode))
                {
                    this.BuildTextRow(string.Format(Resources.Printing.OrdermanCashlessAuthorizationCodeText, pgTransaction.AuthorizationCode));
                }

                if (!string.IsNullOrEmpty(pgTransaction.BrandID) && pgTransaction.AuthorizationProvider == PaymentGatewayType.LORVODOREpayOfflineCashless)
                {
                    this.BuildTextRow($"Tip: {pgTransaction.BrandID}");
                }

                // The length is measured on the fully formatted label and value, against a fixed
                // 40 that does not depend on request.RowLength. For example, if the formatted text
                // is 45 characters, label and value go into a splittable two-column row; at 40 or
                // fewer they stay on one text row.
                if (!string.IsNullOrEmpty(pgTransaction.TransactionId))
                {
                    var transactionIdLength = string.Format(Resources.Printing.PaymentGatewayTransactionTransactionIdText, pgTransaction.TransactionId).Length;

                    if (transactionIdLength > 40)
                    {
                        this.BuildTwoColumnRowSplittableCommand(Resources.Printing.PaymentGatewayTransactionTransactionIdLabel, pgTransaction.TransactionId);
                    }
                    else
                    {
                        this.BuildTextRow(string.Format(Resources.Printing.PaymentGatewayTransactionTransactionIdText, pgTransaction.TransactionId));
                    }
                }

                // Zero or a negative number means no transaction number, so the row is omitted.
                if (pgTransaction.TransactionNumber > 0)
                {
                    this.BuildTextRow(string.Format(Resources.Printing.PaymentGatewayTransactionTransactionNumberText, pgTransaction.TransactionNumber));
                }

                if (!string.IsNullOrEmpty(pgTransaction.TransactionNumberString))
                {
                    this.BuildTwoColumnRowSplittableCommand(Resources.Printing.PaymentGatewayTransactionTransactionNumberStringText, pgTransaction.TransactionNumberString);
                }

                if (!string.IsNullOrEmpty(pgTransaction.TransactionDisclaimer))
                {
                    this.BuildRowsWithWordWrap(pgTransaction.TransactionDisclaimer, RowAlign.Left, null);
                }

                // For a failed offline cashless transaction, the gateway's SlipText is printed so
                // the reason reaches the customer. In debug mode the same text is printed again
                // below, inside the DEBUG section.
                if (!string.IsNullOrEmpty(pgTransaction.SlipText) && pgTransaction.AuthorizationProvider == PaymentGatewayType.LORVODOREpayOfflineCashless && pgTransaction.TransactionResult != PaymentGatewayResultCode.Success)
                {
                    foreach (var slipTextRow in pgTransaction.SlipText.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        this.BuildTextRow(slipTextRow);
                    }
                }

                // The debug dump is framed by dash rows and a "DEBUG" marker so it stands apart
                // from the normal slip content. It uses the same CR/LF splitting as above.
                if (this.IsDebugMode && !string.IsNullOrEmpty(pgTransaction.SlipText))
                {
                    this.BuildDashRow();
                    this.BuildTextRow("DEBUG");

                    foreach (var slipTextRow in pgTransaction.SlipText.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        this.BuildTextRow(slipTextRow);
                    }

                    this.BuildDashRow();
                }

                if (!string.IsNullOrEmpty(pgTransaction.TransactionSequence))
                {
                    if (pgTransaction.TransactionType == PaymentGatewayTransactionType.Storno && pgTransaction.AuthorizationProvider == PaymentGatewayType.SIX)
                    {
                        this.BuildTextRow(string.Format(Resources.Printing.PaymentGatewayTransactionTransactionSequenceText, pgTransaction.TransactionSequence));
                        this.BuildTextRow(string.Format(Resources.Printing.PaymentGatewayTransactionStornoAmountText, pgTransaction.Amount, pgTransaction.Currency ?? valute));
                    }
                    else
                    {
                        this.BuildTwoColumnRowSplittableCommand(Resources.Printing.PaymentGatewayTransactionTransactionSequenceStringText, pgTransaction.TransactionSequence);
                    }
                }

                // The time row uses string.Format's default formatting of DateTime, which follows
                // the current culture. The dash row after it closes the structured card block; the
                // SixBalance and SIX branches end without either.
                this.BuildTextRow(string.Format(Resources.Printing.PrintHeaderTime + " {0}", pgTransaction.DateTime));
                BuildDashRow();
            }

            // SixBalance has no amount, balance, signature or ledger section, because its figures
            // are already in the printed SlipText.
            if (pgTransaction.TransactionType != PaymentGatewayTransactionType.SixBalance)
            {
                if (pgTransaction.TransactionType == PaymentGatewayTransactionType.TopUpAdd || pgTransaction.TransactionType == PaymentGatewayTransactionType.TopUpStorno)
                {
                    // A top-up fee is shown only when it is non-zero, in double-height rows.
                    if (pgTransaction.TopUpFee != 0m)
                    {
                        this.BuildTextRow(Resources.Printing.TopUpLabel, FontType.Regular, RowStyle.X2);
                        this.BuildTextRow(string.Format("{0:0.00} {1}", pgTransaction.TopUpFee, valute), FontType.Regular, RowStyle.X2);
                    }
                }

                // A balance check prints no amount; only the balance below, if present.
                if (pgTransaction.TransactionType != PaymentGatewayTransactionType.Balance)
                {
                    // A tip is broken out only when TipAmount is present and non-zero. The bill is
                    // Amount minus tip. For example, Amount 25.00 with TipAmount 5.00 prints bill
                    // 20.00, tip 5.00, then amount 25.00.
                    if (pgTransaction.TipAmount != null)
                    {
                        if (pgTransaction.TipAmount.Value != 0m)
                        {
                            this.BuildTwoColumnRow(Resources.Printing.BillLabel, string.Format("{0:0.00} {1}", (pgTransaction.Amount - pgTransaction.TipAmount.Value), valute));
                            this.BuildTwoColumnRow(Resources.Printing.TipLabel, string.Format("{0:0.00} {1}", pgTransaction.TipAmount.Value, valute));
                        }
                    }

                    this.BuildTextRow(Resources.Printing.AmountLabel, FontType.Regular, RowStyle.X2);
                    // Amounts use the "0.00" pattern, so they always show two decimals, with the
                    // culture's decimal separator and the valute suffix.
                    this.BuildTextRow(string.Format("{0:0.00} {1}", pgTransaction.Amount, valute), FontType.Regular, RowStyle.X2, RowAlign.Right);
                }

                // Balance is printed for any type except Cashout, TopUpStorno and Storno.
                // TopUpStorno shows its balance in the remaining-balance block below instead, so
                // the balance never appears twice.
                if (pgTransaction.Balance != null && pgTransaction.TransactionType != PaymentGatewayTransactionType.Cashout && pgTransaction.TransactionType != PaymentGatewayTransactionType.TopUpStorno && pgTransaction.TransactionType != PaymentGatewayTransactionType.Storno)
                {
                    this.BuildTextRow(Resources.Printing.BalanceLabel, FontType.Regular, RowStyle.X2);
                    this.BuildTextRow(string.Format("{0:0.00} {1}", pgTransaction.Balance.Value, valute), FontType.Regular, RowStyle.X2, RowAlign.Right);
                }

                if (pgTransaction.Balance != null && pgTransaction.TransactionType == PaymentGatewayTransactionType.TopUpStorno)
                {
                    this.BuildCenteredTextRow(Resources.Printing.RemainingBalanceLabel1, FontType.Regular, RowStyle.X2);
                    this.BuildCenteredTextRow(Resources.Printing.RemainingBalanceLabel2, FontType.Regular, RowStyle.X2);
                    this.BuildTextRow(string.Format("{0:0.00} {1}", pgTransaction.Balance.Value, valute), FontType.Regular, RowStyle.X2, RowAlign.Right);
                }

                // The signature or PIN block applies only to successful Sale and TopUpSale
                // transactions.
                if (pgTransaction.TransactionResult == PaymentGatewayResultCode.Success)
                {
                    if (pgTransaction.TransactionType == PaymentGatewayTransactionType.Sale || pgTransaction.TransactionType == PaymentGatewayTransactionType.TopUpSale)
                    {
                        bool isCashlessTopupCard = false;

                        if (pgTransaction.CardCompanyName != null && !string.IsNullOrEmpty(cashlessCardName))
                        {
                            // Only the card company name is lowercased and stripped of spaces; the
                            // configured cashless card name is only lowercased. For example,
                            // "Event Card" matches a configured "eventcard", but not "event card".
                            // A matching card skips both the signature and the PIN text.
                            if (pgTransaction.CardCompanyName.ToLower().Replace(" ", "") == cashlessCardName.ToLower())
                            {
                                isCashlessTopupCard = true;
                            }
                        }

                        if (!isCashlessTopupCard)
                        {
                            if (pgTransaction.RequiresSignature)
                            {
                                this.BuildDashRow();
                                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionPleaseRequiredSignature1);
                                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionPleaseRequiredSignature2);
                                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionRequiredSignature3, FontType.Regular, RowStyle.X2);

                                // Four empty lines leave space to sign before the closing dash
                                // row. Graphics printers use the graphic empty line; other
                                // printers use plain new lines.
                                if (printerConfigurationType == PrinterConfigurationType.Graphics)
                                {
                                    BuildGraphicPrinterEmptyLine();
                                    BuildGraphicPrinterEmptyLine();
                                    BuildGraphicPrinterEmptyLine();
                                    BuildGraphicPrinterEmptyLine();

                                    this.BuildDashRow();
                                }
                                else
                                {
                                    BuildNewLine();
                                    BuildNewLine();
                                    BuildNewLine();
                                    BuildNewLine();

                                    this.BuildDashRow();
                                }
                            }
                            else
                            {
                                // When no signature is required, the slip carries PIN confirmation
                                // text with a "---" divider.
                                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionPin1);
                                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionPin2);
                                this.BuildCenteredTextRow("---");
                                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionPin3);
                                this.BuildCenteredTextRow(Resources.Printing.PaymentGatewayTransactionPin4);
                            }
                        }
                    }
                }

                if (pgTransaction.AuthorizationProvider == PaymentGatewayType.LORVODOREpayOfflineCashless && pgTransaction.TransactionType == PaymentGatewayTransactionType.Balance)
                {
                    // For an offline cashless balance check, CardExtraInfo is parsed into ledger
                    // entries, with the builder's logger passed in. An empty ledger prints no
                    // history section at all.
                    var ledger = LorvodorCashlessLedger.FromString(pgTransaction.CardExtraInfo, this.Logger);

                    if (ledger.Length > 0)
                    {
                        var rowLengthForLedger = rowLength;

                        this.BuildDashRow();
                        this.BuildCenteredTextRow($"{Resources.Printing.History}/History");
                        this.BuildDashRow();

                        // The table spans the request's row length. The four relative widths 6,
                        // 12, 6 and 11 add up to 35 parts, shared between date, time, terminal and
                        // amount.
                        var tableCommand = this.CreateTable(rowLengthForLedger);

                        tableCommand.Columns.Add(new TableColumn() { Text = "Datum", RelativeWidth = 6, RowAlign = RowAlign.Center });
                        tableCommand.Columns.Add(new TableColumn() { Text = "Vrijeme", RelativeWidth = 12, RowAlign = RowAlign.Center });
                        tableCommand.Columns.Add(new TableColumn() { Text = "Ecr Id", RelativeWidth = 6, RowAlign = RowAlign.Right });
                        tableCommand.Columns.Add(new TableColumn() { Text = "Iznos", RelativeWidth = 11, RowAlign = RowAlign.Right });

                        foreach (var item in ledger)
                        {
                            var row = new TableRow(4);

                            row.Cells[0] = item.DayOfMonth.ToString() + ".";
                            // Hour and minute are zero-padded to two digits. For example, hour 9
                            // and minute 5 print as "09:05"; the date column shows only the day of
                            // the month followed by a period.
                            row.Cells[1] = $"{item.Hour.ToString().PadLeft(2, '0')}:{item.Minute.ToString().PadLeft(2, '0')}";
                            row.Cells[2] = item.TerminalId.ToString();
                            row.Cells[3] = string.Format("{0:0.00}", item.Amount);

                            tableCommand.Rows.Add(row);
                        }

                        this.BuildTable(tableCommand);
                    }
                }

                // A failed offline cashless transaction may carry a ModifyBalanceResponse in
                // ExtraInfo. Its CardPayload is printed word-wrapped in double size between dash
                // rows.
                if (pgTransaction.TransactionResult != PaymentGatewayResultCode.Success && pgTransaction.AuthorizationProvider == PaymentGatewayType.LORVODOREpayOfflineCashless && pgTransaction.ExtraInfo != null)
                {
                    ModifyBalanceResponse extraResponse = null;

                    try
                    {
                        extraResponse = pgTransaction.DeserializeExtraInfo<ModifyBalanceResponse>();

                        if (extraResponse != null && extraResponse.CardPayload != null)
                        {
                            this.BuildDashRow();
                            this.BuildRowsWithWordWrap(extraResponse.CardPayload, RowAlign.Left, RowStyle.X2);
                            this.BuildDashRow();
                        }
                    }
                    catch { }
                }

                // This final dash row closes every non-SixBalance slip, even when no amount or
                // ledger rows were written.
                this.BuildDashRow();
            }

            // Success is set only after every row has been built, so any exception above leaves
            // Success false and no document attached.
            response.PrintDocument = this.PrintDocument;
            response.Success = true;
        }
        catch (EcrSdkException ecrSdkException)
        {
            response.Success = false;
            response.ErrorMessage = ecrSdkException.Message;

            LogError(ecrSdkException.Message, ecrSdkException);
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
    /// Printing is blocked for TrilixDigitalGoods, for PBZ, and for Glownet unless the transaction
    /// is TopUpAdd or TopUpStorno. Each check returns true on its own, so their order does not
    /// change the result.
    /// </summary>
    private bool IsSlipPrintDisabled(Lorvodor.Ecr.Payments.Sdk.Models.PaymentGatewayTransaction pgTransaction)
    {
        var isSlipPrintDisabledForGlownet = pgTransaction.AuthorizationProvider == PaymentGatewayType.Glownet &&
            pgTransaction.TransactionType != PaymentGatewayTransactionType.TopUpAdd &&
            pgTransaction.TransactionType != PaymentGatewayTransactionType.TopUpStorno;

        if (pgTransaction.AuthorizationProvider == PaymentGatewayType.TrilixDigitalGoods)
        {
            return true;
        }

        if (isSlipPrintDisabledForGlownet)
        {
            return true;
        }

        if (pgTransaction.AuthorizationProvider == PaymentGatewayType.PBZ)
        {
            return true;
        }

        return false;
    }
}
